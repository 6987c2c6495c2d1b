/*
 * Joins the browser-extension receiver and sender into one connection. Start forwards the
 * receiver's messages into this class's own subject, then starts listening and sending. Queueing,
 * waiting and completing pass straight through to the sender or the receiver. Stop only removes
 * the forwarding subscription.
 */
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using DeepL.NativeMessagingHost.Common;
using DeepL.NativeMessagingHost.Logging;

namespace DeepL.NativeMessagingHost.BrExt;

public sealed class HostToBrExtConnection : IHostToBrExtConnection, IDisposable, IContainerInstance
{
    private readonly Subject<string> receivedMessagesSubject = new();
    private CompositeDisposable? messagingDisposable;
    public required ILogger Logger { get; init; }

    public required IBrExtMessageSender BrExtMessageSender { get; init; }

    public required IBrExtMessageReceiver BrExtMessageReceiver { get; init; }

    public IObservable<string> ObserveReceivedMessages => receivedMessagesSubject.AsObservable();

    public void Start()
    {
        // Drops any earlier forwarding, so a second Start does not deliver each message twice.
        Stop();
        messagingDisposable = [];
        // Subscribed before listening starts, because the receiver's subject keeps no messages for
        // later subscribers.
        _ = BrExtMessageReceiver.ObserveReceivedMessages.Subscribe(receivedMessagesSubject).DisposeLaterBy(messagingDisposable);
        BrExtMessageReceiver.StartListening();
        BrExtMessageSender.StartSending();
    }
    public void Stop() => messagingDisposable?.Dispose();

    public void QueueMessage(string message) => BrExtMessageSender.QueueMessage(message);

    public void WaitForCompletion() => BrExtMessageReceiver.WaitForCompletion();

    public void Complete() => BrExtMessageReceiver.Complete();

    public void Dispose()
    {
        // The forwarding is removed before the subject is disposed, so the receiver no longer
        // pushes into it.
        Stop();
        receivedMessagesSubject.Dispose();
    }
}
