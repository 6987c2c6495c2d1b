/*
 * Sends messages to the app from a background task that drains a thread-safe queue in order.
 * QueueMessage may be called from any thread, but nothing goes out until Start runs the task. A
 * message that asks for a forced start, when no app process is found, launches the app with the
 * message through IAppController. Any other message is written as one line to the pipe if it is
 * connected, and is dropped otherwise. Dispose completes the queue, which ends the consuming loop
 * once the queue is empty, and closes the writer.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text;
using DeepL.NativeMessagingHost.Common;
using DeepL.NativeMessagingHost.Utils;
using DeepL.NativeMessagingHost.Logging;

namespace DeepL.NativeMessagingHost.App;

internal sealed class AppMessageSender : IAppMessageSender, IDisposable, ITransient
{
    private readonly NamedPipeClientStream pipeClient;
    private readonly IAppController appController;
    private readonly ILogger logger;
    private readonly CancellationToken cancellationToken;
    private readonly StreamWriter writer;
    /// <summary>
    /// Unbounded and first-in first-out, so messages reach the app in the order they were queued.
    /// </summary>
    private readonly BlockingCollection<AppMessage> messagesToSend = [];
    private readonly Task sendingTask;

    public AppMessageSender(NamedPipeClientStream pipeClient,
                            CancellationToken cancellationToken,
                            IAppController appController,
                            ILogger logger)
    {
        this.pipeClient = pipeClient;
        this.appController = appController;
        this.logger = logger;
        this.cancellationToken = cancellationToken;
        // Same encoding as the reader side; leaveOpen keeps the pipe open when the writer is
        // closed.
        writer = new(this.pipeClient, new UTF8Encoding(false), bufferSize: 65536, leaveOpen: true)
        {
            NewLine = Environment.NewLine // Messages contain '\n' - hence switch from '\n' to '\r\n' as the line feed
        };
        // Created cold, so SendMessages only begins once Start is called.
        sendingTask = new Task(SendMessages, this.cancellationToken);
    }

    public void Start()
    {
        sendingTask.Start();
        logger.Info("[APP-SEND] Start AppMessageSender task");
    }

    private void SendMessages()
    {
        logger.Info("[APP-SEND] Start sending app messages");
        try
        {
            logger.Info("[APP-SEND] Beginning consume of message queue");
            // Blocks until a message arrives or adding is completed; cancelling the token makes it
            // throw OperationCanceledException.
            foreach (AppMessage appMessage in messagesToSend.GetConsumingEnumerable(cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                logger.Info("[APP-SEND] Start sending queued app message with length {Length}", appMessage.Message.Length);
                SendMessage(appMessage);
            }
        }
        catch (OperationCanceledException)
        {
            logger.Info("[APP-SEND] Sending app messages cancelled");
        }
        catch (Exception e)
        {
            logger.Info("[APP-SEND] Exception while sending app messages: {Exception} ", e);
        }
        finally
        {
            logger.Info("[APP-SEND] Stop sending app messages");
        }
    }

    private void SendMessage(AppMessage messageToSend)
    {
        try
        {
            // IsForceAppStart parses the message as JSON, so a message that is not valid JSON
            // throws here and is logged and dropped by the catch below. A message without meta
            // counts as not forced.
            if (messageToSend.IsForceAppStart && !appController.IsAppRunning)
            {
                logger.Info("[APP-SEND] App is not running and app start flag is set. Send app message via app start and CLI");
                appController.StartAppWithMessage(messageToSend.Message);
            }
            else if (pipeClient.IsConnected)
            {
                logger.Info("[APP-SEND] Send app message via IPC");
                SendMessageViaIpc(messageToSend);
            }
            else
            {
                logger.Info("[APP-SEND] App message discarded since app is not connected/not running");
            }
        }
        catch (OperationCanceledException)
        {
            // Rethrown so cancellation ends the loop in SendMessages instead of being logged as
            // one failed message.
            throw;
        }
        catch (Exception e)
        {
            logger.Error("[APP-SEND] Exception while sending app message: {Exception}", e);
        }
    }

    private void SendMessageViaIpc(AppMessage messageToSend)
    {
        // If Dispose closed the writer during the write, the ObjectDisposedException is swallowed
        // and this message is lost.
        try
        {
            writer.WriteLine(messageToSend.Message);
            // Flushing pushes each message through the 64 KiB buffer at once, so the app does not
            // wait for further output.
            writer.Flush();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    public void QueueMessage(string message)
    {
        // Messages queued after Dispose are dropped without an error, also when Dispose comes
        // between the check and the Add.
        if (!messagesToSend.IsAddingCompleted)
        {
            logger.Info("[APP-SEND] Queue app message of length {Length}", message.Length);
            try
            {
                // A cancelled token makes Add throw OperationCanceledException, which is not
                // caught here and reaches the caller.
                messagesToSend.Add(new(message), cancellationToken);
            }
            catch (InvalidOperationException)
            {
            }
        }
    }

    public void Dispose()
    {
        // Completing the queue first stops new messages from being added before the writer is
        // closed.
        messagesToSend.CompleteAdding();
        writer.Close();
        writer.Dispose();
    }
}
