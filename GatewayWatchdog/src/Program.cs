/*
 * Runs a watchdog either as a Windows service or in the foreground, chosen by the command-line
 * arguments. Main reads log4net settings and builds a generic host that loads appsettings.json and
 * registers Settings, a settings service and one singleton Service. It then initialises
 * WatchdogConfig with a host logger and selects TLS 1.2. The arguments pick installation,
 * uninstallation, a blocking foreground run, or by default hand a new Program to the service
 * control manager. OnStart and OnStop resolve that same singleton through the static host, so Main
 * must have built the host first.
 */
using log4net;
using log4net.Config;
using CreateGateway;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Configuration.Install;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Watchdog.Common;

namespace GatewayWatchdog
{
#pragma warning disable CA1852
    internal sealed class Program : ServiceBase
#pragma warning restore CA1852
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(Program));
        /// <summary>
        /// Static because the service control manager calls OnStart and OnStop on an instance
        /// created after Main has built the host.
        /// </summary>
        private static IHost _host;
        /// <summary>
        /// Set in OnStart so that OnStop can abort the same thread.
        /// </summary>
        private Thread _serviceThread;

        public Program()
        {
            ServiceName = "Velletia Watchdog";
            // Windows EventLog Source to which the service writes.
            // This will be "Application" by default, but services should
            // create their own custom logs.
            EventLog.Log = "Application";
            CanHandlePowerEvent = true;
            CanHandleSessionChangeEvent = true;
            // Pause and continue requests are refused, while stop and shutdown are accepted.
            CanPauseAndContinue = false;
            CanShutdown = true;
            CanStop = true;
        }

        private static void Main(string[] args)
        {
            XmlConfigurator.Configure();
            _host = new HostBuilder()
                .ConfigureAppConfiguration((context, configurationBuilder) =>
                {
                    configurationBuilder.SetBasePath(context.HostingEnvironment.ContentRootPath);
                    // With optional set to false, Build throws when appsettings.json is missing
                    // from the content root.
                    configurationBuilder.AddJsonFile("appsettings.json", optional: false);
                })
                .ConfigureServices((context, services) =>
                {
                    // Binds the whole configuration root, so Settings properties map to top-level
                    // keys.
                    services.Configure<Settings>(context.Configuration);
                    services.AddSingleton<ISettingsService, SettingsService>();
                    services.AddSingleton<Service>();
                })
                .ConfigureLogging((context, logger) =>
                {
                    // Shares the log4net configuration that XmlConfigurator read above.
                    logger.AddLog4Net(new Log4NetProviderOptions { ExternalConfigurationSetup = true });
                })
                .Build();
            WatchdogConfig.Initialize(_host.Services.GetRequiredService<ILogger<Program>>());
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            // Joining the arguments means a case matches only when a single flag is given; for
            // example "--install --foreground" becomes one string and falls to the default branch.
            switch (string.Concat(args))
            {
                case "--install":
                    try
                    {
                        ManagedInstallerClass.InstallHelper(new string[] { Assembly.GetExecutingAssembly().Location });
                    }
                    catch (Exception e)
                    {
                        // An installer failure is logged and Main still returns normally.
                        Log.ErrorFormat("Main(): Installation of the GatewayWatchdog service failed.{0}{1}", Environment.NewLine, e);
                    }

                    break;

                case "--uninstall":
                    try
                    {
                        // The /u switch makes the same helper uninstall instead.
                        ManagedInstallerClass.InstallHelper(new string[] { "/u", Assembly.GetExecutingAssembly().Location });
                    }
                    catch (Exception e)
                    {
                        Log.ErrorFormat("Main(): Uninstallation of the GatewayWatchdog service failed.{0}{1}", Environment.NewLine, e);
                    }

                    break;

                case "--foreground":
                    // Foreground mode waits on the main thread for the Service loop, so Main
                    // returns only when the loop ends.
                    var service = _host.Services.GetRequiredService<Service>();
                    service.StartAsync(CancellationToken.None);
                    service.ExecuteTask.Wait();
                    break;

                default:
                    ServiceBase[] servicesToRun = { new Program() };
                    // Run blocks until the service control manager stops the service.
                    Run(servicesToRun);
                    break;
            }
        }

        protected override void OnStart(string[] args)
        {
            var service = _host.Services.GetRequiredService<Service>();
            // Service.StartAsync runs on its own thread so OnStart returns promptly to the service
            // control manager.
            _serviceThread = new Thread(() => service.StartAsync(CancellationToken.None));
            _serviceThread.Start();
        }

        protected override void OnStop()
        {
            // Signals the Service's stop token, which ends the loop at its wait between polls.
            _host.Services.GetRequiredService<Service>().StopAsync(CancellationToken.None);
            // StopAsync's task is not awaited, so the thread is aborted right after the stop
            // signal is sent.
            _serviceThread.Abort();
        }
    }
}
