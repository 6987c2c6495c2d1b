namespace DeepL.NativeMessagingHost.Common;

/// <summary>
/// Marks a class the container creates anew each time its factory is called; the caller owns and
/// disposes it.
/// </summary>
public interface ITransient
{
}
