/*
 * Streams the audio of one target process to stdout until stdin closes. Main reads the target from
 * the arguments, mapping a window handle to its process through ResolvePid when needed. It then
 * starts a background stdin watcher and an MTA capture thread, and waits for the capture thread.
 * RunCapture tries up to three stream formats through ActivateProcessLoopback, which blocks until
 * CompletionHandler reports the asynchronous activation result. CaptureLoop writes a 20-byte
 * header, then on each event signal drains every pending packet, converts it with ToFloat32 and
 * writes it as a length-prefixed chunk. The watcher and the loop communicate only through
 * StopRequested, which the watcher sets and the loop polls.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

/// <summary>
/// Captures the audio of one application via WASAPI process loopback (Windows 10 2004+).
///
/// Run:    AppAudioCapture.exe --hwnd <id>
///         AppAudioCapture.exe --pid <id>
///
/// Writes a stream header followed by length-prefixed float32 interleaved PCM chunks
/// on stdout. Capture stops when stdin is closed.
/// </summary>
internal static partial class Program
{
    /// <summary>
    /// Possible wFormatTag values; CaptureLoop treats only the float tag as float data and reads
    /// every other tag as integer samples.
    /// </summary>
    private const int WaveFormatPcm = 1;
    private const int WaveFormatIeeeFloat = 3;
    private const int AudClntShareModeShared = 0;
    private const int AudClntStreamFlagsLoopback = 0x00020000;
    private const int AudClntStreamFlagsEventCallback = 0x00040000;
    /// <summary>
    /// The value is the sign bit, so unchecked is needed to fit it in an int; it still ORs
    /// correctly with the other stream flags.
    /// </summary>
    private const int AudClntStreamFlagsAutoConvertPcm = unchecked((int)0x80000000);
    /// <summary>
    /// When this flag is set on a packet, its bytes are not copied, so the chunk for that packet
    /// carries zeros of the full length.
    /// </summary>
    private const int AudClntBufferFlagsSilent = 0x2;

    // Values for AUDIOCLIENT_ACTIVATION_PARAMS (see mmdeviceapi.h)
    private const int AudioClientActivationTypeProcessLoopback = 1;
    private const int ProcessLoopbackModeIncludeTargetProcessTree = 0;
    private const ushort VtBlob = 65;
    private const uint WaitObject0 = 0x00000000;
    private const string ProcessLoopbackDevice = @"VAD\Process_Loopback";
    /// <summary>
    /// These must match the Guid attributes on IAudioClient and IAudioCaptureClient; they are
    /// copied into locals before use because the calls take them by ref.
    /// </summary>
    private static readonly Guid AudioClientIid = new Guid("1CB9AD4C-DBFA-4c32-B178-C2F568A703B2");
    private static readonly Guid AudioCaptureClientIid = new Guid("C8ADBD64-E71E-48a0-A4DE-185C395CD317");

    /// <summary>
    /// Set once by the stdin watcher and never reset, so each run of the process performs a single
    /// capture.
    /// </summary>
    private static readonly ManualResetEventSlim StopRequested = new ManualResetEventSlim(false);

    [DllImport("ole32.dll")]
    private static extern int CoInitializeEx(IntPtr pvReserved, int dwCoInit);

    [DllImport("ole32.dll")]
    private static extern void CoUninitialize();

    [DllImport("mmdevapi.dll", CharSet = CharSet.Unicode)]
    private static extern int ActivateAudioInterfaceAsync(
        string deviceInterfacePath,
        ref Guid riid,
        IntPtr activationParams,
        IActivateAudioInterfaceCompletionHandler completionHandler,
        out IActivateAudioInterfaceAsyncOperation activationOperation);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

    /// <summary>
    /// The delegate passed in ResolvePid is only used during the synchronous EnumChildWindows call.
    /// </summary>
    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern bool EnumChildWindows(IntPtr hWndParent, EnumWindowsProc lpEnumFunc, IntPtr lParam);

    [DllImport("kernel32.dll")]
    private static extern IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, string lpName);

    [DllImport("kernel32.dll")]
    private static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr hObject);

    // IActivateAudioInterfaceAsyncOperation COM interface
    [ComImport]
    [Guid("72A22D78-CDE4-431D-B8CC-843A71199B6D")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IActivateAudioInterfaceAsyncOperation
    {
        [PreserveSig]
        int GetActivateResult(out int activateResult, [MarshalAs(UnmanagedType.IUnknown)] out object activatedInterface);
    }

    [ComImport]
    [Guid("41D949AB-9862-444A-80F6-C261334DA5EB")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IActivateAudioInterfaceCompletionHandler
    {
        void ActivateCompleted(IActivateAudioInterfaceAsyncOperation activateOperation);
    }

    [ComImport]
    [Guid("C8ADBD64-E71E-48a0-A4DE-185C395CD317")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAudioCaptureClient
    {
        [PreserveSig]
        int GetBuffer(out IntPtr data, out uint numFramesToRead, out int flags,
                      out ulong devicePosition, out ulong qpcPosition);

        [PreserveSig]
        int ReleaseBuffer(uint numFramesRead);

        [PreserveSig]
        int GetNextPacketSize(out uint numFramesInNextPacket);
    }

    [ComImport]
    [Guid("1CB9AD4C-DBFA-4c32-B178-C2F568A703B2")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAudioClient
    {
        /// <summary>
        /// COM calls these methods by vtable slot, not by name, so their order must follow the
        /// native interface exactly; PreserveSig returns each HRESULT instead of throwing.
        /// </summary>
        [PreserveSig]
        int Initialize(int shareMode, int streamFlags, long hnsBufferDuration, long hnsPeriodicity, IntPtr pFormat, IntPtr audioSessionGuid);

        [PreserveSig]
        int GetBufferSize(out uint bufferSize);

        [PreserveSig]
        int GetStreamLatency(out long latency);

        [PreserveSig]
        int GetCurrentPadding(out uint padding);

        [PreserveSig]
        int IsFormatSupported(int shareMode, IntPtr pFormat, out IntPtr closestMatch);

        [PreserveSig]
        int GetMixFormat(out IntPtr deviceFormat);

        [PreserveSig]
        int GetDevicePeriod(out long defaultPeriod, out long minimumPeriod);

        [PreserveSig]
        int Start();

        [PreserveSig]
        int Stop();

        [PreserveSig]
        int Reset();

        [PreserveSig]
        int SetEventHandle(IntPtr eventHandle);

        [PreserveSig]
        int GetService(ref Guid riid, out IntPtr ppv);
    }

    /// <summary>
    /// Receives the activation callback on a thread other than the caller's; ActivateHr and Client
    /// are written there and read by ActivateProcessLoopback only after it sees Done set.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    private sealed class CompletionHandler : IActivateAudioInterfaceCompletionHandler, IAgileObject
    {
        public readonly ManualResetEventSlim Done = new ManualResetEventSlim(false);
        /// <summary>
        /// Starts as a failure code so that if the callback throws before assigning it, the waiter
        /// still sees a negative result and returns null.
        /// </summary>
        public int ActivateHr = unchecked((int)0x80004005); // E_FAIL
        public object Client;

        public void ActivateCompleted(IActivateAudioInterfaceAsyncOperation activateOperation)
        {
            try
            {
                int op;
                object iface;
                int hr = activateOperation.GetActivateResult(out op, out iface);
                // If the query call itself succeeds, the activation's own result in op decides the
                // outcome; otherwise the query's failure code is reported.
                if (hr >= 0)
                {
                    ActivateHr = op;
                }
                else
                {
                    ActivateHr = hr;
                }
                Client = iface;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("ActivateCompleted: " + ex.Message);
            }
            finally
            {
                // Set in finally so the waiting thread wakes even when the callback throws, rather
                // than waiting out its 8-second timeout.
                Done.Set();
            }
        }
    }

    /// <summary>
    /// Pack = 2 keeps the struct at 18 bytes (2+2+4+4+2+2+2) with no trailing padding; cbSize 0
    /// means no extra format bytes follow.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    private struct WaveFormatEx
    {
        public ushort wFormatTag;
        public ushort nChannels;
        public uint nSamplesPerSec;
        public uint nAvgBytesPerSec;
        public ushort nBlockAlign;
        public ushort wBitsPerSample;
        public ushort cbSize;
    }

    // Sequential so that blobData lands at offset 12 in a 32-bit process and 16 in a 64-bit one.
    [StructLayout(LayoutKind.Sequential)]
    private struct PropVariant
    {
        public ushort vt;
        public ushort wReserved1, wReserved2, wReserved3;
        public uint blobSize;
        public IntPtr blobData;
    }

    /// <summary>
    /// 12 bytes in total (one int plus two 4-byte fields); this size becomes the PROPVARIANT blob
    /// size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AudioClientActivationParams
    {
        public int ActivationType;
        public AudioClientProcessLoopbackParams ProcessLoopbackParams;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct AudioClientProcessLoopbackParams
    {
        public uint TargetProcessId;
        public int ProcessLoopbackMode;
    }

    /// <summary>
    /// Exit codes: 2 when no process id could be found, 1 when capture failed, 0 after capture
    /// stopped because stdin closed.
    /// </summary>
    private static int Main(string[] args)
    {
        uint pid = 0;
        long hwnd = 0;

        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--pid" && i + 1 < args.Length)
            {
                // A failed parse leaves pid at 0, so the usage check below reports it; if a flag
                // is repeated, the last value wins.
                uint.TryParse(args[++i], out pid);
            }
            else if (args[i] == "--hwnd" && i + 1 < args.Length)
            {
                string s = args[++i];
                // Decimal is tried first, then unprefixed hex: "1A2B" fails as decimal and parses
                // as 6699, while "123" is always read as decimal 123.
                if (!long.TryParse(s, out hwnd))
                {
                    long.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out hwnd);
                }
            }
        }

        // An explicit --pid takes precedence; the window handle is only resolved when no pid was
        // given.
        if (pid == 0 && hwnd != 0)
        {
            pid = ResolvePid(new IntPtr(hwnd));
        }

        if (pid == 0)
        {
            Console.Error.WriteLine("AppAudioCapture: provide --hwnd <id> or --pid <id>.");
            return 2;
        }

        Console.Error.WriteLine("AppAudioCapture: hwnd=" + hwnd + " pid=" + pid + " name=" + SafeProcessName(pid));

        try
        {
            Stream stdin = Console.OpenStandardInput();
            Thread watcher = new Thread(delegate()
            {
                try
                {
                    // The bytes are discarded. Read returns 0 only at end of stream, so the loop
                    // ends when stdin closes; a read error also ends it, and either way stop is
                    // requested.
                    byte[] scratch = new byte[8];
                    while (stdin.Read(scratch, 0, scratch.Length) > 0)
                    {
                    }
                }
                catch
                {
                }
                StopRequested.Set();
            });
            // Background, so a watcher still blocked in Read does not keep the process alive after
            // Main returns.
            watcher.IsBackground = true;
            watcher.Start();

            Exception captureError = null;
            Thread capture = new Thread(delegate()
            {
                try { RunCapture(pid); } catch (Exception ex) { captureError = ex; }
            });
            capture.IsBackground = true;
            // The apartment state is set before Start because it cannot be changed once the thread
            // is running.
            capture.SetApartmentState(ApartmentState.MTA);
            capture.Start();
            // Main returns, and the process exits, only after capture has stopped or failed.
            // An exception from RunCapture is rethrown here and reported by the catch below.
            capture.Join();
            if (captureError != null) throw captureError;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("AppAudioCapture: " + ex.Message);
            return 1;
        }

        return 0;
    }

    private static void RunCapture(uint pid)
    {
        int hr = CoInitializeEx(IntPtr.Zero, 0); // MTA — satisfies WASAPI async activation
        // Any other negative HRESULT aborts before COM is used; this one specific code is allowed
        // through.
        if (hr < 0 && hr != unchecked((int)0x80010106))
        {
            throw new COMException("CoInitializeEx failed", hr);
        }

        try
        {
            // Attempts run in order: 44.1 kHz 16-bit PCM with auto-convert, 48 kHz 32-bit float
            // without it, then 48 kHz 16-bit PCM with it. The first client that both activates and
            // initializes wins, and its format drives the header and sample conversion.
            WaveFormatEx format = CreateWaveFormat(WaveFormatPcm, 44100, 2, 16);
            int streamFlags = AudClntStreamFlagsLoopback | AudClntStreamFlagsEventCallback | AudClntStreamFlagsAutoConvertPcm;

            IAudioClient client = ActivateProcessLoopback(pid, format, streamFlags);
            if (client == null)
            {
                format = CreateWaveFormat(WaveFormatIeeeFloat, 48000, 2, 32);
                streamFlags = AudClntStreamFlagsLoopback | AudClntStreamFlagsEventCallback;
                client = ActivateProcessLoopback(pid, format, streamFlags);
            }
            if (client == null)
            {
                format = CreateWaveFormat(WaveFormatPcm, 48000, 2, 16);
                streamFlags = AudClntStreamFlagsLoopback | AudClntStreamFlagsEventCallback | AudClntStreamFlagsAutoConvertPcm;
                client = ActivateProcessLoopback(pid, format, streamFlags);
            }
            if (client == null)
            {
                throw new InvalidOperationException("Could not start process loopback for pid " + pid + ".");
            }

            try
            {
                CaptureLoop(client, format);
            }
            finally
            {
                // Errors from Stop are ignored so that the COM object is still released.
                try { client.Stop(); } catch { }
                Marshal.ReleaseComObject(client);
            }
        }
        finally
        {
            CoUninitialize();
        }
    }

    /// <summary>
    /// Places the activation parameters in unmanaged memory, wraps them in a PROPVARIANT blob,
    /// starts the asynchronous activation and waits for the result. It then initializes a
    /// shared-mode client with the requested format. Every failure is logged to stderr and returns
    /// null, so RunCapture can try the next format; only a returned client must be released by the
    /// caller.
    /// </summary>
    private static IAudioClient ActivateProcessLoopback(uint pid, WaveFormatEx format, int streamFlags)
    {
        AudioClientActivationParams act = new AudioClientActivationParams();
        act.ActivationType = AudioClientActivationTypeProcessLoopback;
        act.ProcessLoopbackParams = new AudioClientProcessLoopbackParams();
        act.ProcessLoopbackParams.TargetProcessId = pid;
        act.ProcessLoopbackParams.ProcessLoopbackMode = ProcessLoopbackModeIncludeTargetProcessTree;

        int actSize = Marshal.SizeOf(typeof(AudioClientActivationParams));
        IntPtr actPtr = Marshal.AllocHGlobal(actSize);
        IntPtr pvPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(PropVariant)));

        IActivateAudioInterfaceAsyncOperation operation = null;
        CompletionHandler handler = null;
        try
        {
            // false because memory fresh from AllocHGlobal holds no earlier structure to free.
            Marshal.StructureToPtr(act, actPtr, false);

            Guid iid = AudioClientIid;

            PropVariant pv = new PropVariant();
            pv.vt = VtBlob;
            // Matches the 12-byte parameter block written at actPtr.
            pv.blobSize = (uint)actSize;
            pv.blobData = actPtr;
            Marshal.StructureToPtr(pv, pvPtr, false);

            handler = new CompletionHandler();
            int hr = ActivateAudioInterfaceAsync(ProcessLoopbackDevice, ref iid, pvPtr, handler, out operation);
            if (hr < 0)
            {
                Console.Error.WriteLine("ActivateAudioInterfaceAsync hr=0x" + hr.ToString("X8"));
                return null;
            }

            // The 8-second limit bounds a hung activation; on timeout null is returned and
            // RunCapture moves on to its next format.
            if (!handler.Done.Wait(TimeSpan.FromSeconds(8)))
            {
                Console.Error.WriteLine("Timed out activating process loopback.");
                return null;
            }

            if (handler.ActivateHr < 0 || handler.Client == null)
            {
                Console.Error.WriteLine("Process loopback activate hr=0x" + handler.ActivateHr.ToString("X8"));
                return null;
            }

            IAudioClient client = (IAudioClient)handler.Client;
            IntPtr formatPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WaveFormatEx)));
            try
            {
                Marshal.StructureToPtr(format, formatPtr, false);
                // Zero buffer duration and periodicity leave the buffer size to the audio engine;
                // with the event-callback flag, the engine signals the handle that CaptureLoop
                // registers later.
                hr = client.Initialize(AudClntShareModeShared, streamFlags, 0, 0, formatPtr, IntPtr.Zero);
                if (hr < 0)
                {
                    Console.Error.WriteLine("IAudioClient.Initialize hr=0x" + hr.ToString("X8"));
                    Marshal.ReleaseComObject(client);
                    return null;
                }
            }
            finally
            {
                Marshal.FreeHGlobal(formatPtr);
            }

            return client;
        }
        finally
        {
            if (operation != null) Marshal.ReleaseComObject(operation);
            Marshal.FreeHGlobal(pvPtr);
            Marshal.FreeHGlobal(actPtr);
            // CompletionHandler instance must stay alive while the async operation
            // runs on the HELPER COM thread.  It gets garbage collected only AFTER
            // we have received the result (this method blocks until completion).
            GC.KeepAlive(handler);
        }
    }

    /// <summary>
    /// Gets the capture service, registers an auto-reset event, starts the stream and writes the
    /// header. It then alternates between waiting for the event and draining packets until
    /// StopRequested is set. The event handle and capture client are released here; the audio
    /// client is stopped and released by RunCapture.
    /// </summary>
    private static void CaptureLoop(IAudioClient client, WaveFormatEx format)
    {
        IntPtr captureRaw;
        Guid iid = AudioCaptureClientIid;
        int hr = client.GetService(ref iid, out captureRaw);
        if (hr < 0 || captureRaw == IntPtr.Zero)
        {
            throw new COMException("GetService(IAudioCaptureClient) failed", hr);
        }

        IAudioCaptureClient captureClient = (IAudioCaptureClient)Marshal.GetObjectForIUnknown(captureRaw);
        // GetObjectForIUnknown takes its own reference for the wrapper, so the reference returned
        // by GetService is released here, leaving captureClient as its only holder.
        Marshal.Release(captureRaw);

        // Auto-reset and unnamed: each successful wait consumes the signal.
        IntPtr eventHandle = CreateEvent(IntPtr.Zero, false, false, null);
        if (eventHandle == IntPtr.Zero)
        {
            throw new InvalidOperationException("CreateEvent failed.");
        }

        // The error paths release the handle and the capture client before throwing; no header has
        // been written at that point.
        hr = client.SetEventHandle(eventHandle);
        if (hr < 0)
        {
            CloseHandle(eventHandle);
            Marshal.ReleaseComObject(captureClient);
            throw new COMException("SetEventHandle failed", hr);
        }

        hr = client.Start();
        if (hr < 0)
        {
            CloseHandle(eventHandle);
            Marshal.ReleaseComObject(captureClient);
            throw new COMException("IAudioClient.Start failed", hr);
        }

        // BinaryWriter writes integers little-endian; the header below totals 20 bytes (4 magic
        // plus four u32 values).
        BinaryWriter output = new BinaryWriter(Console.OpenStandardOutput());

        // Header: magic(4) version(u32) sampleRate(u32) channels(u32) u32 value 1
        output.Write(new byte[] { (byte)'V', (byte)'C', (byte)'A', (byte)'C' });
        output.Write((uint)1);
        output.Write(format.nSamplesPerSec);
        output.Write((uint)format.nChannels);
        output.Write((uint)1);
        output.Flush();

        int blockAlign = format.nBlockAlign;
        int bits = format.wBitsPerSample;
        bool isFloat = format.wFormatTag == WaveFormatIeeeFloat;

        try
        {
            while (!StopRequested.IsSet)
            {
                // The 500 ms timeout ensures StopRequested is rechecked at least twice a second
                // even when no audio is playing; a timeout or a failed wait simply loops.
                uint wait = WaitForSingleObject(eventHandle, 500);
                if (wait != WaitObject0)
                {
                    continue;
                }

                uint packetFrames;
                // One signal can cover several queued packets, so all of them are drained; a
                // failing GetNextPacketSize or an empty queue ends the drain.
                while (captureClient.GetNextPacketSize(out packetFrames) >= 0 && packetFrames > 0)
                {
                    IntPtr data;
                    uint framesAvailable;
                    int flags;
                    ulong devicePosition, qpcPosition;

                    hr = captureClient.GetBuffer(out data, out framesAvailable, out flags, out devicePosition, out qpcPosition);
                    if (hr < 0)
                    {
                        break;
                    }

                    try
                    {
                        // Example: 480 frames of 16-bit stereo with blockAlign 4 gives 1920 bytes.
                        int byteCount = (int)framesAvailable * blockAlign;
                        byte[] raw = new byte[Math.Max(0, byteCount)];

                        // Null or silent packets leave raw zero-filled, so the stream keeps its
                        // timing with a chunk of zero samples of the same length.
                        if (data != IntPtr.Zero && byteCount > 0 && (flags & AudClntBufferFlagsSilent) == 0)
                        {
                            Marshal.Copy(data, raw, 0, byteCount);
                        }

                        // Continuing the example: 1920 bytes become 960 floats and 3840 output
                        // bytes, so the prefix written below is 3840. The prefix counts bytes, not
                        // frames or samples.
                        float[] pcm = ToFloat32(raw, bits, isFloat);
                        byte[] out32 = new byte[pcm.Length * 4];
                        Buffer.BlockCopy(pcm, 0, out32, 0, out32.Length);

                        output.Write((uint)out32.Length);
                        output.Write(out32);
                    }
                    finally
                    {
                        // Released in finally with the full frame count, so the buffer is returned
                        // even if writing to stdout throws.
                        captureClient.ReleaseBuffer(framesAvailable);
                    }
                }

                // Flushed once per drain, so each batch reaches the reader promptly without a
                // flush per chunk.
                output.Flush();
            }
        }
        finally
        {
            try { output.Flush(); } catch { }
            CloseHandle(eventHandle);
            Marshal.ReleaseComObject(captureClient);
        }
    }

    /// <summary>
    /// Returns an empty array for null or empty input and for any format other than 32-bit float or
    /// 16-bit integer; trailing bytes that do not fill a whole sample are dropped by the integer
    /// division.
    /// </summary>
    private static float[] ToFloat32(byte[] raw, int bits, bool isFloat)
    {
        if (raw == null || raw.Length == 0)
        {
            return new float[0];
        }

        if (isFloat && bits == 32)
        {
            float[] result = new float[raw.Length / 4];
            Buffer.BlockCopy(raw, 0, result, 0, result.Length * 4);
            return result;
        }

        if (bits == 16)
        {
            int samples = raw.Length / 2;
            float[] result = new float[samples];
            for (int i = 0; i < samples; i++)
            {
                short s = BitConverter.ToInt16(raw, i * 2);
                // Dividing by 32768 maps -32768 to exactly -1.0 and 32767 to about 0.99997.
                result[i] = s / 32768.0f;
            }
            return result;
        }

        return new float[0];
    }

    private static WaveFormatEx CreateWaveFormat(int tag, uint sampleRate, ushort channels, ushort bits)
    {
        // Example: 2 channels at 16 bits gives 4 and an average of 44100 × 4 = 176400 bytes per
        // second; 2 channels at 32 bits gives 8 and 384000 bytes per second at 48 kHz.
        ushort blockAlign = (ushort)(channels * (bits / 8));
        WaveFormatEx format = new WaveFormatEx();
        format.wFormatTag = (ushort)tag;
        format.nChannels = channels;
        format.nSamplesPerSec = sampleRate;
        format.nAvgBytesPerSec = sampleRate * blockAlign;
        format.nBlockAlign = blockAlign;
        format.wBitsPerSample = bits;
        format.cbSize = 0;
        return format;
    }

    /// <summary>
    /// Returns 0 if the handle has no owning process. Otherwise it returns the owner's id, unless
    /// the owner is the frame host process; in that case it returns the first child window owned by
    /// a different process, or the frame host's id if no such child exists.
    /// </summary>
    private static uint ResolvePid(IntPtr hwnd)
    {
        uint pid;
        GetWindowThreadProcessId(hwnd, out pid);
        if (pid == 0)
        {
            return 0;
        }

        string name = SafeProcessName(pid);
        // ProcessName has no extension; a lookup failure yields "", which never matches, so the
        // window owner's pid is returned.
        if (!string.Equals(name, "ApplicationFrameHost", StringComparison.OrdinalIgnoreCase))
        {
            return pid;
        }

        // UWP: the frame host window holds a child window owned by the app's own process.
        uint childPid = 0;
        EnumChildWindows(hwnd, delegate(IntPtr child, IntPtr lParam)
        {
            uint cpid;
            GetWindowThreadProcessId(child, out cpid);
            // Returning false stops enumeration, so the first child owned by a different process
            // wins.
            if (cpid != 0 && cpid != pid)
            {
                childPid = cpid;
                return false;
            }
            return true;
        }, IntPtr.Zero);

        return childPid != 0 ? childPid : pid;
    }

    /// <summary>
    /// Any failure, such as a process that has exited or cannot be queried, yields an empty string;
    /// the result is used only for logging and the frame host check.
    /// </summary>
    private static string SafeProcessName(uint pid)
    {
        try
        {
            using (Process p = Process.GetProcessById((int)pid))
            {
                return p.ProcessName ?? "";
            }
        }
        catch
        {
            return "";
        }
    }
}
