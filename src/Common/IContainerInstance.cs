namespace DeepL.NativeMessagingHost.Common;

/// <summary>
/// Marks a class the container creates once and shares with everyone who asks for it.
/// </summary>
public interface IContainerInstance
{
}
