/*
 * Runs the scanning page of the wizard. It starts the scan, takes the scan API's progress,
 * infection and completion events, and turns them into an animated ring, item counters and status
 * text before moving to the next page. Progress events arrive on another thread and are passed to
 * the dispatcher. There the first event picks the starting phase (memory, system or file), and
 * later events switch phases as the reported file name changes. Each phase has a storyboard that
 * grows a coloured sector over a fixed three-hour timeline, and its speed ratio is raised or set
 * to zero so the shown percentage, taken from the sector angle, follows the engine's percentage.
 * When the done event arrives, the current storyboard is sped up to finish, a thread-pool wait on
 * a semaphore holds until the storyboard's Completed handler releases it, and then the page stops
 * the animations and navigates to the end or infection page.
 */
using NLog;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using GalriTro.Api;
using GalriTro.ScanWizard.ScanApiHandlers;
using GalriTro.ScanWizard.ViewModel;
using GalriTro.Styles;

namespace GalriTro.ScanWizard.View
{
    /// <summary>
    /// Interaction logic for ScanningPage.xaml
    /// </summary>
    public partial class ScanningPage : Page, System.ComponentModel.INotifyPropertyChanged, IDisposable
    {
        /* Logger for this page */
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /* Dependency property used to animate the scanned item counter */
        public static readonly DependencyProperty CounterProperty = DependencyProperty.Register("CounterProperty", typeof(int), typeof(ScanningPage), new UIPropertyMetadata(0, new PropertyChangedCallback(CounterPropertyChanged)));

        /* Scanning page model */
        public ScanningPageViewModel Model { get; set; }

        /* Current scanning phase */
        private ScanningPhase _scanningPhase;

        /// <summary>
        /// Starts at zero with a maximum of one. StoryboardCompleted releases it and
        /// WaitStoryboardDone blocks on it, so finishing the scan waits for the active phase
        /// storyboard to reach its end.
        /// </summary>
        private SemaphoreSlim _storyboardDoneSemaphore = new SemaphoreSlim(0, 1);

        /// <summary>
        /// The same instance is passed to the view model and to whichever page follows, and
        /// HandleScanDone records the could-not-start event on it.
        /// </summary>
        private readonly IScanEvent _scanEvent = new ScanEvent();

        /* Popup window, use to close it before transitioning to the next page */
        private Window _popup;

        /* Constant to define the reciprocal value of 360 degrees, instead of doing expensive divisions */
        private const double _angleReciprocal = 1.0 / 360.0;

        /* The latest progress received from the AV engine */
        private ScanProgress _scanProgress;

        /* Cleaning handling class */
        private CleaningHandler _cleaningHandler = new CleaningHandler();

        /* Member to keep current rotation state */
        private double _currentRotation;
        /// <summary>
        /// Each phase has three parts: a coloured sector, a companion sector filled with the window
        /// background, and a storyboard that animates both. CreateSector sets up the two sectors
        /// and adds them to the canvas.
        /// </summary>
        private Sector _memoryScanDonut = new Sector();
        private Sector _memoryScanDonutWhite = new Sector();

        /* Animation lenght in seconds */
        private const double _animationLength = 3 * 3600;
        /// <summary>
        /// Phase storyboards keep a fixed duration of _animationLength seconds (10800). Only their
        /// speed ratio changes, through AdjustSBSpeed and the end ratio from GetEndSpeedRatio.
        /// </summary>
        private readonly Storyboard _memoryScanSB = new Storyboard();
        private Sector _systemScanDonut = new Sector();
        private Sector _systemScanDonutWhite = new Sector();
        private readonly Storyboard _systemScanSB = new Storyboard();
        private Sector _fileScanDonut = new Sector();
        private Sector _fileScanDonutWhite = new Sector();
        private readonly Storyboard _fileScanSB = new Storyboard();

        /* How much is the percentage remaining */
        private double _remainingPercentage = 100;

        /* Animate the progress percentage */
        private readonly Storyboard _counterSB = new Storyboard();
        /// <summary>
        /// Animates the counter dependency property from From to To in one second and holds the end
        /// value. CounterSB_Completed then moves To into From and loads To from the latest
        /// progress, so the counter advances in one-second steps.
        /// </summary>
        private readonly Int32Animation _counterAnimation = new Int32Animation(0, 0, TimeSpan.FromSeconds(1), FillBehavior.HoldEnd);

        /* Description and color of the harmful items label */
        private string _harmfulItemsDescriptionStr;
        private Brush _harmfulItemsDescColorBrush;

        /* Scanned item counts of each scanning phase */
        private uint _countItemsMemory;
        /// <summary>
        /// Per-phase shares of the engine's running scanned count, filled by UpdateFileCounts. The
        /// system and file values are the total minus the earlier phases.
        /// </summary>
        private uint _countItemsSystem;
        private uint _countItemsFiles;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Many methods switch on this value, so it has to be set before calls such as
        /// ChangeThinSpinnerColor and AdjustSBSpeed that read the same backing field.
        /// </summary>
        public ScanningPhase CurrentScanningPhase
        {
            get { return _scanningPhase; }
            set
            {
                _scanningPhase = value;
                OnPropertyChanged(nameof(CurrentScanningPhase));
            }
        }

        public static ScanApiScanType CurrentScanType => App.Current.ScanAPIConfig.ScanType;

        /// <summary>
        /// Static shortcut to the application-wide task data that this page fills with counts,
        /// percentages and infections.
        /// </summary>
        private static ScanningTaskData ScanTaskData => App.Current.ScanTaskData;

        /// <summary>
        /// Kept on the shared ScanTaskData instead of a page field. AngleChanged and
        /// FinalizeScanning assign it.
        /// </summary>
        public string DisplayPercentage
        {
            get { return App.Current.ScanTaskData.DisplayPercentageStr; }
            set
            {
                App.Current.ScanTaskData.DisplayPercentageStr = value;
                OnPropertyChanged(nameof(DisplayPercentage));
            }
        }

