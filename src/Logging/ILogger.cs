namespace DeepL.NativeMessagingHost.Logging;

/// <summary>
/// Writes the host's log; templates name their values in braces, as in "{Length}".
/// </summary>
public interface ILogger
{
    public void Info(string template, params object?[] args);
    public void Error(string template, params object?[] args);
    public void CloseAndFlush();
}
