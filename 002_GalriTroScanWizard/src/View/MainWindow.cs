using System;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using NLog;

namespace GalriTro.ScanWizard.View
{
    /// <summary>
    /// The wizard's window: it sets the scan up and navigates through the pages without
    /// navigation buttons.
    /// </summary>
    public class MainWindow : NavigationWindow
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public MainWindow()
        {
            ShowsNavigationUI = false;
            Width = 640;
            Height = 560;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = TryFindResource("Brush.Window.Background") as System.Windows.Media.Brush;

            if (App.Current.DisableAnimationRendering)
            {
                // Animations still run to their end, so the pages move on as usual, but they
                // render at one frame per second.
                Timeline.DesiredFrameRateProperty.OverrideMetadata(typeof(Timeline), new FrameworkPropertyMetadata { DefaultValue = 1 });
            }

            Loaded += MainWindowLoaded;
        }

        public MessageBoxResult ShowMessageBox(string resourceId, MessageBoxButton button, MessageBoxImage image)
        {
            var text = TryFindResource(resourceId) as string ?? resourceId;
            return IsVisible
                ? MessageBox.Show(this, text, Title, button, image)
                : MessageBox.Show(text, Title, button, image);
        }

        public void BringToForeground()
        {
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            // Toggling Topmost raises the window above others without keeping it there.
            Topmost = true;
            Topmost = false;
            Activate();
            Focus();
        }

        private void MainWindowLoaded(object sender, RoutedEventArgs e)
        {
            Loaded -= MainWindowLoaded;
            var app = App.Current;

            if (!app.InitializeScanningParameters())
            {
                ShowMessageBox("ScanWizard.CannotStartDescription", MessageBoxButton.OK, MessageBoxImage.Error);
                app.Shutdown(1);
                return;
            }

            if (app.Options.UIMode == ProgramOptions.ScanMode.ExcludeApps)
            {
                // Without administrator rights App has already asked to shut down with 1.
                if (Tools.GroupMembership.IsAdministrator())
                {
                    app.Shutdown(ExclusionMerge.Run(app.Options.Targets.Count > 0 ? app.Options.Targets[0] : null));
                }
                return;
            }

            if (app.FatalErrorMessageId == null)
            {
                app.InitializeScanApi();
            }

            if (app.FatalErrorMessageId != null)
            {
                _logger.Error("Cannot scan: " + app.FatalErrorMessageId);
                ShowMessageBox(app.FatalErrorMessageId, MessageBoxButton.OK, MessageBoxImage.Warning);
                app.Shutdown();
                return;
            }

            var page = new ScanningPage();
            app.AddDisposable(page);
            Navigate(page);
        }
    }
}