        public string HarmfulItemsDescription
        {
            get { return _harmfulItemsDescriptionStr; }
            set
            {
                _harmfulItemsDescriptionStr = value;
                OnPropertyChanged(nameof(HarmfulItemsDescription));
            }
        }

        public Brush HarmfulItemsDescriptionColor
        {
            get { return _harmfulItemsDescColorBrush; }
            set
            {
                _harmfulItemsDescColorBrush = value;
                OnPropertyChanged(nameof(HarmfulItemsDescriptionColor));
            }
        }

        public string ScanningTitle
        {
            get { return Model.Title; }
            set
            {
                Model.Title = value;
                OnPropertyChanged(nameof(ScanningTitle));
            }
        }

        /// <summary>
        /// Raises a change only when the text differs, because every progress event with a known
        /// file name assigns it.
        /// </summary>
        public string CurrentFileNameAndPID
        {
            get { return App.Current.ScanTaskData.CurrentFileNameAndPIDStr; }
            set
            {
                if (value != App.Current.ScanTaskData.CurrentFileNameAndPIDStr)
                {
                    App.Current.ScanTaskData.CurrentFileNameAndPIDStr = value;
                    OnPropertyChanged(nameof(CurrentFileNameAndPID));
                }
            }
        }

        public uint DisplayMemoryItemCount
        {
            get { return _countItemsMemory; }
            set
            {
                _countItemsMemory = value;
                OnPropertyChanged(nameof(DisplayMemoryItemCount));
            }
        }

        public uint DisplaySystemItemCount
        {
            get { return _countItemsSystem; }
            set
            {
                _countItemsSystem = value;
                OnPropertyChanged(nameof(DisplaySystemItemCount));
            }
        }

        public uint DisplayFileItemCount
        {
            get { return _countItemsFiles; }
            set
            {
                _countItemsFiles = value;
                OnPropertyChanged(nameof(DisplayFileItemCount));
            }
        }

        /// <summary>
        /// Picks a colour for each colour mode. Normal mode uses the Brush.Gray.10 resource colour,
        /// dark mode uses black, and high-contrast mode uses a lightened window background.
        /// </summary>
        public Color ColorAnimationToColor
        {
            get
            {
                var grayBrush = TryFindResource("Brush.Gray.10") as SolidColorBrush;
                Color color = grayBrush.Color;
                if (StyleManager.Properties.ColorMode == ColorMode.Dark)
                {
                    color = Colors.Black;
                }
                else if (StyleManager.Properties.ColorMode == ColorMode.HighContrast)
                {
                    var backgroundBrush = TryFindResource("Brush.Window.Background") as SolidColorBrush;
                    color = backgroundBrush.Color.Lighten(15u);
                    // If lightening by 15 leaves the background colour unchanged, the colour is
                    // darkened by 25 instead, so it still differs from the background.
                    if (color == backgroundBrush.Color)
                    {
                        color = color.Darken(25u);
                    }
                }
                return color;
            }
        }

