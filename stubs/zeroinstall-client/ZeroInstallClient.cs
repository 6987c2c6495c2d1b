// Stand-in for ZeroInstall.Client.ZeroInstallClient: only the members the host calls.
using System.Diagnostics;
using ZeroInstall.Model;

namespace ZeroInstall.Client;

/// <summary>
/// Builds the commands of the `0install` launcher found on the PATH.
/// </summary>
public sealed class ZeroInstallClient
{
    public static ZeroInstallClient Detect { get; } = new();

    /// <summary>
    /// The start info for `0install run FEED`; callers may append the app's own arguments.
    /// </summary>
    public ProcessStartInfo GetRunStartInfo(FeedUri feed) => new("0install", $"run {feed}");
}
