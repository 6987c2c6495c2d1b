// Stand-in for ZeroInstall.Model.FeedUri: only the members the host calls.
namespace ZeroInstall.Model;

/// <summary>
/// The address of a Zero Install feed.
/// </summary>
public sealed class FeedUri(string value)
{
    public override string ToString() => value;
}
