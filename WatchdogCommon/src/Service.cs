/*
 * Runs a hosted background loop that polls a remote configuration. For each configured application
 * it carries out pending install or uninstall actions, keeps the version current, keeps the
 * Windows service in its requested state, and reports results over HTTP. At startup it loads the
 * local config, sets TLS 1.2 and the DNS refresh interval, and removes earlier watchdog services
 * and version directories. Each pass reloads the config if the gateway serial is missing, then
 * requests a fresh one. Every app is handled in its own try, so one failure skips only that app,
 * while any other exception in a pass ends the process. Passes are separated by a random wait
 * between the configured minimum and maximum.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Watchdog.Common;

public class Service : BackgroundService
{
    private readonly ILogger _logger;

    private static readonly Regex VersionPattern = new(@"^\d+\.\d+\.\d+\.\d+$", RegexOptions.Compiled);

    public ISettingsService _settings;
    
    public Service(ISettingsService settings, ILogger<Service> logger)
    {
        _settings = settings;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stopToken)
    {
        // Hands control back to the host at once; the loop below goes on on a pool thread.
        await Task.Yield();

        // load from file
        WatchdogConfig.Initialize(_logger);

        // Fix TLS handshake bug
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        
        // The config URL comes from settings and is assigned before the first Request call in the
        // loop.
        WatchdogConfig.ConfigUrl = _settings.GetConfigUrl();

        // Seeded from the current millisecond (0 to 999), so the jitter differs between starts;
        // this one instance picks every delay.
        Random r = new Random(DateTime.Now.Millisecond);
        // This is the folder of the running executable. App paths climb three levels up from here,
        // and version cleanup climbs two.
        string runningPath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule!.FileName)!;

        // set DNS lookups to refresh every 10 seconds
        ServicePointManager.DnsRefreshTimeout = 10000;
        
        // Runs once before the loop, so leftovers from earlier installs are removed before any app
        // is handled.
        CleanupLastWatchdog(runningPath);

        while (!stopToken.IsCancellationRequested)
        {
            try
            {
                // if for some reason the config object doesn't initialize, force it by fully
                // reading the config so it will retry connecting to the server to download
                // the config file
                if (WatchdogConfig.GetGatewayInfo == null || 
                    WatchdogConfig.GetGatewayInfo.serial == null || 
                    WatchdogConfig.GetGatewayInfo.serial == string.Empty)
                {
                    // CallHome builds its Basic auth header from the serial, so a missing serial
                    // forces a full reload before Request is called.
                    WatchdogConfig.Initialize(_logger);
                }
                
                WatchdogConfig.Request(_logger);
                
                // isolate worker functionality so one failure doesn't crash the service
                if (WatchdogConfig.GetConfigs != null)
                {
                    foreach (IAppConfigs app in WatchdogConfig.GetConfigs)
                    {
                        try
                        {
                            // Check for installer or uninstall action, set, exit upon completion
                            if (!InstallationActions(app, runningPath))
                            {
                                // The order matters: the version returned after a possible update
                                // feeds both CheckStatus and the final status report.
                                string componentVersion = CheckVersion(app, runningPath);

                                string serviceState = CheckStatus(app, componentVersion);

                                ReportStatus(app, serviceState, componentVersion);
                            }
                        }
                        catch (Exception caught)
                        {
                            // This catch covers only the current app; the loop moves on to the
                            // next app and later to the next pass.
                            _logger.LogError(
                                $"Something went wrong...doing nothing.{Environment.NewLine}{caught}");
                        }
                    }
                }//end if GetConfigs is not null

            }
            catch (Exception e)
            {
                _logger.LogError(
                    $"Something went really wrong, exiting.{Environment.NewLine}{e}");
                // Unlike per-app errors, an error here ends the whole process with exit code 1
                // instead of waiting for another pass.
                Environment.Exit(1);
            }
            
            // Random.Next excludes its upper bound, so min 30000 and max 60000 give a wait of
            // 30000 to 59999 ms. Cancelling stopToken throws out of the delay and ends the loop.
            await Task.Delay(r.Next(_settings.GetSleepMin(), _settings.GetSleepMax()), stopToken);
        }
    }

    private void CleanupLastWatchdog(string runningPath)
    {
        try
        {
            // Get current version to determine current service name
            string currentVersion = Process.GetCurrentProcess().MainModule!.FileVersionInfo.FileVersion!;
            string currentServiceName = $"DGWatchdog_{currentVersion}";

            _logger.LogDebug($"CleanupLastWatchdog(): Current version: {currentVersion}, current service name: {currentServiceName}");

            // 1. Clean up legacy DGWatchdog service and directories (pre-3.22.0)
            CleanupLegacyWatchdogService();

            // 2. Clean up old versioned service watchdogs (e.g., DGWatchdog_3.21.0.0)
            CleanupOtherServiceVersionsExcept(currentServiceName);

            // 3. Clean up old versioned directories (e.g., 3.21.0.0)
            CleanupOldVersionDirectories(runningPath, currentVersion);
        }
        catch (Exception e)
        {
            _logger.LogError($"An error occured while trying to remove a prior version of the watchdog.{Environment.NewLine}{e}");
        }
    }

    /// <summary>
    /// A status of "Unknown" is treated as not installed. A running service is stopped with a 15 s
    /// timeout, and the delete is tried even if the stop failed.
    /// </summary>
    private void CleanupLegacyWatchdogService()
    {
        // Check if the unversioned "DGWatchdog" service exists (pre-3.22.0 installations)
        try
        {
            var serviceControl = new ServiceControl(_logger);
            string legacyServiceStatus = serviceControl.ServiceStatus("DGWatchdog");

            if (legacyServiceStatus != "Unknown")
            {
                if (legacyServiceStatus == "Running")
                {
                    if (!serviceControl.StopService("DGWatchdog", 15000))
                    {
                        _logger.LogError("Error occured in service control for service DGWatchdog.");
                    }
                }

                DeleteServiceByName("DGWatchdog");
                _logger.LogInformation("Legacy DGWatchdog service has been removed.");
            }
        }
        catch (Exception e)
        {
            _logger.LogError($"An error occured while trying to remove the legacy DGWatchdog service.{Environment.NewLine}{e}");
        }
    }

    private void CleanupOtherServiceVersionsExcept(string currentServiceName)
    {
        // Clean up any DGWatchdog_* services that aren't the current version (v3.22.0+ naming)
        try
        {
            var serviceControl = new ServiceControl(_logger);
            // The prefix match is case-sensitive, while the comparison that excludes the current
            // name ignores case.
            var oldServices = System.ServiceProcess.ServiceController.GetServices()
                .Where(s => s.ServiceName.StartsWith("DGWatchdog_") && !s.ServiceName.Equals(currentServiceName, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // Each old service is handled in its own try, so one failure does not prevent removal
            // of the rest.
            foreach (var service in oldServices)
            {
                _logger.LogInformation($"Found old watchdog service: {service.ServiceName}. Attempting removal.");

                try
                {
                    string status = serviceControl.ServiceStatus(service.ServiceName);

                    if (status == "Running")
                    {
                        if (!serviceControl.StopService(service.ServiceName, 15000))
                        {
                            _logger.LogError($"Error occured stopping old service {service.ServiceName}.");
                        }
                    }

                    // Use sc.exe delete to remove the service registration
                    DeleteServiceByName(service.ServiceName);
                    _logger.LogInformation($"Old watchdog service {service.ServiceName} has been removed.");
                }
                catch (Exception e)
                {
                    _logger.LogError($"An error occured while trying to remove old service {service.ServiceName}.{Environment.NewLine}{e}");
                }
            }
        }
        catch (Exception e)
        {
            _logger.LogError($"An error occured while enumerating old watchdog services.{Environment.NewLine}{e}");
        }
    }

    /// <summary>
    /// Quotes are stripped from the name before it is wrapped in quotes, so ab"c becomes delete
    /// "abc" and stays a single argument. The exit code of sc.exe is not read, and the call returns
    /// after at most 15 s whether or not sc.exe finished.
    /// </summary>
    private void DeleteServiceByName(string serviceName)
    {
        string args = $"delete \"{serviceName.Replace("\"", string.Empty)}\"";
        
        using var deleteProc = new Process
        {
            StartInfo =
            {
                FileName = "sc.exe",
                Arguments = args,
                UseShellExecute = true,
                CreateNoWindow = true
            },
            EnableRaisingEvents = true
        };
        
        deleteProc.Start();
        deleteProc.WaitForExit(15000);
    }

    /// <summary>
    /// Returns silently when there is no uninstaller. Otherwise it waits at most 60 s and then
    /// returns whether or not the uninstaller finished, because the forced deletion follows anyway.
    /// </summary>
    private void RunOldUninstaller(string versionDirPath)
    {
        // Try to run the Inno Setup uninstaller in the old version directory gracefully first
        try
        {
            string uninstallerPath = Path.Combine(versionDirPath, "unins000.exe");

            if (!File.Exists(uninstallerPath))
            {
                return;
            }

            _logger.LogInformation($"Running uninstaller: {uninstallerPath}");

            using var uninstallProc = new Process
            {
                StartInfo =
                {
                    FileName = uninstallerPath,
                    Arguments = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART",
                    UseShellExecute = true,
                    CreateNoWindow = true
                },
                EnableRaisingEvents = true
            };

            uninstallProc.Start();
            uninstallProc.WaitForExit(60000);
        }
        catch (Exception e)
        {
            _logger.LogError($"An error occured while running old uninstaller in {versionDirPath}.{Environment.NewLine}{e}");
        }
    }

    private void CleanupOldVersionDirectories(string runningPath, string currentVersion)
    {
        // Version directories are named by their version (e.g. 3.21.0.0) and sit
        // two levels above runningPath.
        // So from runningPath, go up two levels to get {parent}, then enumerate version dirs.
        try
        {
            DirectoryInfo? serviceDir = Directory.GetParent(runningPath);
            if (serviceDir == null)
            {
                return;
            }

            DirectoryInfo? appBaseDir = serviceDir.Parent;
            if (appBaseDir == null || !appBaseDir.Exists)
            {
                return;
            }

            _logger.LogInformation($"Scanning for old version directories in: {appBaseDir.FullName}");

            foreach (DirectoryInfo dir in appBaseDir.GetDirectories())
            {
                // Skip the current running version
                if (dir.Name.Equals(currentVersion, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Only clean up directories that look like version folders (named by a version number)
                if (!VersionPattern.IsMatch(dir.Name))
                {
                    _logger.LogInformation($"Skipping non-version directory: {dir.FullName}");
                    continue;
                }

                _logger.LogInformation($"Cleaning old version directory: {dir.FullName}");

                // Step 1: Run the Inno Setup uninstaller gracefully
                RunOldUninstaller(dir.FullName);

                // Step 2: Force-remove everything except the logs folder
                try
                {
                    // Only a top-level folder named logs is kept; every other subdirectory is
                    // deleted recursively, each in its own try.
                    foreach (DirectoryInfo subDir in dir.GetDirectories())
                    {
                        if (subDir.Name.Equals("logs", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        try
                        {
                            subDir.Delete(true);
                        }
                        catch (Exception e)
                        {
                            _logger.LogError($"An error occured while trying to delete subdirectory {subDir.FullName}.{Environment.NewLine}{e}");
                        }
                    }

                    // Top-level files are deleted only when they can be opened exclusively. The
                    // version directory itself is left in place, holding the logs folder and any
                    // locked files.
                    foreach (FileInfo file in dir.GetFiles())
                    {
                        if (IsFileUnlocked(file.FullName))
                        {
                            try
                            {
                                file.Delete();
                            }
                            catch (Exception e)
                            {
                                _logger.LogError($"An error occured while trying to delete file {file.FullName}.{Environment.NewLine}{e}");
                            }
                        }
                        else
                        {
                            _logger.LogError($"File {file.FullName} is held open by another process, unable to delete.");
                        }
                    }
                }
                catch (Exception e)
                {
                    _logger.LogError($"An error occured while trying to remove old version directory {dir.FullName}.{Environment.NewLine}{e}");
                }
            }

            _logger.LogInformation("Old version directory cleanup complete.");
        }
        catch (Exception e)
        {
            _logger.LogError($"An error occured while cleaning up old version directories.{Environment.NewLine}{e}");
        }
    }
    
    /// <summary>
    /// Returns true only when an action ran successfully, which makes the caller skip the version
    /// check, status check and report for this app on this pass. Install wins over Uninstall when
    /// both are listed. A failed install or uninstall returns false, so the normal checks still
    /// run.
    /// </summary>
    private bool InstallationActions(IAppConfigs app, string runningPath)
    {
        string successMsg = $"Action Install for {app.application_name} completed and reported to the cloud successfully.";
        string failMsg = $"Action Install for {app.application_name} completed but failed to report to cloud, HTTP response";
        string errMsg = $"Error in sending update for Action Install for {app.application_name} to the cloud.";
        string url, body;
        bool isInstaller = false;

        // attempt installation actions, hopefully only do once
        if (app.actions!.Exists((string action) => action == "Install"))
        {
            _logger.LogInformation("Installation Actions path");
            // setup_cmd also serves as the temp file name for the downloaded installer.
            var fileDownload = new FileDownloader(app.download_url!, app.setup_cmd!, _logger);
            string setupPath = fileDownload.Update();

            // An empty setupPath means the download failed, so the service is left alone and
            // RunExe then logs and returns false.
            if (!setupPath.Equals("")) StopServiceIfRunning(app.application_name!);
            if (RunExe(setupPath, runningPath, app.setup_dir!, app.setup_args!, true))
            {
                // GetActionUrl is a format string whose {0} receives the gateway id; nothing is
                // reported for a failed install.
                url = string.Format(_settings.GetActionUrl(), WatchdogConfig.GetGatewayInfo!.id);
                body = $"_method=DELETE&application_name={app.application_name}&action=Install&version={app.version}";
                CallHome(url, body, "POST", successMsg, failMsg, errMsg);
                isInstaller = true;
            }
        }
        else if (app.actions!.Exists((string action) => action == "Uninstall"))
        {
            // Climbs three levels above the executable folder: runningPath C:\A\B\C\svc with
            // setup_dir Foo resolves to C:\A\Foo.
            string setupDir = runningPath + @"\..\..\..\" + app.setup_dir;
            string uninstallerPath = setupDir + @"\" + app.uninstall_cmd;
            // removeFile is false because the uninstaller sits inside setupDir, which the step
            // below deletes anyway.
            bool uninstallSuccess = RunExe(uninstallerPath, runningPath, app.setup_dir!, app.uninstall_args!, false);
            try
            {
                // The folder is deleted whether or not the uninstaller succeeded; only the cloud
                // report depends on success.
                if (Directory.Exists(setupDir))
                {
                    Directory.Delete(setupDir, true);
                }
            }
            catch (Exception e)
            {
                _logger.LogError($"Could not delete directory {setupDir} during uninstallation. {Environment.NewLine}{e}");
            }
            if (uninstallSuccess)
            {
                successMsg =
                    $"Action Uninstall for {app.application_name} completed and reported to the cloud successfully.";
                failMsg =
                    $"Action Uninstall for {app.application_name} completed but failed to report to cloud, HTTP response";
                errMsg =
                    $"Error in sending update for Action Uninstall for {app.application_name} to the cloud.";
                url = string.Format(_settings.GetActionUrl(), WatchdogConfig.GetGatewayInfo!.id);
                body = $"_method=DELETE&application_name={app.application_name}&action=Uninstall&version={app.version}";
                CallHome(url, body, "POST", successMsg, failMsg, errMsg);
                isInstaller = true;
            }
        }
        return isInstaller;
    }

    private string CheckVersion(IAppConfigs app, string runningPath)
    {
        _logger.LogInformation("Check Version path");
        string version = "0.0.0.0";
        if (app.check_version)
        {
            var versionCheck = new VersionCheck(app.setup_dir!, app.app_exe!, app.version!, _logger);
            version = versionCheck.LocalVersion();

            if (!app.version!.Equals(version))
            {
                var fileDownload = new FileDownloader(app.update_url!, app.update_cmd!, _logger);
                string updatePath = fileDownload.Update();

                if (!updatePath.Equals("")) StopServiceIfRunning(app.application_name!);
                if (RunExe(updatePath, runningPath, app.setup_dir!, app.update_args!, true))
                    ReportStatus(app, "Upgraded", versionCheck.LocalVersion());
                
                // version could have changed from the update so let's retest
                version = versionCheck.LocalVersion();
            }
        }

        return version;
    }

    /// <summary>
    /// At most one of the three branches runs per pass, in the order stop, restart, start. A
    /// Restart action is therefore not handled while the desired state is Stopped and the service
    /// is running. Afterwards the live status is read back and returned; apps without a service
    /// return NotAService.
    /// </summary>
    private string CheckStatus(IAppConfigs app, string version)
    {
        string status = "Unknown";
        var serviceControl = new ServiceControl(_logger);
        
        if (app.has_service)
        {
            bool success = true;

            // Stop Service
            if (app.state == "Stopped" && serviceControl.ServiceStatus(app.application_name!) == "Running")
            {
                success = serviceControl.StopService(app.application_name!, 15000);
            }

            // Restart Service
            else if(app.actions!.Exists((string action) => action == "Restart"))
            {
                string successMsg = $"Action Restart for {app.application_name} completed and reported to the cloud successfully.";
                string failMsg = $"Action Restart for {app.application_name} completed but failed to report to cloud, HTTP response";
                string errMsg = $"Error in sending update for Action Restart for {app.application_name} to the cloud.";
                success = serviceControl.RestartService(app.application_name!, 15000);
                // The fixed 10 s pause gives the service time to settle before the status is read
                // below. It blocks this thread, which delays the remaining apps in the pass.
                Thread.Sleep(10000);
                if (success)
                {
                    string url = string.Format(_settings.GetActionUrl(), WatchdogConfig.GetGatewayInfo!.id);
                    string body = $"_method=DELETE&application_name={app.application_name}&action=Restart&version={version}";
                    CallHome(url, body, "POST", successMsg, failMsg, errMsg);
                }
            }

            // Start/Verify Service
            else if (app.state == "Running" && serviceControl.ServiceStatus(app.application_name!) == "Stopped")
            {
                success = serviceControl.StartService(app.application_name!, 15000);
                Thread.Sleep(10000);
            }

            // success stays true when no branch acted, so only a failed stop, restart or start is
            // logged here.
            if (!success)
            {
                _logger.LogError($"Error occured in service control for service {app.application_name}.");
            }

            status = serviceControl.ServiceStatus(app.application_name!);
            _logger.LogInformation(
                $"Service {app.application_name} status is: {status}, version is: {version}");
        }
        else
        {
            status = "NotAService";
            _logger.LogInformation($"Application {app.application_name} version is: {version}");
        }

        return status;
    }

    private void ReportStatus(IAppConfigs app, string status, string version)
    {
        string url = string.Format(_settings.GetStatusUrl(), WatchdogConfig.GetGatewayInfo!.id);
        string body = JObject.FromObject(new
        {
            application_name = app.application_name,
            status = status,
            version = version
        }).ToString();
        string successMsg = $"Status for {app.application_name} reported to cloud successfully.";
        string failMsg = $"Status for {app.application_name} failed to report to cloud, HTTP response";
        string errMsg = $"Error in sending status for {app.application_name} to the cloud.";
        CallHome(url, body, "PUT", successMsg, failMsg, errMsg);
    }
    
    // run given exe with given args
    // if exe's path is empty, assuming there was some download related error and don't treat as failure
    private bool RunExe(string exePath, string runningPath, string appPath, string args, bool removeFile)
    {

        // get full path of app directory from setup_dir config and replace token in args
        string args_path = runningPath + @"\..\..\..\" + appPath;
        // Every ${dir} token becomes the quoted app path, so /DIR=${dir} with setup_dir Foo turns
        // into /DIR="<runningPath>\..\..\..\Foo".
        string args_new = args.Replace("${dir}", "\"" + args_path + "\"");

        // run setup and cleanup download
        bool task_success = false;
        if (!exePath.Equals(""))
        {                    
            var updater = new RunUpdater(args_new, exePath, removeFile, _logger);
            task_success = updater.Execute();
        }
        else
        {
            _logger.LogError($"RunExe(): Executable path is empty, problem with download?");
        }

        return task_success;
    }
    
    /// <summary>
    /// Builds a Basic auth header from the base64 of id:serial and treats 200, 201 and 202 as
    /// success; any other status that GetResponse returns is logged with failMsg. For 4xx and 5xx
    /// codes GetResponse throws a WebException, so those cases, like network errors, log errorMsg
    /// instead. Nothing is returned or rethrown, so callers cannot tell whether the report arrived.
    /// </summary>
    public void CallHome(string url, string body, string method, string successMsg, string failMsg, string errorMsg)
    {
        try
        {
            // Authorization headers
            HttpWebRequest request = WebWrappers.RequestCreate(url);
            string authInfo = WatchdogConfig.GetGatewayInfo!.id + ":" + WatchdogConfig.GetGatewayInfo.serial;
            authInfo = Convert.ToBase64String(Encoding.Default.GetBytes(authInfo));
            request.Headers["Authorization"] = "Basic " + authInfo;
            request.Method = method;
            if (method == "POST")
            {
                request.ContentType = "application/x-www-form-urlencoded";
            }

            // Web request setup
            byte[] bodyBytes = Encoding.ASCII.GetBytes(body);
            // ContentLength must be set before GetRequestStream and must equal the number of bytes
            // written.
            request.ContentLength = bodyBytes.Length;
            using (Stream newStream = request.GetRequestStream())
            {
                newStream.Write(bodyBytes, 0, bodyBytes.Length);
            }
            // Make the report
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                if (HttpStatusCode.OK == response.StatusCode || HttpStatusCode.Accepted == response.StatusCode ||
                    HttpStatusCode.Created == response.StatusCode)
                {
                    _logger.LogInformation(successMsg);
                }
                else
                {
                    _logger.LogError($"{failMsg}{response.StatusCode}");
                }
            }
        }
        catch (Exception e)
        {
            _logger.LogError(
                $"{errorMsg}{Environment.NewLine}{e}");
        }
    }

    /// <summary>
    /// Opening with FileShare.None fails while any other handle is open, so true means nobody else
    /// holds the file right now. Any other failure, such as access denied or a missing file, also
    /// returns false.
    /// </summary>
    public bool IsFileUnlocked(string sFilename)
    {
        try
        {
            using (File.Open(sFilename, FileMode.Open, FileAccess.Read, FileShare.None))    //Check to see if the file is locked and can be deleted
            { }
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Only a Running service is stopped, with a 60 s timeout; if the stop fails it is logged and
    /// the caller runs the installer anyway.
    /// </summary>
    private void StopServiceIfRunning(string serviceName)
    {
        var serviceControl = new ServiceControl(_logger);
        int operationTimeoutMs = 60000;

        if (serviceControl.ServiceStatus(serviceName) == "Running")
        {
            _logger.LogInformation($"Service {serviceName} is running, attempting to stop before update.");
            if (serviceControl.StopService(serviceName, operationTimeoutMs))
            {
                _logger.LogInformation($"Service {serviceName} stopped for update.");
            }
            else
            {
                _logger.LogError($"Unable to stop service {serviceName} before updating.");
            }
        }
        else
        {
            _logger.LogInformation($"Service {serviceName} is not running, no need to stop before update.");
        }
    }
    
}
