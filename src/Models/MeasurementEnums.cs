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
            WARMUP = 0x40,
            CALIBRATION = 0x400,
            MEMORY = 0x20000,
            MASK = WARMUP | CALIBRATION | MEMORY
        }
    }

    /// <summary>
    /// Error bits of the diagnostics rows, the same bits as InstrumentErrors.
    /// </summary>
    public enum DeviceErrors : uint
    {
        NoError = 0,
        BypassFlowError = 0x2,
        DilutionFlowError = 0x4,
        SampleFlowError = 0x8,
        LaserCurrentError = 0x20,
        OpticsTemperatureError = 0x200,
        RatioError = 0x800,
        SaturatorTemperatureError = 0x2000,
        CondenserTemperatureError = 0x4000,
        CatalyticStripperTemperatureError = 0x8000
    }
}
