/*
 * Disposable contract that exposes received strings as an observable, with calls to start
 * listening, wait for completion and complete.
 */
using System;

#nullable enable
namespace DeepL.NativeMessagingHost.BrExt
{
    public interface IBrExtMessageReceiver : IDisposable
    {
        public IObservable<string> ObserveReceivedMessages { get; }
        public void StartListening();
        public void WaitForCompletion();
        public void Complete();
    }
}
