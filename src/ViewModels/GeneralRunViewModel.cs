using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Windows.Input;
using System.Diagnostics;
using RALRITEC.Commands;
using RALRITEC.Models;
using Gigasoft.ProEssentials;
using Gigasoft.ProEssentials.Enums;
using System.Windows.Threading;
using RALRITEC.Services;
using System.Windows.Forms.Integration;
using RALRITEC.Resources;
using System.Windows;
using System.Drawing;
using Infralution.Localization.Wpf;
using GalaSoft.MvvmLight.Messaging;

namespace RALRITEC.ViewModels
{
    public class GeneralRunViewModel : MeasurementViewModelBase
    {
        /// <summary>
        /// Sentinel for "no reading". It is used both in ConcentrationData and as the graph's
        /// NullDataValue, so unfilled slots draw as gaps.
        /// </summary>
        private const double nullDataValue = -9999d;
        private const int SampleDurationPerRecord = 60;
        // At what point to start notifying user remaining measurement time/records
        private const int DurationMsgThreshold  = 240 * SampleDurationPerRecord; // 4 Hours
        private const int SubSamplesPerSecond = 10;
        private const uint RecordInitializedStatus = 0x80;
        /// <summary>
        /// Property ids passed to Api.PEvsetW.
        /// </summary>
        private const int YDataProperty = 2140;
        private const int AppendYDataProperty = 3276;
        private const int AppendPointLabelProperty = 3277;
        private decimal totalConc;
        private int realTimeCommErrors;
        private int lastMeasurementDuration;
        private WindowsFormsHost wfHostGraph;
        private Pego graph;
        private bool stoppedEarly;
        private string maxDurationMsg = string.Empty;
        private DispatcherTimer statusTimer;
        private bool _isZoomOutVisible;
        private string _displayName;
        private bool _isWorkerBusy;

        public GeneralRunViewModel(MeasurementRecord m, IMeasurementDataSource provider, IDialogService dlgService) : base(m, provider, dlgService)
        {
            MeasurementStatus = MeasurementStatus.Ready;
            _displayName = Strings.T_General_Measurement_Start;
            // The same command starts a run or stops the one in progress.
            RunMeasurement = new RelayCommand(() => StartMeasurement(), ()=>CanDoMeasurement);
            SaveMeasurement = new RelayCommand(() => OnSaveMeasurement());

            // Create graph and attach to property for UI to use
            graph = new Pego();
            graph.PeDataHotSpot += new Pego.DataHotSpotEventHandler(graph_PeDataHotSpot);
            InitializeGraph();
            GetDurationTimeAvailable();
            // Enabled only after a zoom; the PeZoomIn and PeZoomOut handlers keep IsZoomOutVisible
            // in step.
            ZoomOut = new RelayCommand(() => graph.PeFunction.UndoZoom(), () => IsZoomOutVisible);

            wfHostGraph = new WindowsFormsHost() { Child = graph };

            // Stop polling when the window closes so ticks do not keep reaching the device.
            Messenger.Default.Register<MeasurementWindowClosing> (this, 
                (msg) => {
                    StopStatusTimer();
                });

            StartStatusTimer();
        }

        #region Properties

        /// <summary>
        /// The run may only be closed or saved once it has completed and no download is running.
        /// </summary>
        internal override bool IsValid()
        {
            return IsMeasurementComplete && !IsWorkerBusy;
        }
        
        public WindowsFormsHost PEControl
        {
            get
            {
                return wfHostGraph;
            }
        }

        public ICommand RunMeasurement {get; private set;}
        public ICommand SaveMeasurement { get; private set; }
        public ICommand ZoomOut { get; private set; }

        public bool IsZoomOutVisible
        {
            get
            {
                return _isZoomOutVisible;
            }
            set
            {
                if (_isZoomOutVisible != value)
                {
                    _isZoomOutVisible = value;
                    OnPropertyChanged("IsZoomOutVisible");
                }
            }
        }

        public override string DisplayName
        {
            get
            {
                return _displayName;
            }
            set
            {
                if (_displayName != value)
                {
                    _displayName = value;
                    OnPropertyChanged("DisplayName");
                }
            }
        }

        public bool IsWorkerBusy
        {
            get
            {
                return _isWorkerBusy;
            }
            set
            {
                if (_isWorkerBusy != value)
                {
                    _isWorkerBusy = value;

                    // Show the busy message when changing IsWorkerBusy regardless so that worker busy state can change
                    // while switching between multiple Save and Cancel activity
                    OnPropertyChanged("WorkerBusyMessage");

                    OnPropertyChanged("IsWorkerBusy");
                }
            }
        }

        public string WorkerBusyMessage { get; set; }

