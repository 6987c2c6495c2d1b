using System.Reactive.Disposables;

namespace DeepL.NativeMessagingHost.Common;

public static class DisposableExtensions
{
    /// <summary>
    /// Hands the disposable to the composite, which disposes it with itself, and returns it.
    /// </summary>
    public static T DisposeLaterBy<T>(this T disposable, CompositeDisposable compositeDisposable) where T : IDisposable
    {
        compositeDisposable.Add(disposable);
        return disposable;
    }
}
