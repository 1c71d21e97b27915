using System.Windows;
using GalriTro.ScanWizard.ViewModel;

namespace GalriTro.ScanWizard.View
{
    /// <summary>
    /// Says that this scan may not be stopped.
    /// </summary>
    public partial class ScanningStopIsNotAllowedPopup : Window
    {
        public ScanningStopIsNotAllowedPopup(ScanningPageViewModel model)
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
        }
    }
}
