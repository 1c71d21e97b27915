/*
 * Feeds cleaning progress into the application's shared scan task data. The constructor subscribes
 * to the API's progress event when an API exists. Each cleaning progress or completion message is
 * logged, parsed from JSON into CleanProgress or CleanEnd, and stored on ScanTaskData. Dispose
 * removes the subscription once.
 */
using Newtonsoft.Json;
using NLog;
using System;
using System.Threading;
using System.Windows;
using GalriTro.Api;

namespace GalriTro.ScanWizard.ScanApiHandlers
{
    internal class CleaningHandler : IDisposable
    {
        private int _disposed = 0;

        /// <summary>
        /// Read from the running App on every access rather than cached.
        /// </summary>
        private static ScanApi ScanAPI => ((App)Application.Current).ScanAPI;

        private static ScanningTaskData ScanTaskData => ((App)Application.Current).ScanTaskData;

        public CleaningHandler()
        {
            if (ScanAPI != null)
            {
                ScanAPI.OnProgress += OnUpdate;
            }
        }

        public void Dispose()
        {
            // Exchange sets the flag and returns its previous value, so only the first of repeated
            // or concurrent Dispose calls unsubscribes.
            if (Interlocked.Exchange(ref _disposed, 1) == 1)
            {
                return;
            }

            if (ScanAPI != null)
            {
                ScanAPI.OnProgress -= OnUpdate;
            }
        }

        protected void OnUpdate(object sender, ScanApiProgressEventArgs e)
        {
            // Progress events of any other type are ignored.
            if (e.Type == ScanProgressEventType.CleaningProgress)
            {
                _logger.Info("CleaningProgress - Content: " + e.Content);
                OnProgress(JsonConvert.DeserializeObject<CleanProgress>(e.Content));
            }
            else if (e.Type == ScanProgressEventType.CleaningDone)
            {
                _logger.Info("CleaningDone - Content: " + e.Content);
                OnDone(JsonConvert.DeserializeObject<CleanEnd>(e.Content));
            }
        }

        private static void OnProgress(CleanProgress content)
        {
            ScanTaskData.CleaningProgress = content;
        }

        private static void OnDone(CleanEnd content)
        {
            ScanTaskData.CleaningResult = content;
            ScanTaskData.RebootNeeded = content.RebootNeeded;
        }

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
    }
}
