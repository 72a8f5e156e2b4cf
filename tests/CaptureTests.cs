/*
 * Runs the built AppAudioCapture.exe as a child process under mono and checks its stderr, exit
 * code and binary stdout. The child gets three environment settings: a library search path, a WAV
 * file that Wav writes, and a "windows" file that some tests write. Run parses stdout as a
 * four-byte magic, four uint32 header fields, then chunks of 32-bit floats, each chunk led by its
 * byte count. Each test instance owns a temp directory and a list of started processes, and
 * Dispose kills those processes and deletes the directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

/// <summary>
/// Runs the built AppAudioCapture.exe under mono as a user would, with the stand-ins from stubs/
/// in place of Windows: the audio that a target process plays is a WAV file that the test writes,
/// and the desktop's windows are a file that the test writes.
/// </summary>
public sealed class CaptureTests : IDisposable
{
    /// <summary>
    /// Walks up from the test binary's directory to the first folder holding stubs/Makefile.
    /// </summary>
    private static readonly string Root = FindRoot(AppContext.BaseDirectory);
    /// <summary>
    /// One stereo frame, left 1000 and right -1000, expected back as ±1000/32768 (about ±0.0305).
    /// </summary>
    private static readonly short[] Tone = { 1000, -1000 };
    private readonly string dir = Directory.CreateTempSubdirectory("capture").FullName;
    private readonly List<Process> targets = new List<Process>();

    private sealed record Result(string Magic, uint[] Header, List<float> Samples, string Stderr, int ExitCode, long BytesAfter);

    [Theory]
    [InlineData("")]
    [InlineData("--pid x")]
    [InlineData("--hwnd 9999")]
    public void NoTargetIsAUsageError(string args)
    {
        // Passing zero wanted samples makes Run skip reading stdout, so only stderr and the exit
        // code are checked.
        Result result = Run(args, Wav(1, 44100, Tone), 0);

        Assert.Contains("AppAudioCapture: provide --hwnd <id> or --pid <id>.", result.Stderr);
        Assert.Equal(2, result.ExitCode);
    }

    [Fact]
    public void CapturesPidAsFloatWithSilenceUntilStdinCloses()
    {
        // 882 zero shorts are 441 silent frames, 10 ms at 44100 Hz, followed by the extremes
        // -32768 and 32767, which scale to -1 and about 0.99997.
        short[] samples = new short[441 * 2].Concat(new short[] { -32768, 32767 }).ToArray();

        Result result = Run("--pid " + StartTarget("/bin/sleep").Id, Wav(1, 44100, samples), samples.Length);

        Assert.Equal("VCAC", result.Magic);
        Assert.Equal(new uint[] { 1, 44100, 2, 1 }, result.Header);
        Assert.Equal(samples.Select(s => s / 32768f), result.Samples);
        // Once stdin closes, no bytes may follow the last chunk Run consumed.
        Assert.Equal(0, result.BytesAfter);
        Assert.Equal(0, result.ExitCode);
    }

    [Fact]
    public void Captures48kFloatBitForBit()
    {
        // The values are compared as raw bits, so the denormal float.Epsilon and -1.5, which lies
        // outside [-1, 1], must come through unchanged.
        float[] samples = { 0.25f, -1.5f, 1e-7f, float.Epsilon };

        Result result = Run("--pid " + StartTarget("/bin/sleep").Id, Wav(3, 48000, samples), samples.Length);

        Assert.Equal(new uint[] { 1, 48000, 2, 1 }, result.Header);
        Assert.Equal(samples.Select(BitConverter.SingleToInt32Bits), result.Samples.Select(BitConverter.SingleToInt32Bits));
    }

    [Fact]
    public void Captures48k16BitPcm()
    {
        Result result = Run("--pid " + StartTarget("/bin/sleep").Id, Wav(1, 48000, Tone), Tone.Length);

        Assert.Equal(new uint[] { 1, 48000, 2, 1 }, result.Header);
        Assert.Equal(Tone.Select(s => s / 32768f), result.Samples);
    }

    [Fact]
    public void UnknownPidFailsToStartLoopback()
    {
        Result result = Run("--pid 999999999", Wav(1, 44100, Tone), 0);

        Assert.Contains("AppAudioCapture: Could not start process loopback for pid 999999999.", result.Stderr);
        Assert.DoesNotContain("Unhandled", result.Stderr);
        Assert.Equal(1, result.ExitCode);
    }

    [Theory]
    [InlineData("1A2B")]
    [InlineData("6699")]
    public void CapturesTheAudioOfTheWindowsOwner(string hwnd)
    {
        Process owner = StartTarget("/bin/sleep");
        // Each line gives a window id in hex, its owner pid and a parent id, with 0 for none. Both
        // InlineData forms must name this window because 0x1A2B is 6699, the decimal form the log
        // prints.
        File.WriteAllText(Path.Combine(dir, "windows"), "1A2B " + owner.Id + " 0\n");

        Result result = Run("--hwnd " + hwnd, Wav(1, 44100, Tone), Tone.Length);

        Assert.Contains("AppAudioCapture: hwnd=6699 pid=" + owner.Id + " name=sleep", result.Stderr);
        Assert.Equal("VCAC", result.Magic);
        Assert.Equal(Tone.Select(s => s / 32768f), result.Samples);
    }

    [Fact]
    public void ApplicationFrameHostGivesItsFirstDescendantOwnedByAnotherProcess()
    {
        string frameHost = Path.Combine(dir, "ApplicationFrameHost");
        File.Copy("/bin/sleep", frameHost);
        Process frame = StartTarget(frameHost), app = StartTarget("/bin/sleep"), other = StartTarget("/bin/sleep");
        // AF1 and AF2 lie beneath AF0 through the frame host's own AF1, and AF3 is a direct child
        // owned by a third process.
        File.WriteAllText(Path.Combine(dir, "windows"),
            $"AF0 {frame.Id} 0\nAF1 {frame.Id} AF0\nAF2 {app.Id} AF1\nAF3 {other.Id} AF0\n");

        Result result = Run("--hwnd AF0", Wav(1, 44100, Tone), Tone.Length);

        // The log keeps the requested window, 0xAF0 = 2800, but names the pid of app, which owns
        // AF2, rather than frame or other.
        Assert.Contains("hwnd=2800 pid=" + app.Id + " name=sleep", result.Stderr);
    }

    [Fact]
    public void PidWinsOverHwnd()
    {
        Process chosen = StartTarget("/bin/sleep"), owner = StartTarget("/bin/sleep");
        File.WriteAllText(Path.Combine(dir, "windows"), "1A2B " + owner.Id + " 0\n");

        Result result = Run("--hwnd 1A2B --pid " + chosen.Id, Wav(1, 44100, Tone), Tone.Length);

        Assert.Contains("hwnd=6699 pid=" + chosen.Id + " ", result.Stderr);
    }

    public void Dispose()
    {
        foreach (Process target in targets)
        {
            target.Kill();
            target.Dispose();
        }
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// Runs the program, reads the header and chunks until it holds the wanted samples, then
    /// closes stdin and waits for the exit.
    /// </summary>
    private Result Run(string args, string wav, int wanted)
    {
        var info = new ProcessStartInfo("mono", Path.Combine(Root, "src/bin/Debug/net48/AppAudioCapture.exe") + " " + args)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // The stubs directory comes first in the native library search path.
        info.Environment["LD_LIBRARY_PATH"] = Path.Combine(Root, "stubs");
        info.Environment["STANDIN_AUDIO"] = wav;
        info.Environment["STANDIN_WINDOWS"] = Path.Combine(dir, "windows");
        using Process program = Process.Start(info)!;
        // Kills the child after 30 s so that a blocked read cannot hang the test, and ignores the
        // exception raised if the child has already exited.
        using var watchdog = new Timer(_ => { try { program.Kill(); } catch (InvalidOperationException) { } }, null, 30000, Timeout.Infinite);
        // Stderr is drained in the background so the child cannot stall on a full stderr pipe
        // while stdout is being read.
        var stderr = program.StandardError.ReadToEndAsync();
        var stdout = new BinaryReader(program.StandardOutput.BaseStream);

        string magic = "";
        uint[] header = Array.Empty<uint>();
        var samples = new List<float>();
        if (wanted > 0)
        {
            magic = Encoding.ASCII.GetString(stdout.ReadBytes(4));
            header = Enumerable.Range(0, 4).Select(_ => stdout.ReadUInt32()).ToArray();
            while (samples.Count < wanted)
            {
                // Each chunk's length is in bytes, so bytes / 4 floats follow it.
                uint bytes = stdout.ReadUInt32();
                for (uint i = 0; i < bytes / 4; i++)
                {
                    samples.Add(stdout.ReadSingle());
                }
            }
        }
        // Closing stdin tells the program to stop. Whatever it writes afterwards is drained into
        // rest, so BytesAfter counts any trailing output.
        program.StandardInput.Close();
        var rest = new MemoryStream();
        stdout.BaseStream.CopyTo(rest);
        program.WaitForExit();
        return new Result(magic, header, samples, stderr.Result, program.ExitCode, rest.Length);
    }

    /// <summary>Writes a stereo WAV file of the given format tag (1 PCM, 3 IEEE float).</summary>
    private string Wav(short tag, int rate, Array samples)
    {
        byte[] data = new byte[Buffer.ByteLength(samples)];
        Buffer.BlockCopy(samples, 0, data, 0, data.Length);
        // Bits per sample come from the array's element size: 16 for short[] and 32 for float[].
        short bits = (short)(data.Length / samples.Length * 8);
        string path = Path.Combine(dir, "audio.wav");
        using var writer = new BinaryWriter(File.Create(path));
        writer.Write(Encoding.ASCII.GetBytes("RIFF"));
        // The RIFF size covers everything after its first 8 bytes: 36 bytes of header plus the
        // data.
        writer.Write(36 + data.Length);
        writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        writer.Write(16);
        writer.Write(tag);
        writer.Write((short)2);
        writer.Write(rate);
        // The byte rate is rate × 2 channels × bits / 8, for example 44100 × 16 / 4 = 176400. The
        // block align that follows is 4 bytes for 16-bit stereo.
        writer.Write(rate * bits / 4);
        writer.Write((short)(bits / 4));
        writer.Write(bits);
        writer.Write(Encoding.ASCII.GetBytes("data"));
        writer.Write(data.Length);
        writer.Write(data);
        return path;
    }

    private Process StartTarget(string program)
    {
        // The "60" argument keeps /bin/sleep alive for a minute, and the process is recorded so
        // Dispose can kill it.
        Process target = Process.Start(program, "60");
        targets.Add(target);
        return target;
    }

    private static string FindRoot(string from)
    {
        while (!File.Exists(Path.Combine(from, "stubs", "Makefile")))
        {
            // BaseDirectory ends with a slash, and without the trim GetDirectoryName would only
            // strip that slash and the loop would never move up.
            from = Path.GetDirectoryName(from.TrimEnd('/'))!;
        }
        return from;
    }
}
