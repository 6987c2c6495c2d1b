/*
 * Contract with Run, which takes an array of argument strings, and Stop.
 */
#nullable enable
namespace DeepL.NativeMessagingHost
{
    public interface INmHost
    {
        public void Run(string[] args);
        public void Stop();
    }
}
