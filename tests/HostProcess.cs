using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using Xunit;

// The tests share the app's pipe name and the log file, so they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DeepL.NativeMessagingHost.Tests;

/// <summary>
/// The built host as the browser starts it: frames go to its stdin and come from its stdout.
/// </summary>
internal sealed class HostProcess : IDisposable
{
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);
    public static readonly string LogPath = Path.Combine(Path.GetTempPath(), "NativeMessagingHost.log");

    public readonly Process Process;
    private readonly long logStart = File.Exists(LogPath) ? new FileInfo(LogPath).Length : 0;

    public HostProcess(string? pathPrefix = null)
    {
        ProcessStartInfo startInfo = new("dotnet", Path.Combine(AppContext.BaseDirectory, "NativeMessagingHost.dll"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        if (pathPrefix != null)
        {
            startInfo.Environment["PATH"] = pathPrefix + Path.PathSeparator + startInfo.Environment["PATH"];
        }
        Process = Process.Start(startInfo)!;
    }

    /// <summary>
    /// A pipe server under the name the host connects to, playing the app.
    /// </summary>
    public static NamedPipeServerStream ServeApp() =>
        new("DeepL-Windows-NmHost", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    public void WriteFrame(string message)
    {
        byte[] body = Encoding.UTF8.GetBytes(message);
        Stream stdin = Process.StandardInput.BaseStream;
        stdin.Write(BitConverter.GetBytes(body.Length));
        stdin.Write(body);
        stdin.Flush();
    }

    public async Task<byte[]> ReadFrameAsync()
    {
        Stream stdout = Process.StandardOutput.BaseStream;
        byte[] length = new byte[4];
        await stdout.ReadExactlyAsync(length).AsTask().WaitAsync(Timeout);
        byte[] body = new byte[BitConverter.ToInt32(length)];
        await stdout.ReadExactlyAsync(body).AsTask().WaitAsync(Timeout);
        return body;
    }

    /// <summary>
    /// What this host has logged so far.
    /// </summary>
    public string ReadLog()
    {
        using FileStream log = new(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        log.Position = logStart;
        return new StreamReader(log).ReadToEnd();
    }

    public async Task WaitForLogAsync(string text)
    {
        using CancellationTokenSource timeout = new(Timeout);
        while (!ReadLog().Contains(text))
        {
            await Task.Delay(100, timeout.Token);
        }
    }

    public int WaitForExit()
    {
        Assert.True(Process.WaitForExit(Timeout), "The host did not end.");
        return Process.ExitCode;
    }

    public void Dispose()
    {
        if (!Process.HasExited)
        {
            Process.Kill();
        }
        Process.Dispose();
    }
}
