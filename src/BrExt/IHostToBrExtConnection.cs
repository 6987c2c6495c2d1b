/*
 * Contract with an observable of received strings, Start, Stop, QueueMessage, WaitForCompletion
 * and Complete; it does not extend IDisposable.
 */
using System;

#nullable enable
namespace DeepL.NativeMessagingHost.BrExt
{
    public interface IHostToBrExtConnection
    {
        public IObservable<string> ObserveReceivedMessages { get; }

        public void Start();

        public void Stop();

        public void QueueMessage(string message);

        public void WaitForCompletion();

        public void Complete();
    }
}
