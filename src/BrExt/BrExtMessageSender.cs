/*
 * Sends messages to the browser extension over standard output from a background task that drains
 * a thread-safe queue in order. Each message is unescaped and encoded as UTF-8. It is then written
 * as a four-byte little-endian length followed by the bytes, and flushed. QueueMessage may be
 * called from any thread, StartSending starts the task, and Dispose both completes the queue and
 * cancels.
 */
using System.Collections.Concurrent;
using DeepL.NativeMessagingHost.Common;
using DeepL.NativeMessagingHost.Logging;

namespace DeepL.NativeMessagingHost.BrExt;

internal sealed class BrExtMessageSender : IBrExtMessageSender, IDisposable, IContainerInstance
{
    private readonly CancellationTokenSource cancellationTokenSource = new();
    private readonly CancellationToken cancellationToken;
    private readonly BlockingCollection<string> messagesToSend = [];
    private readonly Task sendingTask;
    public required ILogger Logger { get; init; }

    public BrExtMessageSender()
    {
        cancellationToken = cancellationTokenSource.Token;
        sendingTask = new Task(SendMessages, cancellationToken);
    }

    public void StartSending() => sendingTask.Start();

    private void SendMessages()
    {
        Logger.Info("[BREXT-SEND] Start sending browser extension messages");
        try
        {
            // No token is passed, so this waits until a message arrives or adding is completed;
            // cancellation is seen only by the per-message check.
            foreach (string message in messagesToSend.GetConsumingEnumerable())
            {
                cancellationToken.ThrowIfCancellationRequested();
                SendMessage(message);
            }
        }
        catch (OperationCanceledException)
        {
            Logger.Info("[BREXT-SEND] Sending for browser extension messages cancelled");
        }
        catch (EndOfStreamException)
        {
            Logger.Info("[BREXT-SEND] Sending for browser extension messages ended");
        }
        catch (Exception e)
        {
            Logger.Error("[BREXT-SEND] Exception while sending browser extension messages: {Exception}", e);
        }
        finally
        {
            Logger.Info("[BREXT-SEND] Stop sending browser extension messages");
        }
    }

    public void QueueMessage(string message)
    {
        if (!messagesToSend.IsAddingCompleted)
        {
            Logger.Info("[BREXT-SEND] Queue browser extension message of length {Length}", message.Length);
            // Once the source is cancelled, Add throws OperationCanceledException back to the
            // caller.
            messagesToSend.Add(message, cancellationToken);
        }
    }

    private void SendMessage(string message)
    {
        try
        {
            string cleanedMessage = message.Unescape();
            Logger.Info("[BREXT-SEND] Send browser extension message of length {Length} (cleaned: {CLength})", message.Length, cleanedMessage.Length);
            byte[] outputBuffer = System.Text.Encoding.UTF8.GetBytes(cleanedMessage);
            Stream nativeMessagingStdOut = Console.OpenStandardOutput();
            // The length is written low byte first, so the prefix is little-endian on any machine:
            // 300 bytes (0x012C) go out as 2C 01 00 00.
            nativeMessagingStdOut.WriteByte((byte)((outputBuffer.Length >> 0) & 0xFF));
            nativeMessagingStdOut.WriteByte((byte)((outputBuffer.Length >> 8) & 0xFF));
            nativeMessagingStdOut.WriteByte((byte)((outputBuffer.Length >> 16) & 0xFF));
            nativeMessagingStdOut.WriteByte((byte)((outputBuffer.Length >> 24) & 0xFF));
            nativeMessagingStdOut.Write(outputBuffer, 0, outputBuffer.Length);
            // Flushed for each message so the extension receives it without waiting for more
            // output.
            nativeMessagingStdOut.Flush();
        }
        catch (Exception e)
        {
            // A failed write is logged and only that message is lost; the loop goes on.
            Logger.Error("[BREXT-SEND] Exception while sending browser extension message: {Exception}", e);
        }

    }

    public void Dispose()
    {
        // Completing ends the consuming loop once the queue is empty, but the cancel makes the
        // next per-message check throw, so messages still queued are not sent.
        messagesToSend.CompleteAdding();
        cancellationTokenSource.Cancel();
        cancellationTokenSource.Dispose();
    }
}
