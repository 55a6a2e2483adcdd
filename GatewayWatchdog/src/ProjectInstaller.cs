using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.Reflection;
using System.ServiceProcess;

namespace GatewayWatchdog
{
    /// <summary>
    /// Found by ManagedInstallerClass.InstallHelper for --install and --uninstall. The service name
    /// carries this executable's file version, the name CreateGateway starts and stops and
    /// Service.CleanupLastWatchdog keeps.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            Installers.Add(new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem });
            Installers.Add(new ServiceInstaller
            {
                ServiceName = $"DGWatchdog_{FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion}"
            });
        }
    }
}