        public string MaxDurationMsg
        {
            get
            {
                return maxDurationMsg;
            }
            set
            {
                if (value != maxDurationMsg)
                {
                    maxDurationMsg = value;
                    OnPropertyChanged("MaxDurationMsg");
                }
            }
        }

        private int DurationTimeAvailable
        {
            set
            {
                if (value < DurationMsgThreshold)
                {
                    TimeSpan t = TimeSpan.FromSeconds(value);
                    // Because the threshold is 4 hours, t.Hours never needs a day component here.
                    MaxDurationMsg = string.Format("{0}: {1}:{2:00}:{3:00}", Strings.T_Remaining_time_available, t.Hours, t.Minutes, t.Seconds);
                }
                else
                {
                    MaxDurationMsg = string.Empty;
                }
            }
        }
        #endregion // Properties


        #region Methods

        private void InitializeGraph()
        {
            graph.PeFunction.Reset();
            graph.PeFunction.Reinitialize();
            graph.PeConfigure.PrepareImages = true;
            graph.PeConfigure.CacheBmp = true;
            graph.PePlot.DataShadows = DataShadows.None;                // Speed boost. No data shadows           
            graph.PeData.Subsets = 1;

            // One graph point per second of the run, whatever the data rate; the 10 Hz path
            // averages down to this.
            int numPts = measurement.Duration;
            graph.PeData.Points = numPts;

            graph.PeData.NullDataValue = nullDataValue;
            graph.PePlot.Option.NullDataGaps = true;                    // Important!!
            graph.PePlot.MarkDataPoints = true;

            // Set max data indication for 1 sec increments.
            graph.PeString.PointLabels[numPts - 1] = " ";

            int numPtsToGraph; 
            // Runs longer than a minute scroll through a 60-point window; shorter runs grow in
            // place.
            if (numPts > 60)
            {
                numPtsToGraph = 60;       // 60 point window
            }
            else
            {
                numPtsToGraph = 0;  // Incrementally grow graph.
            }
            graph.PeUserInterface.Scrollbar.PointsToGraph = numPtsToGraph;           // 0 = 20, 60 Points view at a time
            graph.PeUserInterface.Scrollbar.PointsToGraphInit = PointsToGraphInit.Last;

            graph.PeTable.Show = GraphPlusTable.GraphOnly;             // No Table
            graph.PePlot.Method = GraphPlottingMethod.Line;

            // Titles
            graph.PeString.MainTitle = string.Empty;
            graph.PeString.SubTitle = string.Empty;
            graph.PeString.XAxisLabel = string.Empty;
            graph.PeString.YAxisLabel = "(cm⁻³)";

            // Set style
            graph.PeConfigure.ImageAdjustTop = 150;
            graph.PeConfigure.ImageAdjustRight = 150;
            graph.PeConfigure.ImageAdjustBottom = 50;

            graph.PeGrid.Configure.YAxisScaleControl = ScaleControl.Log;
            graph.PeData.AutoScaleData = true;
            graph.PeData.ScaleForYData = 0;

            graph.PeGrid.Configure.ManualScaleControlY = ManualScaleControl.MinMax;
            graph.PeGrid.Configure.ManualMinY = 0d;
            graph.PeGrid.Configure.ManualMaxY = 400000d;               // 400K seems close to max observable values

            // Set overall max to 00:00:00 AM (even hr prevents exception )
            graph.PeGrid.Configure.ManualMaxDataString = "00:00:00";
            graph.PeGrid.Configure.ManualMaxPointLabel = "00:00:00";

            // Set Style
            graph.PePlot.Allow.StackedData = false;              
            graph.PeUserInterface.Dialog.PointsToGraph = false;
            graph.PeUserInterface.Allow.FocalRect = false;
            graph.PePlot.Allow.Histogram = false;
            graph.PeUserInterface.Allow.FocalRect = false;
            graph.PeGrid.LineControl = GridLineControl.Both;
            graph.PeData.Precision = DataPrecision.TwoDecimals;

            float[] fa = new float[numPts];
            for (int i = 0; i < numPts; i++)
            {
                fa[i] = (float)nullDataValue;
            }
            // Pre-fill every point with the null value so the plot starts empty, with gaps,
            // instead of a line at zero.
            Api.PEvsetW(graph.PeSpecial.HObject, YDataProperty, fa, numPts);
            graph.PeColor.BitmapGradientMode = false;
            graph.PeColor.QuickStyle = QuickStyle.DarkNoBorder;
            graph.PeFont.Fixed = true;

            // Add line annotation to show visible alarm threshold
            graph.PeAnnotation.Show = true;
            graph.PeAnnotation.InFront = false;
            for (int i = 0; i < 3; i++)
            {
                switch(i)
                {
                    // Min conc
                    case 0 :
                        graph.PeAnnotation.Line.YAxisType[i] = LineAnnotationType.Dash;
                        graph.PeAnnotation.Line.YAxisColor[i] = Color.Yellow;
                        graph.PeAnnotation.Line.YAxis[i] = (double)Properties.Settings.Default.MinConcentration;
                        graph.PeAnnotation.Line.YAxisText[i] = "";
                        break;
                    // Event detect level?
                    case 1 :
                        graph.PeAnnotation.Line.YAxisType[i] = LineAnnotationType.ThinSolid;
                        graph.PeAnnotation.Line.YAxisColor[i] = Color.Yellow;
                        graph.PeAnnotation.Line.YAxis[i] = 250000;
                        graph.PeAnnotation.Line.YAxisText[i] = "";
                        break;
                    // Max conc
                    case 2:
                        graph.PeAnnotation.Line.YAxisType[i] = LineAnnotationType.ThinSolid;
                        graph.PeAnnotation.Line.YAxisColor[i] = Color.Red;
                        graph.PeAnnotation.Line.YAxis[i] = (double)Properties.Settings.Default.MaxConcentration;
                        graph.PeAnnotation.Line.YAxisText[i] = "";
                        break;
                }
            }

            // Show hot spot (cursor point)
            graph.PeLegend.Show = false;
            graph.PeUserInterface.HotSpot.Data = true;

            graph.PeConfigure.RenderEngine = RenderEngine.GdiPlus;
            graph.PeConfigure.AntiAliasText = true;
            graph.PeConfigure.TextShadows = TextShadows.Shadows;
            graph.PeFont.FontSize = FontSize.Large;

            graph.PeColor.SubsetColors[0] = Color.Turquoise;

            graph.PeUserInterface.Allow.Zooming = AllowZooming.HorzAndVert;
            graph.PeUserInterface.Allow.ZoomStyle = ZoomStyle.Transparent;

            graph.PeZoomIn += (sender, e) =>
            {
                IsZoomOutVisible = true;
            };
            graph.PeZoomOut += (sender, e) =>
            {
                IsZoomOutVisible = false;
            };

            // Remove all menu items
            graph.PeUserInterface.Dialog.Subsets = false;
            graph.PeUserInterface.Dialog.Points = false;
            graph.PeUserInterface.Dialog.Style = false;
            graph.PeUserInterface.Dialog.Font = false;
            graph.PePlot.Allow.Point = false;
            graph.PePlot.Allow.Spline = false;
            graph.PePlot.Allow.PointsPlusSpline = false;
            graph.PePlot.Allow.PointsPlusLine = false;
            graph.PePlot.Allow.BestFitCurve = false;
            graph.PePlot.Allow.BestFitCurveGraphed = false;
            graph.PePlot.Allow.BestFitLine = false;
            graph.PePlot.Allow.BestFitLineGraphed = false;

            graph.PeUserInterface.Menu.AnnotationControl = false;
            graph.PeUserInterface.Menu.BorderType = MenuControl.Hide;
            graph.PeUserInterface.Menu.ComparisonsAsNormal = MenuControl.Hide;
            graph.PeUserInterface.Menu.DataPrecision = MenuControl.Hide;
            graph.PeUserInterface.Menu.DataShadow = MenuControl.Hide;
            graph.PeUserInterface.Menu.ShowLegend = MenuControl.Hide;
            graph.PeUserInterface.Menu.LegendLocation = MenuControl.Hide;
            graph.PeUserInterface.Menu.Help = MenuControl.Hide;
            graph.PeUserInterface.Menu.ForceVerticalPoints = MenuControl.Hide;
            graph.PeUserInterface.Menu.GraphPlusTable = MenuControl.Hide;
            graph.PeUserInterface.Menu.GridBands = MenuControl.Hide;
            graph.PeUserInterface.Menu.GridInFront = MenuControl.Hide;
            graph.PeUserInterface.Menu.MultiAxisStyle = MenuControl.Hide;

            // Applies all the settings above in one redraw.
            graph.PeFunction.ReinitializeResetImage();
            graph.Invalidate();

            IsZoomOutVisible = false;
        }

