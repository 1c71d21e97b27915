/*
 * Shows the infections from the shared scan task data and moves the wizard on. Handle prepares the
 * exclusions and then goes to the cleaning page when cleaning is needed. Otherwise it runs the
 * exclusion handler and goes to the end page once Done is raised. Skip calls MarkAllSkipped and
 * sets HandlingWasSkipped, then goes straight to the end page.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using NLog;

namespace GalriTro.ScanWizard.View
{
    /// <summary>
    /// Lists the infections found, each with a choice among its possible actions, and hands them
    /// to cleaning and the exclusion step, or skips handling.
    /// </summary>
    public partial class InfectionPage : Page
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private readonly IScanEvent _scanEvent;
        private ExclusionHandler _exclusionHandler;

        public InfectionPage(IScanEvent scanEvent)
        {
            _scanEvent = scanEvent;
            InitializeComponent();
            // Infections reads the shared task data, so the count is available before DataContext
            // is set. The null-conditional leaves the title null when the resource is missing.
            Title = (Application.Current.TryFindResource("ScanWizard.HarmfulTitle") as string)?.Replace("{0}", Infections.Count.ToString(System.Globalization.CultureInfo.CurrentCulture));
            DataContext = this;
        }

        private static ScanningTaskData ScanTaskData => App.Current.ScanTaskData;

        public List<Infection> Infections => ScanTaskData.Infections;

        private void OnHandle(object sender, RoutedEventArgs e)
        {
            // Exclusions are prepared before the branch, so they are ready whichever path follows.
            ScanTaskData.PrepareExclusions();
            if (ScanTaskData.IsCleaningNeeded())
            {
                _logger.Info("Navigate to CleaningPage");
                var page = new CleaningPage(_scanEvent);
                // The page is passed to AddDisposable, as MainWindow does with the scanning page.
                App.Current.AddDisposable(page);
                NavigationService.Navigate(page);
                return;
            }

            _exclusionHandler = new ExclusionHandler();
            _exclusionHandler.Done += ExclusionHandler_Done;
            _exclusionHandler.Execute();
        }

        private void ExclusionHandler_Done(object sender, ExcludeEventArgs e)
        {
            // Unsubscribing first means a second Done cannot navigate to another end page.
            _exclusionHandler.Done -= ExclusionHandler_Done;
            NavigationService.Navigate(new EndPage(_scanEvent));
        }

        private void OnSkip(object sender, RoutedEventArgs e)
        {
            ScanTaskData.MarkAllSkipped();
            ScanTaskData.HandlingWasSkipped = true;
            NavigationService.Navigate(new EndPage(_scanEvent));
        }
    }
}
