/*
 * Lets the user store and validate a serial number for this gateway node, open the gateway
 * creation page, edit proxy settings, and start or stop a local Windows service. The constructor
 * loads the node id, serial and proxy values from WatchdogConfig, or makes a fresh GUID id, and
 * wires routed commands to menu items and buttons. Save checks that the serial is a GUID, has
 * Validate post it with Basic authentication to a URL from the settings service, then writes
 * node.json and refreshes the buttons. The service buttons follow the status reported by
 * ServiceControl and stay off while no serial is stored. Create first compares the hardware and OS
 * against minspec.json, then opens a URL carrying the encoded node id.
 */
using Newtonsoft.Json.Linq;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows;
using System;
using System.Net.Http;
using Watchdog.Common;
using Microsoft.Extensions.Logging;

namespace CreateGateway
{
    public partial class MainWindow : System.Windows.Window
    {
        private string ServiceName = $"DGWatchdog_{System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName).FileVersion}";
        /// <summary>
        /// One client is shared by every instance, and Validate replaces its default Authorization
        /// header on each call.
        /// </summary>
        static readonly HttpClient client = new HttpClient();
        /// <summary>
        /// Value is in milliseconds; it is passed to ServiceControl and also bounds the polling
        /// loops in the start and stop handlers.
        /// </summary>
        private const int Timeout = 10000;
        private readonly ILogger _logger;
        private readonly ServiceControl _control;
        /// <summary>
        /// Set only in the constructor, to the stored id or a new GUID; it serves as the Basic-auth
        /// user name and as the create_uuid sent when a gateway is created.
        /// </summary>
        private readonly string _nodeId = string.Empty;
        /// <summary>
        /// Holds the last serial that was loaded, validated or cleared by Save; it differs from
        /// serialBox.Text while an edit is pending.
        /// </summary>
        private string _serialNumber = string.Empty;
        private string _proxyAddress = string.Empty;
        private string _proxyPort = string.Empty;
        /// <summary>
        /// Created once in the constructor and reused by every Proxy command.
        /// </summary>
        private ProxyWindow proxyDialog;
        public ISettingsService _settings;
        private static string Caption = "Create VelveRio Gateway";
        private static RoutedCommand ServiceStart = new RoutedCommand();
        private static RoutedCommand ServiceStop = new RoutedCommand();
        private static RoutedCommand Create = new RoutedCommand();
        private static RoutedCommand Proxy = new RoutedCommand();

