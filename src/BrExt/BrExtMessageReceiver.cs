/*
 * Reads browser-extension messages from standard input on a background task and republishes each
 * non-blank one, after Unescape, through the subject behind ObserveReceivedMessages. Each message
 * is a four-byte length followed by that many UTF-8 bytes. Listening ends at end of input, on
 * cancellation through Complete or Dispose, or on an unexpected error, and WaitForCompletion
 * blocks on that task. Subscribers receive messages on the listening task's thread.
 */
using System.Reactive.Linq;
using System.Reactive.Subjects;
using DeepL.NativeMessagingHost.Common;
using DeepL.NativeMessagingHost.Logging;

namespace DeepL.NativeMessagingHost.BrExt;

internal sealed class BrExtMessageReceiver : IBrExtMessageReceiver, IDisposable, IContainerInstance
{
    /// <summary>
    /// Subject delivers each message synchronously to the subscribers present at that moment and
    /// keeps nothing, so messages that arrive before any subscription are lost.
    /// </summary>
    private readonly Subject<string> messages = new();
    private readonly CancellationTokenSource cancellationTokenSource = new();
    private readonly CancellationToken cancellationToken;
    private readonly Task listeningTask;
    public required ILogger Logger { get; init; }

    public IObservable<string> ObserveReceivedMessages => messages.AsObservable();

    public BrExtMessageReceiver()
    {
        cancellationToken = cancellationTokenSource.Token;
        // Created cold; the token only keeps the task from running if it is cancelled before
        // StartListening.
        listeningTask = new Task(ListenForMessages, cancellationToken);
    }

    public void StartListening() => listeningTask.Start();

    private void ListenForMessages()
    {
        try
        {
            Logger.Info("[BREXT-READ] Start listening for browser extension messages");
            while (true)
            {
                // Read errors other than end of input come back as an empty string, which
                // ProcessMessage skips, so the loop goes on to the next message.
                string? message = ReadNextMessageFromConsole();
                if (message == null)
                {
                    break;
                }
                ProcessMessage(message);
            }
        }
        catch (OperationCanceledException)
        {
            Logger.Info("[BREXT-READ] Listening for browser extension messages cancelled");
        }
        catch (EndOfStreamException)
        {
            Logger.Info("[BREXT-READ] Listening for browser extension messages ended");
        }
        catch (Exception e)
        {
            Logger.Error("[BREXT-READ] Exception while listening for browser extension messages: {Exception}", e);
        }
        finally
        {
            Logger.Info("[BREXT-READ] Stopped listening for browser extension messages");
        }
    }

    private string? ReadNextMessageFromConsole()
    {
        try
        {
            Logger.Info("[BREXT-READ] Waiting for next browser extension message");
            // A new standard-input stream is opened for each message and disposed after it by
            // using.
            using var inputStream = Console.OpenStandardInput();
            byte[] lengthBuffer = new byte[4];
            // ReadExactly throws EndOfStreamException if input closes before all four bytes
            // arrive, and that ends listening.
            inputStream.ReadExactly(lengthBuffer);
            // The prefix is read in the machine's byte order: on a little-endian machine the bytes
            // 05 00 00 00 give 5, and exactly 5 bytes are then read as the message.
            int messageLength = BitConverter.ToInt32(lengthBuffer, 0);
            // A negative length makes this allocation throw; the general catch below logs it and
            // turns it into an empty message.
            byte[] buffer = new byte[messageLength];
            inputStream.ReadExactly(buffer);
            return System.Text.Encoding.UTF8.GetString(buffer);
        }
        catch(EndOfStreamException)
        {
            // Rethrown past the general catch so end of input stops the loop instead of passing as
            // an empty message.
            throw;
        }
        catch (Exception e)
        {
            Logger.Error("[BREXT-READ] Exception while reading browser extension message: {Exception}", e);
            return string.Empty;
        }
    }


    private void ProcessMessage(string strMessage)
    {
        if (string.IsNullOrWhiteSpace(strMessage))
        {
            Logger.Info("[BREXT-READ] Got empty browser extension message");
            return;
        }

        // Cancellation is only checked here, around publishing. A read blocked on standard input
        // does not observe the token, so Complete takes effect once the next message arrives.
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            string cleanedMessage = strMessage.Unescape();
            Logger.Info("[BREXT-READ] Got browser extension message of length {OriginalLength} (cleaned to {CleanedLength})",
                strMessage.Length,
                cleanedMessage.Length);
            messages.OnNext(cleanedMessage);
        }
        catch (Exception e)
        {
            Logger.Error("[BREXT-READ] Exception while processing browser extension message: {Exception}", e);
        }

        // Checked again after publishing, so a cancellation made while subscribers handled the
        // message stops the loop before the next read.
        cancellationToken.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Waits with the same token that Complete cancels, so after Complete the wait throws
    /// OperationCanceledException at once instead of waiting for the task to end.
    /// </summary>
    public void WaitForCompletion() => listeningTask.Wait(cancellationTokenSource.Token);

    public void Complete() => cancellationTokenSource.Cancel();

    public void Dispose()
    {
        cancellationTokenSource.Cancel();
        cancellationTokenSource.Dispose();
    }
}
