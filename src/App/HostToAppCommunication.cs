/*
 * Keeps a client connection to a local named pipe and reconnects in a loop until cancelled,
 * relaying strings in both directions. The constructor builds a task that does not run yet, and
 * Start runs it. Each pass of the loop creates a pipe and builds a sender and a receiver over it
 * from the injected factories. It then connects and polls until the pipe drops. The receiver
 * factory is given this instance, and OnMessageReceived feeds the subject behind
 * ObserveReceivedMessages. QueueMessage hands strings to the sender of the current pass, and Stop
 * cancels the token that all of these share.
 */
using DeepL.NativeMessagingHost.Common;
using DeepL.NativeMessagingHost.Logging;
using System;
using System.IO;
using System.IO.Pipes;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

#nullable enable
namespace DeepL.NativeMessagingHost.App
{
    internal sealed class HostToAppCommunication : IHostToAppCommunication, IContainerInstance, IDisposable
    {
        /// <summary>
        /// Wraps the subject so subscribers cannot push into it; values enter only through
        /// OnMessageReceived.
        /// </summary>
        public IObservable<string> ObserveReceivedMessages => messagesSubject.AsObservable();

        private readonly CompositeDisposable compositeDisposable = new();
        private readonly CancellationTokenSource cancellationTokenSource = new();
        private readonly Subject<string> messagesSubject = new();

        /// <summary>
        /// Read once from the source; every sender, receiver, connect and wait gets this same
        /// token, so one Cancel reaches them all.
        /// </summary>
        private readonly CancellationToken cancellationToken;
        private readonly Task clientTask;
        private readonly Func<NamedPipeClientStream, CancellationToken, IAppMessageSender> appMessageSenderFactory;
        private readonly Func<HostToAppCommunication, NamedPipeClientStream, CancellationToken, IAppMessageReceiver> appMessageReceiverFactory;
        private readonly ILogger logger;
        /// <summary>
        /// Replaced on each loop pass; it stays null until the first pass builds a sender.
        /// </summary>
        private IAppMessageSender? appMessageSender = null;

        public HostToAppCommunication(Func<NamedPipeClientStream, CancellationToken, IAppMessageSender> appMessageSenderFactory, Func<HostToAppCommunication, NamedPipeClientStream, CancellationToken, IAppMessageReceiver> appMessageReceiverFactory, ILogger logger)
        {
            this.appMessageSenderFactory = appMessageSenderFactory;
            this.logger = logger;
            this.appMessageReceiverFactory = appMessageReceiverFactory;

            cancellationToken = cancellationTokenSource.Token;
            cancellationTokenSource.DisposeLaterBy(compositeDisposable);

            // The task is created without starting, so nothing runs until Start; a second call to
            // Task.Start throws InvalidOperationException.
            clientTask = new Task(StartImplAsync, cancellationToken).DisposeLaterBy(compositeDisposable);
        }

        public void Start()
        {
            clientTask.Start();
        }

