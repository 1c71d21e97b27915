/*
 * Runs the exclusion step after a scan. When the shared scan data holds exclusions, it shows a
 * modal popup. Unless the user declines, it hands the work to an Excluder, whose ExcludeDone
 * callback serializes the exclusions to JSON, passes them to the scan API and raises Done. If the
 * excluder never starts or HandleInfections returns false, Done is raised at once with a false
 * result. CreateExcluder, ShowPopup and UpdateRemovalResults are virtual, so the dialog, the
 * excluder and the API call can be replaced.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Newtonsoft.Json;
using NLog;
using GalriTro.ScanWizard.View;

namespace GalriTro.ScanWizard
{
    public class ExclusionHandler
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private static ScanningTaskData ScanTaskData => (Application.Current as App).ScanTaskData;

        public event EventHandler<ExcludeEventArgs> Done;


        public void Execute()
        {
            var result = false;

            if (ScanTaskData.Exclusions != null)
            {
                bool? excludeResult = ShowPopup();

                // A null dialog result counts as consent, so only an explicit false skips the
                // excluder.
                if (excludeResult.GetValueOrDefault(true))
                {
                    using (var excluder = CreateExcluder())
                    {
                        excluder.ExcludeDone += Excluder_ExcludeDone;

                        if (excluder.HandleInfections())
                        {
                            result = true;
                        }
                    }
                }               

            }

            // Reached when there are no exclusions, the user declined, or HandleInfections
            // returned false. FinalizeExclusion(false) sends nothing, so only Done reports the
            // outcome.
            if (!result)
            {                
                FinalizeExclusion(false);

                Done?.Invoke(this, new ExcludeEventArgs { Result = false });                
            }
        }

        protected virtual Excluder CreateExcluder()
        {
            return new Excluder();
        }

        protected virtual bool? ShowPopup()
        {
            var popup = new ExclusionPopup
            {
                Owner = Application.Current.MainWindow
            };
            return popup.ShowDialog();
        }

        private void Excluder_ExcludeDone(object sender, ExcludeEventArgs e)
        {
            _logger.Info($"Exclude done is {e.Result}");
            FinalizeExclusion(e.Result);

            Done?.Invoke(this, e);
        }

        private void FinalizeExclusion(bool result)
        {
            // Only a true result with exclusions present pushes the serialized list to the scan
            // API.
            if(result && ScanTaskData.Exclusions != null)
            {
                var json = JsonConvert.SerializeObject(ScanTaskData.Exclusions);

                UpdateRemovalResults(json);
            }
           
        }

        protected virtual void UpdateRemovalResults(string infections)
        {
            _logger.Debug("Updated exclusions: " + infections);
            (Application.Current as App).ScanAPI.UpdateRemovalResults(infections);
        }
    }
}
