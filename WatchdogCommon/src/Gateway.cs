/*
 * Deserialized gateway identity and proxy settings; Service sends id and serial as credentials.
 */
namespace Watchdog.Common;

public class Gateway : IGatewayConfig
{
    public string? id { get; set; }
    public string? serial { get; set; }
    public string? proxy_address { get; set; }
    public string? proxy_port { get; set; }
}
