/*
 * Builds and refreshes a list of device diagnostic readings. On construction it records any
 * reported device error, reads the diagnostics text once, then starts a two-second timer that
 * rereads it. Each read is split into key and value lines, and keys found in a fixed table are
 * formatted with units and flagged by a device error bit or an allowed range. The timer stops
 * during each tick and restarts only while reads keep succeeding; Cleanup disconnects and stops
 * it.
 */
using RALRITEC.Models;
using RALRITEC.Resources;
using RALRITEC.Services;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Threading;

using Infralution.Localization.Wpf;

namespace RALRITEC.ViewModels
{
    /// <summary>
    /// Describes one known diagnostic: its display name, units, number format, the device error bit
    /// that marks it bad, and an optional allowed range.
    /// </summary>
    internal class DiagnosticsData
    {
        public DiagnosticsData(uint bit, string units, string localizedName, string format, double? min = null, double? max = null)
        {
            ErrorBit = bit;
            Units = units;
            LocalizedName = localizedName;
            Format = format;
            Min = min;
            Max = max;
        }

        public string LocalizedName { get; set; }
        public uint ErrorBit { get; set; }
        public string Units { get; set; }
        public Boolean IsError { get; set; }
        /// <summary>
        /// When both Min and Max are set, the range check replaces the error-bit result for numeric
        /// values.
        /// </summary>
        public double? Min { get; set; }
        public double? Max { get; set; }
        public string Format { get; set; }
    }