        #endregion // Methods


        #region Measurement Methods

        private bool CanDoMeasurement
        {
            get
            {
                if (!provider.DeviceFound || IsWorkerBusy || !allGeneralSetupPropertiesValid)
                {
                    return false;
                }
                else
                {
                    // Complete is allowed so a new run can follow a finished one; InProgress is
                    // allowed so the command can stop the run.
                    return measurement.MeasurementStatus == MeasurementStatus.Ready ||
                        measurement.MeasurementStatus == MeasurementStatus.InProgress ||
                        measurement.MeasurementStatus == MeasurementStatus.Complete;
                }
            }
        }

        // Starts a measurement if no measurement inprogress,
        // Stops a measurement if in progress
        private void StartMeasurement()
        {
            if (MeasurementStatus == MeasurementStatus.InProgress)
            {
                // Stop measurement
                stoppedEarly = true;
                StopMeasurement();
            }
            else
            {
                BeginMeasurement();
            }
        }

        private void StopMeasurement(bool abort = false)
        {
            provider.StopMeasurement(abort);

            // Resume normal device status timer
            StartStatusTimer();
        }

        private void BeginMeasurement()
        {
            // Turn off status timer while collecting data
            StopStatusTimer();

            InitializeMeasurementValues();
            InitializeGraph();
            if (!CheckAvailableMemory(measurement.Duration))
            {
                StartStatusTimer();
                return;
            }

            // Detached again in Provider_MeasurementComplete. Attaching a second time without that
            // would deliver every packet twice.
            provider.MeasurementDataArrived += Provider_MeasurementArrived;
            provider.MeasurementComplete += Provider_MeasurementComplete;

            bool success = provider.StartMeasurement(measurement.DataRate, measurement.Duration, MeasurementMode.UnOfficial);

            if (success)
            {
                DisplayName = Strings.T_General_Measurement_in_Progress;
                MeasurementStatus = MeasurementStatus.InProgress;
                StartTime = DateTime.Now;
            }
            else
            {
                // No run started, so nothing will detach the handlers or resume status polling.
                provider.MeasurementDataArrived -= Provider_MeasurementArrived;
                provider.MeasurementComplete -= Provider_MeasurementComplete;
                StartStatusTimer();

                // Display any error info
                string msg = String.Format("{0}:{1}", Strings.T_Unable_to_start_the_measurement, provider.GetLastError());
                dialogService.MessageBoxShow(msg);
            }
        }

