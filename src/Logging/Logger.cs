using DeepL.NativeMessagingHost.Common;
using Serilog;

namespace DeepL.NativeMessagingHost.Logging;

/// <summary>
/// Logs to NativeMessagingHost.log in the temp folder, never to standard output, which carries the
/// extension's frames.
/// </summary>
internal sealed class Logger : ILogger, IContainerInstance
{
    public Logger()
    {
        Log.Logger = new LoggerConfiguration()
            .WriteTo.File(Path.Combine(Path.GetTempPath(), "NativeMessagingHost.log"), shared: true)
            .CreateLogger();
    }

    public void Info(string template, params object?[] args) => Log.Information(template, args);

    public void Error(string template, params object?[] args) => Log.Error(template, args);

    public void CloseAndFlush() => Log.CloseAndFlush();
}
