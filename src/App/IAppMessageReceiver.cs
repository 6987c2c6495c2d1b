/*
 * Disposable contract with one Start call; HostToAppCommunication builds one for each pipe
 * connection.
 */
using System;

#nullable enable
namespace DeepL.NativeMessagingHost.App
{
    internal interface IAppMessageReceiver : IDisposable
    {
        public void Start();
    }
}
