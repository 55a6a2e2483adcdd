/*
 * Creates outgoing HTTP objects and attaches the gateway's proxy when one is configured, so every
 * request follows the same proxy rule.
 */
using System.Net;

namespace Watchdog.Common
{
    class WebWrappers
    {
        public static HttpWebRequest RequestCreate(string uri)
        {
            var req = (HttpWebRequest)WebRequest.Create(uri);

            if (WatchdogConfig.GetGatewayInfo != null && !string.IsNullOrWhiteSpace(WatchdogConfig.GetGatewayInfo.proxy_address) && int.TryParse(WatchdogConfig.GetGatewayInfo.proxy_port, out int port))
            {
                req.Proxy = new WebProxy(WatchdogConfig.GetGatewayInfo.proxy_address, port);
            }

            return req;
        }

        public static WebClient ClientCreate()
        {
            // The caller owns the returned WebClient and disposes it.
            var wc = new WebClient();

            if (WatchdogConfig.GetGatewayInfo != null && !string.IsNullOrWhiteSpace(WatchdogConfig.GetGatewayInfo.proxy_address) && int.TryParse(WatchdogConfig.GetGatewayInfo.proxy_port, out int port))
            {
                wc.Proxy = new WebProxy(WatchdogConfig.GetGatewayInfo.proxy_address, port);
            }

            return wc;
        }
    }
}
