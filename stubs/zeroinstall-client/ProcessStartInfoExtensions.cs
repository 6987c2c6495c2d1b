// Stand-in for NanoByte.Common's ProcessStartInfo extension: only the member the host calls.
using System.Diagnostics;

namespace NanoByte.Common;

public static class ProcessStartInfoExtensions
{
    /// <summary>
    /// Starts the process and returns it.
    /// </summary>
    public static Process Start(this ProcessStartInfo startInfo) => Process.Start(startInfo)
        ?? throw new InvalidOperationException($"'{startInfo.FileName}' did not start a process.");
}
