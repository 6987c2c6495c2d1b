/*
 * Detects a running app process and starts the app with a message. IsAppRunning reuses the cached
 * process while it still responds and has not exited. Otherwise it rescans processes by name,
 * keeps the first valid one and disposes the rest. StartAppWithMessage gets a start command from
 * the Zero Install client for a fixed feed, writes the message to a temporary file and passes that
 * file's name as a --message argument, then starts the command through the shell. Errors are
 * logged, not thrown, and a failed check counts as no app running.
 */
using System.Diagnostics;
using NanoByte.Common;
using DeepL.NativeMessagingHost.Common;
using DeepL.NativeMessagingHost.Logging;

namespace DeepL.NativeMessagingHost.Utils;

internal sealed class AppController : IAppController, IContainerInstance
{
    private Process? currentDeepLProcess;

    public required ILogger Logger { get; init; }

    public bool IsAppRunning => DetermineAppProcess() != null;

    public void StartAppWithMessage(string message)
    {
        try
        {
            // If getting the start command fails, the exception is logged and no app is started.
            var appStartInfo = ZeroInstall.Client.ZeroInstallClient.Detect.GetRunStartInfo(new ZeroInstall.Model.FeedUri("https://appdownload.example/windows/0install/app.xml"));
            // A blank message starts the app without a --message argument.
            if (!string.IsNullOrWhiteSpace(message))
            {
                // GetTempFileName creates an empty unique file that the message then overwrites.
                // Only the file's name, not its directory, goes into the argument: a path ending
                // in tmp1A2B.tmp gives --message="tmp1A2B.tmp".
                string tempMessageFilePath = Path.GetTempFileName();
                string tempMessageFileName = Path.GetFileName(tempMessageFilePath);
                File.WriteAllText(tempMessageFilePath, message);
                appStartInfo.Arguments += $" --message=\"{tempMessageFileName}\"";
            }
            appStartInfo.UseShellExecute = true; // New window
            Logger.Info("Calling app with arguments: {Arguments}", appStartInfo.Arguments);

            _ = appStartInfo.Start();
        }
        catch (Exception e)
        {
            Logger.Error("Exception while starting app: {Exception}", e);
        }
    }

    private Process? DetermineAppProcess()
    {
        try
        {
            Logger.Info("Determining if app process is available");

            // A cached process that still responds and has not exited is returned without a new
            // scan.
            if (currentDeepLProcess != null && IsValidDeepLProcess(currentDeepLProcess))
            {
                return currentDeepLProcess;
            }
            // A stale cached process is disposed before a new scan replaces it.
            currentDeepLProcess?.Dispose();
            Process[] deepLProcesses = Process.GetProcessesByName("DeepL");
            // The first matching process that responds and has not exited is kept; if none does,
            // the result is null.
            currentDeepLProcess = deepLProcesses.FirstOrDefault(IsValidDeepLProcess);
            // Only the kept process stays undisposed, so no process handles pile up.
            foreach (Process process in deepLProcesses.Where(process => process != currentDeepLProcess))
            {
                process.Dispose();
            }
            if (currentDeepLProcess != null)
            {
                Logger.Info("App process found");
            }
            else
            {
                Logger.Info("No app process found");
                currentDeepLProcess = null;
            }
        }
        catch (Exception e)
        {
            Logger.Error("Exception while determining app process: {Exception}", e);
            // A failed scan counts as no app running, so IsAppRunning returns false.
            currentDeepLProcess = null;
        }
        return currentDeepLProcess;
    }

    private bool IsValidDeepLProcess(Process? process)
    {
        try
        {
            // Reading these properties can throw; any exception counts as not valid, so a process
            // that cannot be inspected is ignored.
            return process != null && process.Responding && !process.HasExited;
        }
        catch (Exception e)
        {
            Logger.Error("Exception while checking app validity: {Exception}", e);
            return false;
        }
    }
}
