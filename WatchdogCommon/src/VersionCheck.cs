/*
 * Reads the file version of an application executable installed relative to the running process.
 * If that version cannot be read, it falls back to the version given by the cloud config.
 */
using System.IO;
using System.Diagnostics;
using System;
using Microsoft.Extensions.Logging;

namespace Watchdog.Common
{
    public class VersionCheck
    {
        readonly string _appExe = string.Empty;
        readonly string _cloudVersion = string.Empty;
        readonly string _setupDir = string.Empty;
        readonly ILogger _logger;

        public VersionCheck(string setupDir, string appExe, string cloudVersion, ILogger logger)
        {
            _appExe = appExe;
            _setupDir = setupDir;
            _cloudVersion = cloudVersion;
            _logger = logger;
        }

        public string LocalVersion()
        {
            try
            {
                var appdir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule!.FileName);
                // Climbs three directories up from the running executable's folder, then goes into
                // the setup folder. For example, C:\a\b\c\d with setup dir "setup" and exe
                // "app.exe" gives C:\a\setup\app.exe.
                var path = appdir + @"\..\..\..\" + _setupDir + @"\" + _appExe;
                return FileVersionInfo.GetVersionInfo(path).FileVersion!;
            }
            catch (Exception ex)
            {
                // On any failure, such as a missing file, the cloud version is returned, so the
                // local and cloud versions compare as equal.
                _logger.LogWarning($"LocalVersion(): Unable to query local version assuming version: {_cloudVersion}. Reason: {ex}");
                return _cloudVersion;
            }
        }
    }
}