    public class DiagnosticsViewModel :
        PropertiesViewModelBase
    {
        #region private public variables

        private const int TimerInterval = 2000;
        /// <summary>
        /// Consecutive failed reads tolerated before the timer is left stopped and the user is
        /// told.
        /// </summary>
        private const int MaxFailedReads = 3;
        /// <summary>
        /// Status bits that, when any are set, count as an error state at start-up.
        /// </summary>
        private const uint StatusErrorMask = InstrumentStates.NotReadyOrCalibration;
        private const string CRLF = "\r\n";

        // Diagnostic entries are listed in their order of appearance in the native diagnostics string.
        private Dictionary<string, DiagnosticsData> DiagnosticTable = new Dictionary<string, DiagnosticsData>()
        {
            { "Catalytic Stripper Temperature",
                new DiagnosticsData((uint)DeviceErrors.CatalyticStripperTemperatureError, Strings.T_degree_C, Strings.T_Heater_Temperature, "#;;0") },
            { "Sample Flow",
                new DiagnosticsData((uint)DeviceErrors.SampleFlowError, Strings.T_Lpm, Strings.T_Sample_Flow, "0.000") },
            { "Bypass Flow",
                new DiagnosticsData((uint)DeviceErrors.BypassFlowError, Strings.T_Lpm, Strings.T_Bypass_Flow, "0.000") },
            { "Dilution Flow",
                new DiagnosticsData((uint)DeviceErrors.DilutionFlowError, Strings.T_Lpm, Strings.T_Dilution_Flow, "0.00") },
            { "Dilution Ratio",
                new DiagnosticsData((uint)DeviceErrors.RatioError, string.Empty, Strings.T_Dilution_Ratio, "0.0") },
            { "Saturator Temperature",
                new DiagnosticsData((uint)DeviceErrors.SaturatorTemperatureError, Strings.T_degree_C, Strings.T_Saturator_Temperature, "#.0;-#.0;0") },
            { "Condenser Temperature",
                new DiagnosticsData((uint)DeviceErrors.CondenserTemperatureError, Strings.T_degree_C, Strings.T_Condenser_Temperature, "#.0;-#.0;0") },
            { "Optics Temperature",
                new DiagnosticsData((uint)DeviceErrors.OpticsTemperatureError, Strings.T_degree_C, Strings.T_Optics_Temperature, "#.0;-#.0;0") },
            { "Laser Current",
                new DiagnosticsData((uint)DeviceErrors.LaserCurrentError, Strings.T_mA, Strings.T_Laser_Current, "#.0;-#.0;0") },
            { "Ambient Pressure",
                new DiagnosticsData((uint)DeviceErrors.NoError, Strings.T_kPa, Strings.T_Ambient_Pressure, "0.0;", 86.0, 106.0) },
            { "Ambient Temperature",
                new DiagnosticsData((uint)DeviceErrors.NoError, Strings.T_degree_C, Strings.T_Ambient_Temperature, "0.0;", -10.0, 40.0) },
            { "Ambient Humidity",
                new DiagnosticsData((uint)DeviceErrors.NoError, Strings.T_percent_symbol, Strings.T_Ambient_Humidity, "#;;0", 10.0, 85.0) },
            { "Available Flash Memory",
                new DiagnosticsData((uint)DeviceErrors.NoError, Strings.T_percent_symbol, Strings.T_Available_Flash_Memory, "#;;0") }
        };

        private ObservableCollection<DiagnosticItem> diagnosticsCollection;

        private DispatcherTimer timer;
        private int failedReads;

        #endregion //private variables

        #region Constructors
        public DiagnosticsViewModel(IMeasurementDataSource provider, IDialogService dlgService)
            : base(provider, dlgService)
        {
            DisplayName = Strings.T_Diagnostics;

            Initialize();
        }
        #endregion //Constructor

        #region public properties

        /// <summary>
        /// The whole collection is replaced on every successful read, so the setter raises a change
        /// notification each time instead of the list changing in place.
        /// </summary>
        public ObservableCollection<DiagnosticItem> DiagnosticsCollection
        {
            get { return diagnosticsCollection; }
            set
            {
                diagnosticsCollection = value;
                OnPropertyChanged("DiagnosticsCollection");
            }
        }

        /// <summary>
        /// Disconnects the data source and stops the refresh timer; after this the timer field is
        /// null.
        /// </summary>
        public void Cleanup()
        {
            _provider.Disconnect();
            timer.Stop();
            timer = null;
        }

        #endregion

        #region Private helper methods

        private void Initialize()
        {
            diagnosticsCollection = new ObservableCollection<DiagnosticItem>();
            failedReads = 0;

            // An error is recorded if the device has any error bits set or its status has any bit
            // of the mask set.
            if (_provider.DeviceErrors != 0 || (_provider.DeviceStatus & StatusErrorMask) > 0)
            {
                this.ErrorsDetected = _provider.GetLastError();
            }

            string diagnostics;
            // A failed first read leaves the list empty; the timer still starts and keeps
            // retrying.
            if (_provider.ReadDiagnostics(out diagnostics))
            {
                this.DiagnosticsCollection = ParseDiagnostics(diagnostics);
            }

            // Ticks run on the dispatcher of the thread that constructs this view model.
            timer = new DispatcherTimer(new TimeSpan(0, 0, 0, 0, TimerInterval), DispatcherPriority.Normal, OnTimerElapsed, Dispatcher.CurrentDispatcher);
            timer.Start();
        }

        private void OnTimerElapsed(object sender, EventArgs e)
        {
            // Stopping first means the next interval starts only after this read finishes, and
            // lets the failure limit leave the timer off.
            timer.Stop();
            // Status is refreshed before parsing so the error bits tested in ParseDiagnostics are
            // current.
            _provider.GetDeviceStatus();

            string diagnostics;

            if (_provider.ReadDiagnostics(out diagnostics))
            {
                this.DiagnosticsCollection = ParseDiagnostics(diagnostics);
                failedReads = 0;
            }
            else
            {
                failedReads++;
            }

            // Three failing ticks in a row bring the count to 3, show the message once and leave
            // the timer stopped; one success in between resets the count.
            if (failedReads >= MaxFailedReads)
            {
                var msg = $"{Strings.T_Unable_to_read_diagnostics}: {_provider.GetLastError()}";
                _dialogService.MessageBoxShow(msg);
            }
            else
            {
                timer.Start();
            }
        }

        /// <summary>
        /// Lines are split on CRLF, then on colons; lines without a colon or with an unknown key
        /// are skipped, and known keys keep their input order.
        /// </summary>
        private ObservableCollection<DiagnosticItem> ParseDiagnostics(string diagnostics)
        {
            var diagnosticitems = new ObservableCollection<DiagnosticItem>();

            var rows = diagnostics.Split(new string[] { CRLF }, StringSplitOptions.None);
            double num;
            string localizedName, text;
            string units = string.Empty;
            string format = "#.##;-#.##;0";
            bool hasError = false;

            foreach (string s in rows)
            {
                // Only the first two colon-separated parts are used, so text after a second colon
                // in a value is dropped.
                var data = s.Split(':');
                num = 0.0;

                if (data.Length >= 2)
                {
                    var key = data[0];
                    var value = data[1];

                    if (DiagnosticTable.ContainsKey(key))   // On Table?
                    {
                        // The error flag starts from this entry's device error bit and is then
                        // kept or replaced below.
                        hasError = (DiagnosticTable[key].ErrorBit & _provider.DeviceErrors) != 0;

                        units = DiagnosticTable[key].Units;
                        localizedName = DiagnosticTable[key].LocalizedName;
                        format = DiagnosticTable[key].Format;

                        // Values are parsed with invariant culture but shown in the application's
                        // current culture; for example "Sample Flow:1.5" becomes 1.500 followed by
                        // the flow units.
                        if (double.TryParse(value, NumberStyles.Number | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out num))
                        {
                            text = string.Format("{0} {1}", num.ToString(format, CultureManager.CurrentCulture), units);

                            // For example, an ambient pressure of 110 lies above 106 and is
                            // flagged, whatever the error bits say.
                            if (DiagnosticTable[key].Min != null && DiagnosticTable[key].Max != null)
                            {
                                hasError = num < DiagnosticTable[key].Min.Value || num > DiagnosticTable[key].Max.Value;
                            }
                        }
                        else
                        {
                            // A non-numeric value is shown as received, without units, keeping the
                            // error-bit flag.
                            text = value;   // Is not a numeric usable number
                        }

                        diagnosticitems.Add(new DiagnosticItem(localizedName, text, hasError));
                    }
                }
            }

           
            return diagnosticitems;
        }

        #endregion
    }

}
