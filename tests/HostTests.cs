/*
 * End-to-end tests that start the built host as its own process through HostProcess, play the
 * extension on its stdin and stdout, and play the app on the named pipe. Most tests serve the
 * pipe, wait for the host to connect, then check what crosses in one direction. The others use the
 * log file to know when the host has started both sides, then check the fake 0install launch and
 * shutdown.
 */
using System.Diagnostics;
using System.Text;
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
        // A JSON string literal with surrounding spaces must arrive unescaped, the same as the
        // first frame.
        host.WriteFrame("""  "{\"action\":\"a\"}" """);
        // The empty frame must yield no line, since the third line read is the "b" message.
        host.WriteFrame("");
        host.WriteFrame("""{"action":"b"}""");

        Assert.Equal("""{"action":"a"}""", await fromHost.ReadLineAsync().WaitAsync(HostProcess.Timeout));
        Assert.Equal("""{"action":"a"}""", await fromHost.ReadLineAsync().WaitAsync(HostProcess.Timeout));
        Assert.Equal("""{"action":"b"}""", await fromHost.ReadLineAsync().WaitAsync(HostProcess.Timeout));
    }

    [Fact]
    public async Task AppLinesReachTheExtensionAsWholeFrames()
    {
        using var app = HostProcess.ServeApp();
        using HostProcess host = new();
        await app.WaitForConnectionAsync().WaitAsync(HostProcess.Timeout);

        // The blank line must be skipped, the carriage return dropped, and the multi-byte UTF-8
        // characters kept whole in the frame.
        app.Write(Encoding.UTF8.GetBytes("{\"a\":1}\n\n{\"b\":\"Größe\"}\r\n{\"c\":3}\n"));

        Assert.Equal("""{"a":1}""", Encoding.UTF8.GetString(await host.ReadFrameAsync()));
        Assert.Equal("""{"b":"Größe"}""", Encoding.UTF8.GetString(await host.ReadFrameAsync()));
        Assert.Equal("""{"c":3}""", Encoding.UTF8.GetString(await host.ReadFrameAsync()));
    }

    [Fact]
    public async Task HostReconnectsWhenTheAppServesThePipeAgain()
    {
        using HostProcess host = new();
        // Disposing the first server right after it connects breaks the pipe, so the host must
        // connect to the second server on its own.
        using (var firstApp = HostProcess.ServeApp())
        {
            await firstApp.WaitForConnectionAsync().WaitAsync(HostProcess.Timeout);
        }
        using var app = HostProcess.ServeApp();
        await app.WaitForConnectionAsync().WaitAsync(HostProcess.Timeout);
        using StreamReader fromHost = new(app);
        using StreamWriter toHost = new(app) { AutoFlush = true };

        host.WriteFrame("""{"action":"again"}""");
        Assert.Equal("""{"action":"again"}""", await fromHost.ReadLineAsync().WaitAsync(HostProcess.Timeout));
        toHost.WriteLine("""{"reply":1}""");
        Assert.Equal("""{"reply":1}""", Encoding.UTF8.GetString(await host.ReadFrameAsync()));
    }

    [Fact]
    public async Task ForceAppStartRunsTheAppThroughZeroInstallWithTheMessageFile()
    {
        string bin = Directory.CreateTempSubdirectory().FullName;
        string record = Path.Combine(bin, "record");
        // The fake launcher appends each argument it gets as one line of the record file; putting
        // its folder first on PATH makes the host find it.
        File.WriteAllText(Path.Combine(bin, "0install"), $"#!/bin/sh\nprintf '%s\\n' \"$@\" >> {record}\n");
        File.SetUnixFileMode(Path.Combine(bin, "0install"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        using HostProcess host = new(bin);
        // The host is now waiting with no app on the pipe.
        await host.WaitForLogAsync("[APP] Waiting for app connection");

        // Without forceAppStart this frame finds no app, so the host discards it, which is checked
        // in the log below.
        host.WriteFrame("""{"meta":{"messageId":"1"},"action":"dropped"}""");
        host.WriteFrame("""{"meta":{"messageId":"2","forceAppStart":true},"action":"start"}""");

        using CancellationTokenSource timeout = new(HostProcess.Timeout);
        while (!File.Exists(record) || File.ReadAllLines(record).Length < 3)
        {
            await Task.Delay(100, timeout.Token);
        }
        string[] arguments = File.ReadAllLines(record);
        Assert.Equal(["run", "https://appdownload.example/windows/0install/app.xml"], arguments[..2]);
        Assert.StartsWith("--message=", arguments[2]);
        Assert.Equal("""{"meta":{"messageId":"2","forceAppStart":true},"action":"start"}""",
            File.ReadAllText(Path.Combine(Path.GetTempPath(), arguments[2]["--message=".Length..])));
        // Exactly three lines means one launch with no further arguments, so the discarded frame
        // started nothing.
        Assert.Equal(3, arguments.Length);
        Assert.Contains("App message discarded", host.ReadLog());
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task ClosingStdinOrCtrlCEndsTheHostCleanly(bool ctrlC)
    {
        using HostProcess host = new();
        // Ctrl+C is handled once the host has started both sides.
        await host.WaitForLogAsync("[APP] Waiting for app connection");

        if (ctrlC)
        {
            // SIGINT reaches .NET as Console.CancelKeyPress, which cancels the kill and stops the
            // host.
            Process.Start("kill", $"-INT {host.Process.Id}").WaitForExit();
        }
        else
        {
            host.Process.StandardInput.Close();
        }

        Assert.Equal(0, host.WaitForExit());
        string log = host.ReadLog();
        // Both markers must exist with Begin first: a missing marker gives -1 and fails the range.
        Assert.InRange(log.IndexOf("=== Begin"), 0, log.IndexOf("=== Stop"));
    }
}
