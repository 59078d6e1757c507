/*
 * Describes the instrument the view models work with. The properties hold its identity, status,
 * error and calibration values. The methods are operations that report success as a Boolean, with
 * GetLastError there for the text after a failure. Two events carry real-time data packets and the
 * end of a run.
 */
using System;
using RALRITEC.Models;

namespace RALRITEC.Services
{
    /// <summary>
    /// An instrument the view models measure with: the real one over TCP, or a simulated one.
    /// </summary>
    public interface IMeasurementDataSource
    {
        string IpAddress { get; set; }
        int Port { get; set; }
        string Model { get; set; }
        string Serial { get; set; }
        string FirmwareVersion { get; set; }
        uint DeviceStatus { get; set; }
        uint DeviceErrors { get; set; }
        bool DeviceFound { get; set; }
        uint CalibrationStatus { get; set; }
        DateTime CalibrationDate { get; set; }
        string DeviceID { get; set; }
        int MaxMeasurementRecords { get; set; }

        event Action<SampleDataPacket> MeasurementDataArrived;
        event Action<bool> MeasurementComplete;

        /// <summary>
        /// SettingsViewModel passes true for doDeviceReset when the user connects. Other callers
        /// get false unless they ask.
        /// </summary>
        bool ConnectToDevice(string ipAddress, int port, bool doDeviceReset = false);
        void Disconnect();
        string GetLastError();
        string GetDeviceErrorString(uint errorCode, uint statusCode, char separator = '\r');
        bool EnablePumps(bool on = true);
        bool StartMeasurement(int dataRate, int duration, MeasurementMode mode);
        bool StopMeasurement(bool abort = false);
        bool ReadMeasurementRecord(uint recordIndex, out MeasurementRecord mRecord);
        bool DeleteMeasurementRecord(uint recordId);
        bool GetCalibrationStatus();
        bool GetDeviceStatus();
        bool ReadDiagnostics(out string diagnostics);
        bool GetNumberOfMeasurementRecords(out uint numRecords);
        /// <summary>
        /// SettingsViewModel calls this on a BackgroundWorker thread, not on the UI thread.
        /// </summary>
        bool ClearLoggedData();
    }
}
