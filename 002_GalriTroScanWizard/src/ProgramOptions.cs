using NLog;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using GalriTro.Api;

namespace GalriTro.ScanWizard
{
    /// <summary>
    /// Program specific commandline parser. For simplicity put everything just in this one class.
    /// For compatibility reasons we have to support specific features immediate scanning (dart & full mode).
    /// </summary>
    public class ProgramOptions 
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Different startup modes. Used to separate from previous executable names.
        /// Default is Scan Wizard, can be dart or app exclusions.
        /// </summary>
        public enum ScanMode
        {
            None = 0,
            /// <summary>
            /// Open & skip. Present 'please wait' page, after which main wizard examine first page.
            /// </summary>
            ScanWizard = 1, //Default mode
            DART = 2, //Clean threats from computer
            ExcludeApps = 3, //Fixer for windows defender
        }

        
        private const string _dartId = "dart";
        private const string _fullScanId = "full";
        private const string _folderScanId = "folder";

        //Options:
        private const string _optionIndicator = "/";
        private const string _stopIsNotAllowed = "/StopIsNotAllowed";
        private const string _uiModeId = "/ScanMode=";
        private const string _scanTypeId = "/ScanType=";
        private const string _excludeApps = "/AppExclusions";

        private const string _installId = "--install";
        private const string _uninstallId = "--uninstall";
        private const string _enableModernContextMenu = "--enable-modern";
        private const string _enableClassicContextMenu = "--enable-classic";
        private const string _enableDefaultContextMenu = "--enable";
        private const string _disableContextMenu = "--disable";
        private const string _timeout = "--timeout=";
        

        /// <summary>
        /// Reason for being launched. May or may not be related to UI Mode.
        /// </summary>
        public LaunchReason LaunchReason { get; set; }

        /// <summary>
        /// Current UI mode.
        /// </summary>
        public ScanMode UIMode { get; set; }

        /// <summary>
        /// Returns scanning type indicated via command line, by default Clean Malware (for backwards-compatibility)
        /// </summary>
        public ScanApiScanType ScanningType { get; set; }

        /// <summary>
        /// This is a legacy feature. Will be removed.
        /// </summary>
        public bool StopIsAllowed { get; set; } = true;

        /// <summary>
        /// No additional non-shell-converted targets are known to be present. 
        /// </summary>
        public ReadOnlyCollection<string> Targets { get; } = new ReadOnlyCollection<string>(new Collection<string>());

        /// <summary>
        /// Default registration timeout is 5 minutes if not overwritten by command line param '--timeout=n'
        /// </summary>
        public TimeSpan RegistrationTimeout { get; set; } = TimeSpan.FromMinutes(10);


        public ProgramOptions()
        {

        }

