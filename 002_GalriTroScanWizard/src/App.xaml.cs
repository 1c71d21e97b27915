/*
 * Hosts the scan wizard's WPF application and holds the state other code reaches through the typed
 * Current accessor: options, the scan API, its configuration and task data. On startup it creates,
 * shows and raises the main window. Options must be assigned before InitializeScanningParameters
 * runs, because that method reads it without a null check. In scan wizard mode it reads settings
 * into ScanAPIConfig and sends a telemetry event; in exclusion mode it requires administrator
 * rights. InitializeScanApi connects to the scan service, and failures there or an invalid
 * subscription set FatalErrorMessageId rather than throwing. On exit, registered disposables and
 * the owned API objects are disposed.
 */
using System;
using System.Collections.Generic;
using System.Windows;

using GalriTro;
using GalriTro.Tools;

using NLog;

namespace GalriTro.ScanWizard
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application, IDisposable
    {
        private View.MainWindow _mainWindow;
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The running application, typed as App.
        /// </summary>
        public static new App Current => (App)Application.Current;

        /// <summary>
        /// Read by InitializeScanningParameters, InitializeScanAPIConfig and SendScanTelemetry
        /// without null checks, so it has to be set before any of them runs.
        /// </summary>
        public ProgramOptions Options { get; set; }
        public GalriTro.Api.ScanApi ScanAPI { get; set; }
        /// <summary>
        /// Created eagerly so it is never null; InitializeScanAPIConfig fills it in place from
        /// Options and the settings store.
        /// </summary>
        public Api.ScanApiConfig ScanAPIConfig { get; set; } = new Api.ScanApiConfig();
        public ScanningTaskData ScanTaskData { get; set; } = new ScanningTaskData();
        /// <summary>
        /// Assigned only on the scan wizard path, after the subscription check passes; otherwise it
        /// keeps its default of false.
        /// </summary>
        public bool SendReportToDataPipeline { get; set; }
        public ProductUpdatePreventer ProductUpdatePreventer { get; private set; }        
        /// <summary>
        /// Fixed once in the constructor from the registry and never changed afterwards.
        /// </summary>
        public bool DisableAnimationRendering { get; private set; }

        /// <summary>
        /// Stays null unless a failure or an expired subscription sets it, either in
        /// InitializeScanApi or in InitializeScanWizard.
        /// </summary>
        public string FatalErrorMessageId { get; private set; }

        /// <summary>
        /// Its OnConnectionStateChanged callback is handed to the ScanApi constructor, and
        /// WaitForConnection blocks on it; it is disposed after ScanAPI in Dispose(bool).
        /// </summary>
        readonly ScanApiHandlers.ConnectionHandler _scanApiConnectionHandler = new ScanApiHandlers.ConnectionHandler();
        /// <summary>
        /// Filled through AddDisposable, then disposed and cleared in OnExit before the App's own
        /// Dispose runs.
        /// </summary>
        readonly List<IDisposable> _disposables = new List<IDisposable>();

        public App()
        {
            // Runs in the constructor, so DisableAnimationRendering is already known before the
            // startup handler creates any window.
            ReadDebugSettings();
        }

        #region IDisposable Support

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Does nothing when disposing is false. The preventer and the scan API may still be null
        /// if InitializeScanApi never ran or threw before assigning them, so both use
        /// null-conditional calls.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if(disposing)
            {
                ProductUpdatePreventer?.Dispose();
                ScanAPI?.Dispose();
                _scanApiConnectionHandler.Dispose();
            }
        }
        #endregion

        private void ApplicationStartup(object sender, StartupEventArgs e)
        {
            _mainWindow = new View.MainWindow();
            // Setting MainWindow makes WPF treat this window as the application's main window;
            // Show, Activate and BringToForeground then bring it to the front.
            this.MainWindow = _mainWindow;
            _mainWindow.Show();
            _mainWindow.Activate();
            _logger.Debug("BringToForeground in ApplicationStartup");
            _mainWindow.BringToForeground();
        }

        /// <summary>
        /// Returns false only when scan wizard initialisation fails. In exclusion mode the result
        /// stays true, and a non-administrator instead triggers Shutdown with exit code 1. Any
        /// other mode goes to InitializeDART, which always returns true.
        /// </summary>
        public bool InitializeScanningParameters()
        {
            bool success = true;

            if (Options.UIMode == ProgramOptions.ScanMode.ScanWizard)
            {
                // Telemetry is sent whenever InitializeScanWizard returns true, which includes the
                // expired subscription case.
                if ((success = InitializeScanWizard()))
                    SendScanTelemetry();
            }
            else if (Options.UIMode == ProgramOptions.ScanMode.ExcludeApps)
            {
                if (!Tools.GroupMembership.IsAdministrator())
                {
                    _logger.Error("Cannot do exclusions without admin rights. Exiting");
                    Current.Shutdown(1);
                }
            }
            else
            {
                success = InitializeDART();
            }

            return success;
        }

        public void InitializeScanApi()
        {
            try
            {
                ProductUpdatePreventer = new ProductUpdatePreventer();
                ScanAPI = new Api.ScanApi(_scanApiConnectionHandler.OnConnectionStateChanged);
                // Blocks for up to ten seconds. On timeout it only logs and sets the fatal
                // message, so progress wiring and StartListening still run below.
                if (!_scanApiConnectionHandler.WaitForConnection(_initialConnectionTimeout))
                {
                    _logger.Error(string.Format("Failed to connect to Scan API in {0} seconds", _initialConnectionTimeout.Seconds));
                    FatalErrorMessageId = "ScanWizard.CannotStartDescription";
                }

                // Forwards scan progress events to the preventer before it starts listening.
                ScanAPI.OnProgress += ProductUpdatePreventer.OnScanProgress;
                ProductUpdatePreventer.StartListening();
            }
            catch (Api.ScanApiException ex)
            {
                // Only ScanApiException is caught here; any other exception propagates to the
                // caller with the fatal message left unset.
                _logger.Error(string.Format("Failed to initalize scan api {0}", ex.ErrorCode));
                FatalErrorMessageId = "ScanWizard.CannotStartDescription";
            }
        }

        /// <summary>
        /// Registered objects are disposed in registration order when the application exits.
        /// </summary>
        public void AddDisposable(IDisposable disposable)
        {
            _disposables.Add(disposable);
        }

        /// <summary>
        /// The field initializer runs before any method can use it, so the timeout is always ten
        /// seconds; .Seconds in the log message therefore prints 10.
        /// </summary>
        readonly TimeSpan _initialConnectionTimeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// The Cosmos API is opened with System scope and the client id ScanWizard, and the using
        /// block closes it once settings have been read. An invalid subscription returns true but
        /// skips configuration. Any exception is logged as fatal and returns false.
        /// </summary>
        bool InitializeScanWizard()
        {
            try
            {
                using (var cosmosApi = new Api.CosmosApi(Api.CosmosScope.System, "ScanWizard"))
                {
                    Api.ISettings settings = new Api.SettingsApi(cosmosApi);

                    if (!settings.GetValue<bool>("status.windows.secl.subscription.valid"))
                    {
                        _logger.Info("License has expired, scanning disabled");
                        FatalErrorMessageId = "ScanWizard.NoSubscriptionDescription";
                        // No need to refer to error, just enable text to user
                        return true;
                    }

                    SendReportToDataPipeline = settings.GetValue<bool>("windows.datapipeline.scanning_reports.enabled", false);

                    return InitializeScanAPIConfig(settings);
                }
            }
            catch (Exception err)
            {
                _logger.Fatal(err);
                return false;
            }
        }

        /// <summary>
        /// Returns false only for a folder scan with no targets. The targets are copied into a new
        /// list, so later changes to Options.Targets do not alter the configuration. Other scan
        /// types leave PathsToScan as it was.
        /// </summary>
        bool InitializeScanAPIConfig(Api.ISettings settings)
        {
            ScanAPIConfig.ScanType = Options.ScanningType;
            if (ScanAPIConfig.ScanType == Api.ScanApiScanType.specific_folders)
            {
                if (Options.Targets.Count == 0)
                {
                    _logger.Error("Scan type is folder, but no targets provided!");
                    return false;
                }
                ScanAPIConfig.PathsToScan = new List<string>(Options.Targets);
            }

            // The second argument is the fallback passed to GetValue: true for priority, known
            // file types and archives, and false for hiding exclusions.
            ScanAPIConfig.HighPriorityScanning = settings.GetValue<bool>("windows.manual_scanning.priority", true);
            ScanAPIConfig.ScanOnlyKnownFileTypes = settings.GetValue<bool>("windows.manual_scanning.scan_only_known_file_types", true);
            ScanAPIConfig.ScanInsideCompressedFiles = settings.GetValue<bool>("windows.manual_scanning.scan_inside_archives", true);
            ScanAPIConfig.HideExclusionsFromHtmlReport = settings.GetValue<bool>("windows.scanning_exclusions.hide_exclusions", false);

            ScanAPIConfig.InfectionCallbackLimit = 1000;

            string scanAction = settings.GetValue<string>("windows.manual_scanning.action_on_infection", "");
            // Any unrecognised value falls through to disable, including the empty fallback. For
            // example, quarantine_automatically selects quarantine, while a missing setting yields
            // "" and selects disable.
            switch (scanAction)
            {
                case "delete_automatically":
                    ScanAPIConfig.AutomaticCleaningAction = Api.ScanApiCleaningAction.delete;
                    break;
                case "rename_automatically":
                    ScanAPIConfig.AutomaticCleaningAction = Api.ScanApiCleaningAction.rename;
                    break;
                case "clean_automatically":
                    ScanAPIConfig.AutomaticCleaningAction = Api.ScanApiCleaningAction.clean;
                    break;
                case "quarantine_automatically":
                    ScanAPIConfig.AutomaticCleaningAction = Api.ScanApiCleaningAction.quarantine;
                    break;
                case "ask_after_scan":
                    ScanAPIConfig.AutomaticCleaningAction = Api.ScanApiCleaningAction.ask;
                    break;
                case "report_only":
                    ScanAPIConfig.AutomaticCleaningAction = Api.ScanApiCleaningAction.report;
                    break;
                default:
                    ScanAPIConfig.AutomaticCleaningAction = Api.ScanApiCleaningAction.disable;
                    break;
            }

            string includedExtensions = settings.GetValue<string>("windows.manual_scanning.included_extensions", "");
            bool includedExtensionsEnabled = settings.GetValue<bool>("windows.manual_scanning.scan_only_included_extensions_enabled", false);

            // A stored list counts only when its enabled flag is true. With the flag false the
            // config receives an empty string, whatever the list holds.
            ScanAPIConfig.IncludedExtensions = includedExtensionsEnabled ? includedExtensions : "";
            _logger.Info("Included extensions list: " + ScanAPIConfig.IncludedExtensions);

            string excludedExtensions = settings.GetValue<string>("windows.manual_scanning.excluded_extensions", "");
            bool excludedExtensionsEnabled = settings.GetValue<bool>("windows.manual_scanning.excluded_extensions_enabled", false);

            ScanAPIConfig.ExcludedExtensions = excludedExtensionsEnabled ? excludedExtensions : "";
            _logger.Info("Excluded extensions list: " + ScanAPIConfig.ExcludedExtensions);

            return true;
        }

        private static bool InitializeDART()
        {
            return true;
        }

        /// <summary>
        /// Only full, smart and specific_folders map to an event name. Any other scan type leaves
        /// actionEvent null and sends nothing. The data pipeline API is disposed right after its
        /// single call.
        /// </summary>
        void SendScanTelemetry()
        {
            string actionEvent = null;
            switch (Options.ScanningType)
            {
                case Api.ScanApiScanType.full:
                    actionEvent = "scan_full_computer_event";
                    break;
                case Api.ScanApiScanType.smart:
                    actionEvent = "scan_virus_and_spyware_event";
                    break;
                case Api.ScanApiScanType.specific_folders:
                    actionEvent = "scan_chosen_target_event";
                    break;
            }

            if (!string.IsNullOrEmpty(actionEvent))
            {
                using (var pipeline = new Api.DatapipelineApi())
                    pipeline.ApplicationAction(actionEvent);
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // base.OnExit sits inside try so the cleanup in finally still runs if it throws.
            try
            {
                base.OnExit(e);
            }
            finally
            {
                foreach (var disposable in _disposables)
                    disposable.Dispose();
                // Clearing the list means a later OnExit would not dispose these objects a second
                // time.
                _disposables.Clear();

                // Disposes the preventer, the scan API and the connection handler, and suppresses
                // finalization.
                Dispose();
            }
        }

        void ReadDebugSettings()
        {
            // Reads from the 32-bit view of HKEY_LOCAL_MACHINE.
            using (var lm = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
                Microsoft.Win32.RegistryView.Registry32))
            {

                var disableAnimationRendering = 0;
                using (var subKey = lm?.OpenSubKey(@"Software\JalviBex_Debug\OneClient"))
                {
                    if (subKey != null)
                    {
                        disableAnimationRendering = (int)subKey.GetValue("DisableScanWizardAnimation", 0x0);
                    }
                }

                // Only the exact value 1 disables animation. A missing subkey or value leaves 0,
                // so animation stays enabled.
                DisableAnimationRendering = disableAnimationRendering == 1;
            }
        }
    }
}
