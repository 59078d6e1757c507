using System.ComponentModel;

namespace RALRITEC.Models
{
    /// <summary>
    /// Official runs last 40 s at 10 readings a second; the instrument calls them QUICK, and any
    /// other run NORMAL.
    /// </summary>
    public enum MeasurementMode
    {
        Official,
        UnOfficial,
        QUICK = Official,
        NORMAL = UnOfficial
    }

    public enum MeasurementStatus
    {
        None,
        Undefined,
        Ready,
        InProgress,
        Complete,
        Errors
    }

    /// <summary>
    /// Shown through Strings.MeasurementResult_Pass, _Fail and _Invalid.
    /// </summary>
    [TypeConverter(typeof(MeasurementResultConverter))]
    public enum MeasurementResult
    {
        Pass,
        Fail,
        Invalid
    }

    /// <summary>
    /// UnInitialized must stay the default value: ApplicationMode resolves the mode while it holds it.
    /// </summary>
    public enum AppMode
    {
        UnInitialized,
        Normal,
        Conformance
    }

    public static class InstrumentStatus
    {
        /// <summary>
        /// The same bits as InstrumentStates. FIFO marks the real-time packet that completes a run;
        /// MASK holds the states reported as errors.
        /// </summary>
        public enum Errors : uint
        {
            FIFO = 0x1,
            WARMUP = InstrumentStates.WarmUp,
            CALIBRATION = InstrumentStates.CalibrationDue,
            MEMORY = InstrumentStates.MemoryFull,
            MASK = WARMUP | CALIBRATION | MEMORY
        }
    }

    /// <summary>
    /// Error bits of the diagnostics rows, the same bits as InstrumentErrors.
    /// </summary>
    public enum DeviceErrors : uint
    {
        NoError = 0,
        BypassFlowError = InstrumentErrors.BypassFlow,
        DilutionFlowError = InstrumentErrors.DilutionFlow,
        SampleFlowError = InstrumentErrors.CPCFlow,
        LaserCurrentError = InstrumentErrors.LaserPower,
        OpticsTemperatureError = InstrumentErrors.OpticsTemp,
        RatioError = InstrumentErrors.DilutionRatio,
        SaturatorTemperatureError = InstrumentErrors.SaturatorTemp,
        CondenserTemperatureError = InstrumentErrors.CondenserTemp,
        CatalyticStripperTemperatureError = InstrumentErrors.HeaterTemp
    }
}
