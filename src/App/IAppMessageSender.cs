/*
 * Disposable contract to start a sender and queue string messages on it.
 */
using System;

namespace DeepL.NativeMessagingHost.App
{
    internal interface IAppMessageSender : IDisposable
    {
        public void Start();
        public void QueueMessage(string message);
    }
}
