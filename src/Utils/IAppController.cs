/*
 * Contract that reports whether the app is running and starts it with a string message.
 */
namespace DeepL.NativeMessagingHost.Utils
{
    public interface IAppController
    {
        public bool IsAppRunning { get; }

        public void StartAppWithMessage(string message);
    }
}
