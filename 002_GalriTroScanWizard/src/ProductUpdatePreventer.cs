/*
 * Postpones product updates while a scan is in progress and allows them after a scan or removal
 * scan completes. OnScanProgress, used as a progress handler, sets a volatile flag that
 * OnProductUpdateNotification reads to choose between postponing and applying.
 */
using System;
using GalriTro.Api;
namespace GalriTro.ScanWizard
{

    public class ProductUpdatePreventer : ProductUpdateListener
    {
        /// <summary>
        /// Starts as true, so updates are postponed until a completion event arrives.
        /// </summary>
        private volatile bool _prevent = true;
        public ProductUpdatePreventer() : base("GalriTro.ScanWizard", (Func<DateTime, OneClientProductUpdateResponse>)null)
        {           
        }

        public bool Prevent
        {
            get
            {
                return _prevent;
            }
            set
            {
                _prevent = value;
            }
        }

        public void OnScanProgress(object sender, ScanApiProgressEventArgs e)
        {
            if (e == null)
            {
                throw new ArgumentNullException("e");
            }

            switch(e.Type)
            {                
                case ScanProgressEventType.ScanCompleted:                    
                case ScanProgressEventType.Removal_scan_completed:
                    Prevent = false;
                    break;
                // Any other progress type, including one arriving after completion, turns
                // postponing back on.
                default:
                    Prevent = true;
                    break;
            }
        }

        protected override OneClientProductUpdateResponse OnProductUpdateNotification(DateTime latestTimeOfProductUpdate)
        {
            return Prevent ? OneClientProductUpdateResponse.PostponeWhenPossible
                : OneClientProductUpdateResponse.ApplyUpdates;
        }
    }
}
