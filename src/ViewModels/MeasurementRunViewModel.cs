/*
 * Runs the official measurement step of a wizard against an instrument and turns what comes back
 * into a pass, fail or invalid result with a report. Starting a run resets the record's
 * concentration slots to -1, subscribes to the provider's data and completion events, and starts
 * the elapsed timer. Each arriving packet fills its slots, updates ambient readings and the
 * current value, and computes one of three window means once its slots are filled. On completion
 * the handlers are detached, the finished record is read back from the instrument, and the
 * statistics and result are recomputed from it. The PDF report, an optional export and deletion of
 * the instrument's copy follow. A MeasurementCompleteMessage is then broadcast on every outcome
 * except a failed start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;

using Infralution.Localization.Wpf;

using RALRITEC.Commands;
using RALRITEC.Models;
using RALRITEC.Resources;
using RALRITEC.Services;

namespace RALRITEC.ViewModels
{
    /// <summary>
    /// Shares one MeasurementRecord with the other wizard pages, so writing measurement.Result or
    /// the status here is seen by the wizard that owns it.
    /// </summary>
    public class MeasurementRunViewModel : MeasurementViewModelBase
    {
        private string displayName;
        /// <summary>
        /// Counts packets received since the last start; it is reset by InitializeMeasurementValues
        /// and gates the device-status check in Provider_MeasurementArrived.
        /// </summary>
        private int sampleDataArrivedEvents;
        private string deviceErrorsText;

        /// <summary>
        /// Initializes a new instance of the <see cref="MeasurementRunViewModel"/> class.
        /// </summary>
        public MeasurementRunViewModel(MeasurementRecord m, IMeasurementDataSource provider, IDialogService dlgService)
            : base(m, provider, dlgService)
        {
            // CanDoMeasurement is the command's CanExecute, so the button is enabled only while a
            // device is found, no errors are detected and the record is Ready.
            RunMeasurement = new RelayCommand(() => StartMeasurement(), () => CanDoMeasurement);
            // Puts the record in Ready, which CanDoMeasurement needs before the command can run.
            SetReadyState();
        }

        /// <summary>
        /// The wizard's Next command uses this through CanMoveToNextPage, so it stays disabled here
        /// until the run reaches completion.
        /// </summary>
        internal override bool IsValid()
        {
            return IsMeasurementComplete;
        }

        public System.Windows.Input.ICommand RunMeasurement { get; private set; }

        #region MeasurementViewModelBase Overrides

        public override string DisplayName
        {
            get { return displayName; }
            set
            {
                // Notifies only on a real change, so repeated assignments of the same text raise
                // no event.
                if (displayName != value)
                {
                    displayName = value;
                    OnPropertyChanged("DisplayName");
                }
            }
        }

        #endregion MeasurementViewModelBase Overrides

        #region Display members

        /// <summary>
        /// Gets a value indicating whether this instance has device errors.
        /// </summary>
        public bool IsDeviceErrors { get { return !string.IsNullOrEmpty(deviceErrorsText); } }

        /// <summary>
        /// Reads and writes straight through to the shared record, so the result set by
        /// ProcessMeasurementRecord is the one the wizard and the exporter see.
        /// </summary>
        public MeasurementResult? MeasurementResult
        {
            get { return measurement.Result; }
            private set
            {
                measurement.Result = value;
                OnPropertyChanged("MeasurementResult");
            }
        }

        public string DeviceErrorsText
        {
            get { return deviceErrorsText; }
            // Notifies only DeviceErrorsText; IsDeviceErrors, derived from the same field, is
            // raised in ProcessMeasurementRecord and by the all-properties notification at the end
            // of completion.
            set { deviceErrorsText = value; OnPropertyChanged("DeviceErrorsText"); }
        }

        /// <summary>
        /// GetMeasurementResult compares OverallMean with this value; a mean of 249999 passes and
        /// one of 250000 fails.
        /// </summary>
        public float UpperConcentrationLimit { get { return 250000; } }

        /// <summary>
        /// Takes a 1-based window number. It returns an empty string while MeanValues is null or
        /// has fewer than m entries, the unknown text for the -1 sentinel, and otherwise the value
        /// formatted with the current thread's culture.
        /// </summary>
        private string Mean(int m)
        {
            string s = string.Empty;
            if (measurement.MeanValues != null && measurement.MeanValues.Count() >= m)
            {
                if (measurement.MeanValues[m - 1] == -1)
                {
                    s = Strings.T_Unknown;
                }
                else
                {
                    s = measurement.MeanValues[m - 1].ToString(MeasurementStrings.ConcFormat, System.Threading.Thread.CurrentThread.CurrentCulture);
                }
            }

            return s;
        }

        /// <summary>
        /// Each returns the record's indexer text for the matching key; ProcessSampleDataPacket and
        /// ProcessMeasurementRecord raise these beside the Mean properties.
        /// </summary>
        public string Mean1Invalid { get { return measurement["Mean1"]; } }
        public string Mean2Invalid { get { return measurement["Mean2"]; } }
        public string Mean3Invalid { get { return measurement["Mean3"]; } }
        public string Mean1 { get { return Mean(1); } }
        public string Mean2 { get { return Mean(2); } }
        public string Mean3 { get { return Mean(3); } }

        #endregion Display members

        #region Private methods

        private bool CanDoMeasurement
        {
            get
            {
                // The status is read from the shared record, so a run started here (InProgress)
                // disables the command until SetReadyState runs again.
                if (provider.DeviceFound && !IsErrorsDetected && measurement.MeasurementStatus == RALRITEC.Models.MeasurementStatus.Ready)
                {
                    return true;
                }

                return false;
            }
        }

        private void InitializeMeasurementValues()
        {
            // Allocates ten slots per unit of Duration; a Duration of 60 gives 600 slots, indexed
            // 0 to 599.
            int dataSize = measurement.Duration * 10;
            measurement.ConcentrationData = new float[dataSize];
            for (int i = 0; i < dataSize; i++)
            {
                // -1 marks a slot that has not yet received data; CalculateMean returns -1 while
                // any slot in its window still holds it, and so does GetMeasurementResult's means
                // check.
                measurement.ConcentrationData[i] = -1;
            }

            // All three means start at the sentinel so ProcessSampleDataPacket computes each once
            // and Mean shows the unknown text until then.
            measurement.MeanValues = new float[] { -1, -1, -1 };
            sampleDataArrivedEvents = 0;
            ElapsedTime = new TimeSpan(0, 0, 0);
        }

        /// <summary>
        /// Starts the acquisition of sample data for the official measurement.
        /// </summary>
        /// <remarks>
        /// This executes when the user clicks the "Run Measurement" button.
        /// </remarks>
        private void StartMeasurement()
        {
            // Create empty arrays for data capture.

            InitializeMeasurementValues();

            // Handlers are attached before StartMeasurement is called so packets or completion
            // raised during the start call are not missed.
            provider.MeasurementDataArrived += Provider_MeasurementArrived;
            provider.MeasurementComplete += Provider_MeasurementComplete;

            // Only a successful start changes the display, sets InProgress and starts the timer;
            // otherwise the record stays Ready and the command can be retried.
            if (provider.StartMeasurement(measurement.DataRate, measurement.Duration, MeasurementMode.Official))
            {
                DisplayName = Strings.T_Official_Measurement_in_Progress;

                MeasurementStatus = MeasurementStatus.InProgress;
                StartTime = DateTime.Now;
                StartElapsedTimer();
            }
            else
            {
                // No run started, so the handlers are detached here, as completion would.
                provider.MeasurementDataArrived -= Provider_MeasurementArrived;
                provider.MeasurementComplete -= Provider_MeasurementComplete;

                string msg;
                // Reconnecting separates an unreachable device, reported with its address, from a
                // device that answers but refused the start, reported with the provider's last
                // error text.
                if (!provider.ConnectToDevice(provider.IpAddress, provider.Port, false))
                {
                    msg = string.Format("{0} ({1}:{2}).\r {3}", Strings.T_Unable_to_connect_to_the_Nanoparticle, Strings.T_IP_Address, provider.IpAddress, Strings.T_Please_check_your_connection_and_restart);
                }
                else
                {
                    msg = string.Format("{0}: {1}.\r {2}", Strings.T_Unable_to_start_the_measurement, provider.GetLastError(), Strings.T_Please_check_your_connection_and_restart);
                }

                dialogService.MessageBoxShow(msg, Strings.T_Error, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Processes the sample data acquired during the measurement.
        /// </summary>
        /// <param name="data">The sample data packet.</param>
        private void Provider_MeasurementArrived(SampleDataPacket data)
        {
            // Incremented before processing, so the first packet counts as 1 and the status check
            // can only run from the 46th packet on.
            sampleDataArrivedEvents++;
            ProcessSampleDataPacket(data);

            // after the first 4.5 sec (45 events), if we have received a communication error, check the device for status...
            if (!String.IsNullOrEmpty(data.CommunicationError) && sampleDataArrivedEvents > 45)
            {
                // An unreadable status or a clear Sampling bit means the device is no longer
                // sampling, so the run is stopped; StopMeasurement is then expected to lead to
                // MeasurementComplete, which does the cleanup.
                if (!provider.GetDeviceStatus() || (provider.DeviceStatus & InstrumentStates.Sampling) == 0)
                {
                    // abort the measurement...
                    provider.StopMeasurement(true);
                }
            }
        }

        /// <summary>
        /// Handles the measurement completion event.
        /// </summary>
        /// <param name="result">if set to <c>true</c> [result].</param>
        private void Provider_MeasurementComplete(bool result)
        {
            Trace.WriteLine("Provider_MeasurementComplete(): result = " + result);

            // Detached first so packets that arrive late cannot write into the record while it is
            // being replaced from the instrument's copy.
            provider.MeasurementDataArrived -= Provider_MeasurementArrived;
            provider.MeasurementComplete -= Provider_MeasurementComplete;

            StopElapsedTimer();
            provider.Disconnect();

            // Check instrument status to determine whether measurement was completed
            if (!result)
            {
                // A false result with no readable status ends here as incomplete. If status is
                // readable, the record is still read, and a clear Idle bit is only traced.
                if (!provider.GetDeviceStatus())
                {
                    // With no readable status the record is not read at all;
                    // HandleIncompleteMeasurement sets Errors and sends the completion message
                    // itself.
                    HandleIncompleteMeasurement();
                    return;
                }
                else
                {
                    if ((provider.DeviceStatus & InstrumentStates.Idle) == 0)
                    {
                        string msg = string.Format("DeviceStatus {0:X} indicates instrument is not in idle state.", provider.DeviceStatus);
                        Trace.WriteLine(msg);
                    }
                }
            }

            uint count = 0;
            // On failure the dialog is shown but processing continues with count still 0, so the
            // record read below uses sample id 0.
            if (!provider.GetNumberOfMeasurementRecords(out count))
            {
                string msg = string.Format("{0}. {1}.", Strings.T_Error_retrieving_measurement_record_from_instrument, provider.GetLastError());
                dialogService.MessageBoxShow(msg, Strings.T_Error, MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            if (measurement.RecordId == 0)
            {
                // zero probably means we did not get here via an abort...
                Trace.WriteLine("RecordId == 0... need to determine this record id..");

                // generate it ourselves = count << 16 + 1
                measurement.RecordId = (count << 16) + 1;
            }

            SampleId = count;

            MeasurementRecord record;
            // Short-circuits: ProcessMeasurementRecord runs only after a successful read, and its
            // own false result (a start time more than 90 seconds ago) also sends the run down the
            // error path.
            bool success = provider.ReadMeasurementRecord(SampleId, out record) && ProcessMeasurementRecord(record);

            if (success)
            {
                // Written before the export and the delete; if it fails, the instrument's copy of
                // the record is kept.
                bool reportCreated = CreateMeasurementReport();

                if (IsConformanceMode)
                {
                    // Exports only this single record into the same directory as the official
                    // reports.
                    MeasurementDataExport exporter = new MeasurementDataExport();
                    List<MeasurementRecord> mra = new List<MeasurementRecord>();
                    mra.Add(measurement);
                    exporter.Export(mra, OfficialReportsDirectory);
                }

                // The instrument's copy of the record is deleted only once the report is written,
                // after the optional export.
                if (reportCreated)
                {
                    provider.DeleteMeasurementRecord(measurement.RecordId);
                }

                DisplayName = Strings.T_Official_Measurement_Complete;
                CommunicationErrorMsg = string.Empty;
                DeviceErrorsText = string.Empty;
                MeasurementStatus = RALRITEC.Models.MeasurementStatus.Complete;

                string errors = provider.GetDeviceErrorString(measurement.DeviceErrors, measurement.DeviceStatus, ',');
                if (!string.IsNullOrEmpty(errors))
                {
                    // Counts separators rather than names; "A,B," has two commas and is shown as
                    // "(label: A,B)" after the trailing comma is trimmed, while more than three
                    // commas gives the multiple-errors text.
                    int numErrors = errors.ToCharArray().Where(c => c == ',').Count();
                    if (numErrors > 3)
                    {
                        DeviceErrorsText = Strings.T_Multiple_instrument_errors_were_detected_parenthesis;
                    }
                    else
                    {
                        DeviceErrorsText = string.Format("({0}: {1})", Strings.T_Errors_Detected, errors.TrimEnd(new char[] { ',' }));
                    }
                }

                // OverallMean is shown only when a result was set; it is formatted even when the
                // result is Invalid.
                if (MeasurementResult != null)
                {
                    // Equal to or above MaxConcentration shows ">" with the limit in one-digit
                    // exponent form, above MinConcentration shows the value, and anything else,
                    // including exactly MinConcentration, shows "<" with the minimum.
                    if (measurement.OverallMean == new decimal(RALRITEC.Properties.Settings.Default.MaxConcentration) ||
                        measurement.OverallMean > new decimal(RALRITEC.Properties.Settings.Default.MaxConcentration))
                    {
                        OverallMean = ">" + RALRITEC.Properties.Settings.Default.MaxConcentration.ToString("0E0", CultureManager.CurrentCulture);
                    }
                    else if (measurement.OverallMean > new decimal(RALRITEC.Properties.Settings.Default.MinConcentration))
                    {
                        OverallMean = measurement.OverallMean.ToString(MeasurementStrings.ConcFormat, CultureManager.CurrentCulture);
                    }
                    else
                    {
                        OverallMean = "<" + RALRITEC.Properties.Settings.Default.MinConcentration.ToString("0E0", CultureManager.CurrentCulture);
                    }
                }
            }
            else
            {
                // something's wrong with the record that was returned..
                string msg = string.Format("{0}. {1}.", Strings.T_Error_retrieving_measurement_record_from_instrument, provider.GetLastError());
                dialogService.MessageBoxShow(msg, Strings.T_Error, MessageBoxButton.OK, MessageBoxImage.Warning);
                // Clearing ReportName keeps the view from showing a report path for a run whose
                // record could not be read.
                CommunicationErrorMsg = Strings.T_Error_retrieving_measurement_record_from_instrument;
                ReportName = string.Empty;


                DisplayName = Strings.T_Official_Measurement_Incomplete;
                MeasurementStatus = MeasurementStatus.Errors;
            }

            // An empty property name tells WPF bindings that every property may have changed,
            // which refreshes all the values set above at once.
            OnPropertyChanged(String.Empty);

            // Done getting concentration data from the instrument...

            provider.Disconnect();

            // Sent on both the success and the read-failure path; the wizard listens for it to
            // recompute whether Back is visible.
            MeasurementCompleteMessage msg1 = new MeasurementCompleteMessage(MeasurementStatus, measurement.Result);
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Send<MeasurementCompleteMessage>(msg1);
        }

        /// <summary>
        /// Reached only when the run ended with a false result and the device status could not be
        /// read.
        /// </summary>
        private void HandleIncompleteMeasurement()
        {
            string s;
            // A successful reconnect means the device is reachable, so the run is reported as a
            // communication error to restart; otherwise the address is shown.
            if (provider.ConnectToDevice(provider.IpAddress, provider.Port, false))
            {
                s = string.Format("{0} {1}", Strings.T_There_was_a_communication_error, Strings.T_Please_restart_the_measurement);
            }
            else
            {
                s = string.Format("{0} {1}. {2}", Strings.T_Unable_to_connect_to, provider.IpAddress, Strings.T_Please_check_your_connection_and_restart);
            }

            CommunicationErrorMsg = s;
            DisplayName = Strings.T_Official_Measurement_Incomplete;
            MeasurementStatus = RALRITEC.Models.MeasurementStatus.Errors;

            // Forces WPF to re-query CanExecute so the wizard's buttons reflect the Errors status
            // without waiting for user input.
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();

            MeasurementCompleteMessage msg = new MeasurementCompleteMessage(MeasurementStatus, measurement.Result);
            GalaSoft.MvvmLight.Messaging.Messenger.Default.Send<MeasurementCompleteMessage>(msg);
        }

        /// <summary>
        /// Sets the view to the ready state and the runButton to initiate the measurement
        /// </summary>
        private void SetReadyState()
        {
            DisplayName = Strings.T_Official_Measurement_Start;
            MeasurementStatus = RALRITEC.Models.MeasurementStatus.Ready;
            // Clears the live value display, which is filled again by packets after more than 15
            // time units.
            CurrentValue = String.Empty;
        }

        private void ProcessSampleDataPacket(SampleDataPacket dataPkt)
        {
            Trace.WriteLine(String.Concat("ProcessSampleDataPacket() : got dataPkt: Count, TimeIndex = ", dataPkt.Count, ",", dataPkt.TimeIndex));

            int timeIndex = 0;
            if (String.IsNullOrEmpty(dataPkt.CommunicationError))
            {
                // Converts the packet's last sample to a 0-based time unit of ten slots; TimeIndex
                // 151 with Count 10 gives (151 + 10 - 1) / 10 = 16.
                timeIndex = (dataPkt.TimeIndex + dataPkt.Count - 1) / 10;
            }
            else
            {
                // Packets with a communication error store no data; the error text is shown only
                // after more than 15 timer ticks, and at or beyond Duration ticks the run is
                // stopped.
                if (elapsedTimerTicks > 15)
                {
                    CommunicationErrorMsg = Strings.T_Communication_errors_during_measurement;
                }

                Trace.WriteLine("ProcessSampleDataPacket(): Comm error = " + dataPkt.CommunicationError);

                if (elapsedTimerTicks >= measurement.Duration)
                {
                    provider.StopMeasurement(true);
                }

                return;
            }

            // Early packets whose last sample lies in the first ten slots give 0, which is raised
            // to 1; either value is at most 15, so it only leads to the empty current value below.
            if (timeIndex == 0)
            {
                timeIndex = 1;
            }

            if (dataPkt.Count == 0)
            {
                return;
            }

            // TimeIndex is 1-based, so TimeIndex 151 writes from slot 150; a start outside the
            // array drops the whole packet.
            int i = dataPkt.TimeIndex - 1;

            if (i >= measurement.ConcentrationData.Length || i < 0)
            {
                return;
            }

            int j;
            // Copying stops at the end of the array, so samples past the last slot are discarded
            // rather than overflowing.
            for (j = 0; j < dataPkt.Count && i < measurement.ConcentrationData.Length; i++, j++)
            {
                measurement.ConcentrationData[i] = dataPkt.ConcentrationData[j];
            }

            measurement.AmbientHumidity = dataPkt.AmbientHumidity;
            measurement.AmbientPressure = dataPkt.AmbientPressure;
            measurement.AmbientTemperature = dataPkt.AmbientTemperature;

            AmbientPressure = dataPkt.AmbientPressure.ToString("0.0", CultureManager.CurrentCulture);
            // The "#;;0" pattern prints positive values without decimals and zero as "0"; the
            // empty negative section leaves negative values without a sign.
            AmbientHumidity = dataPkt.AmbientHumidity.ToString("#;;0", CultureManager.CurrentCulture);
            AmbientTemp = dataPkt.AmbientTemperature.ToString("0.0", CultureManager.CurrentCulture);

            if (timeIndex > 15)
            {
                decimal currentValue;

                // Averages the ten slots of the current time unit; timeIndex 16 averages slots 150
                // to 159.
                i = (timeIndex - 1) * 10;
                j = 10;

                currentValue = Statistics.Mean(measurement.ConcentrationData, i, j);
                CurrentValue = currentValue.ToString(MeasurementStrings.ConcFormat, CultureManager.CurrentCulture);
                Trace.WriteLine("CurrentValue = " + CurrentValue + ", idx= " + i + ", count= " + j);

                float f = 0;

                // Each window mean is attempted while its time range lasts and its value is still
                // -1; a window with unfilled slots yields -1 and is retried on the next packet.
                // The return means at most one mean is computed per packet.
                if (timeIndex >= 20 && timeIndex < 30 && measurement.MeanValues[0] == -1)
                {
                    // Window 1 covers slots 150 to 199, window 2 slots 250 to 299 and window 3
                    // slots 350 to 399, 50 slots each.
                    f = CalculateMean(measurement.ConcentrationData, 150, 50);
                    Trace.WriteLine("Mean 1 = " + f);
                    measurement.MeanValues[0] = f;
                    OnPropertyChanged("Mean1");
                    OnPropertyChanged("Mean1Invalid");
                    return;
                }

                if (timeIndex >= 30 && timeIndex < 40 && measurement.MeanValues[1] == -1)
                {
                    f = CalculateMean(measurement.ConcentrationData, 250, 50);
                    Trace.WriteLine("Mean 2 = " + f);
                    measurement.MeanValues[1] = f;
                    OnPropertyChanged("Mean2");
                    OnPropertyChanged("Mean2Invalid");
                    return;
                }

                if (timeIndex >= 40 && measurement.MeanValues[2] == -1)
                {
                    f = CalculateMean(measurement.ConcentrationData, 350, 50);
                    Trace.WriteLine("Mean 3 = " + f);
                    measurement.MeanValues[2] = f;
                    OnPropertyChanged("Mean3");
                    OnPropertyChanged("Mean3Invalid");
                    return;
                }
            }
            else
            {
                CurrentValue = string.Empty;
            }
        }

        /// <summary>
        /// Calculates the mean from the recorded measurement values.
        /// </summary>
        /// <param name="values">The mean values.</param>
        /// <param name="startIndex">The start index.</param>
        /// <param name="count">The number of elements from the start index on to consider in the calculation.</param>
        /// <returns></returns>
        private float CalculateMean(float[] values, int startIndex, int count)
        {
            // A single -1 anywhere in the window makes the whole mean -1, so a partly received
            // window never produces a value.
            if (Array.IndexOf(values, -1, startIndex, count) >= 0)
            {
                return -1;
            }

            decimal m = Statistics.Mean(values, startIndex, count);

            // Statistics.Mean works in decimal; the result is narrowed to float to match
            // MeanValues.
            return System.Convert.ToSingle(m);
        }

        /// <summary>
        /// This function processes the completed measurement record and calculates the MEANS, MAXIMUM, MINIMUM, OverallMean and StandardDeviation.
        /// </summary>
        /// <param name="record">The record.</param>
        /// <returns></returns>
        private bool ProcessMeasurementRecord(MeasurementRecord record)
        {
            // Determine if this is a valid record
            TimeSpan diff = DateTime.Now - measurement.StartTime;

            // A start time more than 90 seconds before now rejects the record, making success
            // false in Provider_MeasurementComplete.
            if (diff.TotalSeconds > 90)
            {
                Trace.WriteLine("StartTime of measurement record does not fall withing last measurement period.");
                return false;
            }

            // Copy the record to our original measurement record - retain any data the came from the device that wasn't returned or isn't of interest in the record.

            measurement.StartTime = record.StartTime;
            measurement.CalDate = record.CalDate;
            measurement.SampleId = record.SampleId;
            measurement.RecordId = record.RecordId;
            measurement.DataId = record.DataId;
            measurement.AmbientPressure = record.AmbientPressure;
            measurement.AmbientHumidity = record.AmbientHumidity;
            measurement.AmbientTemperature = record.AmbientTemperature;
            // Copies only as many values as the local array holds, so the record's array must be
            // at least that long; the local array keeps the size set from the original Duration
            // even though Duration is replaced below.
            Array.Copy(record.ConcentrationData, measurement.ConcentrationData, measurement.ConcentrationData.Length);
            measurement.Duration = record.Duration;
            measurement.FirmwareVersion = record.FirmwareVersion;
            measurement.DeviceErrors = record.DeviceErrors;
            measurement.DeviceStatus = record.DeviceStatus;
            measurement.DataRate = record.DataRate;

            // A calibration older than 365 days sets the CalibrationDue bit, which
            // GetMeasurementResult treats as Invalid.
            if ((DateTime.Now - measurement.CalDate).TotalDays > 365)
            {
                // Also pushes the flag to the provider, so the due calibration is known beyond
                // this record.
                measurement.DeviceStatus |= InstrumentStates.CalibrationDue;
                provider.CalibrationStatus = InstrumentStates.CalibrationDue;
            }

            // Means are recomputed from the instrument's data, replacing the live values computed
            // during the run.
            measurement.MeanValues[0] = CalculateMean(measurement.ConcentrationData, 150, 50);
            measurement.MeanValues[1] = CalculateMean(measurement.ConcentrationData, 250, 50);
            measurement.MeanValues[2] = CalculateMean(measurement.ConcentrationData, 350, 50);

            // OverallMean, StandardDeviation, Max and Min are set only when all three means are
            // valid; otherwise they keep earlier values and GetMeasurementResult returns Invalid.
            if (Array.IndexOf(measurement.MeanValues, -1) < 0)
            {
                measurement.OverallMean = Statistics.OverallMean(measurement.MeanValues, 0, 3, System.Convert.ToDecimal(RALRITEC.Properties.Settings.Default.MinConcentration),
                    System.Convert.ToDecimal(RALRITEC.Properties.Settings.Default.MaxConcentration));

                StandardDeviation = Statistics.StandardDeviation(measurement.MeanValues, measurement.OverallMean);
                measurement.StandardDeviation = StandardDeviation;

                Max = System.Convert.ToDecimal(measurement.MeanValues.Max());
                measurement.Max = Max;
                measurement.Min = System.Convert.ToDecimal(measurement.MeanValues.Min());

            }

            MeasurementResult = GetMeasurementResult();

            OnPropertyChanged("Mean1");
            OnPropertyChanged("Mean2");
            OnPropertyChanged("Mean3");
            OnPropertyChanged("Mean1Invalid");
            OnPropertyChanged("Mean2Invalid");
            OnPropertyChanged("Mean3Invalid");
            OnPropertyChanged("IsDeviceErrors");

            return true;
        }

        /// <summary>
        /// Checks run in a fixed order and the first match wins: device errors or due calibration,
        /// then any -1 mean, then any ambient error text, and only then the comparison with
        /// UpperConcentrationLimit.
        /// </summary>
        private MeasurementResult GetMeasurementResult()
        {
            MeasurementResult result;

            // the hardware will reject invalid data points (where the means can't be calculated) and substitute -1 for that value so
            // we need to double check our calculated means in the array
            if (measurement.DeviceErrors != 0 || (measurement.DeviceStatus & InstrumentStates.CalibrationDue) != 0)
            {
                // no comparisons can be made because there were errors in the test
                result = RALRITEC.Models.MeasurementResult.Invalid;
            }
            else if (Array.IndexOf(measurement.MeanValues, -1) >= 0)
            {
                // no comparisons can be made because there were errors in the test
                result = RALRITEC.Models.MeasurementResult.Invalid;
            }
            else if (!string.IsNullOrEmpty(measurement["AmbientHumidity"]) || !string.IsNullOrEmpty(measurement["AmbientTemp"]) || !string.IsNullOrEmpty(measurement["AmbientPressure"]))
            {
                // no comparisons can be made because the ambient conditions were out-of-range
                result = RALRITEC.Models.MeasurementResult.Invalid;
            }
            else if (measurement.OverallMean < System.Convert.ToDecimal(UpperConcentrationLimit))
            {
                result = RALRITEC.Models.MeasurementResult.Pass;
            }
            else
            {
                result = RALRITEC.Models.MeasurementResult.Fail;
            }

            return result;
        }

        private bool CreateMeasurementReport()
        {
            // The start time in file-name-safe form; a record from the instrument gives the name
            // ID_{MachineId}_{time}.pdf.
            string s = measurement.StartTime.ToString("yyyy-MM-dd-HH-mm-ss");
            string fileName = string.Format("ID_{0}_{1}.pdf", measurement.MachineId, s);

            // ensure report directory exists
            if (!Directory.Exists(OfficialReportsDirectory))
            {
                try
                {
                    Directory.CreateDirectory(OfficialReportsDirectory);
                }
                catch (Exception ex)
                {
                    dialogService.MessageBoxShow(ex.Message, Strings.T_Error, MessageBoxButton.OK, MessageBoxImage.Error);
                    // A directory that cannot be created stops the report, so the caller keeps the
                    // instrument's record.
                    return false;
                }
            }

            string fullPath = System.IO.Path.Combine(OfficialReportsDirectory, fileName);

            MeasurementReportGenerator generator = new MeasurementReportGenerator(fullPath);
            if (!generator.CreateReport(measurement))
            {
                // On failure ReportName keeps its earlier value and false is returned.
                return false;
            }

            ReportName = fullPath;

            try
            {
                // Make the report readonly so it can't inadvertently be changed
                File.SetAttributes(fullPath, FileAttributes.ReadOnly);
            }
            catch { }

            return true;
        }

        #endregion Private methods
    }
}
