/*
 * Builds a generic host that reads appsettings.json, binds it to Settings, registers the settings
 * service and MainWindow as singletons and logs through log4net. The host is started on
 * application startup, shows the window it resolves, and is stopped and disposed on exit.
 */
using System.Windows;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Watchdog.Common;
using System;

namespace CreateGateway
{ 
    public partial class App : System.Windows.Application
    {
        private IHost? _host;

        public App()
        {
            // Built in the constructor so the container exists before Application_Startup resolves
            // MainWindow; appsettings.json is required, so a missing file makes Build throw here.
            _host = new HostBuilder()
                .ConfigureAppConfiguration((context, configurationBuilder) =>
                {
                    configurationBuilder.SetBasePath(context.HostingEnvironment.ContentRootPath);
                    configurationBuilder.AddJsonFile("appsettings.json", optional: false);
                })
                .ConfigureServices((context, services) =>
                {
                    services.Configure<Settings>(context.Configuration);
                    services.AddSingleton<ISettingsService, SettingsService>();
                    services.AddSingleton<MainWindow>();
                })
                .ConfigureLogging((context, logger) =>
                {
                    logger.AddLog4Net("log4net.config");
                })
                .Build();
        }

        private async void Application_Startup(object sender, StartupEventArgs e)
        {
            await _host.StartAsync();

            // MainWindow is a singleton, so its constructor runs here with the registered
            // ISettingsService and a logger.
            var window = _host.Services.GetService<MainWindow>();
            window.Show();
        }
        private async void Application_Exit(object sender, ExitEventArgs e)
        {
            // Waits at most five seconds for the host to stop, then the using block disposes it.
            using (_host) await _host.StopAsync(TimeSpan.FromSeconds(5));
        }
    }
}
