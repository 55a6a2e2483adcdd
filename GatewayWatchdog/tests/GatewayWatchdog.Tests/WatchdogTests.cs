/*
 * Exercises the watchdog end to end against FakeCloud and FakeInstaller. One test runs the real
 * executable in the foreground from a copied folder. The others drive Service or WatchdogConfig in
 * process. They check the config source and its file fallback, install, uninstall and update runs,
 * action and status reports, cleanup of old version folders, proxy use from node.json, start and
 * stop timing, and installer registration. Evidence comes from the requests FakeCloud records, the
 * lines FakeInstaller writes to ran.txt, and the logged lines.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Watchdog.Common;
using Xunit;

namespace GatewayWatchdog.Tests
{
    public class WatchdogTests : WatchdogTest
    {
        /// <summary>
        /// Expected Authorization header: base64 of "id:serial" taken from node.json.
        /// </summary>
        static string Basic => "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(Paths.Id + ":" + Paths.Serial));

        [Fact]
        public void ForegroundCycleFetchesConfigInstallsOnceAndReportsStatus()
        {
            // A fresh gateway folder: bin is dir/watchdog/current/bin, so three folders up is dir,
            // where node.json goes.
            var dir = Path.Combine(Path.GetTempPath(), "gateway-" + Guid.NewGuid());
            var bin = Directory.CreateDirectory(Path.Combine(dir, "watchdog", "current", "bin")).FullName;
            // Copies the assemblies, GatewayWatchdog.exe and any companion files, and the
            // mono-sgen runtime, so the watchdog runs entirely from the new bin.
            foreach (var file in Directory.GetFiles(Paths.Bin, "*.dll").Concat(Directory.GetFiles(Paths.Bin, "GatewayWatchdog.exe*")).Append(Path.Combine(Paths.Bin, "mono-sgen")))
                File.Copy(file, Path.Combine(bin, Path.GetFileName(file)));
            File.WriteAllText(Path.Combine(bin, "appsettings.json"), JsonConvert.SerializeObject(Settings(Cloud.Url)));
            Paths.WriteNode(dir);
            // The download is served as FakeInstaller. The assertion below shows ${dir} expanding
            // to bin\..\..\..\app, the setup_dir under the gateway folder.
            Cloud.App = new Configs { application_name = "App", download_url = Cloud.Url + "/files/setup.exe", setup_cmd = "setup.exe", setup_args = "${dir}", setup_dir = "app", actions = new List<string> { "Install" } };

            // Working directory dir, so FakeInstaller writes ran.txt there. Output is redirected
            // and read so the child never blocks on a full pipe.
            var watchdog = Process.Start(new ProcessStartInfo(Path.Combine(bin, "mono-sgen"), Path.Combine(bin, "GatewayWatchdog.exe") + " --foreground") { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true });
            watchdog.BeginOutputReadLine();
            var watch = Stopwatch.StartNew();
            while (Cloud.Seen("PUT").Length == 0 && watch.Elapsed < TimeSpan.FromSeconds(60)) Thread.Sleep(50);
            watchdog.Kill();

            Assert.Equal(Basic, Cloud.Seen("GET", "/config")[0].Auth);
            // FakeInstaller records its own file name, here setup.exe, followed by its arguments.
            Assert.EndsWith("setup.exe " + bin + @"\..\..\..\app" + Environment.NewLine, File.ReadAllText(Path.Combine(dir, "ran.txt")));
            // The action report is a form POST with _method=DELETE. version is empty because the
            // config sets none, and Single shows the install was reported once.
            Assert.Equal("_method=DELETE&application_name=App&action=Install&version=", Cloud.Seen("POST", $"/gateways/{Paths.Id}/actions").Single().Body);
            // A foreground run reports NotAService.
            Assert.Contains("\"status\": \"NotAService\"", Cloud.Seen("PUT", $"/gateways/{Paths.Id}/status")[0].Body);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void ConfigComesFromTheCloudElseFromWatchdogJsonAndTextWithoutApplicationKeepsTheLastList()
        {
            var local = Path.Combine(Paths.Bin, "watchdog.json");
            // Initialize reads the node.json written by the base constructor. The config URL is
            // then pointed at FakeCloud.
            WatchdogConfig.Initialize(Logger);
            WatchdogConfig.ConfigUrl = Cloud.Url + "/config";
            Cloud.App.application_name = "FromCloud";
            WatchdogConfig.Request(Logger);
            Assert.Equal("FromCloud", WatchdogConfig.GetConfigs.Single().application_name);
            // A successful fetch is also saved to watchdog.json beside Bin.
            Assert.Contains("FromCloud", File.ReadAllText(local));

            File.WriteAllText(local, "{\"application\": [{\"application_name\": \"FromFile\"}]}");
            // A 403 answer makes Request fall back to watchdog.json.
            Cloud.Answer = r => (403, new byte[0]);
            WatchdogConfig.Request(Logger);
            Assert.Equal("FromFile", WatchdogConfig.GetConfigs.Single().application_name);

            // A 200 whose body has no application key leaves the last list, FromFile, in place.
            Cloud.Answer = r => (200, Encoding.ASCII.GetBytes("{}"));
            WatchdogConfig.Request(Logger);
            Assert.Equal("FromFile", WatchdogConfig.GetConfigs.Single().application_name);
        }

        [Fact]
        public void UninstallRunsTheUninstallerDeletesSetupDirAndReports()
        {
            var setupDir = Directory.CreateDirectory(Path.Combine(Paths.Gateway, "uninstalled")).FullName;
            // FakeInstaller is copied as unins.exe so that ran.txt shows the uninstaller name.
            File.Copy(Paths.Installer, Path.Combine(setupDir, "unins.exe"), true);
            Cloud.App = new Configs { application_name = "App", setup_dir = "uninstalled", uninstall_cmd = "unins.exe", uninstall_args = "/quiet", version = "1.0", actions = new List<string> { "Uninstall" } };

            RunService(() => Cloud.Seen("POST").Length > 0);

            // Uninstall runs uninstall_cmd with uninstall_args inside the setup_dir under the
            // gateway folder.
            Assert.EndsWith("unins.exe /quiet" + Environment.NewLine, Paths.RanText());
            Assert.False(Directory.Exists(setupDir));
            // version 1.0 comes from the config entry.
            Assert.Equal("_method=DELETE&application_name=App&action=Uninstall&version=1.0", Cloud.Seen("POST", $"/gateways/{Paths.Id}/actions").Single().Body);
        }

        [Fact]
        public void VersionCheckUpdatesOnlyWhenTheLocalFileVersionDiffers()
        {
            var setupDir = Directory.CreateDirectory(Path.Combine(Paths.Gateway, "versioned")).FullName;
            // app.exe is FakeInstaller, so its file version is the local version that is compared
            // with the cloud's 9.9.9.9.
            File.Copy(Paths.Installer, Path.Combine(setupDir, "app.exe"), true);
            var local = FileVersionInfo.GetVersionInfo(Paths.Installer).FileVersion;
            Cloud.App = new Configs { application_name = "App", setup_dir = "versioned", app_exe = "app.exe", update_url = Cloud.Url + "/files/update.exe", update_cmd = "update.exe", update_args = "${dir}", check_version = true, version = "9.9.9.9", actions = new List<string>() };

            // A differing version gives two PUTs: Upgraded first, then the status carrying the
            // installed file's version.
            RunService(() => Cloud.Seen("PUT").Length >= 2);

            Assert.Contains("update.exe ", Paths.RanText());
            Assert.Contains("\"status\": \"Upgraded\"", Cloud.Seen("PUT")[0].Body);
            Assert.Contains($"\"version\": \"{local}\"", Cloud.Seen("PUT")[1].Body);

            Cloud.Requests.Clear();
            // With the cloud version equal to the local one, the second run must download nothing.
            Cloud.App.version = local;
            RunService(() => Cloud.Seen("PUT").Length >= 1);
            // No /files/ GET means no update was fetched.
            Assert.Empty(Cloud.Seen("GET", "/files/"));
        }

        [Fact]
        public void OldVersionFoldersAreEmptiedExceptLogsAfterTheirUninstallerRuns()
        {
            var watchdog = Path.GetDirectoryName(Paths.Bin);
            // A sibling of the running version's folder, named like a version.
            var old = Path.Combine(watchdog, "..", "1.2.3.4");
            Directory.CreateDirectory(Path.Combine(old, "logs"));
            Directory.CreateDirectory(Path.Combine(old, "bin"));
            File.WriteAllText(Path.Combine(old, "logs", "watchdog.log"), "");
            File.WriteAllText(Path.Combine(old, "bin", "app.dll"), "");
            File.Copy(Paths.Installer, Path.Combine(old, "unins000.exe"), true);
            // A sibling whose name is not a version, which must be left alone.
            var other = Directory.CreateDirectory(Path.Combine(watchdog, "..", "other")).FullName;
            File.WriteAllText(Path.Combine(other, "keep.txt"), "");

            // Cleanup is expected to be done by the time the first config GET arrives.
            RunService(() => Cloud.Seen("GET", "/config").Length > 0);

            Assert.EndsWith("unins000.exe /VERYSILENT /SUPPRESSMSGBOXES /NORESTART" + Environment.NewLine, Paths.RanText());
            // Everything in the old folder except logs is removed, the uninstaller included.
            Assert.Equal(new[] { "logs" }, Directory.GetFileSystemEntries(old).Select(Path.GetFileName));
            Assert.True(File.Exists(Path.Combine(old, "logs", "watchdog.log")));
            Assert.True(File.Exists(Path.Combine(other, "keep.txt")));
        }

        [Fact]
        public void NodeJsonGivesIdSerialAndAProxyUsedOnlyWithANumericPort()
        {
            // Not a loopback address, which a proxy always bypasses.
            WatchdogConfig.ConfigUrl = "http://cloud.invalid/config";

            // The proxy points at FakeCloud. A request to cloud.invalid can reach FakeCloud only
            // through that proxy.
            Paths.WriteNode(Paths.Gateway, proxyAddress: "127.0.0.1", proxyPort: Cloud.Port.ToString());
            WatchdogConfig.Initialize(Logger);
            WatchdogConfig.Request(Logger);
            Assert.Equal(Paths.Id, WatchdogConfig.GetGatewayInfo.id);
            // A proxied request carries the absolute URL as its target, so the target equals
            // ConfigUrl.
            Assert.Equal(WatchdogConfig.ConfigUrl, Cloud.Seen("GET").Single().Target);
            Assert.Equal(Basic, Cloud.Seen("GET").Single().Auth);

            // With a non-numeric port the proxy is not used. The request goes to cloud.invalid,
            // and FakeCloud still holds only the first GET.
            Paths.WriteNode(Paths.Gateway, proxyAddress: "127.0.0.1", proxyPort: "port");
            WatchdogConfig.Initialize(Logger);
            WatchdogConfig.Request(Logger);
            Assert.Single(Cloud.Seen("GET"));
        }

        [Fact]
        public void AFailedDownloadOrInstallerIsNotReportedAsAnAction()
        {
            // missing.exe gets a 404 from FakeCloud, so the download fails.
            Cloud.App = new Configs { application_name = "App", download_url = Cloud.Url + "/files/missing.exe", setup_cmd = "missing.exe", setup_args = "", setup_dir = "app", actions = new List<string> { "Install" } };

            RunService(() => Cloud.Seen("PUT").Length > 0);

            Assert.Empty(Cloud.Seen("POST"));
            // Nothing ran, so ran.txt was never created.
            Assert.Equal("", Paths.RanText());

            Cloud.App.download_url = Cloud.Url + "/files/setup.exe";
            // The download now works, but /fail makes FakeInstaller exit with code 1.
            Cloud.App.setup_args = "/fail";
            Cloud.Requests.Clear();
            RunService(() => Cloud.Seen("PUT").Length > 0);

            Assert.EndsWith("/fail" + Environment.NewLine, Paths.RanText());
            Assert.Empty(Cloud.Seen("POST"));
        }

        [Fact]
        public void StartReturnsToTheHostAndStopEndsTheWaitBetweenPolls()
        {
            // One-minute sleeps, so only Stop can end the wait between polls within the test.
            var settings = Settings(Cloud.Url);
            settings.sleep_min = settings.sleep_max = 60000;
            var service = NewService(settings);

            // StartAsync must hand control back to the host and not block on the poll loop.
            Assert.True(Task.Run(() => service.StartAsync(CancellationToken.None)).Wait(TimeSpan.FromSeconds(10)));
            var watch = Stopwatch.StartNew();
            while (Cloud.Seen("PUT").Length == 0 && watch.Elapsed < TimeSpan.FromSeconds(30)) Thread.Sleep(50);
            Assert.True(service.StopAsync(CancellationToken.None).Wait(TimeSpan.FromSeconds(10)));
            // Stopping cancels the loop's task rather than letting it run to completion.
            Assert.True(service.ExecuteTask.IsCanceled);
        }

        [Fact]
        public void AnUnknownServiceIsReportedUnknownAndANonOkAnswerIsLoggedAsFailure()
        {
            // has_service with a name that matches no installed service must give status Unknown.
            Cloud.App = new Configs { application_name = "NoSuchService", has_service = true, state = "Running", actions = new List<string>() };
            // PUT gets 204, which is not OK. Every other request keeps the default answer.
            Cloud.Answer = r => r.Method == "PUT" ? (204, new byte[0]) : Cloud.Default(r);

            RunService(() => Cloud.Seen("PUT").Length > 0);

            Assert.Contains("\"status\": \"Unknown\"", Cloud.Seen("PUT")[0].Body);
            // The message ends with the HttpStatusCode name for 204, which is NoContent.
            Assert.Contains("Error: Status for NoSuchService failed to report to cloud, HTTP responseNoContent", Logger.Lines);
        }

        [Fact]
        public void NoRequestIsMadeBeforeTheSerialIsConfigured()
        {
            // An empty serial must keep every request from going out.
            Paths.WriteNode(Paths.Gateway, serial: "");
            WatchdogConfig.Initialize(Logger);
            WatchdogConfig.ConfigUrl = Cloud.Url + "/config";
            WatchdogConfig.Request(Logger);
            Assert.Empty(Cloud.Requests);
        }

        [Fact]
        public void InstallRegistersOneVersionedServiceAsLocalSystem()
        {
            // Finds the installer the same way InstallHelper does: the public type marked
            // RunInstaller(true). Exactly one such type must exist.
            var installer = (Installer)Activator.CreateInstance(typeof(ProjectInstaller).Assembly.GetTypes()
                .Single(t => t.IsPublic && t.GetCustomAttributes(typeof(RunInstallerAttribute), false).Cast<RunInstallerAttribute>().Any(a => a.RunInstaller)));
            var version = FileVersionInfo.GetVersionInfo(typeof(ProjectInstaller).Assembly.Location).FileVersion;
            Assert.Equal(ServiceAccount.LocalSystem, installer.Installers.OfType<ServiceProcessInstaller>().Single().Account);
            // The service name is DGWatchdog_ followed by the assembly's file version.
            Assert.Equal("DGWatchdog_" + version, installer.Installers.OfType<ServiceInstaller>().Single().ServiceName);
        }
    }
}
