/*
 * Downloads one file from a fixed URL into the system temp directory and returns where it landed.
 * The constructor only stores the URL, the target file name and the logger. Update builds the temp
 * path, deletes any earlier copy, fetches the file while bypassing caches, and returns the full
 * path. It returns an empty string when path setup or the download fails, and callers treat that
 * as the failure signal.
 */
using Microsoft.Extensions.Logging;
using System.Net.Cache;

namespace Watchdog.Common;

public class FileDownloader
{
    private readonly ILogger _logger;
    private readonly string _updateFile;
    private readonly string _updateUrl;
    private string? _downloadFullPath;
    private string? _updatePath;

    public FileDownloader(string updateUrl, string updateFile, ILogger logger)
    {
        _updateUrl = updateUrl;
        _updateFile = updateFile;
        _logger = logger;
    }
    
    /// <summary>
    /// An earlier file with the same name is removed before the download, so the result is always a
    /// fresh copy or an empty string.
    /// </summary>
    public string Update()
    {            
        // create temp path for download
        try
        {
            string temp = Path.GetTempPath();
            // Adds a backslash when the temp path lacks one, so C:\Temp plus setup.exe becomes
            // C:\Temp\setup.exe rather than C:\Tempsetup.exe.
            if (!temp.Substring(temp.Length-1).Equals("\\"))
            {
                _updatePath = temp + "\\";
            }
            else
            {
                _updatePath = temp;
            }
            _downloadFullPath = _updatePath + _updateFile;
            if (!Directory.Exists(_updatePath))
            {
                _logger.LogWarning(
                    $"Update(): updatePath [{_updatePath}] did not exist... attempting to create it...");
                Directory.CreateDirectory(_updatePath);
            }
        }
        catch
        {
            // With an empty path, the download block below is skipped entirely and the empty
            // string is returned.
            _downloadFullPath = "";
        }

        // download current installer at temp path
        try
        {
            if (!string.IsNullOrEmpty(_downloadFullPath))
            {
                if (File.Exists(_downloadFullPath))
                {
                    _logger.LogInformation(
                        $"Update(): Attempting to delete existing file at downloadFullPath [{_downloadFullPath}]");
                    File.Delete(_downloadFullPath);
                }

                // Reload forces a fetch from the server instead of a cached copy, so a changed
                // installer at the same URL is picked up.
                var requestPolicy = new RequestCachePolicy(RequestCacheLevel.Reload);
                using var client = WebWrappers.ClientCreate();
                client.CachePolicy = requestPolicy;
                _logger.LogInformation(
                    $"Update(): Attempting to call DownloadFile with: {Environment.NewLine}updateURL [{_updateUrl}]{Environment.NewLine}downloadFullPath [{_downloadFullPath}]");
                client.DownloadFile(_updateUrl, _downloadFullPath);
            }
        }
        catch (Exception fileDownloadException)
        {
            _logger.LogError($"Update(): Error downloading updater: {Environment.NewLine}{fileDownloadException}");
            // Blanking the path after a failed download keeps callers from running a partial or
            // missing file.
            _downloadFullPath = "";
        }
        return _downloadFullPath;
    }
}
