using System.Windows;

namespace GalriTro.ScanWizard.View
{
    /// <summary>
    /// Asks whether to exclude the items chosen for exclusion; DialogResult answers.
    /// </summary>
    public partial class ExclusionPopup : Window
    {
        public ExclusionPopup()
        {
            InitializeComponent();
            ExclusionsList.ItemsSource = App.Current.ScanTaskData.Exclusions;
        }

        private void OnExclude(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void OnDoNotExclude(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
