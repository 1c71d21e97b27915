using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using NLog;

namespace GalriTro.ScanWizard
{
    /// <summary>
    /// Managing exclusions needs an elevated process, so the chosen exclusions are handed to this
    /// program started elevated with /AppExclusions and a file that lists them.
    /// </summary>
    public class Excluder : IDisposable
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private string _exclusionsFile;

        public event EventHandler<ExcludeEventArgs> ExcludeDone;

        /// <summary>
        /// Raises ExcludeDone with the elevated run's result and returns true; false when that run
        /// cannot be started.
        /// </summary>
        public bool HandleInfections()
        {
            var apps = App.Current.ScanTaskData.Exclusions
                .Select(infection => new ExcludedApp(infection.InfectionName, infection.InfectionType, infection.InfectionPath))
                .ToList();
            _exclusionsFile = Path.Combine(Path.GetTempPath(), "ScanWizardExclusions-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(_exclusionsFile, JsonConvert.SerializeObject(apps));

            var startInfo = new ProcessStartInfo(Assembly.GetEntryAssembly().Location, $"/AppExclusions \"{_exclusionsFile}\"")
            {
                UseShellExecute = true,
                Verb = "runas"
            };

            try
            {
                using (var process = Process.Start(startInfo))
                {
                    process.WaitForExit();
                    _logger.Info($"Exclusions process ended with {process.ExitCode}");
                    ExcludeDone?.Invoke(this, new ExcludeEventArgs { Result = process.ExitCode == 0 });
                }
                return true;
            }
            catch (Win32Exception ex)
            {
                // For instance the elevation was declined.
                _logger.Error(ex, "Cannot start the exclusions process");
                return false;
            }
        }

        public void Dispose()
        {
            if (_exclusionsFile != null && File.Exists(_exclusionsFile))
            {
                File.Delete(_exclusionsFile);
            }
            _exclusionsFile = null;
        }
    }
}