        // Initialize variables and graph for new run
        private void InitializeMeasurementValues()
        {
            // Clear displayed values
            ElapsedTime = new TimeSpan(0, 0, 0);

            // Initialize and clear the concentration array
            int numPts = measurement.Duration * measurement.DataRate;
            // Duration × DataRate slots, pre-filled with the sentinel so slots that were never
            // received stay distinguishable from a zero reading.
            measurement.ConcentrationData = new float[numPts];
            for (int i = 0; i < numPts; i++)
            {
                measurement.ConcentrationData[i] = (float)nullDataValue;
            }

            Max = 0;
            Min = 0;
            measurement.OverallMean = 0;
            OverallMean = "";
            StandardDeviation = 0;
            CoeffOfVariance = 0;
            totalConc = 0;
            realTimeCommErrors = 0;

            SampleId = 0;
              
            // Reset icons and message relating to data saving.
            stoppedEarly = false;

            // Persist the chosen duration so the next session starts with it.
            Properties.Settings.Default.GeneralMeasurementDuration = measurement.Duration;
            Properties.Settings.Default.Save();
        }

        #endregion // Measurement Methods

        #region Save Measurement Data Methods

        private void OnSaveMeasurement()
        {
            string msg;
            // This stays 0 until a run has completed, so saving before any run shows the warning.
            int numElements = lastMeasurementDuration;
            if (numElements <= 0)
            {
                msg = string.Format("{0}. {1}.", Strings.T_No_measurement_data_collected, Strings.T_Measurement_was_stopped_early);
                dialogService.MessageBoxShow(msg, Strings.T_Error, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Need to get number of records that need to be saved
            UInt32 numSavedRecords = 0;
            if (provider.GetNumberOfMeasurementRecords(out numSavedRecords) != true)
            {
                msg = String.Format("{0}:{1}", Strings.T_Unable_to_read_measurement_records, provider.GetLastError());
                dialogService.MessageBoxShow(msg, Strings.T_Error, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Now calculate starting position and record count to save
            int firstRecordNum = 0;
            // Round up to whole records. For example, 150 s gives 150 / 60 = 2 with remainder 30,
            // so 3 records are needed, because a partial minute still occupies a record.
            int numOfRecords = numElements / SampleDurationPerRecord;

            if (numElements % SampleDurationPerRecord > 0)
            {
                numOfRecords += 1;
            }

            // The device numbers records from 1, with the newest equal to the record count, so
            // this picks the last numOfRecords records. For example, 150 s gives 3 records, and
            // with 10 saved the range is 8, 9, 10.
            firstRecordNum = (int)(numSavedRecords - numOfRecords) + 1;

            if ((firstRecordNum + numOfRecords) <= 0)
            {
                return;
            }
            
            // The root reports directory is the exe folder/Reports -- the User will optionally select the sub directory
            string dir = GetDirectoryLocation(MeasurementMode.UnOfficial);
            if( !string.IsNullOrEmpty(dir))
            {
                GeneralReportsDirectory = dir;

                StartSaveMeasurement(firstRecordNum, numOfRecords);
            }
        }

        private void StartSaveMeasurement(int first, int count)
        {
            // Guard - shouldn't be trying to get data, but just in case
            if (first + count <= 0)
            {
                return;
            }

            // RunWorkerCompleted runs on the thread that started the worker, here the UI thread.
            BackgroundWorker worker = new BackgroundWorker();
            int numFiles = 0;

            worker.DoWork += (o, ea) =>
                {
                    numFiles = DoSaveMeasurement(first, count, GeneralReportsDirectory);
                };
            worker.RunWorkerCompleted += (o, ea) =>
                {
                    IsWorkerBusy = false;
                    MeasurementStatus = MeasurementStatus.Complete;

                    if (ea.Error != null)
                    {
                        // DoSaveMeasurement threw before it could resume status polling.
                        StartStatusTimer();
                        dialogService.MessageBoxShow(string.Format("{0}. Error = {1}", Strings.T_Unable_to_read_measurement_records, ea.Error.Message));
                    }
                    else if (numFiles > 0)
                    {
                        // Notify user of measurement saved
                        string msg = String.Format("{0} {1}.", Strings.T_Measurement_data_saved_to, GeneralReportsDirectory);
                        dialogService.MessageBoxShow(msg);
                    }
                };

            // Set the message before IsWorkerBusy. The IsWorkerBusy setter is what raises the
            // change for WorkerBusyMessage, which has no notification of its own, so reversing
            // these two lines would leave the old text on screen.
            WorkerBusyMessage = Strings.T_Downloading;
            IsWorkerBusy = true;
            // InProgress while downloading also keeps the status timer from polling the device.
            MeasurementStatus = MeasurementStatus.InProgress;
            worker.RunWorkerAsync();
        }

        private int DoSaveMeasurement(int first, int count, string dir)
        {
            StopStatusTimer();

            List<MeasurementRecord> measurements = new List<MeasurementRecord>();

            MeasurementRecord read;
            bool downloadError = false;
            int recordNum;

            // The read stops at the first failing record, and then nothing is exported.
            for (recordNum = first; recordNum < (first+count); recordNum++)
            {
                if (provider.ReadMeasurementRecord((uint)recordNum, out read) == true)
                {
                    // Assign serial, meter model, mode on read and copy to general record for collective export
                    read.Model = provider.Model;
                    read.Serial = provider.Serial;
                    read.Mode = MeasurementMode.UnOfficial;
                    read.ApplicationKey = applicationKey;
                    measurements.Add(read);
                }
                else
                {
                    downloadError = true;
                    break;
                }
            }

            int numFiles = 0;

            if (downloadError)
            {
                // Notify user of read error
                string msg = string.Format("{0}. Error = {1}", Strings.T_Unable_to_read_measurement_records, provider.GetLastError());
                dialogService.MessageBoxShow(msg);
            }
            else if (measurements.Count > 0)
            {
                // Export the run and environmental data to css
                MeasurementDataExport export = new MeasurementDataExport();

                // This returns number of records exported, so not really meaningful to compare saved records
                // but does indicate at least one file exported.
                numFiles = export.Export(measurements, dir);
            }

            StartStatusTimer();

            return numFiles;
        }
        #endregion // Measurement Save Methods

        #region Provider Measurement Methods

        // This method simply finds out how much memory left to determine upper bound of
        // measurement that may be performed
        private void GetDurationTimeAvailable()
        {
            UInt32 numRecordsSaved;
            if (provider.GetNumberOfMeasurementRecords(out numRecordsSaved) == true)
            {
                int recordsLeft = (int)(provider.MaxMeasurementRecords - numRecordsSaved);
                // One record holds 60 s. For example, 200 records left gives 12000 s, which is
                // below the 14400 s threshold, so "3:20:00" is shown.
                DurationTimeAvailable = recordsLeft * SampleDurationPerRecord; // time in secs to record
            }
            else
            {
                DurationTimeAvailable = DurationMsgThreshold; // default
            }
        }

        // Returns whether number of measurement records
        // plus selected measurement data will fit in device memory
        private bool CheckAvailableMemory(int duration)
        {
            UInt32 numRecordsSaved;
            bool ret = false;

            // Calculate number of records needed to save 
            UInt32 recordCount = (uint)duration / SampleDurationPerRecord;
            if ((uint)duration % SampleDurationPerRecord > 0)
            {
                recordCount += 1;
            }
            recordCount *= (uint)measurement.NumMeasurements;

            // Get number of saved records for this measurement
            if (provider.GetNumberOfMeasurementRecords(out numRecordsSaved) == true)
            {
                int recordsLeft = (int)(provider.MaxMeasurementRecords - numRecordsSaved);
                // int and uint are compared as long here, so a negative recordsLeft still counts
                // as too little memory.
                if (recordsLeft < recordCount)
                {
                    string msg;
                    // Show exception dialog         
                    if (recordsLeft > 0)
                    {
                        // Jus one part of measurement may be allowed to run..
                        msg = string.Format("{0}. {1} {2}.",
                            Strings.T_Unable_to_start_the_measurement,
                            Strings.T_There_is_only_enough_memory,
                            TimeSpan.FromSeconds(recordsLeft * SampleDurationPerRecord));
                    }
                    else
                    {
                        msg = string.Format("{0}. {1}", 
                            Strings.T_Unable_to_start_the_measurement,
                            Strings.T_Instrument_Memory_Full);
                    }
                    dialogService.MessageBoxShow(msg,
                        Strings.T_Error,
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                }
                else
                {
                    ret = true;
                }
            }

            // Also false when the record count cannot be read; in that case no message is shown.
            return ret;
        }

        private void Provider_MeasurementArrived(SampleDataPacket data)
        {
            ProcessSampleDataPacket(data);
        }

        /*
         *  This method processes a data packet and adds the data points to the overall array const.  It then calls the graphData()
         *  method to add the new data to the graph.
         * 
         *  Handles: 1. Data Rate - Assuming 10 Hz, the first 9 data zeros are filled with valid data
         *  2. Data Gaps
         *  3. Min and max concentration calculations
         *  4. Max and min labels for date sets
         *  5. averages out the seconds when the data rate is not set to 10 Hz (provides up to 4 digit (1000 particles))
         *  
         */
        private void ProcessSampleDataPacket(SampleDataPacket dataPkt)
        {
            int elapsed = 0;
            // Check for comms error for this sample

            Trace.WriteLine("ProcessSampleDataPacket() : got dataPkt: Count, TimeIndex = " + dataPkt.Count + "," + dataPkt.TimeIndex);

            // The error count resets on any packet without a communication error, so only five
            // errors in a row abort the run.
            if (String.IsNullOrEmpty(dataPkt.CommunicationError))
            {
                // Note: 10Hz sample rate, time index = 1..10, for 1Hz. TimeIndex = 10, 20, ...
                elapsed = (dataPkt.DataRate == 1) ? (dataPkt.TimeIndex / SubSamplesPerSecond) : (dataPkt.TimeIndex / SubSamplesPerSecond) + 1;

                realTimeCommErrors = 0;
            }
            else
            {
                CommunicationErrorMsg = dataPkt.CommunicationError;
                realTimeCommErrors += 1;
                Trace.WriteLine("ProcessSampleDataPacket(): Comm error = " + dataPkt.CommunicationError);
                if (realTimeCommErrors >= 5)
                {
                    HandleIncompleteMeasurement(dataPkt.CommunicationError);
                }
                return;
            }

            // Data packet can have a 0 count if the instrument has previously saved data to CSS, and then 
            // begins another run and then restarted. The system is incapable of sending data until the 1st 
            // minute's worth has been collected.   When empty, the system will continually measure until it
            // collects enough data to send a valid packet. This could take several minutes.
            if (dataPkt.Count == 0)
            {
                Trace.WriteLine("ProcessSampleDataPacket(): empty data packet");
                realTimeCommErrors += 1;
                if (realTimeCommErrors >= 5)
                {
                    HandleIncompleteMeasurement(dataPkt.CommunicationError);
                }
                return;
            }
            Trace.WriteLine("ProcessSampleDataPacket(): Elapsed = " + elapsed);

            // Don't bother with elapsed = 0, indicates empty packet. Use keep alive data
            if (elapsed == 0)
            {
                return;
            }

            ElapsedTime = TimeSpan.FromSeconds(elapsed);

            if (SampleId == 0 && (dataPkt.DeviceStatus & RecordInitializedStatus) == 0)
            {
                // Only on the first valid packet of a run (SampleId 0) with status bit 0x80 clear.
                // The new id is the high 16 bits of RecordId plus one. For example, 0x00050003
                // gives SampleId 6 and measurement.RecordId 0x00060001.
                SampleId = ((dataPkt.RecordId & 0xFFFF0000) >> 16) + 1;
                measurement.RecordId = (SampleId << 16) + 1;
            }

            int startingPos;

            // The data values returned are the average of each sample per second as the
            // 1 second mark.  Therefore, divide by 10 to make sure we only add 1 element
            // from each data packet.
            if (measurement.DataRate == 1)
            {
                // At 1 Hz the packet carries one value per second, so the slot is TimeIndex / 10 -
                // 1. For example, TimeIndex 20 maps to slot 1, and TimeIndex 5 gives -1 and is
                // skipped below.
                startingPos = ((dataPkt.TimeIndex / SubSamplesPerSecond) - 1);
            }
            else
            {
                // At other rates each sub-sample has its own slot, so TimeIndex 1 maps to slot 0.
                startingPos = dataPkt.TimeIndex - 1;
            }

            // A negative starting position indicates invalid data (e.g. while the device is doing
            // an autozero); skip this packet and continue taking measurements.
            if (startingPos < 0)
            {
                return;
            }

            decimal conc;

            // We will miss several readings anyway because of the async waits in GUI,
            // So need to look from starting position to catch up...
            int index = startingPos;

            // Must set to real min, otherwise initial calc not shown on computer
            decimal max = Max;
            // A Min of 0 is read as "not yet set", so the first reading of the run becomes the
            // minimum instead of being compared against 0.
            decimal min = Min == 0 ? decimal.MaxValue : Min;

            int i;
            for (i = 0; i < dataPkt.ConcentrationData.Count && index < measurement.ConcentrationData.Length; i++, index++)
            {
                measurement.ConcentrationData[index] = dataPkt.ConcentrationData[i];

                conc = Convert.ToDecimal(dataPkt.ConcentrationData[i]);
                totalConc += conc;
                max = Math.Max(conc, max);
                min = Math.Min(conc, min);
            }
            // !!! This MUST be the overall mean concentration
            measurement.OverallMean = totalConc / index;

            OverallMean = measurement.OverallMean.ToString(MeasurementStrings.ConcFormat, CultureManager.CurrentCulture);
            // Spread is only computed once more than one second has elapsed.
            if (elapsed > 1)
            {
                StandardDeviation = Statistics.StandardDeviation(measurement.ConcentrationData, 0, index, measurement.OverallMean);
                CoeffOfVariance = Statistics.CoefficientOfVariance(StandardDeviation, measurement.OverallMean) * 100;
            }

            float[] fa = null;
            string[] sa = null;
            int graphCount;

            // Update graph display data to new data
            if (measurement.DataRate == 1)
            {
                // when time increments are 1 second each, graph all data as retrieved, multi-second values are possible
                graphCount = dataPkt.ConcentrationData.Count;
                fa = new float[graphCount];
                sa = new string[graphCount];

                index = startingPos;

                for (i = 0; i < dataPkt.ConcentrationData.Count; i++)
                {
                    fa[i] = dataPkt.ConcentrationData[i];
                    sa[i] = TimeSpan.FromSeconds(index + 1).ToString();
                    conc = Convert.ToDecimal(dataPkt.ConcentrationData[i]);
                    CurrentValue = conc.ToString(MeasurementStrings.ConcFormat, CultureManager.CurrentCulture);
                    Trace.WriteLine("CurrentValue = " + CurrentValue);
                    index += 1;
                }
            }
            else
            {
                // Handle 10 -> 1 graph refreshing by calculating mean of graphed sample packet
                // in above elements accumulation
                elapsed = (dataPkt.TimeIndex - 1) / measurement.DataRate;
                int endElapsed = (dataPkt.TimeIndex + dataPkt.Count - 1) / measurement.DataRate;

                graphCount = endElapsed - elapsed;

                Trace.WriteLine("elapsed = " + elapsed + ", endElapsed = " + endElapsed);
                if (graphCount > 0)
                {
                    fa = new float[graphCount];
                    sa = new string[graphCount];

                    index = elapsed * measurement.DataRate;
                    for (i = 0; i < graphCount; i++)
                    {
                        sa[i] = TimeSpan.FromSeconds(elapsed+1).ToString();
                        conc = Statistics.Mean(measurement.ConcentrationData, index, measurement.DataRate);
                        fa[i] = Convert.ToSingle(conc);
                        CurrentValue = conc.ToString(MeasurementStrings.ConcFormat, CultureManager.CurrentCulture);
                        Trace.WriteLine("CurrentValue = " + CurrentValue);
                        index += measurement.DataRate;
                        elapsed += 1;
                    }
                }
            }

            AmbientPressure = dataPkt.AmbientPressure.ToString("0.0", CultureManager.CurrentCulture);
            // The third format section prints zero as "0"; "#" alone would print nothing for zero.
            AmbientHumidity = dataPkt.AmbientHumidity.ToString("#;;0", CultureManager.CurrentCulture);
            AmbientTemp = dataPkt.AmbientTemperature.ToString("0.0", CultureManager.CurrentCulture);

            bool refreshGraph = false;
            // Add some padding to Max so line isn't lost in border

            if (max > Max)
            {
                // Pad the Y maximum by one power of ten below the new peak. For example, max
                // 123456 gives log10 ≈ 5.09, so y = 100000 and ManualMaxY becomes 223456. The axis
                // only grows during a run; InitializeGraph resets it to 400000.
                double x = Math.Log10((double)max);
                double y = Math.Pow(10, Math.Floor(x)); // one order down from current number
                graph.PeGrid.Configure.ManualMaxY = Convert.ToDouble(max) + y;
                refreshGraph = true;
            }

            Min = min;
            Max = max;

            // Separate UI from calculation and add data to graph
            if (graphCount > 0)
            {
                graph.PeData.ScaleForYData = 0;

                for (i = 0; i < fa.Length; i++)
                {
                    // Labels go one per call, and the Y values follow in a single call, so the
                    // label count always matches fa.Length.
                    Api.PEvsetW(graph.PeSpecial.HObject, AppendPointLabelProperty, sa[i], 1);
                }
                Api.PEvsetW(graph.PeSpecial.HObject, AppendYDataProperty, fa, fa.Length);

                if (refreshGraph)
                {
                    graph.PeFunction.ReinitializeResetImage();
                    graph.Invalidate();
                }
            }
        }

        private void HandleIncompleteMeasurement(string commError)
        {
            // Set before StopMeasurement for the same reason as a manual stop: it makes the save
            // size come from ElapsedTime rather than the full duration.
            stoppedEarly = true;

            StopMeasurement(true);

            string msg = String.Format("{0} {1}: {2}", Strings.T_The_measurement_did_not_complete, Strings.T_Error, commError);
            string caption = Strings.T_Communication_Error;
            dialogService.MessageBoxShow(msg, caption, MessageBoxButton.OK, MessageBoxImage.Warning);

            // Let's retry connecting...
            if (provider.ConnectToDevice(provider.IpAddress, provider.Port, false) == false)
            {
                caption = Strings.T_Connection_Failed;
                msg = string.Format("{0} {1}. {2}", Strings.T_Unable_to_connect_to, provider.IpAddress, Strings.T_Please_check_your_connection_and_restart);
                dialogService.MessageBoxShow(msg, caption, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // This method is executed after measurement is elapsed/stopped
        private void Provider_MeasurementComplete(bool result)
        {
            // Can't call StopMeasurement here
            provider.MeasurementDataArrived -= Provider_MeasurementArrived;
            provider.MeasurementComplete -= Provider_MeasurementComplete;

            // Save this for use in save
            lastMeasurementDuration = stoppedEarly ? (int)ElapsedTime.TotalSeconds : measurement.Duration;

            if (!stoppedEarly)
            {
                ElapsedTime = TimeSpan.FromSeconds(measurement.Duration);
            }

            // Provide a little delay
            System.Threading.Thread.Sleep(1000);

            // Refresh amount of memory available
            GetDurationTimeAvailable();

            // Shut off TCP connection to device to  clear the queue
            // Normal status polling will re-establish conneciton as needed
            provider.Disconnect();

            DisplayName = Strings.T_General_Measurement_Complete;
            MeasurementStatus = MeasurementStatus.Complete;

            StartStatusTimer();
        }
        #endregion // Provider Measurement Methods

        #region PE Graph Methods

        void graph_PeDataHotSpot(object sender, Gigasoft.ProEssentials.EventArg.DataHotSpotEventArgs e)
        {
            // Moves the graph cursor to the point under the hot spot.
            graph.PeUserInterface.Cursor.Mode = CursorMode.Point;
            graph.PeUserInterface.Cursor.Point = e.PointIndex;
        }

        void graph_PeCursorMoved(object sender, EventArgs e)
        {
        }

        #endregion // PE Graph Methods

        #region Status Timer for device status updates
        /// <summary>
        /// A single timer is reused, and its Tick handler is attached only when the timer is
        /// created, so repeated starts never add handlers.
        /// </summary>
        protected void StartStatusTimer()
        {
            // Create timer if it doesn't exist
            if (statusTimer == null)
            {
                statusTimer = new DispatcherTimer();
                statusTimer.Tick += new EventHandler(OnStatusTimerElapsed);
            }

            statusTimer.Interval = TimeSpan.FromSeconds(1);
            statusTimer.Start();
        }

        private void StopStatusTimer()
        {
            if (statusTimer == null)
            {
                return;
            }
            statusTimer.Stop();
        }

        private void OnStatusTimerElapsed(object state, EventArgs e)
        {
            if (provider == null)
            {
                // Another dialog event may cause this to crash
                return;
            }            

            // Don't ask for status when the thing is performing a measurement or saving
            if (provider.DeviceFound && MeasurementStatus != MeasurementStatus.InProgress && !IsWorkerBusy)
            {
                provider.GetDeviceStatus();
                
            }
        }
        #endregion // Status Timer

    }
}
