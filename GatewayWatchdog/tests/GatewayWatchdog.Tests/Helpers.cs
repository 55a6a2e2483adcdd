/*
 * Supplies the test fixtures for the watchdog. FakeCloud is a loopback HTTP server that records
 * each request and answers through a replaceable callback. ListLogger keeps formatted log lines.
 * Paths derives the gateway folder layout from the running executable. WatchdogTest gives each
 * test its own cloud and logger, resets ran.txt, watchdog.json and node.json, and can run the
 * service loop until a condition holds. Parallel runs are disabled because tests share these files
 * and the static WatchdogConfig state.
 */
using CreateGateway;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Watchdog.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GatewayWatchdog.Tests
{
    /// <summary>
    /// One parsed HTTP request as FakeCloud recorded it.
    /// </summary>
    public class Request
    {
        /// <summary>
        /// Auth is null when there is no Authorization header. Body holds Content-Length characters
        /// and is empty when that header is absent.
        /// </summary>
        public string Method, Target, Auth, Body;
    }

    /// <summary>
    /// Test helper: a minimal HTTP server on 127.0.0.1 standing for the cloud. It records every
    /// request and answers with Answer; by default it serves App as the config, the FakeInstaller
    /// under /files/, and an action report clears App's actions as the cloud would.
    /// </summary>
    public sealed class FakeCloud : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS choose a free port, which Port reads back once the listener has
        /// started.
        /// </summary>
        readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Filled on the serve thread and read on the test thread, so Seen locks it.
        /// </summary>
        public readonly List<Request> Requests = new List<Request>();
        public Configs App = new Configs { actions = new List<string>() };
        /// <summary>
        /// Tests swap this to return a chosen (status, body) pair. Default is the starting handler,
        /// and other handlers can still delegate to it.
        /// </summary>
        public Func<Request, (int, byte[])> Answer;

        public FakeCloud()
        {
            Answer = Default;
            _listener.Start();
            // Runs as a background thread so it cannot keep the test process alive. It handles one
            // connection at a time.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
        public string Url => $"http://127.0.0.1:{Port}";

        public Request[] Seen(string method, string path = "")
        {
            // Matches by substring of the target, so an empty path matches every request with that
            // method.
            lock (Requests) return Requests.Where(r => r.Method == method && r.Target.Contains(path)).ToArray();
        }

        public (int, byte[]) Default(Request r)
        {
            // Any /files/ target gets the FakeInstaller bytes, whatever file name is asked for.
            // Names ending in missing.exe get a 404 instead.
            if (r.Target.Contains("/files/"))
                return r.Target.EndsWith("missing.exe") ? (404, new byte[0]) : (200, File.ReadAllBytes(Paths.Installer));
            // A POST is an action report, so clearing the actions makes the next config GET return
            // none and stops an Install from repeating.
            if (r.Method == "POST") App.actions.Clear();
            // GET answers {"application":[App]}, and every other method gets "{}".
            return (200, Encoding.ASCII.GetBytes(r.Method == "GET" ? JsonConvert.SerializeObject(new { application = new[] { App } }) : "{}"));
        }

        void Serve()
        {
            while (true)
            {
                TcpClient client;
                // Stopping the listener in Dispose makes AcceptTcpClient throw, and that ends this
                // loop.
                try { client = _listener.AcceptTcpClient(); } catch { return; }
                using (client)
                using (var stream = client.GetStream())
                {
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    // For a request line such as "GET /config HTTP/1.1", index 0 is the method and
                    // index 1 is the target.
                    var line = reader.ReadLine().Split(' ');
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // Header lines are read up to the blank line and split at the first colon. The
                    // lookup ignores case.
                    for (var h = reader.ReadLine(); h != ""; h = reader.ReadLine())
                        headers[h.Substring(0, h.IndexOf(':'))] = h.Substring(h.IndexOf(':') + 1).Trim();
                    // A client that sent Expect: 100-continue holds back its body until it gets
                    // this interim reply.
                    if (headers.ContainsKey("Expect")) Write(stream, Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
                    // With ASCII one char is one byte, so Content-Length can be used as a char
                    // count.
                    var body = new char[headers.TryGetValue("Content-Length", out var n) ? int.Parse(n) : 0];
                    reader.ReadBlock(body, 0, body.Length);
                    headers.TryGetValue("Authorization", out var auth);
                    var request = new Request { Method = line[0], Target = line[1], Auth = auth, Body = new string(body) };
                    lock (Requests) Requests.Add(request);
                    var (code, content) = Answer(request);
                    // The reason phrase is arbitrary. Content-Length tells the client where the
                    // body ends.
                    Write(stream, Encoding.ASCII.GetBytes($"HTTP/1.1 {code} X\r\nContent-Length: {content.Length}\r\n\r\n"));
                    Write(stream, content);
                }
            }
        }

        static void Write(Stream stream, byte[] bytes) => stream.Write(bytes, 0, bytes.Length);

        public void Dispose() => _listener.Stop();
    }

    /// <summary>Test helper: keeps what the watchdog logs.</summary>
    public sealed class ListLogger : ILogger<Service>
    {
        /// <summary>
        /// Locked because the service may log from threads other than the test's. Each entry reads
        /// "Level: message", for example "Error: ...".
        /// </summary>
        public readonly List<string> Lines = new List<string>();
        public IDisposable BeginScope<TState>(TState state) => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            lock (Lines) Lines.Add($"{logLevel}: {formatter(state, exception)}");
        }
    }

    /// <summary>
    /// The layout the code expects around the running module (the mono-sgen copied beside the
    /// tests): node.json three folders up, watchdog.json beside it, apps below the gateway folder.
    /// </summary>
    public static class Paths
    {
        public const string Id = "11111111-2222-3333-4444-555555555555";
        public const string Serial = "aaaaaaaa-bbbb-cccc-dddd-eeeeeeeeeeee";
        /// <summary>
        /// Folder of the process's own executable.
        /// </summary>
        public static readonly string Bin = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
        /// <summary>
        /// Three folders above Bin, where node.json is written.
        /// </summary>
        public static readonly string Gateway = Path.GetFullPath(Path.Combine(Bin, "..", "..", ".."));
        public static readonly string Installer = Path.Combine(Bin, "FakeInstaller.exe");
        /// <summary>
        /// FakeInstaller appends to ran.txt in its working folder, which these tests expect to be
        /// the current directory.
        /// </summary>
        public static readonly string Ran = Path.Combine(Environment.CurrentDirectory, "ran.txt");

        public static void WriteNode(string dir, string serial = Serial, string proxyAddress = "", string proxyPort = "")
        {
            File.WriteAllText(Path.Combine(dir, "node.json"), JsonConvert.SerializeObject(new { id = Id, serial, proxy_address = proxyAddress, proxy_port = proxyPort }));
        }

        /// <summary>
        /// Returns "" when no installer has run, so tests can assert that nothing ran.
        /// </summary>
        public static string RanText() => File.Exists(Ran) ? File.ReadAllText(Ran) : "";
    }

    public abstract class WatchdogTest : IDisposable
    {
        protected readonly FakeCloud Cloud = new FakeCloud();
        protected readonly ListLogger Logger = new ListLogger();

        /// <summary>
        /// File.Delete does not throw for a missing file, so every test starts without a ran.txt or
        /// a cached watchdog.json. node.json gets the default serial and no proxy.
        /// </summary>
        protected WatchdogTest()
        {
            File.Delete(Paths.Ran);
            File.Delete(Path.Combine(Paths.Bin, "watchdog.json"));
            Paths.WriteNode(Paths.Gateway);
        }

        /// <summary>
        /// The {0} placeholders take the gateway id, as in /gateways/{Id}/actions. A 100 ms sleep
        /// makes poll cycles quick.
        /// </summary>
        internal static Settings Settings(string url) => new Settings
        {
            config_url = url + "/config",
            action_url = url + "/gateways/{0}/actions",
            status_url = url + "/gateways/{0}/status",
            sleep_min = 100,
            sleep_max = 100
        };

        /// <summary>
        /// Runs the watchdog loop, as Program does, until done() holds or 60 s pass, then waits for
        /// the loop to end.
        /// </summary>
        protected void RunService(Func<bool> done)
        {
            var service = NewService(Settings(Cloud.Url));
            using (var stop = new CancellationTokenSource())
            {
                // StartAsync runs on its own thread so the test thread can poll done().
                var thread = new Thread(() => service.StartAsync(stop.Token));
                thread.Start();
                var watch = Stopwatch.StartNew();
                while (!done() && watch.Elapsed < TimeSpan.FromSeconds(60)) Thread.Sleep(50);
                // Cancel first so the loop leaves its wait. Join, and then StopAsync, so the loop
                // has ended before the test asserts.
                stop.Cancel();
                thread.Join();
                service.StopAsync(CancellationToken.None).Wait();
            }
        }

        /// <summary>
        /// Each service shares the test's Logger so its lines can be asserted.
        /// </summary>
        internal Service NewService(Settings settings) => new Service(new SettingsService(Options.Create(settings)), Logger);

        /// <summary>
        /// Stops the listener, which ends the FakeCloud serve thread.
        /// </summary>
        public void Dispose() => Cloud.Dispose();
    }
}
