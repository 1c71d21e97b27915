/*
 * Shows the progress of removing detected infections as a donut that sweeps around a circle, then
 * runs the exclusion step and moves on to the end page. The constructor sends the infections as
 * JSON to the scan API and starts a three-hour storyboard. Each cleaning progress event then
 * resets the storyboard's speed so the drawn percentage catches up with the reported one, and the
 * sector's angle changes write the drawn percentage back into the shared scan task data. On the
 * end event the animation is sped up to finish in about a second. A pool thread waits on a
 * semaphore for the storyboard to complete, and the UI thread then runs exclusions and navigates.
 */
using NLog;
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using GalriTro.Styles;
using GalriTro.Tools;

namespace GalriTro.ScanWizard.View
{
    /// <summary>
    /// Interaction logic for CleaningPage.xaml
    /// </summary>
    [SuppressMessage("StyleCop.CSharp.ReadabilityRules", "SA1650:Element documentation should begin with a summary", Justification = "XAML generated head")]
    public partial class CleaningPage : Page, INotifyPropertyChanged, IDisposable
    {
        private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Turns a sweep in degrees into a fraction of a full turn in AngleChanged.
        /// </summary>
        private const double _angleReciprocal = 1d / 360d;
        /// <summary>
        /// Storyboard duration in seconds (three hours). At speed ratio 1 each percent of the sweep
        /// takes 108 seconds, which AdjustAnimationSpeed and GetEndSpeedRatio rely on.
        /// </summary>
        private const double _animationLength = 10800d;

        private static GalriTro.Api.ScanApi ScanAPI
        {
            get
            {
                return (System.Windows.Application.Current as GalriTro.ScanWizard.App).ScanAPI;
            }
        }

        private static ScanningTaskData ScanTaskData
        {
            get
            {
                return (System.Windows.Application.Current as GalriTro.ScanWizard.App).ScanTaskData;
            }
        }

        private GalriTro.ScanWizard.ScanApiHandlers.CleaningHandler _cleaningHandler = new ScanApiHandlers.CleaningHandler();
        /// <summary>
        /// Starts at zero with a maximum of one, so WaitStoryboardDone blocks until
        /// StoryboardCompleted releases it once.
        /// </summary>
        private SemaphoreSlim _storyboardDoneSemaphore = new SemaphoreSlim(0, 1);
        private ExclusionHandler _exclusionHandler;
        private Sector _cleaningDonut = new Sector();
        private Sector _cleaningDonutWhite = new Sector();
        private string _cleaningDescription;
        private Color _ellipseRadiantColor;
        private Storyboard _cleaningSB = new Storyboard();
        private readonly IScanEvent _scanEvent;

        /// <summary>
        /// Backed by the app-wide scan task data rather than a field, and raises change
        /// notification for the binding.
        /// </summary>
        public string CleaningPercentage
        {
            get
            {
                return ScanTaskData.CleaningPercentageStr;
            }

            set
            {
                ScanTaskData.CleaningPercentageStr = value;
                OnPropertyChanged("CleaningPercentage");
            }
        }

        public string HandlingDescription
        {
            get
            {
                return _cleaningDescription;
            }

            set
            {
                _cleaningDescription = value;
                OnPropertyChanged("HandlingDescription");
            }
        }