        public MainWindow(ISettingsService settings, ILogger<MainWindow> logger)
        {
            try
            {
                this.InitializeComponent();
                this._settings = settings;
                this._logger = logger;
                this._control = new ServiceControl(logger);

            }
            catch (Exception)
            {
            }

            // set the client protocol security to tls1.2
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            // bind custom commands
            BindCustomCommands();

            // register for closing event to stop application in window mode without close button
            this.Closing += OnWindowClosing;

            // get node id
            WatchdogConfig.Initialize(_logger);
            // With no gateway info the node gets a new random id; it is kept only once Save writes
            // node.json, which the blank-serial auto-save at the end of the constructor does.
            if (WatchdogConfig.GetGatewayInfo == null)
            {
                _nodeId = Guid.NewGuid().ToString();
            }
            else
            {
                _nodeId = WatchdogConfig.GetGatewayInfo.id;
                _serialNumber = WatchdogConfig.GetGatewayInfo.serial;
                _proxyAddress = WatchdogConfig.GetGatewayInfo.proxy_address;
                _proxyPort = WatchdogConfig.GetGatewayInfo.proxy_port;
                // A stored serial keeps Create disabled from the start.
                if (_serialNumber != string.Empty)
                {
                    buttonCreate.IsEnabled = false;
                }
            }

            // store proxy settings so they are picked up by property window
            Properties.Settings.Default.proxy_address = _proxyAddress;
            Properties.Settings.Default.proxy_port = _proxyPort;
            Properties.Settings.Default.Save();

            // update values
            idValueLabel.Content = _nodeId;
            serialBox.Text = _serialNumber;
            proxyDialog = new ProxyWindow();
            
            // disable items
            menuSave.IsEnabled = false;
            buttonSave.IsEnabled = false;
            buttonValidateAndSave.IsEnabled = false;
            menuUndo.IsEnabled = false;
            buttonUndo.IsEnabled = false;
            // Runs after the serial is loaded, because a blank serial forces all service controls
            // off.
            ServiceButtonStatus();

            // default to auto-save if blank on start-up
            if (_serialNumber.Equals(string.Empty)) Save();
        }
        /// <summary>
        /// Each command is bound on the window and given to its menu item and/or button, so both
        /// run the same handler; Create has only a button and Proxy only a menu item.
        /// </summary>
        private void BindCustomCommands()
        {
            CommandBinding cb = new CommandBinding(ServiceStart, OnStartActionActivated);
            this.CommandBindings.Add(cb);
            menuStart.Command = ServiceStart;
            buttonStart.Command = ServiceStart;

            cb = new CommandBinding(ServiceStop, OnStopActionActivated);
            this.CommandBindings.Add(cb);
            menuStop.Command = ServiceStop;
            buttonStop.Command = ServiceStop;

            cb = new CommandBinding(Create, OnCreateActionActivated);
            this.CommandBindings.Add(cb);
            buttonCreate.Command = Create;

            cb = new CommandBinding(Proxy, OnProxyActionActivated);
            this.CommandBindings.Add(cb);
            menuProxy.Command = Proxy;
        }
        private void ServiceButtonStatus()
        {
            // Status strings are compared exactly; any other value, such as a pending state or an
            // unknown service, disables all four controls.
            switch (_control.ServiceStatus(ServiceName))
            {
                case "Running":
                    menuStart.IsEnabled = false;
                    buttonStart.IsEnabled = false;
                    menuStop.IsEnabled = true;
                    buttonStop.IsEnabled = true;
                    break;
                case "Stopped":
                    menuStart.IsEnabled = true;
                    buttonStart.IsEnabled = true;
                    menuStop.IsEnabled = false;
                    buttonStop.IsEnabled = false;
                    break;
                default:
                    menuStart.IsEnabled = false;
                    buttonStart.IsEnabled = false;
                    menuStop.IsEnabled = false;
                    buttonStop.IsEnabled = false;
                    break;
            }
            // Applied after the switch, so a blank serial wins over the service status: with no
            // serial, start and stop stay off even while the service is Running.
            if (_serialNumber.Equals(string.Empty))
            {
                menuStart.IsEnabled = false;
                buttonStart.IsEnabled = false;
                menuStop.IsEnabled = false;
                buttonStop.IsEnabled = false;
            }
        }
        /// <summary>
        /// Returns true only when the POST succeeds, and only then copies the box text into
        /// _serialNumber; every failure shows a message box and returns false.
        /// </summary>
        private async Task<bool> Validate()
        {
            bool valid = false;
            try
            {
                //  Validate input against API
                string cred = $"{_nodeId}:{serialBox.Text}";
                // The credentials are the node id and the typed serial joined by a colon; for
                // example, "abc:123" encodes to "YWJjOjEyMw==".
                cred = System.Convert.ToBase64String(System.Text.Encoding.Default.GetBytes(cred));
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", cred);
                HttpResponseMessage response = await client.PostAsync(_settings.GetValidUrl(), new StringContent(""));
                // A non-success status throws an HttpRequestException with StatusCode set, and the
                // catch below splits it into 403 (invalid serial) and other errors.
                response.EnsureSuccessStatusCode();
                // The body is read and discarded; success depends only on the status check above.
                await response.Content.ReadAsStringAsync();
                string message = "Serial Number is valid";
                _logger.LogInformation($"Validate(): {message}");
                _serialNumber = serialBox.Text;
                valid = true;
                MessageBox.Show(message, Caption, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (HttpRequestException exc)
            {
                string message;
                // StatusCode is null when no response arrived, which falls to the error branch.
                if (exc.StatusCode == HttpStatusCode.Forbidden)
                {
                    message = "Serial Number is invalid";
                    _logger.LogWarning($"Validate(): {message}");
                }
                else
                {
                    message = "Error retrieving Serial Number";
                    _logger.LogError($"Validate(): {message}{Environment.NewLine}{exc}");
                }
                MessageBox.Show(message, Caption, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (Exception exc)
            {
                // Catches failures outside HttpRequestException, such as a request timeout or an
                // unusable URL.
                _logger.LogError($"Validate(): Error retrieving Serial Number{Environment.NewLine}{exc}");
                MessageBox.Show("Error retrieving Serial Number", Caption, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            return valid;
        }
        /// <summary>
        /// modal is true only after the Proxy dialog; the serial is then not validated, and the
        /// stored _serialNumber, not the box text, is written with the new proxy values.
        /// </summary>
        private async void Save(bool modal = false)
        {
            // A blank box is only logged and goes on to be saved as blank; text that is not a
            // GUID, such as "12345", shows an error and returns before anything is written.
            try
            {
                //  Check for empty string
                if ("".Equals(serialBox.Text)) throw new ArgumentNullException();
                else
                {
                    //  Validate it is a GUID
                    new Guid(serialBox.Text);
                }
            }
            catch (ArgumentNullException)
            {
                _logger.LogWarning($"Save(): Serial Number is blank");
            }
            catch (System.FormatException)
            {
                _logger.LogError($"Save(): Serial Number: {serialBox.Text} must be a GUID.");
                MessageBox.Show("Serial Number is not valid.", Caption, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            try
            {
                bool save = true;
                if (!modal)
                {
                    // a blank serial number is saved without validation
                    bool valid = serialBox.Text.Equals("");
                    if (!valid)
                    {
                        // A failed validation leaves save false, so node.json and the buttons stay
                        // as they were and the pending edit remains enabled.
                        valid = await Validate();
                    }
                    else
                    {
                        _serialNumber = string.Empty;
                    }
                    save = valid;
                }
                // node.json goes three directories above the executable's folder; for example,
                // C:\a\b\c\d\app.exe gives C:\a\node.json.
                if (save)
                {
                    // create node.json
                    var node = Path.GetDirectoryName(Environment.ProcessPath) + "\\..\\..\\..\\node.json";
                    // The four keys match the fields the constructor reads back from
                    // WatchdogConfig.GetGatewayInfo.
                    var data = new JObject(
                    new JProperty("id", _nodeId),
                    new JProperty("serial", _serialNumber),
                    new JProperty("proxy_address", _proxyAddress),
                    new JProperty("proxy_port", _proxyPort)).ToString();
                    File.WriteAllText(node, data);
                    // The same call the constructor makes before reading GetGatewayInfo, repeated
                    // after the write.
                    WatchdogConfig.Initialize(_logger);

                    // disable button states and enable appropriate controls
                    menuSave.IsEnabled = false;
                    buttonSave.IsEnabled = false;
                    buttonValidateAndSave.IsEnabled = false;
                    menuUndo.IsEnabled = false;
                    buttonUndo.IsEnabled = false;
                    // Saving a non-blank serial disables Create; saving a blank one leaves it as
                    // it was.
                    if (_serialNumber != string.Empty) buttonCreate.IsEnabled = false;
                    ServiceButtonStatus();
                }
            }
            catch (Exception exc)
            {
                // Errors while writing node.json are only logged; no message box is shown.
                _logger.LogError($"OnSaveActionActivated(): Error saving node id and serial number. {Environment.NewLine}{exc}");
                return;
            }
        }
        /// <summary>
        /// Does nothing if the spec check fails and the user cancels.
        /// </summary>
        private void OnCreateActionActivated(object? sender, ExecutedRoutedEventArgs? e)
        {
            if (!CheckMachineSpecs()) return;
            try
            {
                // Create JObject to store parameters
                JObject param = new JObject(
                    new JProperty("create_uuid", _nodeId),
                    new JProperty("os_version", "WINDOWS")
                );

                // Create JObject to store props
                JObject props = new JObject(
                    new JProperty("type", "gateway"),
                    new JProperty("params", param)
                );

                // Create base64 encoded values
                string encodedProps = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(props.ToString()));

                // Create the ALB string
                string url = String.Format(_settings.GetCreateUrl(),
                    encodedProps
                );
                
                // Call the ALB
                _logger.LogInformation($"Calling create gateway with payload:{Environment.NewLine}{props}");
                // The pretty-printed JSON is UTF-8 encoded to base64 and formatted into the create
                // URL taken from settings; shell execute then opens that URL with the system's
                // default handler.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });

            }
            catch (Exception exc)
            {
                // A failure to build or open the URL is only logged.
                _logger.LogError($"OnCreateActionActivated(): Error creating route query string.{Environment.NewLine}{exc}");
            }
        }
        // Helper function to read minspec.json where min cores and ramGB are stored
        //If minspec.json doesn't exist, it creates it and adds hard-coded values.
        //Returns the physical row if not a VM, and returns the virtual row if it is a VM.
        private (int cores, int ram) LoadMinSpecsFromFile(bool isVM)
        {
            try
            {
                // minspec.json sits beside the executable, not three levels up like node.json.
                var minSpecFile = Path.Combine(
                    Path.GetDirectoryName(Environment.ProcessPath),
                    "minspec.json"
                );

                // On first use the defaults are written (physical 6 cores/16 GB, virtual 8
                // cores/24 GB); edits to the file change the thresholds on the next check.
                if (!File.Exists(minSpecFile))
                {
                    var createSpec = new JObject(
                        new JProperty("physical", new JObject(
                            new JProperty("cores", 6),
                            new JProperty("ramGB", 16))),
                        new JProperty("virtual", new JObject(
                            new JProperty("cores", 8),
                            new JProperty("ramGB", 24))));
                    File.WriteAllText(minSpecFile, createSpec.ToString());
                    _logger.LogInformation("Created minspec.json with default specifications");
                }

                var json = File.ReadAllText(minSpecFile);
                var obj = JObject.Parse(json);
                var section = isVM ? "virtual" : "physical";

                // A missing section or key, a non-integer value or malformed JSON throws and falls
                // into the catch below.
                var cores = (int)obj[section]!["cores"]!;
                var ram = (int)obj[section]!["ramGB"]!;
                return (cores, ram);
            }
            catch (Exception exc)
            {
                _logger.LogError($"LoadMinSpecsFromFile(): Error reading minspec.json, using fallback values. Exception: {Environment.NewLine}{exc}");
                // The fallbacks equal the defaults written above.
                return isVM
                    ? (8, 24)
                    : (6, 16);
            }
        }
        //  Validate that machine specs meet recommendations
        private bool CheckMachineSpecs()
        {
            // Becomes true if any row returned by the query matches one of the checks.
            bool isVM = false;
            // Check if VM
            using (var searcher = new System.Management.ManagementObjectSearcher("Select * from Win32_ComputerSystem"))
            {
                using (var items = searcher.Get())
                {
                    foreach (var item in items)
                    {
                        // Manufacturer is lower-cased before comparing, while model is compared as
                        // returned except in the case-insensitive VIRTUAL test; for example,
                        // "Virtual Machine" from "Microsoft Corporation" counts as a VM.
                        var manufacturer = item["Manufacturer"].ToString().ToLower();
                        var model = item["Model"].ToString();
                        // The VM checks are no longer as strict as they once were. Currently the most reliable way to detect a vm is to check if
                        // MSFT Virtual is the model and check if a variety of vm manufacturers are in the manufacturer string.
                        if ((manufacturer == "microsoft corporation" && model.ToUpperInvariant().Contains("VIRTUAL"))
                        || manufacturer.Contains("vmware")
                        || manufacturer.Contains("amazon")
                        || model == "VirtualBox")
                        {
                            isVM = true;
                        }
                    }
                }
            }

            //recommended specs
            (int minCores, int minMem) = LoadMinSpecsFromFile(isVM);
            int osBuild = 20348; //Windows Server 2022 build
            // Valid OS
            var validOS = new string[] { "Microsoft Windows 11", "Microsoft Windows Server 202" };

            // Any failure while reading system values is logged and the check passes.
            try
            {
                //get system info
                int cores = Environment.ProcessorCount;
                long mem = 0;
                string caption = string.Empty;
                int currOSBuild = 0;
                // With several rows the last row's values are kept; with none, memory and build
                // stay 0 and the check fails.
                using (var searcher = new System.Management.ManagementObjectSearcher("select TotalVisibleMemorySize, BuildNumber, Caption from Win32_OperatingSystem "))
                {
                    foreach (var item in searcher.Get())
                    {
                        // The value is in kilobytes and is later divided by 1024 twice and
                        // rounded; for example, 16,663,000 KB gives 15.89, which rounds to 16 GB
                        // and meets a 16 GB minimum.
                        mem = System.Convert.ToInt64(item["TotalVisibleMemorySize"]);
                        currOSBuild = System.Convert.ToInt32(item["BuildNumber"]);
                        caption = item["Caption"].ToString();
                    }
                }
                //convert system mem from KB to GB
                int currMem = (int)Math.Round(mem / 1024.0 / 1024);

                //if the machine doesn't meet the specs, warn the user and ask whether to continue
                if (currMem < minMem || cores < minCores || currOSBuild < osBuild
                || !(caption.StartsWith(validOS[0]) || caption.StartsWith(validOS[1])))
                {
                    // One shortfall is enough to prompt: memory, cores, a build below 20348, or a
                    // caption starting with neither prefix, as with "Microsoft Windows 10 Pro".
                    // The message appends "2" to the second prefix.
                    bool cont = MessageBox.Show($"Your machine does not meet the recommended minimum specifications." +
                        $"{Environment.NewLine}" +
                        $"Minimum specifications: {minCores} cores, {minMem} GB RAM, {validOS[0]} or {validOS[1]}2." +
                        $"{Environment.NewLine}" +
                        $"Current specifications: {cores} cores, {currMem} GB RAM, {caption}." +
                        $"{Environment.NewLine}{Environment.NewLine}" +
                        $"Do you want to continue anyway?",
                    Caption, MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK;
                    _logger.LogInformation(
                        $"Minimum specs not met. User elected to {(cont ? "continue" : "cancel")} the gateway installation. " +
                        $"Current specifications: {cores} cores, {currMem} GB RAM, {caption}.");
                    // OK continues and Cancel aborts; the choice is logged either way.
                    return cont;
                }
            }
            catch (Exception exc)
            {
                _logger.LogError($"CheckMachineSpecs(): error checking machine specs, skipping. Exception: {Environment.NewLine}{exc}");
            }
            //if everything works out, finish
            return true;
        }
        private void OnSerialBoxChanged(object sender, TextChangedEventArgs e)
        {
            // The controls turn on once the text differs from the stored serial; typing back to
            // the stored value does not turn them off, only Undo or a completed Save does.
            if (serialBox.Text != _serialNumber)
            {
                menuSave.IsEnabled = true;
                buttonSave.IsEnabled = true;
                buttonValidateAndSave.IsEnabled = true;
                menuUndo.IsEnabled = true;
                buttonUndo.IsEnabled = true;
            }
        }
        private void OnStartActionActivated(object? sender, ExecutedRoutedEventArgs? e) 
        {
            // StartService receives the same Timeout that bounds the loop below.
            _control.StartService(ServiceName, Timeout);
            // Blocks the UI thread, polling every 5 s for at most Timeout, until the service
            // reports Running; the buttons then follow the status it reports.
            for (int waited = 0; waited < Timeout && _control.ServiceStatus(ServiceName) != "Running"; waited += 5000)
            {
                // With Timeout at 10000 the status is read after 0 and 5000 ms waited, so the
                // thread sleeps at most twice, about 10 s, before the buttons refresh.
                Thread.Sleep(5000);
            }
            ServiceButtonStatus();
        }
        private void OnStopActionActivated(object? sender, ExecutedRoutedEventArgs? e)
        {
            _control.StopService(ServiceName, Timeout);
            // Blocks the UI thread, polling every 5 s for at most Timeout, until the service
            // reports Stopped; the buttons then follow the status it reports.
            for (int waited = 0; waited < Timeout && _control.ServiceStatus(ServiceName) != "Stopped"; waited += 5000)
            {
                // Same bound as the start loop: at most two 5 s sleeps.
                Thread.Sleep(5000);
            }
            ServiceButtonStatus();
        }
        /// <summary>
        /// Reverts to the stored serial; the text change raises OnSerialBoxChanged, which leaves
        /// the buttons alone because the text now equals _serialNumber, so they are disabled below.
        /// </summary>
        private void OnUndoActionActivated(object? sender, ExecutedRoutedEventArgs? e)
        {
            // reset text box
            serialBox.Text = _serialNumber;
            // disable buttons
            menuSave.IsEnabled = false;
            buttonSave.IsEnabled = false;
            buttonValidateAndSave.IsEnabled = false;
            menuUndo.IsEnabled = false;
            buttonUndo.IsEnabled = false;
        }
        private void OnProxyActionActivated(object? sender, ExecutedRoutedEventArgs? e)
        {
            // The one dialog from the constructor is re-initialised before each showing; after it
            // closes, the proxy values are read back from Properties.Settings, whichever way it
            // was closed.
            proxyDialog.Initialize();
            proxyDialog.Owner = this;
            proxyDialog.ShowDialog();
            _proxyAddress = Properties.Settings.Default.proxy_address;
            _proxyPort = Properties.Settings.Default.proxy_port;
            // Saved in modal mode, so the proxy change is written without revalidating the serial.
            Save(modal: true);
        }
        private void OnSaveActionActivated(object? sender, ExecutedRoutedEventArgs? e)
        {
            Save();
        }
        private void OnQuitActionActivated(object sender, ExecutedRoutedEventArgs? e)
        {
            // Shutdown raises the application's Exit event, where App stops and disposes the host.
            System.Windows.Application.Current.Shutdown();
        }
        public void OnWindowClosing(object? sender, CancelEventArgs e)
        {
            // Closing the window shuts the whole application down, just as Quit does.
            System.Windows.Application.Current.Shutdown();
        }
    }
}
