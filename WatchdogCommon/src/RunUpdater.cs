/*
 * Runs a downloaded installer or uninstaller as a hidden child process with a five-minute limit,
 * then deletes the executable if asked to. Execute returns true only when the process exits by
 * itself with code 0; a timeout, a kill or a start failure gives false. The cleanup step runs in
 * every case with its own error handling, so a failed delete is logged but never changes the
 * result.
 */
using Microsoft.Extensions.Logging;
using System.Diagnostics;

namespace Watchdog.Common;

public class RunUpdater
{
    private readonly ILogger _logger;
    private readonly string? _downloadFullPath;
    private readonly string _installerArgs;
    private readonly bool _removeDownload;

    public RunUpdater(string installerArgs, string? downloadFullPath, bool removeDownload, ILogger logger)
    {
        _installerArgs = installerArgs;
        _downloadFullPath = downloadFullPath;
        _removeDownload = removeDownload;
        _logger = logger;
    }
    
    public bool Execute()
    {
        bool success = false;
        try
        {
            using var updateProcess = new Process
            {
                StartInfo =
                {
                    FileName = _downloadFullPath,
                    Arguments = _installerArgs,
                    UseShellExecute = false,
                    CreateNoWindow = true
                },
                EnableRaisingEvents = true
            };
            _logger.LogInformation(
                $"Execute() - Attempting to start installer process with: {Environment.NewLine}downloadFullPath [{_downloadFullPath}]{Environment.NewLine}installerArgs [{_installerArgs}]");
            updateProcess.Start();
            // 300000 ms is five minutes; a process still running after that is killed and counted
            // as a failure.
            if (!updateProcess.WaitForExit(300000))
            {
                updateProcess.Kill();
            }
            else
            {
                success = updateProcess.ExitCode == 0;
            }
        }
        catch (Exception eUpdate)
        {
            _logger.LogError($"Execute() - Error executing updater: {Environment.NewLine}{eUpdate}");
        }
        try
        {
            
            // The delete is tried even after a failed or killed run, but only when the caller
            // asked for removal.
            if (File.Exists(_downloadFullPath) && _removeDownload)
            {
                _logger.LogInformation(
                    $"Execute() - Attempting to delete existing file at [{_downloadFullPath}]");
                File.Delete(_downloadFullPath!);
            }
        }
        catch (Exception eCleanup)
        {
            _logger.LogError(
                $"Execute() - Error deleting downloaded update after running update: {Environment.NewLine}{eCleanup}");
        }
        return success;
    }
}
