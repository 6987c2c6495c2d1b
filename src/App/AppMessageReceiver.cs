/*
 * Reads line-delimited messages from the app's named pipe on a background task and passes each
 * non-empty line to HostToAppCommunication.OnMessageReceived. Nothing is read until Start runs the
 * task. The task then polls once a second until the pipe is connected, and reads line by line
 * until cancellation, end of stream or an error. End of stream disposes the pipe client and ends
 * the task, and Dispose releases only the reader.
 */
using System.IO.Pipes;
using System.Text;
using DeepL.NativeMessagingHost.Common;
using DeepL.NativeMessagingHost.Logging;

namespace DeepL.NativeMessagingHost.App;

internal sealed class AppMessageReceiver : IAppMessageReceiver, IDisposable, ITransient
{
    private readonly StreamReader reader;
    private readonly Task readingTask;
    private readonly HostToAppCommunication hostToAppCommunication;
    private readonly NamedPipeClientStream pipeClient;
    private readonly ILogger logger;
    private readonly CancellationToken cancellationToken;



    public AppMessageReceiver(HostToAppCommunication hostToAppCommunication,
                              NamedPipeClientStream pipeClient,
                              CancellationToken cancellationToken,
                              ILogger logger)
    {
        this.hostToAppCommunication = hostToAppCommunication;
        this.pipeClient = pipeClient;
        this.logger = logger;
        this.cancellationToken = cancellationToken;

        // UTF-8 with no byte order mark in either direction and a 64 KiB buffer; leaveOpen means
        // disposing the reader does not close the pipe.
        reader = new(pipeClient, new UTF8Encoding(false), detectEncodingFromByteOrderMarks: false, bufferSize: 65536, leaveOpen: true);
        readingTask = new(ReadAppMessagesAsync, cancellationToken);
    }

    /// <summary>
    /// Task.Start throws InvalidOperationException on a second call, so each receiver can be
    /// started only once.
    /// </summary>
    public void Start()
    {
        readingTask.Start();
        logger.Info("[APP-READ] Start AppMessageReceiver task");
    }

    private async void ReadAppMessagesAsync()
    {
        try
        {
            logger.Info("[APP-READ] Start reading app messages");
            while (!cancellationToken.IsCancellationRequested)
            {
                if (!pipeClient.IsConnected)
                {
                    logger.Info("[APP-READ] Wait for pipe connection");
                    // The delay takes the token, so cancellation during the wait throws
                    // OperationCanceledException and leaves through the catch below.
                    while (!pipeClient.IsConnected && !cancellationToken.IsCancellationRequested)
                    {
                        // Wait until connected - or not, if cancelled
                        await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                    }
                }
                // Also reached when the wait loop ended because of cancellation; throwing here
                // skips the read.
                cancellationToken.ThrowIfCancellationRequested();
                logger.Info("[APP-READ] Wait for next app message");
                string? message = await reader.ReadLineAsync(cancellationToken);
                // Null means the app closed the pipe; disposing it makes the pipe count as gone,
                // so HostToAppCommunication goes round its loop and waits for the app again.
                if(message == null)
                {
                    logger.Info("[APP-READ] Got null-message. End of stream.");
                    pipeClient.Dispose();
                    return;
                }
                // Null is handled above, so this only skips empty lines, which are not forwarded.
                if (string.IsNullOrEmpty(message))
                {
                    logger.Info("[APP-READ] Got empty app message");
                    continue;
                }
                logger.Info("[APP-READ] Got app message of length {Length}", message.Length);
                hostToAppCommunication.OnMessageReceived(message);
            }
        }
        catch (ObjectDisposedException)
        {
           // Running server-stream gets disposed - accept
        }
        catch (OperationCanceledException)
        {
            logger.Info("[APP-READ] Reading app messages cancelled");
        }
        catch (Exception e)
        {
            logger.Error("[APP-READ] Exception while reading app messages: {Exception} ", e);
        }
        finally
        {
            logger.Info("[APP-READ] Stop sending app messages");
        }
    }

    /// <summary>
    /// The pipe stays open here because the reader was created with leaveOpen.
    /// </summary>
    public void Dispose() => reader.Dispose();
}
