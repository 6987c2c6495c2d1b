/*
 * Disposable contract to start sending and to queue string messages.
 */
using System;

#nullable enable
namespace DeepL.NativeMessagingHost.BrExt
{
    public interface IBrExtMessageSender : IDisposable
    {
        public void StartSending();
        public void QueueMessage(string message);
    }
}
