/*
 * Holds the gateway identity and the list of application configs in static fields shared by the
 * whole process. Initialize loads the identity from node.json three directories above the
 * executable. Request then uses that id and serial as basic-auth credentials to GET the config
 * from ConfigUrl. Request parses the "application" array of the result into the app config list
 * and saves text that parsed to watchdog.json beside the executable. That file is read back only
 * when the cloud request throws. So Initialize and setting ConfigUrl must come before Request:
 * without gateway info, Request logs a warning and loads nothing. WebWrappers also reads the
 * gateway info for proxy settings.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Net;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace Watchdog.Common
{
    public static class WatchdogConfig
    {
        /// <summary>
        /// Both fields are replaced whole, never changed in place, and volatile makes each new
        /// reference visible to other threads reading through the getters.
        /// </summary>
        static volatile List<IAppConfigs>? _appconfig;
        static volatile IGatewayConfig? _nodeinfo;

        /// <summary>
        /// Used as the request URI in Request.
        /// </summary>
        static string _configurl = string.Empty;

        public static List<IAppConfigs>? GetConfigs { get { return _appconfig; } }
        public static IGatewayConfig? GetGatewayInfo { get { return _nodeinfo; } }
        public static string ConfigUrl { get { return _configurl; } set { _configurl = value; } }

        /// <summary>
        /// Fetches the application config from the cloud, falls back to the local watchdog.json
        /// only when the request throws, then parses the text obtained and saves it if it parsed.
        /// </summary>
        public static void Request(ILogger logger)
        {
            var module = Process.GetCurrentProcess().MainModule;
            var configpath = Path.GetDirectoryName(module!.FileName) + @"\watchdog.json";
            var json = string.Empty;

            try
            {
                // Request configuration from the cloud
                if (_nodeinfo != null && _nodeinfo.serial != string.Empty)
                {
                    // Proxy settings from the gateway info are applied inside RequestCreate.
                    HttpWebRequest req = WebWrappers.RequestCreate(_configurl);
                    // For id "42" and serial "abc" the credential text is "42:abc", which becomes
                    // the header value "Basic NDI6YWJj".
                    string auth_raw = string.Format("{0}:{1}", _nodeinfo.id, _nodeinfo.serial);
                    var auth_base64 = Convert.ToBase64String(Encoding.Default.GetBytes(auth_raw));

                    // Set basic auth
                    req.Headers["Authorization"] = "Basic " + auth_base64;
                    req.Method = "GET";

                    // GetResponse throws on error status codes, which sends control to the local
                    // fallback; a success code other than 200 leaves json empty and skips that
                    // fallback.
                    using (var httpResponse = (HttpWebResponse)req.GetResponse())
                    {
                        if (httpResponse.StatusCode == HttpStatusCode.OK)
                        {
                            var dataStream = httpResponse.GetResponseStream();
                            if (dataStream != null)
                            {
                                using (var reader = new StreamReader(dataStream, Encoding.ASCII))
                                {
                                    // Trailing newlines are trimmed so the saved copy matches the
                                    // body without them.
                                    json = reader.ReadToEnd().TrimEnd('\n');
                                }
                            }
                        }
                    }
                }
                else
                {
                    // This branch does not read the local file, so any previously loaded config
                    // stays as it was.
                    logger.LogWarning($"Request(): Gateway serial has yet to be configured.");
                }
            }
            catch (Exception ex)
            {
                logger.LogError($"Request(): Error requesting config from cloud: {System.Environment.NewLine}{ex}");

                // The local copy is used only when the cloud request threw, and it goes through
                // the same parse and save steps below.
                if (File.Exists(configpath))
                {
                    try
                    {
                        json = File.ReadAllText(configpath);
                    }
                    catch
                    {
                        logger.LogError($"Request(): Error attempting to open local config as backup: {System.Environment.NewLine}{ex}");
                    }
                }
                else
                {
                    logger.LogError($"Request(): No local config present!");
                }
            }

            // Check if json object was parsed...
            try
            {
                if (json != string.Empty)
                {
                    // The text must be a JSON object with an "application" token; if that token is
                    // missing, ToString on null throws, and the catch below handles it.
                    JObject jsonObject = JObject.Parse(json);
                    // The converter is passed because Json.NET cannot create instances of an
                    // interface type by itself.
                    _appconfig = JsonConvert.DeserializeObject<List<IAppConfigs>>(jsonObject.SelectToken(@"application")!.ToString(), new ConfigConverter())!;
                    logger.LogInformation($"Request(): Gateway config successfully parsed.");
                }
            }
            catch (Exception ex)
            {
                logger.LogError($"Request(): Error converting cloud config into config object: {System.Environment.NewLine}{ex}");
                // Clearing the text here is what stops the save step from writing it.
                json = string.Empty;
            }

            // Check if json should be saved...
            try
            {
                // Text that failed to parse was cleared above, so it never overwrites the local
                // backup.
                if (json != string.Empty)
                {
                    // Text that came from the local file is written back to the same path when it
                    // parses.
                    File.WriteAllText(configpath, json);
                }
            }
            catch (Exception ex)
            {
                logger.LogError($"Request(): Error writing cloud config to local config backup: {System.Environment.NewLine}{ex}");
            }
        }

        /// <summary>
        /// Fills the gateway info from node.json; on any failure the field keeps its earlier value,
        /// and the errors are only logged.
        /// </summary>
        public static void Initialize(ILogger logger)
        {
            // Load from node.json
            var module = Process.GetCurrentProcess().MainModule;
            var path = Path.GetDirectoryName(module!.FileName) + @"\..\..\..\node.json";

            if (File.Exists(path))
            {
                try
                {
                    // If the file holds the JSON literal null, the serial check on the next line
                    // throws and the catch logs it.
                    _nodeinfo = JsonConvert.DeserializeObject<IGatewayConfig>(File.ReadAllText(path), new GatewayConverter())!;

                    if (_nodeinfo.serial != string.Empty)
                    {
                        // The serial is masked in the log, and only the id appears.
                        logger.LogInformation($"Initialize(): Gateway initialized with nodeid: {_nodeinfo.id} and serial: ***");
                    }
                    else
                    {
                        logger.LogWarning($"Initialize(): Gateway serial has yet to be configured.");
                    }
                    
                }
                catch (Exception ex)
                {
                    logger.LogError($"Initialize(): Error reading local node id and serial: {System.Environment.NewLine}{ex}");
                }
            }
            else
            {
                // A missing node.json is logged as an unconfigured serial.
                logger.LogError($"Initialize(): Gateway serial has yet to be configured.");
            }
        }
    }
}