        /// <summary>
        /// This is async void, so the wrapping Task finishes at the first await rather than when
        /// the loop ends; failures are logged here instead of surfacing through clientTask.
        /// </summary>
        private async void StartImplAsync()
        {
            try
            {
                logger.Info("[APP] Start communication with app");
                while (!cancellationToken.IsCancellationRequested)
                {
                    // A new pipe for each pass; await using disposes it when the pass ends, after
                    // the inner finally has run.
                    await using NamedPipeClientStream pipeClient = CreatePipeClient();
                    try
                    {
                        // The sender is built and started before the connect, while the pipe is
                        // still unconnected.
                        appMessageSender = appMessageSenderFactory(pipeClient, cancellationToken);
                        appMessageSender.Start();
                        // Disposed when this block exits, which is before the finally disposes the
                        // sender.
                        using (IAppMessageReceiver appMessageReceiver = appMessageReceiverFactory(this, pipeClient, cancellationToken))
                        {
                            appMessageReceiver.Start();

                            await ConnectToAppIfNeededAsync(pipeClient);
                            // Catches a cancellation that arrives just after the connect succeeds
                            // and before polling begins.
                            cancellationToken.ThrowIfCancellationRequested();

                            // A normal return means the pipe dropped or the token was cancelled;
                            // the while condition then either reconnects or exits.
                            await WaitForDisconnectionAsync(pipeClient, cancellationToken);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation ends the loop for good, and the outer finally still logs
                        // the stop.
                        logger.Info("[APP] Cancelled listening for app messages");
                        break;
                    }
                    catch (IOException e) when (e.Message == "Pipe is broken.")
                    {
                        // Matched on the message text alone; any other IOException falls to the
                        // general handler, which stops reconnecting.
                        logger.Info("[APP] Got broken pipe state. Disconnect for reconnection.");
                        continue;
                    }
                    catch (Exception exception)
                    {
                        // Any failure other than a broken pipe ends reconnection instead of
                        // retrying.
                        logger.Error("[APP] Exception while listening for app messages: {Exception}", exception);
                        break;
                    }
                    finally
                    {
                        logger.Info("[APP] App connection done. Disconnect for reconnection later.");
                        try
                        {
                            // Errors from disposal are swallowed so they cannot escape the loop;
                            // the finally runs for break and continue alike.
                            appMessageSender?.Dispose();
                        }
                        catch { }
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                // Reached only by failures outside the inner try, such as pipe creation.
                logger.Error("[APP] Exception while communicating with app: {Exception}", exception);
            }
            finally
            {
                logger.Info("[APP] Stopped communicating with app");
            }
        }

        private NamedPipeClientStream CreatePipeClient()
        {
            // "." targets the local machine; Asynchronous opens the handle for overlapped I/O.
            NamedPipeClientStream pipeClient = new NamedPipeClientStream(".", "DeepL-Windows-NmHost", PipeDirection.InOut, PipeOptions.Asynchronous);
            logger.Info("[APP] Pipe client '{PipeName}' for app messages created", "DeepL-Windows-NmHost");
            return pipeClient;
        }

        private async Task ConnectToAppIfNeededAsync(NamedPipeClientStream pipeClient)
        {
            if (!pipeClient.IsConnected)
            {
                logger.Info("[APP] Waiting for app connection");
                // With only a token, ConnectAsync waits without a timeout until a server pipe
                // accepts or the token is cancelled.
                await pipeClient.ConnectAsync(cancellationToken);

                logger.Info("[APP] App connection established");
            }
        }

        internal void OnMessageReceived(string message)
        {
            // Subject delivers to subscribers synchronously on the caller's thread and does not
            // serialize concurrent calls.
            messagesSubject.OnNext(message);
        }

        public void QueueMessage(string message)
        {
            // Before the first pass builds a sender, the message is dropped without notice.
            appMessageSender?.QueueMessage(message);
        }

        public void Stop()
        {
            // Stop does nothing once the composite has been disposed.
            if (compositeDisposable.IsDisposed)
            {
                return;
            }
            // Also ends a pending connect or polling delay with OperationCanceledException.
            cancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Returns normally once the pipe no longer counts as connected (the receiver disposes it
        /// at the end of the stream), or on cancellation, which sends the caller round the loop.
        /// </summary>
        private static async Task WaitForDisconnectionAsync(NamedPipeClientStream pipeClient, CancellationToken cancellationToken)
        {
            try
            {
                // Polls, so that only AppMessageReceiver reads the pipe and no app data is consumed.
                while (pipeClient.IsConnected && !cancellationToken.IsCancellationRequested)
                {
                    // Cancellation throws here, is swallowed below, and the method returns
                    // normally.
                    await Task.Delay(TimeSpan.FromMilliseconds(100), cancellationToken);
                }
            }
            catch (OperationCanceledException) { }
        }

        public void Dispose()
        {
            // Cancels before disposal so the loop sees the cancellation first.
            Stop();
            compositeDisposable.Dispose();
        }
    }
}
