/*
 * Declares the shapes the watchdog reads: one application entry from the cloud config, the gateway
 * identity and proxy record from node.json, and a settings source for URLs and sleep bounds.
 * Property names are kept in snake_case as they stand.
 */
using System.Collections.Generic;

namespace Watchdog.Common
{
    public interface IAppConfigs
    {
        string application_name { get; set; }
        string download_url { get; set; }
        string update_url { get; set; }
        string setup_cmd { get; set; }
        string setup_args { get; set; }
        string setup_dir { get; set; }
        string update_cmd { get; set; }
        string update_args { get; set; }
        string uninstall_cmd { get; set; }
        string uninstall_args { get; set; }
        string app_exe { get; set; }
        string state { get; set; }
        string version { get; set; }
        bool has_service { get; set; }
        bool check_version { get; set; }
        List<string> actions { get; set; }
    }

    public interface IGatewayConfig
    {
        /// <summary>
        /// The id and serial form the basic-auth pair in WatchdogConfig.Request, and an empty
        /// serial means the gateway is not yet configured.
        /// </summary>
        string id { get; set; }
        string serial { get; set; }
        string proxy_address { get; set; }
        /// <summary>
        /// The port is kept as text, and WebWrappers uses a proxy only if it parses as an integer.
        /// </summary>
        string proxy_port { get; set; }
    }

    public interface ISettingsService
    {
        string GetCreateUrl();
        string GetValidUrl();
        string GetConfigUrl();
        string GetActionUrl();
        string GetStatusUrl();
        int GetSleepMin();
        int GetSleepMax();
    }
}
