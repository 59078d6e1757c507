/*
 * Wraps a MeasurementRecord for WPF binding: it exposes the record's machine and engine fields,
 * its setup values and its live results, and it raises change notifications. Most setters compare
 * before they assign, so events fire only on a real change. Some setters write through to the
 * record, while others hold view-only state. Validation runs through the IDataErrorInfo indexer,
 * which keeps a pass/fail flag per property in one of two dictionaries and folds them into
 * allGeneralSetupPropertiesValid or allOfficialSetupPropertiesValid for subclasses. A
 * DispatcherTimer advances ElapsedTime once per second up to the record's duration, and
 * StartElapsedTimer must run before StopElapsedTimer because the timer is created lazily.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Threading;
using RALRITEC.Models;
using RALRITEC.Resources;
using RALRITEC.Services;
using System.Windows.Input;

namespace RALRITEC.ViewModels
{
    public abstract class MeasurementViewModelBase : ViewModelBase,
                                                     IDataErrorInfo
    {
        protected readonly MeasurementRecord measurement;
        protected readonly IMeasurementDataSource provider;
        protected readonly IDialogService dialogService;
        /// <summary>
        /// Maps a property name to whether its last validation passed. The constructor seeds two
        /// keys, but the indexer assigns by name, so every property validated on a non-official
        /// record becomes a key here as well.
        /// </summary>
        Dictionary<string, bool> generalSetupProperties;
        Dictionary<string, bool> officialSetupProperties;
        /// <summary>
        /// Both aggregates start true and change only inside ValidateGeneralSetupProperties and
        /// ValidateOfficialSetupProperties.
        /// </summary>
        protected bool allGeneralSetupPropertiesValid = true;
        protected bool allOfficialSetupPropertiesValid = true;
        bool _isCurrentPage;
        /// <summary>
        /// Holds the count exactly as typed, apart from the record's integer, so unparsable text
        /// stays on screen while the indexer reports it.
        /// </summary>
        string numMeasurements;
        bool _isReady;
        bool _isMeasurementInProgress;
        bool _isMeasurementComplete;
        bool _showMeasurementStatus;
        TimeSpan _elapsedTime;
        string _currentValue;
        string _overallMean;
        decimal _coeffOfVariance;
        string _ambientTemp;
        string _ambientPressure;
        string _ambientHumidity;
        string communicationErrorMsg;

        protected DispatcherTimer elapsedTimer;
        /// <summary>
        /// Counts the seconds since the last StartElapsedTimer; ElapsedTime is computed from it.
        /// </summary>
        protected int elapsedTimerTicks;

        internal abstract bool IsValid();

        public abstract string DisplayName { get; set; }

        protected MeasurementViewModelBase(
            MeasurementRecord m,
            IMeasurementDataSource p,
            IDialogService dlgService)
        {
            this.measurement = m;
            this.provider = p;
            this.dialogService = dlgService;

            // Initialize textbound properties from raw values...
            this.numMeasurements = this.measurement.NumMeasurements.ToString();

            // Initialize dictionaries...
            this.generalSetupProperties = new Dictionary<string, bool>();
            this.generalSetupProperties.Add("MeasurementDuration", true);           // The measurement duration is not textbounded so it's always valid.
            this.generalSetupProperties.Add("NumMeasurements", true);

            this.officialSetupProperties = new Dictionary<string, bool>();
            // Every official flag starts true, so a fresh form counts as valid until a field
            // reports an error.
            this.officialSetupProperties.Add("MachineMake", true);
            this.officialSetupProperties.Add("MachineModel", true);
            this.officialSetupProperties.Add("MachineId", true);
            this.officialSetupProperties.Add("EngineId", true);
            this.officialSetupProperties.Add("MachineOperator", true);  

            // If a measurement device is found and there is an error state, display the errors detected...
            if (provider.DeviceFound)
            {
                // Errors are shown when the device reports a nonzero error code or when any
                // NotReadyOrCalibration bit is set in its status.
                if (provider.DeviceErrors != 0 || (provider.DeviceStatus & InstrumentStates.NotReadyOrCalibration) > 0)
                {
                    this.ErrorsDetected = provider.GetLastError();
                }
            }
        }

        public bool IsCurrentPage
        {
            get { return this._isCurrentPage; }
            set
            {
                if (value != this._isCurrentPage)
                {
                    this._isCurrentPage = value;
                    OnPropertyChanged("IsCurrentPage");
                }
            }
        }

        #region Properties bound directly to model...

        /// <summary>
        /// These pass straight through to the record and raise no change event; the bound text box
        /// already shows the value it wrote.
        /// </summary>
        public string MachineMake
        {
            get { return this.measurement.MachineMake; }
            set { this.measurement.MachineMake = value; }
        }
        public string MachineModel
        {
            get { return this.measurement.MachineModel; }
            set { this.measurement.MachineModel = value; }
        }
        public string MachineOperator
        {
            get { return this.measurement.MachineOperator; }
            set { this.measurement.MachineOperator = value; }
        }
        public string MachineId
        {
            get { return this.measurement.MachineId; }
            set { this.measurement.MachineId = value; }
        }
        public string EngineId
        {
            get { return this.measurement.EngineId; }
            set { this.measurement.EngineId = value; }
        }

        #endregion

        #region Properties bound directly to textbox which require model updates...

        public TimeSpan MeasurementDuration
        {
            // Duration is stored as whole seconds, so 90 is shown as 00:01:30.
            get { return new TimeSpan(0, 0, this.measurement.Duration); }
            set
            {
                if (this.measurement.Duration != value.TotalSeconds)
                {
                    // Convert.ToInt32 rounds fractional seconds to the nearest integer, with
                    // halves going to even: 2.5 s is stored as 2.
                    this.measurement.Duration = Convert.ToInt32(value.TotalSeconds);
                    OnPropertyChanged("MeasurementDuration");
                }
            }
        }
        public string NumMeasurements
        {
            get { return this.numMeasurements; }
            set
            {
                if (this.numMeasurements != value)
                {
                    this.numMeasurements = value;

                    int nm;
                    // The TryParse result is ignored, so text that does not parse writes 0 to the
                    // record while the text itself is kept; the indexer reports the problem.
                    int.TryParse(this.numMeasurements, out nm);

                    this.measurement.NumMeasurements = nm;

                    OnPropertyChanged("NumMeasurements");
                    // MeasurementDuration is announced as well, so bindings reread the record's
                    // duration after the count changes.
                    OnPropertyChanged("MeasurementDuration");
                }
            }
        }

        #endregion

        #region Properties bound directly to model which do not require model updates...

        public uint SampleId
        {
            get { return this.measurement.SampleId; }
            protected set
            {
                if (this.measurement.SampleId != value)
                {
                    this.measurement.SampleId = value;
                    OnPropertyChanged("SampleId");
                }
            }
        }

        /// <summary>
        /// Gets and sets whether the measurement data source is ready.
        /// </summary>
        public bool IsReady
        {
            // The getter reads the record's status, not _isReady. The setter only updates the
            // field and raises the event that makes bindings reread the status.
            get { return (this.measurement.MeasurementStatus == MeasurementStatus.Ready); }
            set
            {
                if (this._isReady != value)
                {
                    this._isReady = value;
                    OnPropertyChanged("IsReady");
                }
            }
        }
        /// <summary>
        /// Gets and sets whether measurement is in progress.
        /// </summary>
        public bool IsMeasurementInProgress
        {
            // Works like IsReady: the getter reads the record, and the field only gates when the
            // change event fires.
            get { return (this.measurement.MeasurementStatus == MeasurementStatus.InProgress); }
            set
            {
                if (this._isMeasurementInProgress != value)
                {
                    this._isMeasurementInProgress = value;
                    OnPropertyChanged("IsMeasurementInProgress");
                }
            }
        }
        /// <summary>
        /// Gets and sets whether the measurement is complete.
        /// </summary>
        public bool IsMeasurementComplete
        {
            // Unlike IsReady and IsMeasurementInProgress, this getter returns its own field, which
            // only the MeasurementStatus setter keeps in step.
            get { return this._isMeasurementComplete; }
            set
            {
                if (this._isMeasurementComplete != value)
                {
                    this._isMeasurementComplete = value;
                    OnPropertyChanged("IsMeasurementComplete");
                }
            }
        }
        /// <summary>
        /// Gets or sets the current measurement status.
        /// </summary>
        public MeasurementStatus MeasurementStatus
        {
            get { return this.measurement.MeasurementStatus; }
            set
            {
                if (this.measurement.MeasurementStatus != value)
                {
                    // The record is written first, so the derived getters already return the new
                    // status when their events fire. For example, going from Ready to InProgress
                    // sets in-progress to true, complete to false, ready to false, and turns the
                    // status display on.
                    this.measurement.MeasurementStatus = value;
                    this.IsMeasurementInProgress = (this.measurement.MeasurementStatus == MeasurementStatus.InProgress);
                    // Errors also counts as complete, so a failed run ends the same way a finished
                    // one does.
                    this.IsMeasurementComplete = (this.measurement.MeasurementStatus == MeasurementStatus.Complete || this.measurement.MeasurementStatus == MeasurementStatus.Errors);
                    this.IsReady = (this.measurement.MeasurementStatus == MeasurementStatus.Ready);
                    // The status panel is hidden only while the state is Ready.
                    this.ShowMeasurementStatus = !this.IsReady;
                }
            }
        }
        public bool ShowMeasurementStatus
        {
            get { return this._showMeasurementStatus; }
            set
            {
                if (this._showMeasurementStatus != value)
                {
                    this._showMeasurementStatus = value;
                    OnPropertyChanged("ShowMeasurementStatus");
                }
            }
        }

        public DateTime StartTime
        {
            get { return this.measurement.StartTime; }
            set
            {
                if (this.measurement.StartTime != value)
                {
                    this.measurement.StartTime = value;
                    OnPropertyChanged("StartTime");
                }
            }
        }
        public TimeSpan ElapsedTime
        {
            get { return this._elapsedTime; }
            set
            {
                if (this._elapsedTime != value)
                {
                    this._elapsedTime = value;
                    OnPropertyChanged("ElapsedTime");
                    // ElapsedSeconds has no setter, so its event is raised here whenever
                    // ElapsedTime changes.
                    OnPropertyChanged("ElapsedSeconds");
                }
            }
        }
        public int ElapsedSeconds
        {
            // The cast truncates fractional seconds: 2.9 s gives 2.
            get { return (int)this._elapsedTime.TotalSeconds; }
        }

        public string CurrentValue
        {
            get { return this._currentValue; }
            set
            {
                if (this._currentValue != value)
                {
                    this._currentValue = value;
                    OnPropertyChanged("CurrentValue");
                }
            }
        }
        public string OverallMean
        {
            get { return this._overallMean; }
            set
            {
                if (this._overallMean != value)
                {
                    this._overallMean = value;
                    OnPropertyChanged("OverallMean");
                }
            }
        }
        public decimal StandardDeviation
        {
            get
            {
                return this.measurement.StandardDeviation;
            }
            set
            {
                if (this.measurement.StandardDeviation != value)
                {
                    this.measurement.StandardDeviation = value;
                    OnPropertyChanged("StandardDeviation");
                }
            }
        }

        public decimal Min
        {
            get
            {
                return this.measurement.Min;
            }
            set
            {
                if (this.measurement.Min != value)
                {
                    this.measurement.Min = value;
                    OnPropertyChanged("Min");
                }
            }
        }
        public decimal Max
        {
            get
            {
                return this.measurement.Max;
            }
            set
            {
                if (this.measurement.Max != value)
                {
                    this.measurement.Max = value;
                    OnPropertyChanged("Max");
                }
            }
        }

        public decimal CoeffOfVariance
        {
            get { return this._coeffOfVariance; }
            set
            {
                if (this._coeffOfVariance != value)
                {
                    this._coeffOfVariance = value;
                    OnPropertyChanged("CoeffOfVariance");
                }
            }
        }

        public string AmbientTemp
        {
            get { return this._ambientTemp; }
            set
            {
                if (this._ambientTemp != value)
                {
                    this._ambientTemp = value;
                    OnPropertyChanged("AmbientTemp");
                }
            }
        }
        public string AmbientPressure
        {
            get { return this._ambientPressure; }
            set
            {
                if (this._ambientPressure != value)
                {
                    this._ambientPressure = value;
                    OnPropertyChanged("AmbientPressure");
                }
            }
        }
        public string AmbientHumidity
        {
            get { return this._ambientHumidity; }
            set
            {
                if (this._ambientHumidity != value)
                {
                    this._ambientHumidity = value;
                    OnPropertyChanged("AmbientHumidity");
                }
            }
        }

        public string ReportName
        {
            get
            {
                // Only the last path segment is shown, so a pathname ending in reports\r1.pdf
                // displays r1.pdf. The setter takes the full pathname but announces ReportName.
                return System.IO.Path.GetFileName(this.measurement.ReportPathname);
            }
            set
            {
                if (this.measurement.ReportPathname != value)
                {
                    this.measurement.ReportPathname = value;
                    OnPropertyChanged("ReportName");
                }
            }
        }

        public bool IsCommunicationError
        {
            // An empty or null message means there is no error; this property is derived and has
            // no field of its own.
            get { return !string.IsNullOrEmpty(CommunicationErrorMsg); }
        }
        public string CommunicationErrorMsg
        {
            get { return communicationErrorMsg; }
            set
            {
                if (this.communicationErrorMsg != value)
                {
                    this.communicationErrorMsg = value;
                    OnPropertyChanged("CommunicationErrorMsg");
                    // IsCommunicationError depends on the message, so both events are raised
                    // together.
                    OnPropertyChanged("IsCommunicationError");
                }
            }
        }

        #endregion

        protected void StartElapsedTimer()
        {
            // The tick count restarts on every start. The handler is attached only when the timer
            // is first created, so repeated starts never stack handlers.
            this.elapsedTimerTicks = 0;
            if (this.elapsedTimer == null)
            {
                this.elapsedTimer = new DispatcherTimer();
                this.elapsedTimer.Tick += (sender, e) => { this.OnElapsedTimerTick(); };
            }
            // A one-second interval makes each tick equal one elapsed second, which
            // OnElapsedTimerTick depends on.
            this.elapsedTimer.Interval = TimeSpan.FromSeconds(1);
            this.elapsedTimer.Start();
        }
        protected void StopElapsedTimer()
        {
            // This assumes StartElapsedTimer has already created the timer.
            this.elapsedTimer.Stop();
        }
        protected void OnElapsedTimerTick()
        {
            this.elapsedTimerTicks++;
            // The test uses the previous ElapsedTime, which StartElapsedTimer does not reset. With
            // a duration of 3, ticks 1 to 3 set 1 s, 2 s and 3 s, and the third tick then stops
            // the timer.
            if (this.ElapsedTime <= this.MeasurementDuration)
            {
                this.ElapsedTime = new TimeSpan(0, 0, this.elapsedTimerTicks);
            }
            // Stopping compares the raw tick count with the record's duration in seconds, not with
            // ElapsedTime.
            if (this.elapsedTimerTicks >= this.measurement.Duration)
            {
                elapsedTimer.Stop();
            }
        }

        #region IDataErrorInfo Members

        /// <summary>
        /// The object-level error text comes straight from the record.
        /// </summary>
        public string Error
        {
            get { return this.measurement.Error; }
        }

        public string this[string propertyName]
        {
            get
            {
                // Non-official records feed the general flags, and official records feed the
                // official flags.
                if (!this.measurement.IsOfficial)
                {
                    if (propertyName == "NumMeasurements")
                    {
                        // An empty or unparsable count returns before the model check, so its flag
                        // is cleared first; a count that parses sets it again from the model.
                        this.generalSetupProperties[propertyName] = false;
                        ValidateGeneralSetupProperties();
                        if (string.IsNullOrEmpty(numMeasurements))
                        {
                            // An empty count returns here with its flag already false, before the
                            // record is asked.
                            return Strings.T_Please_specify_the_number_of_measurements;
                        }
                        else
                        {
                            int nm;
                            if (!int.TryParse(numMeasurements, out nm))
                            {
                                // Text that does not parse returns here and never reaches the
                                // record's own check.
                                return Strings.T_Invalid;
                            }
                            // The parsed count is written before the record validates, so the
                            // record's check sees the current text.
                            this.measurement.NumMeasurements = nm;
                        }
                    }

                    // Verify general setup properties...
                    string error = this.measurement[propertyName];
                    // An empty or null message marks the property valid; the dictionary indexer
                    // adds the name if it is missing.
                    this.generalSetupProperties[propertyName] = string.IsNullOrEmpty(error);
                    ValidateGeneralSetupProperties();
                    // Asks WPF to re-evaluate command CanExecute states now that the validity
                    // flags may have changed.
                    CommandManager.InvalidateRequerySuggested();

                    return error;
                }
                else
                {
                    // Verify official setup properties...
                    string error = this.measurement[propertyName];
                    // Only the machine and engine fields seeded in the constructor update the
                    // official flags.
                    if (this.officialSetupProperties.ContainsKey(propertyName))
                    {
                        // A property with an error message clears its flag, which makes the
                        // official aggregate false.
                        this.officialSetupProperties[propertyName] = string.IsNullOrEmpty(error);
                        ValidateOfficialSetupProperties();
                    }
                    // Requery runs for every official property, even when no tracked flag changed.
                    CommandManager.InvalidateRequerySuggested();

                    return error;
                }
            }
        }

        void ValidateGeneralSetupProperties()
        {
            // A single false flag makes the aggregate false. For example, {MeasurementDuration:
            // true, NumMeasurements: false} gives false, and it stays false until that count
            // validates again.
            foreach (bool isValid in this.generalSetupProperties.Values)
            {
                if (!isValid)
                {
                    this.allGeneralSetupPropertiesValid = false;
                    return;
                }
            }

            this.allGeneralSetupPropertiesValid = true;
        }

        void ValidateOfficialSetupProperties()
        {
            // Applies the same rule to the five official fields: they must all be true for the
            // aggregate to be true.
            foreach (bool isValid in this.officialSetupProperties.Values)
            {
                if (!isValid)
                {
                    this.allOfficialSetupPropertiesValid = false;
                    return;
                }
            }
            this.allOfficialSetupPropertiesValid = true;
        }

        #endregion
    }
}
