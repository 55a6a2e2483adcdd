/*
 * Holds one application's configuration entry as deserialized from JSON. Json.NET matches the
 * snake_case property names against the incoming keys. On each polling pass, Service reads from it
 * the download, update and uninstall commands, the desired service state, the expected version and
 * the list of pending actions.
 */
namespace Watchdog.Common;

public class Configs : IAppConfigs
{
    public string? application_name { get; set; }
    public string? download_url { get; set; }
    public string? update_url { get; set; }
    public string? setup_cmd { get; set; }
    public string? setup_args { get; set; }
    public string? setup_dir { get; set; }
    public string? update_cmd { get; set; }
    public string? update_args { get; set; }
    public string? uninstall_cmd { get; set; }
    public string? uninstall_args { get; set; }
    public string? app_exe { get; set; }
    public string? state { get; set; }
    public string? version { get; set; }
    public bool has_service { get; set; }
    public bool check_version { get; set; }
    public List<string>? actions { get; set; }
}
