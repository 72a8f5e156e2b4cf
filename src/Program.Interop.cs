using System.Runtime.InteropServices;

internal static partial class Program
{
    // Marker interface: tells COM that CompletionHandler may be called from any apartment.
    [ComImport]
    [Guid("94EA2B94-E9CC-49E0-C0FF-EE64CA8F5B90")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAgileObject
    {
    }
}
