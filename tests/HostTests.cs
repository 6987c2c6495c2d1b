using System.Diagnostics;
using Xunit;

namespace DeepL.NativeMessagingHost.Tests;

public class HostTests
{
    [Fact]
    public async Task ExtensionFramesReachTheAppAsOneLineEach()
    {
        using var app = HostProcess.ServeApp();
        using HostProcess host = new();
        await app.WaitForConnectionAsync().WaitAsync(HostProcess.Timeout);
        using StreamReader fromHost = new(app);

        host.WriteFrame("""{"action":"a"}""");
        host.WriteFrame("""  "{\"action\":\"a\"}" """);
        host.WriteFrame("");
        host.WriteFrame("""{"action":"b"}""");

        Assert.Equal("""{"action":"a"}""", await fromHost.ReadLineAsync().WaitAsync(HostProcess.Timeout));
        Assert.Equal("""{"action":"a"}""", await fromHost.ReadLineAsync().WaitAsync(HostProcess.Timeout));
        Assert.Equal("""{"action":"b"}""", await fromHost.ReadLineAsync().WaitAsync(HostProcess.Timeout));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task ClosingStdinOrCtrlCEndsTheHostCleanly(bool ctrlC)
    {
        using HostProcess host = new();
        // Ctrl+C is handled once the host has begun.
        while (!host.ReadLog().Contains("=== Begin"))
        {
            await Task.Delay(100);
        }

        if (ctrlC)
        {
            Process.Start("kill", $"-INT {host.Process.Id}").WaitForExit();
        }
        else
        {
            host.Process.StandardInput.Close();
        }

        Assert.Equal(0, host.WaitForExit());
        string log = host.ReadLog();
        Assert.InRange(log.IndexOf("=== Begin"), 0, log.IndexOf("=== Stop"));
    }
}
