/*
 * On Stop, the popup tells the scanning view model, records the user's stop in the shared task
 * data, asks the scan API to abort and closes with DialogResult true. An abort that returns false
 * is only logged.
 */
using System.Windows;
using GalriTro.ScanWizard.ViewModel;
using NLog;

namespace GalriTro.ScanWizard.View
{
    /// <summary>
    /// Asks whether to stop the running scan; stopping aborts it through the scan API.
    /// </summary>
    public partial class StopConfirmationPopup : Window
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private readonly ScanningPageViewModel _model;

        public StopConfirmationPopup(ScanningPageViewModel model)
        {
            _model = model;
            InitializeComponent();
            // With the main window as owner, the popup stays above it.
            Owner = Application.Current.MainWindow;
        }

        private void OnStop(object sender, RoutedEventArgs e)
        {
            _model.OnScanStopRequested();
            // This is set before the abort, so the end page reports the scan as cancelled even if
            // aborting fails.
            App.Current.ScanTaskData.ScanningStoppedByUser = true;
            if (!App.Current.ScanAPI.AbortScan())
            {
                _logger.Warn("Failed to abort scan");
            }
            DialogResult = true;
        }
    }
}
