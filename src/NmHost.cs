/*
 * Relays messages both ways: each browser-extension message is queued for the app, and each app
 * message is queued for the extension. Run subscribes both relays before starting either side. It
 * then blocks until the extension receiver finishes, and in every case stops both sides and
 * flushes the log. Stop, called from another thread, completes the extension connection; the wait
 * then throws OperationCanceledException and the run ends as cancelled.
 */
using System.Reactive.Linq;
using System.Reflection;
using DeepL.NativeMessagingHost.App;
using DeepL.NativeMessagingHost.BrExt;
using DeepL.NativeMessagingHost.Common;
using DeepL.NativeMessagingHost.Logging;

namespace DeepL.NativeMessagingHost;

internal sealed class NmHost : INmHost, IContainerInstance
{
    public required ILogger Logger { get; init; }

    public required IHostToBrExtConnection HostToBrExtConnection { get; init; }

    public required IHostToAppCommunication HostToAppCommunication { get; init; }

    public void Run(string[] args)
    {
        // An assembly without a version logs an empty string.
        string version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? string.Empty;
        Logger.Info("=== Begin DeepL.NativeMessagingHost Version '{Version}' ===", version);
        Logger.Info("=== Arguments: '{Arguments}' === ", string.Join(" ", args));
        using IDisposable browserExtensionMessageDisposable = HostToBrExtConnection.ObserveReceivedMessages.Subscribe(ProcessBrExtMessage);
        using IDisposable appMessageDisposable = HostToAppCommunication.ObserveReceivedMessages.Subscribe(ProcessAppMessage);
        try
        {
            HostToBrExtConnection.Start();
            HostToAppCommunication.Start();
            // Only the extension side is waited on, so the run ends when standard input ends or
            // Complete is called.
            HostToBrExtConnection.WaitForCompletion();
        }
        catch (OperationCanceledException)
        {
            Logger.Info("Run cancelled");
        }
        catch (Exception e)
        {
            Logger.Error("Exception in run: {Exception}", e);
        }
        finally
        {
            Logger.Info("=== Stop DeepL.NativeMessagingHost ===");
            // Both sides are stopped even after an exception, and the log is flushed last so these
            // stop messages are written too.
            HostToAppCommunication.Stop();
            HostToBrExtConnection.Stop();
            Logger.CloseAndFlush();
        }
    }

    public void Stop() => HostToBrExtConnection.Complete();

    private void ProcessBrExtMessage(string message)
    {
        try
        {
            // Runs on the thread that publishes the message; errors are logged here instead of
            // being thrown back into the publishing side.
            HostToAppCommunication.QueueMessage(message);
        }
        catch(Exception e)
        {
            Logger.Error("Exception in processing browser extension message: {Exception}", e);
        }
    }

    private void ProcessAppMessage(string message)
    {
        try
        {
            HostToBrExtConnection.QueueMessage(message);
        }
        catch (Exception e)
        {
            Logger.Error("Exception in processing app message: {Exception}", e);
        }
    }
}