        /// <summary>
        /// Change callback of the counter dependency property. Each tick of _counterAnimation
        /// passes the animated count on to UpdateFileCounts.
        /// </summary>
        private static void CounterPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ScanningPage page && e.NewValue != e.OldValue)
            {
                int count = (int)e.NewValue;
                page.UpdateFileCounts((uint)count);
            }
        }

        protected void OnPropertyChanged(string name)
        {
            // Reads the handler list in one atomic step. A subscriber removed on another thread
            // between the null check and the call then cannot leave a null delegate to invoke.
            var handler = Interlocked.CompareExchange(ref PropertyChanged, null, null);
            if (handler != null)
            {
                handler(this, new System.ComponentModel.PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Sets up the view model, initial texts, progress subscription and counter storyboard,
        /// then starts the scan if the model allows it. The progress handler is attached before
        /// StartScan is called, so progress raised from then on reaches the page.
        /// </summary>
        public ScanningPage()
        {
            InitializeComponent();

            Model = new ScanningPageViewModel(this, _scanEvent);
            Model.Initialize();
            // set the page as DataContext for descendants
            this.DataContext = this;

            // Initial setup
            _scanningPhase = ScanningPhase.Initial;
            // The literal "..." means the file name is not known yet. HandleScanProgress and
            // OnUpdateScanningModelValues compare against it.
            App.Current.ScanTaskData.CurrentFileNameAndPIDStr = "...";
            // The label shows the no-harmful text in the success colour until UpdateHarmfulTitle
            // sees a nonzero infection count.
            _harmfulItemsDescColorBrush = (Brush)Application.Current.TryFindResource("Brush.Success");
            _harmfulItemsDescriptionStr = Application.Current.TryFindResource("ScanWizard.NoHarmfulTitle") as string;

            // The next sector created starts at this angle. Zero puts the first phase's sector at
            // the origin.
            _currentRotation = 0.0;

            // Removed in FinalizeScanning, or in HandleScanDone when the user stopped the scan.
            App.Current.ScanAPI.OnProgress += OnScanProgressInternal;

            // Targets this page's counter property, so WPF drives CounterPropertyChanged on each
            // animation tick.
            Storyboard.SetTarget(_counterAnimation, this);
            Storyboard.SetTargetProperty(_counterAnimation, new PropertyPath(CounterProperty));
            _counterSB.Children.Add(_counterAnimation);
            _counterSB.Completed += CounterSB_Completed;

            if (Model.CanScanStart())
            {
                Model.StartScan();
            }
            else
            {
                _logger.Info("Cannot start the scan yet");
                // The wait message sits in the file-name line until a progress event with a known
                // file name replaces it.
                CurrentFileNameAndPID = Application.Current.TryFindResource("ScanWizard.WaitDescription") as string;
            }

            // The window Closing handler is attached on Loaded and removed on Unloaded, so only a
            // page that is shown can cancel the window closing.
            Loaded += new RoutedEventHandler(PageLoaded);
            Unloaded += new RoutedEventHandler(ScanningPage_Unloaded);
        }

        private void ScanningPage_Unloaded(object sender, RoutedEventArgs e)
        {
            Application.Current.MainWindow.Closing -= MainWindowClosing;
        }

        /// <summary>
        /// Disposes the semaphore, cleaning handler and view model, and nulls each field. Code that
        /// reads them, such as WaitStoryboardDone and MainWindowClosing, has to have stopped
        /// running first.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _storyboardDoneSemaphore.Dispose();
                _storyboardDoneSemaphore = null;

                _cleaningHandler.Dispose();
                _cleaningHandler = null;

                Model.Dispose();
                Model = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void PageLoaded(object sender, RoutedEventArgs e)
        {
            // Add event handler when main window is closing
            Application.Current.MainWindow.Closing += MainWindowClosing;
        }

        /// <summary>
        /// Cancels closing the main window while a started scan is still running, and shows either
        /// the stop confirmation or the not-allowed notice. Before the scan starts, or once it is
        /// Stopped or Done, the close goes through unchanged.
        /// </summary>
        private void MainWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!Model.IsScanStarted()
                || _scanningPhase == ScanningPhase.Stopped || _scanningPhase == ScanningPhase.Done)
            {
                return;
            }

            if (Model.IsStopAllowed == false)
            {
                ShowScanningStopIsNotAllowedDialog();
            }
            else
            {
                ShowConfirmationDialog();
            }
            // The close is cancelled in both branches, whatever the user does in the modal dialog.
            e.Cancel = true;
        }

        /// <summary>
        /// _popup is kept so NavigateToNextPage can close the dialog if it is still open when the
        /// scan finishes.
        /// </summary>
        private void ShowConfirmationDialog()
        {
            _popup = new StopConfirmationPopup(Model);
            _popup.ShowDialog();
        }

        private void ShowScanningStopIsNotAllowedDialog()
        {
            _popup = new ScanningStopIsNotAllowedPopup(Model);
            _popup.ShowDialog();
        }

        /// <summary>
        /// Stop request handler. Before the scan has started there is nothing to stop, so the
        /// application shuts down at once.
        /// </summary>
        private void OnShowStopConfirmation(object sender, EventArgs e)
        {
            if (Model.IsScanStarted())
            {
                ShowConfirmationDialog();
            }
            else
            {
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Initializes the UI for the file scan
        /// </summary>
        private void InitFileScan()
        {
            // Reached only when the first progress event arrives in a file-only scan, so the file
            // sector spans 99.999% from the current rotation. The phase is set before
            // ChangeThinSpinnerColor, which reads it.
            _logger.Debug("Initialize file scan");
            // reset the count
            CreateFileScanDonut();

            CurrentScanningPhase = ScanningPhase.FileScan;
            ChangeThinSpinnerColor();

            _fileScanSB.Begin(this, true);
        }

        /// <summary>
        /// Initializes the UI for the memory scan
        /// </summary>
        private void InitMemoryScan()
        {
            // Used when the first progress file name carries a "[pid" marker. StoryboardCompleted
            // is attached here because CreateMemoryScanDonut does not attach it.
            _logger.Debug("Initialize memory scan");
            CreateMemoryScanDonut();

            CurrentScanningPhase = ScanningPhase.MemoryScan;

            _memoryScanSB.Completed += StoryboardCompleted;
            _memoryScanSB.Begin(this, true);
        }

        /// <summary>
        /// Initializes the UI for the system scan
        /// </summary>
        private void InitSystemScan()
        {
            // Used when the first known file name has no "[pid" marker. CreateSystemScanDonut
            // attaches StoryboardCompleted itself.
            _logger.Debug("Initialize system scan");
            CreateSystemScanDonut();

            CurrentScanningPhase = ScanningPhase.SystemScan;

            _systemScanSB.Begin(this, true);
        }

        /// <summary>
        /// Handles the ScanProgressEventType.Progress event.
        /// Initializes required objects for different kind of scans.
        /// </summary>
        /// <param name="e"></param>
        private void HandleScanProgress(ScanApiProgressEventArgs e)
        {
            // Each progress event carries JSON. A FullFilename of "..." means the engine has not
            // named an item yet.
            var scanProgress = JsonConvert.DeserializeObject<ScanProgress>(e.Content);

            bool isFullFilenameKnown = (scanProgress.FullFilename != "...");

            // Only events that arrive while the phase is still Initial choose the starting phase.
            // Later changes go through OnSwitchScanningPhase.
            if (CurrentScanningPhase == ScanningPhase.Initial)
            {
                if (ScanApiScanType.Files == App.Current.ScanAPIConfig.ScanType)
                {
                    InitFileScan();
                }
                // only initialize memory and system scans if scan start was not postponed
                else if (scanProgress.FullFilename.Contains("[pid"))
                {
                    // If the name is still "..." in a non-file scan, none of these branches runs.
                    // The page stays Initial and the next event tries again.
                    InitMemoryScan();
                }
                else if (isFullFilenameKnown == true)
                {
                    InitSystemScan();
                }

                // Restarts the counter storyboard on every event handled in the Initial phase.
                _counterSB.Begin(this, true);
                // in the case of memory scan, we do not receive progress information until memory scan is completed,
                // so let's not force ourselves to handle any progress info here
                if (isFullFilenameKnown == false)
                {
                    return;
                }
            }
            // Jumps the counter animation to its current target before the new progress replaces
            // _scanProgress.
            _counterSB.SkipToFill(this);

            _scanProgress = scanProgress;

            OnUpdateScanningModelValues();
        }

        /// <summary>
        /// Returns the speed ratio that makes the current phase storyboard finish in about one
        /// second, which is the number of timeline seconds still to play. For example, with 3600 s
        /// played, 10800 − 3600 = 7200, and at ratio 7200 the rest takes one second. currentSB is
        /// null when no phase storyboard has a clock, and the caller then finalizes at once.
        /// </summary>
        private double GetEndSpeedRatio(out Storyboard currentSB)
        {
            currentSB = null;
            switch (CurrentScanningPhase)
            {
                case ScanningPhase.MemoryScan:
                    currentSB = _memoryScanSB;
                    break;
                case ScanningPhase.SystemScan:
                    currentSB = _systemScanSB;
                    break;
                case ScanningPhase.FileScan:
                    currentSB = _fileScanSB;
                    break;
                // Initial, Stopped, Done and any other phase have no storyboard, so the default is
                // returned with currentSB left null.
                default:
                    return _animationLength;
            }

            // count the scaling factor so that the storyboard's current time
            // would reach the end of animation length
            TimeSpan sbRemainingTime = TimeSpan.FromSeconds(_animationLength);
            TimeSpan? currentTime = currentSB.GetCurrentTime(this);
            // A storyboard never begun on this page reports no current time. Nulling currentSB
            // sends the caller straight to FinalizeScanning.
            if (currentTime == null)
            {
                currentSB = null;
                return _animationLength;
            }
            sbRemainingTime = sbRemainingTime - (TimeSpan)currentTime;

            double ratio = sbRemainingTime.TotalSeconds;

            return ratio;
        }

        /// <summary>
        /// Handles the ScanProgressEventType.Infections event.
        /// Deserializes Infection objects and sets them to ScanTaskData.Infections list.
        /// </summary>
        /// <param name="e"></param>
        private void HandleScanInfections(ScanApiProgressEventArgs e)
        {
            // Each infections event replaces the whole infection list on ScanTaskData.
            _logger.Info(@"ScanProgressEventType.Infections - Content: " + e.Content);

            // Sort the infections so that the malware are first
            int InfectionSortOrder(Infection infection)
            {
                // Sort keys are malware 0, spyware 1, riskware 2 and everything else last. LINQ
                // orderby is stable, so infections with equal keys keep the order the engine sent.
                if (infection.InfectionType == SpApiInfectionTypes.Malware)
                {
                    return 0;
                }
                else if (infection.InfectionType == SpApiInfectionTypes.Spyware)
                {
                    return 1;
                }
                else if (infection.InfectionType == SpApiInfectionTypes.Riskware)
                {
                    return 2;
                }

                return int.MaxValue;
            }

            App.Current.ScanTaskData.Infections =
                (from infection in JsonConvert.DeserializeObject<List<Infection>>(e.Content)
                 orderby InfectionSortOrder(infection)
                 select infection
                 ).ToList();

            // clear infections' corresponding exclude actions
            if (!Model.IsAllowedExcludeAction())
            {
                // Clears the exclude actions right after the new list is set, whenever the model
                // does not allow exclusion.
                ScanningTaskData.EraseExcludeActions();
            }

            _logger.Info($"App.ScanTaskData.Infections.Count: {App.Current.ScanTaskData.Infections.Count}");

            // Refreshes the label with the count from the latest progress event, because this
            // event does not change InfectionsCount.
            UpdateHarmfulTitle();
        }

        /// <summary>
        /// Handles the ScanProgressEventType.Done event.
        /// Parses the relevant data from given JSON and sets data
        /// to Infection and ScanTaskData objects.
        /// </summary>
        /// <param name="e"></param>
        private void HandleScanDone(ScanApiProgressEventArgs e)
        {
            _logger.Info(@"ScanProgressEventType.Done - Content: " + e.Content);

            var scanDone = JsonConvert.DeserializeObject<ScanDone>(e.Content);
            // The done event's count overwrites the one taken from the last progress event.
            App.Current.ScanTaskData.InfectionsCount = (uint)scanDone.InfectionCount;

            // NotAllowed means the scan never ran. The event is recorded, the wizard window
            // hidden, an error box shown, and the application shut down without navigating.
            if (scanDone.Result == ScanResult.NotAllowed)
            {
                _scanEvent.Create(ScanEvent.COULD_NOT_START);

                var window = (MainWindow)Application.Current.MainWindow;
                window.Visibility = Visibility.Hidden;
                window.ShowMessageBox("ScanWizard.ScanStartFailedDescription", MessageBoxButton.OK, MessageBoxImage.Error);
                Application.Current.Shutdown();
            }
            // Stop button was pressed
            else if (App.Current.ScanTaskData.ScanningStoppedByUser)
            {
                // Leave the spinner where it is, but continue to next page. Keep the forms stopped for better visual feedback
                StopSectorAnimations(true);
                // Unsubscribes here because FinalizeScanning, which normally does it, is not
                // called on this path.
                App.Current.ScanAPI.OnProgress -= OnScanProgressInternal;
                NavigateToNextPage();
            }
            else
            {
                // Any result other than Ok or Cancelled sets IncompleteScan on the shared task
                // data.
                if (scanDone.Result != ScanResult.Ok
                    && scanDone.Result != ScanResult.Cancelled)
                {
                    App.Current.ScanTaskData.IncompleteScan = true;
                }

                // GetEndSpeedRatio and UpdateFileCounts both switch on the phase, so they must run
                // before the phase becomes Done. Under Done the first would return no storyboard
                // and the second would drop the final count.
                double endSpeedRatio = GetEndSpeedRatio(out Storyboard currentSB);
                UpdateFileCounts((uint)scanDone.ScannedCount);

                // set phase to done
                CurrentScanningPhase = ScanningPhase.Done;

                // Once the phase is Done, AngleChanged no longer re-tunes the speed, so the end
                // ratio set here stays in force until the storyboard completes.
                if (currentSB != null)
                {
                    //change ratio to finish animations
                    _logger.Debug($"SpeedRatio:{endSpeedRatio}");
                    currentSB.SetSpeedRatio(this, endSpeedRatio);
                    // The wait runs on a pool thread because WPF animations and their Completed
                    // events run on the dispatcher. Blocking the dispatcher would stop the
                    // storyboard from ever completing.
                    ThreadPool.QueueUserWorkItem(WaitStoryboardDone);
                }
                else
                {
                    FinalizeScanning();
                }
            }
        }

        /// <summary>
        /// Blocks a pool thread until StoryboardCompleted releases the semaphore, then queues
        /// FinalizeScanning back onto the dispatcher, because it touches UI objects.
        /// </summary>
        private void WaitStoryboardDone(object state)
        {
            _logger.Debug("Waiting progress animation to end");
            _storyboardDoneSemaphore.Wait();
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                FinalizeScanning();
            }));
        }

        private void StoryboardCompleted(object sender, EventArgs e)
        {
            _logger.Debug("Storyboard completed");
            _storyboardDoneSemaphore.Release();
        }

        /// <summary>
        /// Update UI thread
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnScanProgressInternal(object sender, ScanApiProgressEventArgs e)
        {
            // Dispatcher.Invoke is synchronous, so the thread that raised the event waits until
            // the page has fully handled it.
            this.Dispatcher.Invoke(new Action(() =>
            {
                OnScanProgress(e);
            }));
        }

        /// <summary>
        /// Handles the ScanProgress events by ScanProgressEventType.
        /// </summary>
        /// <param name="e">ScanProgress EventArgs instance</param>
        private void OnScanProgress(ScanApiProgressEventArgs e)
        {
            // Event types other than these three are ignored.
            switch (e.Type)
            {
                // Scan progress information
                case ScanProgressEventType.Progress:
                    HandleScanProgress(e);
                    break;

                // Infections have been found
                // Response contains a list of the infections
                case ScanProgressEventType.Infections:
                    HandleScanInfections(e);
                    break;

                // Scan has completed
                // Response contains amounts of malwares, suspicious items and infected groups, what cleaning action is going to be performed.
                case ScanProgressEventType.Done:
                    HandleScanDone(e);
                    break;
            }
        }

        /// <summary>
        /// Restarts the counter animation from its previous target to the newest TotalItemCount, or
        /// to 0 before any progress. It stops restarting while the phase is Initial or within the
        /// enum range from Stopped through Starting.
        /// </summary>
        private void CounterSB_Completed(object sender, EventArgs e)
        {
            if (CurrentScanningPhase == ScanningPhase.Initial
                || (CurrentScanningPhase >= ScanningPhase.Stopped
                && CurrentScanningPhase <= ScanningPhase.Starting))
            {
                return;
            }

            _counterAnimation.From = _counterAnimation.To;
            _counterAnimation.To = _scanProgress != null ? _scanProgress.TotalItemCount : 0;
            _counterSB.Begin(this, true);
        }

        /// <summary>
        /// Update scanning data to corresponding places and
        /// setup data bindings.
        /// </summary>
        private void OnUpdateScanningModelValues()
        {
            // Current file processing.
            if (!String.IsNullOrEmpty(_scanProgress.FullFilename)
                && _scanProgress.FullFilename != "...")
            {
                // Current scanning phase.
                if (_scanningPhase == ScanningPhase.MemoryScan)
                {
                    // In the memory phase, the first name without a "[pid:" marker moves the page
                    // into the system phase.
                    if (!_scanProgress.FullFilename.Contains("[pid:"))
                    {
                        _logger.Debug("Switching to system scan");
                        OnSwitchScanningPhase();
                    }
                }
                else if (_scanningPhase == ScanningPhase.SystemScan && _scanProgress.ScanType == TargetType.File)
                {
                    // The system phase ends when the engine reports a file target.
                    _logger.Debug("Switch to file scan");
                    OnSwitchScanningPhase();
                }
                CurrentFileNameAndPID = _scanProgress.FullFilename;
            }

            // Total Files Processed
            ScanTaskData.TotalFileCount = Convert.ToUInt32(_scanProgress.TotalItemCount);

            // Infections count.
            ScanTaskData.InfectionsCount = Convert.ToUInt32(_scanProgress.InfectionCount);
            // TotalFileCount and InfectionsCount come from the latest progress. UpdateHarmfulTitle
            // changes the label only when the count is nonzero.
            UpdateHarmfulTitle();

            if (_scanProgress.Percentage < 100)
            {
                ProgressAnimation(Convert.ToUInt32(_scanProgress.Percentage));
            }
        }

        /// <summary>
        /// Updates the UI data for item count.
        /// Calculates the item counts separately for memory, system and file scans.
        /// </summary>
        /// <param name="currentCount"></param>
        private void UpdateFileCounts(uint currentCount)
        {
            // Splits the running total by phase. For example, a total of 1500 in the file phase,
            // with memory 400 and system 600, leaves 500 for files. Other phases change nothing.
            switch (CurrentScanningPhase)
            {
                case ScanningPhase.MemoryScan:
                    DisplayMemoryItemCount = currentCount;
                    break;

                case ScanningPhase.SystemScan:
                    DisplaySystemItemCount = currentCount - DisplayMemoryItemCount;
                    break;

                case ScanningPhase.FileScan:
                    DisplayFileItemCount = currentCount - DisplayMemoryItemCount - DisplaySystemItemCount;
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Updates the UI text label for found harmful items.
        /// </summary>
        private void UpdateHarmfulTitle()
        {
            // Returning on zero keeps the no-harmful text and success colour set in the
            // constructor.
            if (ScanTaskData.InfectionsCount == 0)
            {
                return;
            }

            var prevStr = HarmfulItemsDescription;
            string titleFormatString = Application.Current.TryFindResource("ScanWizard.HarmfulTitle") as string;
            // The count replaces the literal "{0}" in the resource text and is formatted in the
            // current culture.
            HarmfulItemsDescription = titleFormatString.Replace("{0}", ScanTaskData.InfectionsCount.ToString(System.Globalization.CultureInfo.CurrentCulture));

            HarmfulItemsDescriptionColor = (Brush)Application.Current.TryFindResource("Brush.Danger");

            // Screen readers are notified only when the text actually changed, since every
            // progress event calls this method.
            if (prevStr != HarmfulItemsDescription)
            {
                LiveRegion.NotifyChange(HarmfulItemsDescriptionTB);
            }
        }

        /// <summary>
        /// Final actions are completed here
        /// </summary>
        private void FinalizeScanning()
        {
            // Runs once the phase storyboard has finished, or at once when none was running. It
            // stops listening to the scan, shows 100%, freezes the sectors at the angles they
            // reached, and navigates.
            App.Current.ScanAPI.OnProgress -= OnScanProgressInternal;
            CurrentFileNameAndPID = "...";
            DisplayPercentage = "100%";
            StopSectorAnimations(false);
            // The callers already run on the dispatcher, directly or through BeginInvoke, so
            // Invoke runs the delegate inline.
            this.Dispatcher.Invoke(new Action(() =>
            {
                NavigateToNextPage();
            }));
        }

        /// <summary>
        /// Progress bar percentage calculation and animating it.
        /// </summary>
        /// <param name="overallProgress"></param>
        public void ProgressAnimation(uint overallProgress)
        {
            // Logs the engine percentage next to the displayed one, then lets AdjustAnimationSpeed
            // set the storyboard speed from the gap.
            _logger.Debug($"Overall progress={overallProgress}, calculated progress={ScanTaskData.ScanningPercentage}");

            AdjustAnimationSpeed(overallProgress);
        }

        /// <summary>
        /// Navigate to next page after scan has finished/stopped.
        /// Next page is always end page if there's no infections.
        /// If infections were found, and ScanApiCleaningAction is DoNotClean
        /// infection page is shown.
        /// </summary>
        private void NavigateToNextPage()
        {
            // _popup holds the last dialog opened by the close or stop handlers, and it is closed
            // before navigating.
            if (_popup != null)
            {
                _popup.Close();
            }

            // With a zero count or no list the next page is EndPage. Otherwise the configured
            // cleaning action decides: DoNotClean leads to InfectionPage, and any other action
            // leads to EndPage.
            if (ScanTaskData.InfectionsCount == 0
                || ScanTaskData.Infections == null
            )
            {
                _logger.Info("Navigate to EndPage");
                NavigationService.Navigate(new EndPage(_scanEvent));
                return;
            }

            ScanApiCleaningAction cleaningAction = App.Current.ScanAPIConfig.AutomaticCleaningAction;
            if (cleaningAction == ScanApiCleaningAction.DoNotClean)
            {
                _logger.Info("Navigate to InfectionPage");
                NavigationService.Navigate(new InfectionPage(_scanEvent));
            }
            else
            {
                _logger.Info("Navigate to EndPage");
                NavigationService.Navigate(new EndPage(_scanEvent));
            }
        }

        /// <summary>
        /// Stopping a storyboard removes its animated values, so the angles and rotations are read
        /// first and written back afterwards as local values. With resetToZero the system and file
        /// sectors and the memory angle end at zero. The memory rotation is always reset, and its
        /// background sector is set to a near-full circle.
        /// </summary>
        private void StopSectorAnimations(bool resetToZero)
        {
            double memoryScanDonutAngle = _memoryScanDonut.Angle;
            double systemScanDonutAngle = _systemScanDonut.Angle;
            double systemScanDonutRot = _systemScanDonut.Rotation;
            double fileScanDonutAngle = _fileScanDonut.Angle;
            double fileScanDonutRot = _fileScanDonut.Rotation;
            if (resetToZero)
            {
                memoryScanDonutAngle = 0.0;

                systemScanDonutAngle = 0.0;
                systemScanDonutRot = 0.0;

                fileScanDonutAngle = 0.0;
                fileScanDonutRot = 0.0;
            }

            _memoryScanSB.Stop(this);
            _systemScanSB.Stop(this);
            _fileScanSB.Stop(this);

            // Take the last known angle values from animations
            _memoryScanDonut.Angle = memoryScanDonutAngle;
            _memoryScanDonut.Rotation = 0.0;

            _systemScanDonut.Angle = systemScanDonutAngle;
            _systemScanDonut.Rotation = systemScanDonutRot;
            _fileScanDonut.Angle = fileScanDonutAngle;
            _fileScanDonut.Rotation = fileScanDonutRot;

            _memoryScanDonutWhite.Rotation = 0.0;
            _memoryScanDonutWhite.Angle = 359.9999;
        }

        /// <summary>
        /// Compares the engine percentage with the displayed ScanTaskData.ScanningPercentage. When
        /// the display is ahead and the scan is not Done, the storyboard is frozen at speed 0 until
        /// the engine catches up. Otherwise the speed grows with the gap: engine 47 and display 30
        /// give 17, factor 4.0, ratio 432. At 100 the ratio is 3780.
        /// </summary>
        private void AdjustAnimationSpeed(uint overallProgress)
        {
            // adjust animation speed by using a factor which varies by remaining percentage
            // first transfer to the end-animation if already at 100%
            if (overallProgress < ScanTaskData.ScanningPercentage
                && CurrentScanningPhase != ScanningPhase.Done)
            {
                _logger.Debug("Setting speedfactor to zero");
                AdjustSBSpeed(0.0);
            }
            else if (overallProgress != 100)
            {
                // At the base ratio 108, the 10800-second timeline plays in 100 s, so a sector
                // spanning the whole circle moves about 1% per second. The factors below multiply
                // that rate.
                uint remaining = overallProgress - ScanTaskData.ScanningPercentage;
                double speedFactor;
                switch (remaining)
                {
                    case uint val when val >= 20:
                        speedFactor = 8.0;
                        break;

                    case uint val when val >= 10:
                        speedFactor = 4.0;
                        break;

                    case uint val when val >= 5:
                        speedFactor = 1.4;
                        break;

                    default:
                        speedFactor = 1.0;
                        break;
                }

                // Accelerate animation when the remaining is too much
                AdjustSBSpeed(108.0 * speedFactor);
            }
            else
            {
                // Ratio 3780 plays the whole timeline in about 2.86 s (10800 / 3780).
                AdjustSBSpeed(108.0 * 35.0);
            }
        }

        #region Initialize Sectors

        private void CreateMemoryScanDonut()
        {
            SolidColorBrush memoryScanDonutColor = new SolidColorBrush { Color = (Color)FindResource("Color.MemoryScan") };
            // 99.999% gives a target angle of 359.9964 degrees, just short of a full circle.
            CreateSector(ref _memoryScanDonut, ref _memoryScanDonutWhite, 99.999, _currentRotation, memoryScanDonutColor, _memoryScanSB);
        }

        private void CreateSystemScanDonut()
        {
            SolidColorBrush systemScanDonutColor = new SolidColorBrush { Color = (Color)FindResource("Color.SystemScan") };
            // The system sector spans only what the memory phase left. With 80% remaining, its
            // target is 288 degrees from the current rotation.
            CreateSector(ref _systemScanDonut, ref _systemScanDonutWhite, _remainingPercentage, _currentRotation, systemScanDonutColor, _systemScanSB);
            _systemScanSB.Completed += StoryboardCompleted;
        }

        private void CreateFileScanDonut()
        {
            SolidColorBrush fileScanDonutColor = new SolidColorBrush { Color = (Color)FindResource("Color.FileScan") };
            // In a file-only scan the file sector is the first one and spans nearly the whole
            // circle. Otherwise it follows the system phase, so the system storyboard stops
            // releasing the semaphore and only the file storyboard does.
            if (App.Current.ScanAPIConfig.ScanType == ScanApiScanType.Files)
            {
                CreateSector(ref _fileScanDonut, ref _fileScanDonutWhite, 99.999, _currentRotation, fileScanDonutColor, _fileScanSB);
            }
            else
            {
                _systemScanSB.Completed -= StoryboardCompleted;
                CreateSector(ref _fileScanDonut, ref _fileScanDonutWhite, _remainingPercentage, _currentRotation, fileScanDonutColor, _fileScanSB);
            }
            _fileScanSB.Completed += StoryboardCompleted;
        }

        #endregion

        /// <summary>
        /// Starts the two label move storyboards found in the page resources. Called from
        /// FileScanLabels_IsVisibleChanged.
        /// </summary>
        private void StartSystemAndFileLabelsAnimation()
        {
            _logger.Info("Animation started");

            var systemScanBeginStoryboard = FindResource("SystemLabelsMoveUp") as BeginStoryboard;
            systemScanBeginStoryboard.Storyboard.Begin();

            var fileScanBeginStoryboard = FindResource("FileLabelMoveDown") as BeginStoryboard;
            fileScanBeginStoryboard.Storyboard.Begin();
        }

        /// <summary>
        /// Builds a three-stop gradient from the phase colour, with its light variant in the
        /// middle, and stores it under Color.ThinStatic in the page resources. In any phase other
        /// than system or file, the gradient has no stops.
        /// </summary>
        private void ChangeThinSpinnerColor()
        {
            GradientStopCollection gradientCollection = new GradientStopCollection();

            if (_scanningPhase == ScanningPhase.SystemScan)
            {
                gradientCollection.Add(new GradientStop { Color = (Color)FindResource("Color.SystemScan"), Offset = 0 });
                gradientCollection.Add(new GradientStop { Color = (Color)FindResource("Color.SystemScan.Light"), Offset = 0.5 });
                gradientCollection.Add(new GradientStop { Color = (Color)FindResource("Color.SystemScan"), Offset = 1 });
            }
            else if (_scanningPhase == ScanningPhase.FileScan)
            {
                gradientCollection.Add(new GradientStop { Color = (Color)FindResource("Color.FileScan"), Offset = 0 });
                gradientCollection.Add(new GradientStop { Color = (Color)FindResource("Color.FileScan.Light"), Offset = 0.5 });
                gradientCollection.Add(new GradientStop { Color = (Color)FindResource("Color.FileScan"), Offset = 1 });
            }

            LinearGradientBrush gradientBrush = new LinearGradientBrush(gradientCollection);
            this.Resources["Color.ThinStatic"] = gradientBrush;
        }

        /// <summary>
        /// Last percentage announced to screen readers.
        /// </summary>
        private uint LastProgress { get; set; }

        #region Donut Sector Event Handlers

        /// <summary>
        /// Raised by the active coloured sector as its angle animates. The percentage is (rotation
        /// + angle) / 360 × 100, cut to a whole number: a system sector at rotation 72 with angle
        /// 63 gives 135 / 360 × 100 = 37.5, shown as 37%. Because rotation carries the earlier
        /// phases' angles, the display continues across phase switches instead of starting over.
        /// </summary>
        private void AngleChanged(object sender, AngleChangedEventArgs e)
        {
            // Calculate net progress percentage from passed Angle and Rotation
            uint currentProgress = (uint)(((e.Rotation + e.Angle) * _angleReciprocal) * 100);

            // Update displayed progress percentage via DependencyProperty binding
            DisplayPercentage = $"{currentProgress}%";

            // Update the component setting in the application level
            ScanTaskData.ScanningPercentage = currentProgress;

            // Adjust sb speed if required
            if (CurrentScanningPhase != ScanningPhase.Done)
            {
                uint overallProgress = 0;
                if (_scanProgress != null)
                {
                    overallProgress = (uint)_scanProgress.Percentage;
                }

                // Before any progress the engine value is 0, so any displayed percentage above 0
                // freezes the storyboard until progress arrives.
                AdjustAnimationSpeed(overallProgress);
            }

            // NotifyChange every 5% progress and always at 100% for accessibility users
            if (LastProgress != currentProgress
                && (currentProgress % 5) == 0
               )
            {
                // Each multiple of 5 is announced once. LastProgress prevents repeats when several
                // angle changes round down to the same percentage.
                LiveRegion.NotifyChange(ProgressPercentageTB);
                LastProgress = currentProgress;
            }
        }

        #endregion

        /// <summary>
        /// Adds one phase's pair of sectors to the canvas, both starting at the given rotation. The
        /// target angle is 3.6 per percent, so 80% gives 288 degrees. Only the coloured sector
        /// reports angle changes to AngleChanged.
        /// </summary>
        private void CreateSector(ref Sector targetDonut, ref Sector targetDonutWhite, double percentage, double rotation, Brush fill, Storyboard storyboard)
        {
            // Calculate targer angle with origo set to be the top of the vertical plan
            var targetAngle = 3.6 * percentage;

            // Set initial values
            targetDonut.CentreX = 0;
            targetDonut.CentreY = 0;
            targetDonut.Radius = 120;
            targetDonut.Angle = 0;
            targetDonut.Rotation = rotation;
            targetDonut.Fill = fill;

            //Set donut change handler
            targetDonut.OnSectorAngleChanged += AngleChanged;

            targetDonutWhite.CentreX = 0;
            targetDonutWhite.CentreY = 0;
            // The radius is half the primary screen's diagonal plus 50, rounded up. For 1920×1080:
            // sqrt(921600 + 291600) ≈ 1101.45, plus 50, rounded up to 1152.
            targetDonutWhite.Radius = Math.Ceiling(Math.Sqrt(Math.Ceiling(SystemParameters.PrimaryScreenWidth / 2.0 * (SystemParameters.PrimaryScreenWidth / 2.0)) + Math.Ceiling(SystemParameters.PrimaryScreenHeight / 2.0 * (SystemParameters.PrimaryScreenHeight / 2.0))) + 50);
            targetDonutWhite.Angle = 0.0;
            targetDonutWhite.Rotation = rotation;
            targetDonutWhite.Fill = TryFindResource("Brush.Window.Background") as Brush;

            // Both sectors animate Angle from 0 to the same target over the same duration in one
            // storyboard, so they sweep together.
            var foregroundAnimation = new DoubleAnimation { From = 0, To = targetAngle };
            var backgroundAnimation = new DoubleAnimation { From = 0, To = targetAngle };

            foregroundAnimation.Duration = new Duration(TimeSpan.FromSeconds(_animationLength));
            backgroundAnimation.Duration = new Duration(TimeSpan.FromSeconds(_animationLength));

            storyboard.Children.Add(foregroundAnimation);
            storyboard.Children.Add(backgroundAnimation);

            Storyboard.SetTarget(backgroundAnimation, targetDonutWhite);
            Storyboard.SetTarget(foregroundAnimation, targetDonut);

            Storyboard.SetTargetProperty(backgroundAnimation, new PropertyPath(Sector.AngleProperty));
            Storyboard.SetTargetProperty(foregroundAnimation, new PropertyPath(Sector.AngleProperty));

            // The coloured sector is drawn above its background companion.
            Panel.SetZIndex(targetDonutWhite, 50);
            Panel.SetZIndex(targetDonut, 75);

            LighthouseCanvas.Children.Add(targetDonutWhite);
            LighthouseCanvas.Children.Add(targetDonut);
        }

        private void OnSwitchScanningPhase()
        {
            // From memory to system, the memory sector is paused where it stands. Its angle
            // becomes the system sector's rotation, and the rest of the circle becomes the system
            // sector's span. For example, memory at 72 degrees has used 20%, so the system sector
            // starts at 72 with 80% (288 degrees) to go and ends at 360.
            if (_scanningPhase == ScanningPhase.MemoryScan)
            {
                // Pause memory scan animation
                _memoryScanSB.Pause(this);

                // Calculate remaining percentage, so that system scan progresses into 100% exactly
                _remainingPercentage = 100.0 - (_memoryScanDonut.Angle / 360.0 * 100.0);

                // Save current angle
                _currentRotation = _memoryScanDonut.Angle;

                // Remove the other eventhandler
                _memoryScanDonut.OnSectorAngleChanged -= AngleChanged;
                // From here on, only the system storyboard, which CreateSystemScanDonut hooks up,
                // can release the semaphore.
                _memoryScanSB.Completed -= StoryboardCompleted;

                CreateSystemScanDonut();

                _systemScanSB.Begin(this, true);

                // From this point AdjustSBSpeed applies speed changes to the system storyboard.
                CurrentScanningPhase = ScanningPhase.SystemScan;

                ChangeThinSpinnerColor();
            }
            else if (_scanningPhase == ScanningPhase.SystemScan)
            {
                // Pause system scan animation
                _systemScanSB.Pause(this);

                // Save current angle
                _currentRotation = _memoryScanDonut.Angle + _systemScanDonut.Angle;

                // Calculate remaining percentage, so that system scan progresses into 100% exactly
                _remainingPercentage = 100.0 - (_memoryScanDonut.Angle * _angleReciprocal * 100.0 + _systemScanDonut.Angle * _angleReciprocal * 100.0);

                // Remove the event handler
                _systemScanDonut.OnSectorAngleChanged -= AngleChanged;

                // The rotation and remaining share above use both earlier angles. Memory at 72 and
                // system at 144 give a rotation of 216 and 40% remaining, so the file sector spans
                // 144 degrees and ends at 360.
                CreateFileScanDonut();

                _fileScanSB.Begin(this, true);

                CurrentScanningPhase = ScanningPhase.FileScan;

                ChangeThinSpinnerColor();
            }
        }

        /// <summary>
        /// Applies the ratio to the current phase's storyboard. Every phase other than memory and
        /// system, including Initial and Done, uses the file storyboard.
        /// </summary>
        private void AdjustSBSpeed(double speedMultiplier)
        {
            _logger.Debug($"State={_scanningPhase}, speedfactor={speedMultiplier}");

            if (_scanningPhase == ScanningPhase.MemoryScan)
            {
                _memoryScanSB.SetSpeedRatio(this, speedMultiplier);
            }
            else if (_scanningPhase == ScanningPhase.SystemScan)
            {
                _systemScanSB.SetSpeedRatio(this, speedMultiplier);
            }
            else
            {
                _fileScanSB.SetSpeedRatio(this, speedMultiplier);
            }
        }

        /// <summary>
        /// Starts the label move animations when the file scan labels become visible after a phase
        /// has been chosen. File-only scans skip them.
        /// </summary>
        private void FileScanLabels_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (CurrentScanningPhase == ScanningPhase.Initial
                || e.NewValue == e.OldValue)
            {
                return;
            }

            if (e.NewValue is bool isVisible
                && isVisible
                && CurrentScanType != ScanApiScanType.Files
            )
            {
                StartSystemAndFileLabelsAnimation();
            }
        }
    }
}
