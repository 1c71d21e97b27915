/*
 * Backs the scanning page by reading the protection status setting in Initialize, subscribing to
 * its changes, and starting the scan the first time a change leaves the status other than
 * "Updating". Starting a scan raises the START scan event, asks the application's scan API to scan
 * with its configuration, and then updates the title and object name on the parent page.
 * Initialize must run before IsAllowedExcludeAction or any setting change, because it assigns the
 * settings provider they use. The stop button can only go from enabled to disabled, and its
 * caption follows that state.
 */
using System;
using System.Text;
using System.ComponentModel;
using System.Windows;
using GalriTro.ScanWizard.View;
using GalriTro.Scan.Api;
using NLog;

namespace GalriTro.ScanWizard.ViewModel
{
  public class ScanningPageViewModel : CosmosApiConsumer, INotifyPropertyChanged
  {
    private string _protectionState;
    private GalriTro.Api.ISettingsProvider _settingsProvider;
    private readonly IScanEvent _scanEvent;
    private const string _protectionStateSetting = "status.windows.av.computer_security_protection_status";
    private const string _globalExclusionsTableSetting = "windows.scanning_exclusions.global_exclusions";
    private const string _excludedByAdminTableSetting = "windows.scanning_exclusions.excluded_paths_by_admin";
    private const string _updatingState = "Updating";
    /// <summary>
    /// Set at the end of StartScan, so the change handler starts the scan at most once.
    /// </summary>
    private bool _scanStarted;
    private bool _stopButtonEnabled = true;
    private ProgramOptions _programOptions = null;
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
    private readonly ScanningPage _parent = null;

    public event PropertyChangedEventHandler PropertyChanged;
    protected void RaisePropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public string Title { get; set; }

    public bool IsStopAllowed
    {
      // With no program options, stopping counts as allowed.
      get => _programOptions?.StopIsAllowed ?? true;
    }

    public bool IsStopButtonDisabled
    {
      get => !IsStopAllowed;
    }

    public bool StopButtonEnabled
    {
      get => _stopButtonEnabled;
      set
      {
        // Only a change from true to false is accepted, and only while stopping is allowed.
        // Setting true is ignored, so once a stop is requested the button stays disabled.
        if (_stopButtonEnabled != value && IsStopAllowed && false == value)
        {
          _stopButtonEnabled = value;
          RaisePropertyChanged(); //Atribute will contatenate the name of property that raised event
          // The caption is derived from StopButtonEnabled, so bindings to it must be told it
          // changed too.
          RaisePropertyChanged("StopButtonText");
        }
      }
    }

    public string StopButtonText
    {
      get
      {
        // When stopping is not allowed, the button is disabled from the start but keeps the plain
        // stop caption instead of the stopping one.
        if (!IsStopAllowed)
          return GetString("ScanWizard.StopCaption");
        else
          return GetString(StopButtonEnabled ? "ScanWizard.StopCaption" : "ScanWizard.StoppingCaption");
      }
    }

    public ScanningPageViewModel(ScanningPage parent, IScanEvent scanEvent) : this(parent, scanEvent, (Application.Current as App).Options){}

    public ScanningPageViewModel(ScanningPage parent, IScanEvent scanEvent, ProgramOptions options)
    {
      _parent = parent;
      _scanEvent = scanEvent;
      _programOptions = options;
      // Starts the button disabled. The setter ignores true, so it stays disabled.
      if (!IsStopAllowed)
        _stopButtonEnabled = false;
    }
    public void Initialize()
    {
      _settingsProvider = GetSettingsProvider(null);
      _protectionState = _settingsProvider.GetString(_protectionStateSetting);
      _logger.Debug($"Initial protecton status: '{_protectionState}'");

      // The initial value is read before subscribing. The handler rereads the setting itself
      // rather than relying on its argument.
      _settingsProvider.Subscribe(_protectionStateSetting, SettingChangedHandler);

      SetScanningPageTitle(GetString("ScanWizard.WaitingTitle"));
    }

    public bool CanScanStart()
    {
      return _protectionState != _updatingState;
    }

    public void StartScan()
    {
      // The START event is raised before scanning begins. The page title and object name change
      // only after ExecuteScan returns.
      _scanEvent.Create(ScanEvent.START, null);
      ExecuteScan();
      SetScanningPageTitle(GetString("ScanWizard.ScanningTitle"));
      SetScanningPageObjectName("...");

      _scanStarted = true;
    }

    public bool IsScanStarted()
    {
      return _scanStarted;
    }

    public bool IsAllowedExcludeAction()
    {
      string settingName = GetExclusionsSettingName();
      SettingFlags flags = _settingsProvider.GetFlags(settingName);
      // Excluding is blocked only by the Locked bit. Other flags on the setting are ignored.
      return (flags & SettingFlags.Locked) != SettingFlags.Locked;
    }

    public void OnScanStopRequested()
    {
      StopButtonEnabled = false;
    }

    protected virtual void ExecuteScan()
    {
      (Application.Current as App).ScanAPI.StartScanning((Application.Current as App).ScanAPIConfig);
    }

    protected virtual void SetScanningPageTitle(string title)
    {
      _parent.ScanningTitle = title;
    }

    protected virtual void SetScanningPageObjectName(string scannedObjectName)
    {
      _parent.CurrentFileNameAndPID = scannedObjectName;
    }

    protected void SettingChangedHandler(string settingName)
    {
      string newProtectionState = _settingsProvider.GetString(_protectionStateSetting);
      _logger.Debug($"Protecton status changed: '{_protectionState}' -> {newProtectionState}");
      _protectionState = newProtectionState;

      // For example, going from "Updating" to any other value starts the scan. Later changes only
      // update and log the stored state.
      if (!_scanStarted && CanScanStart())
      {
        StartScan();
      }
    }

    protected virtual string GetString(string id)
    {
      return (Application.Current.TryFindResource(id) as String);
    }

    //Check preferred setting, fallback to the legacy one if the first one has no value.
    private string GetExclusionsSettingName()
    {
      try
      {
        // Using GetJson because GetString could fail due to PDB-5272. It's change of table setting type.
        string preferredTableSetting = _settingsProvider.GetJson(_globalExclusionsTableSetting);
        // For example, "[]" has length 2 and falls back, while a list holding one entry is longer
        // and keeps the preferred table.
        if(preferredTableSetting.Length > 2)   // <2 characters are created a JSON value with zero exclusions ("" or [])
          return _globalExclusionsTableSetting;
      }
      catch (Exception e)  // Ignore all exceptions
      {
        _logger.Debug($"Cannot obtain value of '{_globalExclusionsTableSetting}'. Exception: " +
                      $"{e.Message}. Falling back to {_excludedByAdminTableSetting}");
      }
      // Reached both when the preferred table is empty and when reading or measuring it threw.
      return _excludedByAdminTableSetting;
    }

  }
}