        /// <summary>
        /// Range:
        /// mandatory: --scan : /ScanMode=X  (or no arguments)
        /// optional: file names
        /// optional /ScanType=<Malware | FullScan | Folder>. Default Malware
        /// optional: StopIsNotAllowed
        ///
        /// mandatory: --install / --uninstall (this is for context menu manipulation related actions)
        /// </summary>
        /// <param name="args"></param>
        public ProgramOptions(string[] args)
        {
            // The defaults apply even without arguments, but without arguments the statements
            // below are skipped and Targets stays empty.
            UIMode = ScanMode.ScanWizard;
            ScanningType = ScanApiScanType.CleanMalware;
            LaunchReason = GetLaunchReason(args);
            // The effective default is 5 minutes from GetRegistrationTimeout, which overrides the
            // property initializer.
            RegistrationTimeout = GetRegistrationTimeout(args);

            //Options and targets
            StopIsAllowed = !args.Contains(_stopIsNotAllowed);
            string uiMode = args.Where(arg => IsOption(arg, _uiModeId)).Select(str => str.Substring(_uiModeId.Length)).FirstOrDefault();
            string scan = args.Where(arg => IsOption(arg, _scanTypeId)).Select(str => str.Substring(_scanTypeId.Length)).FirstOrDefault();
            // Keeps the matched prefix, not the text after it, so any argument starting with
            // /AppExclusions yields a non-empty value.
            string exclude = args.Where(arg => IsOption(arg, _excludeApps)).Select(str => str.Substring(0, _excludeApps.Length)).FirstOrDefault();

            
            if (args != null && args.Length > 0)
            {                
                _logger.Info(string.Join(" ", args));

                // DART takes precedence over exclusions when both are given; any other /ScanMode
                // value keeps the wizard mode.
                if (!string.IsNullOrEmpty(uiMode) && uiMode.Equals(_dartId, StringComparison.OrdinalIgnoreCase))
                {
                    UIMode = ScanMode.DART;
                }
                else if(!string.IsNullOrEmpty(exclude))
                {
                    UIMode = ScanMode.ExcludeApps;
                }

                // Unknown /ScanType values leave CleanMalware in place.
                if (!string.IsNullOrEmpty(scan))
                {
                    if (scan.Equals(_fullScanId, StringComparison.OrdinalIgnoreCase))
                    {
                        ScanningType = ScanApiScanType.FullScan;
                    }
                    else if (scan.Equals(_folderScanId, StringComparison.OrdinalIgnoreCase))
                    {
                        ScanningType = ScanApiScanType.CustomScan;
                    }
                }

                _logger.Info(string.Format("Setting value: {0} {1}", UIMode, ScanningType));

                // Anything not starting with "/" counts as a target, including "--install" and
                // "--timeout=" arguments.
                Targets = args.Where(arg => !IsOption(arg, _optionIndicator)).ToList().AsReadOnly();
            }
        }

        

        /// <summary>
        /// The first matching flag in this order wins, e.g. "--install --disable" gives
        /// InstallContextMenu; "--enable" is an alias for the modern menu.
        /// </summary>
        private static LaunchReason GetLaunchReason(string[] args)
        {
            if (args == null || args.Length == 0)
            {
                return LaunchReason.Scan;
            }

            if (args.Any((string arg) => arg.Equals(_installId, StringComparison.OrdinalIgnoreCase)))
            {
                return LaunchReason.InstallContextMenu;
            }

            if (args.Any((string arg) => arg.Equals(_uninstallId, StringComparison.OrdinalIgnoreCase)))
            {
                return LaunchReason.UninstallContextMenu;
            }

            if (args.Any((string arg) => arg.Equals(_enableModernContextMenu, StringComparison.OrdinalIgnoreCase)))
            {
                return LaunchReason.EnableModernContextMenu;
            }

            if (args.Any((string arg) => arg.Equals(_enableDefaultContextMenu, StringComparison.OrdinalIgnoreCase)))
            {
                return LaunchReason.EnableModernContextMenu;
            }

            if (args.Any((string arg) => arg.Equals(_enableClassicContextMenu, StringComparison.OrdinalIgnoreCase)))
            {
                return LaunchReason.EnableClassicContextMenu;
            }

            if (args.Any((string arg) => arg.Equals(_disableContextMenu, StringComparison.OrdinalIgnoreCase)))
            {
                return LaunchReason.DisableContextMenu;
            }

            return LaunchReason.Scan;

        }

        /// <summary>
        /// Parses whole minutes; missing, non-numeric, zero or negative values give 5, e.g.
        /// "--timeout=3" gives 3 minutes and "--timeout=-1" gives 5.
        /// </summary>
        private static TimeSpan GetRegistrationTimeout(string[] args)
        {
            // Unlike the constructor's checks, this throws on a null args array.
            string timeoutStr = args.Where((string arg) => arg.StartsWith(_timeout, StringComparison.OrdinalIgnoreCase))
                                    .Select((string str) => str.Substring(_timeout.Length))
                                    .FirstOrDefault();

            if (timeoutStr == null)
            {
                return TimeSpan.FromMinutes(5); // default
            }

            int timeoutMinutes;
            if (int.TryParse(timeoutStr, out timeoutMinutes))
            {
                if(timeoutMinutes <= 0)
                {
                    timeoutMinutes = 5; // default
                }
            }
            else
            {
                timeoutMinutes = 5; // default
            }

            return TimeSpan.FromMinutes(timeoutMinutes);
        }

        internal static bool IsOption(string arg, string prefix)
        {
            return arg.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }
    }
}