        public Color EllipseRadiantColor
        {
            get
            {
                return _ellipseRadiantColor;
            }

            set
            {
                _ellipseRadiantColor = value;
                OnPropertyChanged("EllipseRadiantColor");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string name)
        {
            // Reads the event delegate atomically into a local, so a concurrent unsubscribe cannot
            // null it between the check and the call.
            var handler = System.Threading.Interlocked.CompareExchange(ref PropertyChanged, null, null);
            handler?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public CleaningPage(IScanEvent scanEvent)
        {
            this._scanEvent = scanEvent;
            InitializeComponent();

            // Picks the ellipse colour from theme resources according to the active colour mode.
            switch (StyleManager.Properties.ColorMode)
            {
                case ColorMode.Dark:
                    {
                        var brush = TryFindResource("Brush.Gray.400") as SolidColorBrush;
                        EllipseRadiantColor = brush.Color;
                    }

                    break;
                case ColorMode.HighContrast:
                    {
                        var brush = TryFindResource("Brush.Window.Background") as SolidColorBrush;
                        var lightColor = brush.Color.Lighten(15u);
                        // If lightening leaves the background colour unchanged, it is darkened
                        // instead so the ellipse still differs from the background.
                        if (lightColor == brush.Color)
                        {
                            lightColor = lightColor.Darken(15u);
                        }

                        EllipseRadiantColor = lightColor;
                    }

                    break;
                default:
                    {
                        var brush = TryFindResource("Brush.Gray.25") as SolidColorBrush;
                        EllipseRadiantColor = brush.Color;
                    }

                    break;
            }

            DataContext = this;
            // Seeds the drawn percentage that AdjustAnimationSpeed compares against; AngleChanged
            // overwrites it once the sector starts moving.
            ScanTaskData.CleaningPercentage = 1;
            // Subscribed before RemoveInfections so progress raised by the removal reaches this
            // page; CleaningEnded removes the subscription.
            ScanAPI.OnProgress += OnCleaningProgressInternal;

            var json = Newtonsoft.Json.JsonConvert.SerializeObject(ScanTaskData.Infections);
            _logger.Info("Infections to clean: " + json);
            ScanAPI.RemoveInfections(json);
            ScanTaskData.Infections = null;
            CreateAndStartCleaningDonut();
        }

        /// <summary>
        /// Only the explicit disposing path does any work: it releases the semaphore and the
        /// cleaning handler and clears both fields.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _logger.Debug("Disposing CleaningPage");
                _storyboardDoneSemaphore.Dispose();
                _storyboardDoneSemaphore = null;
                _cleaningHandler?.Dispose();
                _cleaningHandler = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Returns the seconds left on the storyboard timeline, used as a speed ratio so the
        /// remainder plays in about one second. For example, 3600 s elapsed gives 7200. Without a
        /// current time it assumes half the timeline is left.
        /// </summary>
        private double GetEndSpeedRatio()
        {
            TimeSpan wholeTime = TimeSpan.FromSeconds(_animationLength);
            TimeSpan? current = _cleaningSB.GetCurrentTime(this);
            if (!current.HasValue)
            {
                return 5400;
            }

            var remaining = wholeTime - current.Value;
            return remaining.TotalSeconds;
        }

        private void OnCleaningProgressInternal(object sender, GalriTro.Api.ScanApiProgressEventArgs e)
        {
            // Progress events may come from another thread; Invoke runs the handler on the page's
            // dispatcher and blocks the caller until it finishes.
            this.Dispatcher.Invoke(() => this.OnCleaningProgress(e));
        }

        private void OnCleaningProgress(GalriTro.Api.ScanApiProgressEventArgs e)
        {
            if (e.Type == GalriTro.Api.ScanProgressEventType.Cleaning)
            {
                UpdateHandledDescription();
                ProgressAnimation(Convert.ToUInt32(ScanTaskData.CleaningProgress.Percentage));
            }

            if (e.Type == GalriTro.Api.ScanProgressEventType.End)
            {
                // Runs the wait on a pool thread, because blocking the UI thread would stop the
                // storyboard from advancing and raising Completed.
                _cleaningSB.SetSpeedRatio(this, GetEndSpeedRatio());
                ThreadPool.QueueUserWorkItem(this.WaitStoryboardDone, null);
            }
        }

        private void WaitStoryboardDone(object state)
        {
            _logger.Debug("Waiting progress animation to end");
            _storyboardDoneSemaphore.Wait();

            // BeginInvoke hands control back to the UI thread for the exclusion step without
            // blocking this pool thread.
            this.Dispatcher.BeginInvoke(new Action(() => this.CleaningEnded()));
        }

        private void UpdateHandledDescription()
        {
            var paragraph = Application.Current.TryFindResource("ScanWizard.CleaningStatusMany") as string;
            // Fills the localized status text with the processed and total infection counts, then
            // notifies the live region of the description box.
            HandlingDescription = string.Format(System.Globalization.CultureInfo.CurrentCulture, paragraph, ScanTaskData.CleaningProcessed, ScanTaskData.InfectionsCount);
            LiveRegion.NotifyChange(DescriptionTextBox);
        }

        public void ProgressAnimation(uint overallProgress)
        {
            AdjustAnimationSpeed(overallProgress);
        }

        private void CleaningEnded()
        {
            // Stops listening before the exclusion step so later progress events no longer drive
            // this page.
            ScanAPI.OnProgress -= OnCleaningProgressInternal;

            _exclusionHandler = new ExclusionHandler();
            _exclusionHandler.Done += this.ExclusionHandler_Done;
            _exclusionHandler.Execute();
        }

        private void ExclusionHandler_Done(object sender, ExcludeEventArgs e)
        {
            // Unsubscribes before navigating so the exclusion handler no longer references this
            // page.
            this._exclusionHandler.Done -= this.ExclusionHandler_Done;
            NavigationService.Navigate(new EndPage(_scanEvent));
        }

        /// <summary>
        /// Sets the speed so the sweep covers the gap between reported and drawn percent in about
        /// one second. One percent lasts 108 s at ratio 1, so ratio 108 × gap plays it in 1 s. For
        /// example, reported 40 and drawn 30 give ratio 1080.
        /// </summary>
        private void AdjustAnimationSpeed(uint overallProgress)
        {
            // When the drawn percentage is ahead, the sweep slows to half speed instead; returning
            // here also keeps the unsigned subtraction below from wrapping.
            if (overallProgress < ScanTaskData.CleaningPercentage)
            {
                _cleaningSB.SetSpeedRatio(this, 1.0 / 2.0);
                return;
            }

            uint progress = overallProgress - ScanTaskData.CleaningPercentage;

            double speedRatio = 108 * progress;

            _cleaningSB.SetSpeedRatio(this, speedRatio);
        }

        private void CreateAndStartCleaningDonut()
        {
            SolidColorBrush fillBrush = new SolidColorBrush();
            fillBrush.Color = (Color)this.FindResource("Color.MemoryScan");

            // 99.999 percent gives an end angle of 359.9964 degrees, so the truncated displayed
            // percentage tops out at 99.
            this.CreateSector(ref this._cleaningDonut, ref this._cleaningDonutWhite, 99.999, 0.0, fillBrush, _cleaningSB);
            _cleaningSB.Completed += StoryboardCompleted;
            // Begun as controllable so SetSpeedRatio and GetCurrentTime called with this page can
            // change and read it.
            _cleaningSB.Begin(this, true);
        }

        private void StoryboardCompleted(object sender, EventArgs e)
        {
            _storyboardDoneSemaphore.Release();
        }

        private void AngleChanged(object sender, AngleChangedEventArgs e)
        {
            // Truncates the swept angle, including the start rotation, to a whole percent; for
            // example, rotation 0 and angle 180 give 50.
            var percentage = (uint)((e.Rotation + e.Angle) * _angleReciprocal * 100.0);

            CleaningPercentage = $"{percentage}%";

            ScanTaskData.CleaningPercentage = percentage;

            // Only multiples of five reach the live region; other values change the text without a
            // notification.
            if (percentage % 5 == 0)
            {
                LiveRegion.NotifyChange(this.CleaningPercentageTB);
            }
        }

        /// <summary>
        /// Builds the coloured sector and a larger background sector, both animated on Angle from 0
        /// to 3.6 × percentage degrees with the same duration in one storyboard, so they sweep
        /// together. Only the coloured sector reports angle changes, so it alone drives the
        /// displayed percentage.
        /// </summary>
        private void CreateSector(ref Sector targetDonut, ref Sector targetDonutWhite, double percentage, double rotation, Brush fill, Storyboard storyboard)
        {
            var degrees = 3.6 * percentage;

            targetDonut.CentreX = 0.0;
            targetDonut.CentreY = 0.0;
            targetDonut.Radius = 120.0;
            targetDonut.Angle = 0.0;
            targetDonut.Rotation = rotation;
            targetDonut.Fill = fill;
            targetDonut.OnSectorAngleChanged += AngleChanged;

            targetDonutWhite.CentreX = 0.0;
            targetDonutWhite.CentreY = 0.0;
            // Half the primary screen's diagonal plus 50, rounded up. For example, 1920×1080 gives
            // ceil(sqrt(921600 + 291600) + 50) = 1152.
            targetDonutWhite.Radius = Math.Ceiling(
                Math.Sqrt(Math.Ceiling(SystemParameters.PrimaryScreenWidth / 2 * (SystemParameters.PrimaryScreenWidth / 2))
                + Math.Ceiling(SystemParameters.PrimaryScreenHeight / 2 * (SystemParameters.PrimaryScreenHeight / 2))) + 50);
            targetDonutWhite.Angle = 0.0;
            targetDonutWhite.Rotation = rotation;
            targetDonutWhite.Fill = TryFindResource("Brush.Window.Background") as Brush;

            DoubleAnimation doubleAnimationwhite = new DoubleAnimation
            {
                From = 0,
                To = degrees
            };

            DoubleAnimation doubleAnimation = new DoubleAnimation
            {
                From = 0,
                To = degrees
            };

            doubleAnimationwhite.Duration = new Duration(TimeSpan.FromSeconds(_animationLength));
            doubleAnimation.Duration = new Duration(TimeSpan.FromSeconds(_animationLength));

            storyboard.Children.Add(doubleAnimationwhite);
            storyboard.Children.Add(doubleAnimation);

            Storyboard.SetTarget(doubleAnimationwhite, targetDonutWhite);
            Storyboard.SetTarget(doubleAnimation, targetDonut);

            Storyboard.SetTargetProperty(doubleAnimationwhite, new PropertyPath(Sector.AngleProperty));
            Storyboard.SetTargetProperty(doubleAnimation, new PropertyPath(Sector.AngleProperty));

            // The background sector is drawn under the coloured one (z 50 versus 75).
            Panel.SetZIndex(targetDonutWhite, 50);
            Panel.SetZIndex(targetDonut, 75);

            this.CleaningCanvas.Children.Add(targetDonutWhite);
            this.CleaningCanvas.Children.Add(targetDonut);
        }

        private void OnStopCleaning(object sender, EventArgs e)
        {
            _logger.Info("Aborting");
            // A failed abort is only logged; update prevention is lifted below whether or not the
            // abort succeeded.
            if (!ScanAPI.AbortScan())
            {
                _logger.Warn("Failed to abort scan");
            }

            var app = (Application.Current as GalriTro.ScanWizard.App);
            app.ProductUpdatePreventer.Prevent = false;
        }
    }
}
