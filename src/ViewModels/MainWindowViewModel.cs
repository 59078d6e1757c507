/*
 * Drives the main window of a measurement-device client. It connects to the device at an address
 * from saved settings, warns about connection or calibration problems, and exposes commands that
 * open measurement, diagnostics and settings dialogs or report folders. Initialize runs after the
 * window first renders; it creates the data source and only then binds the commands. A one-second
 * DispatcherTimer refreshes the clock text and polls device status, reconnecting after repeated
 * failures. The isDialogWindowOpen flag pauses that polling while the measurement or diagnostics
 * dialog is open, and dialogs are requested by sending ModalMessage objects with completion
 * callbacks through the MVVM Light messenger.
 */
using GalaSoft.MvvmLight.Messaging;
using RALRITEC.Commands;
using RALRITEC.Resources;
using RALRITEC.Services;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace RALRITEC.ViewModels
{
  internal class MainWindowViewModel : ViewModelBase
  {
    private DispatcherTimer mainTimer;
    private IMeasurementDataSource dataProvider;
    private IDialogService dialogService;
    /// <summary>
    /// Set when a measurement or diagnostics dialog is requested or a DeviceBusyMessage reports
    /// busy, and cleared by the dialog callbacks or a not-busy message; while true the timer skips
    /// polling.
    /// </summary>
    private bool isDialogWindowOpen = false;
    private string _currentDateTime;
    /// <summary>
    /// Counts consecutive failed status reads; only a successful read resets it.
    /// </summary>
    int cmdRetries = 0;

    /// <summary>
    /// Runtime constructor: hooks the main window's closing and first-render events and, outside
    /// the designer, starts the timer; the data source is created later in Initialize.
    /// </summary>
    public MainWindowViewModel()
    {
      dialogService = new DialogService();

      if (App.Current.MainWindow != null)
      {
        App.Current.MainWindow.Closing += MainWindow_Closing;
        App.Current.MainWindow.ContentRendered += (s, e) => this.Initialize();
      }

      Messenger.Default.Register<DeviceBusyMessage>(this, (msg) => isDialogWindowOpen = msg.IsBusy);

      if (!DesignerProperties.GetIsInDesignMode(new DependencyObject()))
      {
        // need to subscribe manually after EVERY time zone change...
        Microsoft.Win32.SystemEvents.TimeChanged += new EventHandler(
          delegate (object sender, EventArgs args)
          {
            // Clearing cached culture data lets the timer's DateTime.Now.ToString reflect changed
            // system time settings.
            CultureInfo.CurrentCulture.ClearCachedData();
          });


        mainTimer = new DispatcherTimer();
        mainTimer.Interval = new TimeSpan(0, 0, 1);
        mainTimer.Tick += OnMainTimerElapsed;
        mainTimer.Start();
      }
    }

    /// <summary>
    /// Only stores the given dependencies: no window events, messenger registration or timer, and
    /// the commands stay unbound because BindCommands runs only from Initialize.
    /// </summary>
    public MainWindowViewModel(IMeasurementDataSource dataSource, IDialogService dlgService)
    {
      dataProvider = dataSource;
      dialogService = dlgService;
    }

    /// <summary>
    /// Stops polling first, saves the IP address only when a device was found, then disconnects.
    /// </summary>
    public void MainWindow_Closing(object sender, CancelEventArgs e)
    {
      mainTimer.Stop();
      // save settings
      if (dataProvider.DeviceFound)
      {
        Properties.Settings.Default.IpAddress = dataProvider.IpAddress;
        Properties.Settings.Default.Save();
      }
      dataProvider.Disconnect();
    }

    public string CurrentDateTime
    {
      get { return _currentDateTime; }
      set 
      { 
        if (_currentDateTime != value)
        {
          _currentDateTime = value;
          OnPropertyChanged("CurrentDateTime");
        }
      }
    }

    #region Commands

    public ICommand RunOfficialMeasurement { get; private set; }

    public ICommand RunGeneralMeasurement { get; private set; }

    public ICommand ShowDiagnostics { get; private set; }

    public ICommand ShowSettings { get; private set; }

    public ICommand OpenOfficialReportsFolder { get; private set; }

    public ICommand OpenGeneralReportsFolder { get; private set; }

    private void Initialize()
    {
      string ipAddress = Properties.Settings.Default.IpAddress;
      // The address comes from saved settings while the port is fixed at 3602.
      int nanoTestPort = 3602;
      ErrorsDetected = string.Empty;

      // Blocks the UI thread for two seconds before the connection attempt.
      Thread.Sleep(2000);

      dataProvider = new RALRITECMeasurementDataSource(ipAddress, nanoTestPort);

      // make sure we can connect to device
      if (!dataProvider.DeviceFound)
      {
        string msg = string.Format("{0}. {1}:\n\n    1. {2}\n    2. {3}\n    3. {4}\n\n{5}",
          Strings.T_Unable_to_connect_to_the_Nanoparticle,
          Strings.T_Please_check_the_following,
          Strings.T_Confirm_that_the_Nanoparticle_Emission_Tester,
          Strings.T_Confirm_that_the_cable,
          Strings.T_Open_the_settings_window,
          Strings.T_For_additional_help);
        dialogService.MessageBoxShow(msg, 
          Strings.T_Connection_Failed,
          MessageBoxButton.OK,
          MessageBoxImage.Warning);
      }
      else if (dataProvider.CalibrationStatus == 0) // calibration past due?
      {
        // only warn when 30 days or less till due
        DateTime dueDate;
        string msg;
        // Worked case: a calibration date 340 days ago passes the 335-day test and gives a due
        // date 25 days ahead; at 300 days nothing is shown.
        if ((DateTime.Now - dataProvider.CalibrationDate).TotalDays > 335)
        {
          dueDate = dataProvider.CalibrationDate + TimeSpan.FromDays(365);
          msg = string.Format("{0} {1}", Strings.T_Instrument_calibration_expires_on, dueDate.ToShortDateString());
          dialogService.MessageBoxShow(msg,
            Strings.T_Warning,
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
        }
      }

      BindCommands();
      // An empty property name tells WPF bindings that every property changed, so the command
      // properties created in BindCommands are read again.
      OnPropertyChanged(string.Empty);
    }

    private void BindCommands()
    {
      // RelayCommand evaluates these canExecute lambdas on each requery, so button state follows
      // the live device status.
      RunOfficialMeasurement = new RelayCommand(() => RunMeasurementTest(Models.MeasurementMode.Official),
        () => CanRunMeasurement(Models.MeasurementMode.Official));

      RunGeneralMeasurement = new RelayCommand(() => RunMeasurementTest(Models.MeasurementMode.UnOfficial),
        () => CanRunMeasurement(Models.MeasurementMode.UnOfficial));

      ShowDiagnostics = new RelayCommand(() => OpenDiagnosticWindow(), () => CanOpenDiagnosticsWindow);

      // always allow settings
      ShowSettings = new RelayCommand(() => OpenSettingsWindow());

      OpenOfficialReportsFolder = new RelayCommand(() => OpenFolder(Models.MeasurementMode.Official));
      OpenGeneralReportsFolder = new RelayCommand(() => OpenFolder(Models.MeasurementMode.UnOfficial));
    }

    private bool CanRunMeasurement(Models.MeasurementMode mode)
    {
      // we can open the measurement window(s) as long as 
      // we have a device
      // and no previous error has been flagged
      if (mode == Models.MeasurementMode.Official)
      {
        // The official mask differs from the general mask only by CalibrationDue. General runs
        // ignore that status bit and also skip the DeviceErrors check.
        return dataProvider.DeviceFound &&
          dataProvider.DeviceErrors == 0 && // no device err
          (dataProvider.DeviceStatus & Models.InstrumentStates.NotReadyOrCalibration) == 0; // not measuring, no configuration error  
      }
      else
      {
        // A general run needs only a found device and none of the NotReady bits.
        return dataProvider.DeviceFound && 
          (dataProvider.DeviceStatus & Models.InstrumentStates.NotReady) == 0;
      }
    }

    private void RunMeasurementTest(Models.MeasurementMode mode)
    {
      // Repeats the CanExecute test because device state may have changed since the button was
      // last enabled.
      if (CanRunMeasurement(mode))
      {
        if (mode == Models.MeasurementMode.Official)
        {
          string errorMessage;
          // validate device version match
          if (string.Compare(dataProvider.DeviceID, Assembly.GetEntryAssembly().GetName().Version.ToString()) != 0)
          {
            if (string.IsNullOrEmpty(dataProvider.DeviceID))
            {
              errorMessage = Strings.T_Unable_to_read_the_application_version;
            }
            else
            {
              errorMessage = string.Format("{0} {1} {2}.", Strings.T_Application_version_lowercase, dataProvider.DeviceID, Strings.T_is_required_to_run);
            }
            // we cannot run the test, display message and exit
            dialogService.MessageBoxShow(errorMessage, Strings.T_Error, MessageBoxButton.OK, MessageBoxImage.Error);
            return;
          }

          // validate calibration status
          dataProvider.GetCalibrationStatus();
          if (dataProvider.CalibrationStatus != 0)
          {
            errorMessage = string.Format("{0}.", Strings.T_Calibration_is_past_due);
            dialogService.MessageBoxShow(errorMessage, Strings.T_Warning, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
          }

          // make sure we have user info filled out
          if (!ReadCompanyInfoSettings())
          {
            // Shown modally; company info is read again afterwards and the run is refused if it is
            // still incomplete.
            UserInfoViewModel infoVm = new UserInfoViewModel();
            UserInfoWindow infoWin = new UserInfoWindow(infoVm);
            infoWin.ShowDialog();

            // make sure they entered user information...else cannot run
            if (!ReadCompanyInfoSettings())
            {
              errorMessage = string.Format("{0}.", Strings.T_Your_user_information_is_required);
              dialogService.MessageBoxShow(
                errorMessage,
                Strings.T_Error, MessageBoxButton.OK, MessageBoxImage.Error);
              return;
            }
          }
        }

        // Set before the wizard is requested so the timer stops polling the shared data source;
        // MeasurementCompleteCallback clears it whatever the result.
        isDialogWindowOpen = true;
        var wizardVm = new MeasurementWizardViewModel(mode, dataProvider, dialogService);
        var modalMessage = new ModalMessage<MeasurementWizardViewModel>(wizardVm, MeasurementCompleteCallback);
        Messenger.Default.Send(modalMessage);
      }
    }

    private void MeasurementCompleteCallback(bool completeOK, MeasurementWizardViewModel returnedVm)
    {
      isDialogWindowOpen = false;
    }

    private void OpenDiagnosticWindow()
    {
      isDialogWindowOpen = true;
      // The diagnostics view model shares the same data source, so polling is paused here too.
      var vm = new DiagnosticsViewModel(dataProvider, dialogService);
      var modalMessage = new ModalMessage<DiagnosticsViewModel>(vm, DiagnosticsCompleteCallback);
      Messenger.Default.Send(modalMessage);
    }

    private bool CanOpenDiagnosticsWindow
    {
      get { return dataProvider.DeviceFound; }
    }

    private void DiagnosticsCompleteCallback(bool completeOK, DiagnosticsViewModel returnedVm)
    {
      // Cleanup runs on the returned view model before polling resumes.
      returnedVm.Cleanup();
      isDialogWindowOpen = false;
    }

    private void OpenSettingsWindow()
    {
      // This dialog does not set isDialogWindowOpen, so status polling continues while settings
      // are open.
      var vm = new SettingsViewModel(dataProvider, dialogService);
      var modalMessage = new ModalMessage<SettingsViewModel>(vm, SettingsCompleteCallback);
      Messenger.Default.Send(modalMessage);
    }

    private void OpenFolder(Models.MeasurementMode mode)
    {
      string folder = mode == Models.MeasurementMode.Official ?
        Properties.Settings.Default.OfficialReportDirectory :
        Properties.Settings.Default.GeneralMeasurementsDirectory;

      // A missing folder is created first; if that fails, the folder, the error text and the
      // exception message are shown directly through MessageBox and nothing is opened.
      if (!System.IO.Directory.Exists(folder))
      {
        try
        {
          System.IO.Directory.CreateDirectory(folder);
        }
        catch (Exception ex)
        {
          string msg = string.Format("{0} {1}. {2}: {3}.",
            Strings.T_Unable_to_create_folder, folder, Strings.T_Error, ex.Message);
          MessageBox.Show(msg);
          return;
        }
      }

      try
      {
        // Starting a process with a directory path opens it in the shell; any exception here is
        // swallowed.
        Process.Start(folder);
      }
      catch { }
    }

    #endregion Commands

    private void SettingsCompleteCallback(bool completeOK, SettingsViewModel returnedVm)
    {
      // always want to refresh in ALL cases, single Emission card can be swapped...
      dataProvider.Disconnect();
    }

    private void OnMainTimerElapsed(object state, EventArgs e)
    {
      // The clock text updates on every tick, even when polling is skipped below.
      CurrentDateTime = DateTime.Now.ToString();

      if (dataProvider == null)
        return;

      if (isDialogWindowOpen)
        return;

      // do we have a device?
      if (dataProvider.DeviceFound)
      {
        // get status
        // look for any error
        if (!dataProvider.GetDeviceStatus())
        {
          // first retry a few times, expect cmd to fail if device busy 
          if (++cmdRetries > 2)
          {
            // check if connection fails consecutively
            if (!dataProvider.ConnectToDevice(dataProvider.IpAddress, dataProvider.Port, false))
            {
              string msg = string.Format("{0}. {1}:\n\n    1. {2}\n    2. {3}\n    3. {4}\n\n{5}",
                Strings.T_Unable_to_connect_to_the_Nanoparticle,
                Strings.T_Please_check_the_following,
                Strings.T_Confirm_that_the_Nanoparticle_Emission_Tester,
                Strings.T_Confirm_that_the_cable,
                Strings.T_Open_the_settings_window,
                Strings.T_For_additional_help);
              dialogService.MessageBoxShow(msg,
                Strings.T_Connection_Failed,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
              ErrorsDetected = string.Empty;
              OnPropertyChanged(string.Empty);
              return;
            }
          }
        }
        else // get status success
        {
          cmdRetries = 0;
        }
      }
      else
      {
        // With no device found, errors are cleared and IsErrorsDetected is raised on every tick.
        ErrorsDetected = string.Empty;
        OnPropertyChanged("IsErrorsDetected");
      }
    }
  }
}
