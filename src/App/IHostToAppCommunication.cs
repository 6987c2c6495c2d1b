/*
 * Public contract for the app link: an observable of received strings, message queueing, and Start
 * and Stop.
 */
using System;

#nullable enable
namespace DeepL.NativeMessagingHost.App
{
    public interface IHostToAppCommunication
    {
        public IObservable<string> ObserveReceivedMessages { get; }

        public void QueueMessage(string message);
        public void Start();
        public void Stop();
    }
}
