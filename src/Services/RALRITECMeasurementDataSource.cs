/*
 * Drives a measuring instrument over a text command link: each request is a command word plus
 * CRLF, and each reply is plain text. DoCommand sends one request and waits for its reply under
 * deviceLock, and every query, setting and control method uses it. ConnectToDevice must run first,
 * because it reads the identity, calibration and status that the other methods report.
 * StartMeasurement configures and starts a run, then arms a one-shot timer; each tick reads a
 * batch of real-time packets, parses them and raises MeasurementDataArrived on the creating
 * thread's dispatcher. A run ends through StopMeasurement, through the instrument's FIFO status
 * bit, or through a failed read once the requested duration has passed; each of these raises
 * MeasurementComplete.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Threading;
using System.Text;
using System.Threading;
using RALRITEC.Models;
using RALRITEC.Properties;
using RALRITEC.Resources;
using GalaSoft.MvvmLight.Messaging;
using System.Timers;
using System.Diagnostics;

namespace RALRITEC.Services
{
    /// <summary>
    /// The RALRITECMeasurementDataSource Concrete Class.
    /// </summary>
    public class RALRITECMeasurementDataSource : IMeasurementDataSource
    {
        #region Constants

        /// <summary>
        /// Query command words, sent as text; DoCommand appends CRLF to each.
        /// </summary>
        private const string ReadModel = "RDMN";
        private const string ReadSerial = "RDSN";
        private const string ReadFirmwareVer = "RDBS";
        private const string ReadDiagData = "RMDIAGVERBOSE";
        private const string ReadDeviceStatus = "RMSTATUS";
        private const string ReadStatusAndErrors = "RMSEINT";
        private const string ReadAmbientPressure = "RMAMBP";
        private const string ReadAmbientTemp = "RMAMBT";
        private const string ReadAmbientRH = "RMAMBRH";
        private const string ReadCalDate = "RSCALDATE";
        private const string ReadDeviceID = "RSID";

        /// <summary>
        /// Control and stored-record commands; those taking an argument are sent as the word, a
        /// space and a decimal number, for example "DBDELRECORD 4".
        /// </summary>
        private const string EmptyFifo = "DOEMPTYFIFO";
        private const string StartSample = "MSTART";
        private const string StopSample = "MSTOP";
        private const string ReadRTData = "RDRTDATA";
        private const string ReadNumberOfRecords = "DBRDLEN";
        private const string ReadSampleRecordIndex = "DBRDRECORDI";
        private const string DeleteSampleRecord = "DBDELRECORD";
        private const string DeleteDatabase = "DBDELETE";

        /// <summary>
        /// Setting commands, each sent as the word, a space and a value, such as "WSPUMPSEN 1" to
        /// turn the pumps on and "WSPUMPSEN 0" to turn them off.
        /// </summary>
        private const string SetSampleDuration = "WSSDUR";
        private const string SetNumberOfSamples = "WSNOS";
        private const string SetDateTime = "WDDATETIME";
        private const string SetPumpsEnable = "WSPUMPSEN";
        private const string SetDataRate = "WSFDR";
        private const string SetTestType = "WSTESTTYPE";

        /// <summary>
        /// Serves both as the sleep step in ClearLoggedData and ZeroPressureTransducers and as the
        /// sample timer period after its first tick, in milliseconds.
        /// </summary>
        private const int TimerInterval = 1000;
        private const string CRLF = "\r\n";
        private const string CR = "\r";
        /// <summary>
        /// Fixed value returned by MaxMeasurementRecords.
        /// </summary>
        private const int maxMeasurementRecords = 1300;

        /// <summary>
        /// Ends each real-time packet; it includes CRLF, so EndsWith and IndexOf match only a
        /// complete final line.
        /// </summary>
        private const string EndData = "ENDDATA\r\n";
        private const int RecordHeaderLines = 12;

        /// <summary>
        /// These bits are cleared from every error word read from the instrument, in
        /// GetDeviceStatus and in both header parsers, before the word is stored.
        /// </summary>
        private const uint IgnoredDeviceErrors = InstrumentErrors.Ignored;

        #endregion

        #region Fields

        /// <summary>
        /// Link to the instrument; it holds the address, the port and the LastError text that
        /// GetLastError reports first.
        /// </summary>
        private DeviceCommunication device;
        /// <summary>
        /// One-shot timer that drives real-time reads; it is null whenever StopSampleTimer has run.
        /// </summary>
        private System.Timers.Timer sampleTimer;
        /// <summary>
        /// Counts timer ticks since StartMeasurement; once it reaches sampleLength, the next failed
        /// read ends the run.
        /// </summary>
        private int elapsedTimer;
        /// <summary>
        /// Guards isSampling, and StopMeasurement also stops the timer under it, so the restart
        /// check at the end of a tick never races with a stop.
        /// </summary>
        private readonly object samplingLock = new object();
        /// <summary>
        /// Held for each command and its reply so that replies are never interleaved between
        /// threads.
        /// </summary>
        private readonly object deviceLock = new object();
        private bool isSampling;
        /// <summary>
        /// Duration passed to StartMeasurement, compared against timer ticks rather than clock
        /// time.
        /// </summary>
        private int sampleLength;
        /// <summary>
        /// Dispatcher of the thread that built this object; every event is raised through its
        /// Invoke, which blocks the raising thread until the handlers have run.
        /// </summary>
        private Dispatcher dispatcher;
        /// <summary>
        /// Consecutive failed real-time reads, reset at StartMeasurement and after each successful
        /// read.
        /// </summary>
        private int realTimeCommErrors = 0;

        #endregion

        #region Constructors

        /// <summary>
        /// Connects at once on port 3602, using the address held by the new DeviceCommunication,
        /// and runs the pump off/on cycle; build it on the thread that should receive events.
        /// </summary>
        public RALRITECMeasurementDataSource()
        {
            // Wired before connecting, because ConnectToDevice can raise this event through
            // SetDeviceStatus.
            this.SendDeviceMessage += DoSendDeviceMessage;
            this.dispatcher = Dispatcher.CurrentDispatcher;
            this.device = new DeviceCommunication();
            this.ConnectToDevice(this.IpAddress, 3602, true);
        }

        /// <summary>
        /// Same as the default constructor, but with an explicit address and port; it also runs the
        /// pump off/on cycle.
        /// </summary>
        public RALRITECMeasurementDataSource(string ipAddress, int port)
        {
            this.SendDeviceMessage += DoSendDeviceMessage;
            this.dispatcher = Dispatcher.CurrentDispatcher;
            this.device = new DeviceCommunication();
            this.ConnectToDevice(ipAddress, port, true);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Sends the status text to any subscriber on the MVVM Light default messenger, wrapped in
        /// a DeviceErrorMessage.
        /// </summary>
        private void DoSendDeviceMessage(string statusMsg)
        {
            DeviceErrorMessage message = new DeviceErrorMessage(statusMsg);
            Messenger.Default.Send<DeviceErrorMessage>(message);
        }

        /// <summary>
        /// Stores the words and announces them only when either one changes, so polls with
        /// identical values stay silent; for example, stored 0,0 followed by a poll of 0,0 sends
        /// nothing, while a poll of 4,0 sends the text for status 4.
        /// </summary>
        private void SetDeviceStatus(uint statusCode, uint errorCode)
        {
            if ((this.DeviceStatus != statusCode) ||
                (this.DeviceErrors != errorCode))
            {
                this.DeviceStatus = statusCode;
                this.DeviceErrors = errorCode;

                // display error status
                string res = this.GetDeviceErrorString(errorCode, statusCode);
                if (this.SendDeviceMessage != null)
                {
                    // Invoke is synchronous, so a caller on the timer thread waits here until the
                    // dispatcher thread has handled the message.
                    this.dispatcher.Invoke(this.SendDeviceMessage, res);
                }
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Gets the device status.
        /// </summary>
        /// <returns></returns>
        public bool GetDeviceStatus()
        {
            string response;
            bool status = false;
            // The reply is "status,errors" as unsigned decimals, for example "5,0". A failed
            // command returns false and leaves DoCommand's LastError. A reply with fewer than two
            // fields sets a generic LastError. A reply whose numbers don't parse returns false and
            // sets no LastError.
            if (this.DoCommand(ReadStatusAndErrors, out response))
            {
                uint st = 0, err = 0;
                string[] statusBits = response.Split(',');
                if (statusBits.Length >= 2)
                {
                    status = uint.TryParse(statusBits[0], out st) && uint.TryParse(statusBits[1], out err);
                    if (status)
                    {
                        // Ignored error bits are cleared before comparison, so they never trigger
                        // a message.
                        err &= ~IgnoredDeviceErrors;
                        // The stored status replaces the old one, with the calibration bit ORed
                        // in; errors are stored as 0 when the DeviceErrorsEnable setting is off.
                        this.SetDeviceStatus(st | this.CalibrationStatus, Settings.Default.DeviceErrorsEnable ? err : 0);
                    }
                }
                else
                {
                    this.device.LastError = Strings.T_Command_failed;
                }
            }
            return status;
        }

        /// <summary>
        /// Receives device status messages.
        /// </summary>
        /// <returns></returns>
        public string GetLastError()
        {
            // Link and command errors take precedence; otherwise the text is built from stored
            // errors or from any status bit in the Errors mask; otherwise the result is empty.
            if (!string.IsNullOrEmpty(this.device.LastError))
                return this.device.LastError;
            else if (this.DeviceErrors != 0 || (this.DeviceStatus & (uint)InstrumentStatus.Errors.MASK) > 0)
                return this.GetDeviceErrorString(this.DeviceErrors, this.DeviceStatus);

            return string.Empty;
        }

        /// <summary>
        /// Connects to device.
        /// </summary>
        /// <param name="ipAddress">The i p_ address.</param>
        /// <param name="port">The port.</param>
        /// <returns></returns>
        public bool ConnectToDevice(string ipAddress, int port, bool doDeviceReset = false)
        {
            // Identity, calibration and status are cleared before connecting, so a failed
            // connection leaves no stale values and DeviceFound stays false.
            this.device.IpAddress = ipAddress;
            this.device.Port = port;
            this.DeviceFound = false;
            this.Model = string.Empty;
            this.Serial = string.Empty;
            this.FirmwareVersion = string.Empty;
            this.CalibrationStatus = 0;
            this.CalibrationDate = DateTime.MinValue;
            this.DeviceID = string.Empty;
            // This raises a message only if the previous status or error word was nonzero.
            this.SetDeviceStatus(0, 0);

            // The old link is closed before every connect, so calling this on a live connection
            // reconnects it.
            this.Disconnect();
            if (this.device.Connect())
            {
                string response;
                // Any run still going on the instrument is stopped and its queued data emptied
                // before the identity queries; the results of both commands are ignored.
                this.DoCommand(StopSample, out response);
                this.DoCommand(EmptyFifo, out response);

                // Success depends only on the model, serial and firmware reads; a connection that
                // answers none of them still counts as not found.
                this.DeviceFound = this.GetDeviceProperties();
                if (this.DeviceFound)
                {
                    // Calibration is read before GetDeviceStatus, which ORs CalibrationStatus into
                    // the stored status.
                    this.GetCalibrationStatus();
                    if (doDeviceReset)
                        this.ZeroPressureTransducers();
                    this.GetDeviceStatus();
                }
            }
            return this.DeviceFound;
        }

        /// <summary>
        /// Disconnects from device.
        /// </summary>
        public void Disconnect()
        {
            this.device.Disconnect();
        }

        /// <summary>
        /// Starts the measurement.
        /// </summary>
        /// <param name="dataRate">The data rate.</param>
        /// <param name="duration">The duration.</param>
        /// <param name="mode">The mode.</param>
        /// <returns></returns>
        public bool StartMeasurement(int dataRate, int duration, MeasurementMode mode)
        {
            // Steps run in a fixed order: stop (the only retried command), empty the FIFO, read
            // status, enable the pumps, set the rate, set the clock, set one sample, set the
            // duration, set the test type, start. A failure at a checked step returns false before
            // the start command is sent; the results of the FIFO, clock and test-type commands are
            // not checked.
            string response, command;

            // Reset the sampling flag
            lock (this.samplingLock)
            {
                this.isSampling = false;
            }

            // The counters are reset before the timer can tick, so the duration check starts from
            // zero.
            this.elapsedTimer = 0;
            this.realTimeCommErrors = 0;
            this.sampleLength = duration;

            // Stop any running measurement
            if (!this.DoCommand(StopSample, out response, true))
                return false;

            // Empty the fifo
            this.DoCommand(EmptyFifo, out response);

            // Read the status register
            if (!this.GetDeviceStatus())
            return false;

            // Enable the pumps
            command = string.Format("{0} 1", SetPumpsEnable);
            if (!this.DoCommand(command, out response))
                return false;

            // Attempt to set the dataRate
            int r = (dataRate == 10) ? 1 : 0;

            command = string.Format("{0} {1}", SetDataRate, r);
            if (!this.DoCommand(command, out response))
                return false;

            // The en-US culture fixes slashes and colons whatever the PC's culture is, giving the
            // layout month/day/year, comma, 24-hour time.
            CultureInfo ci = new CultureInfo("en-US");
            // Each run always requests exactly one sample.
            string cmdNumSamples = string.Format("{0} {1}", SetNumberOfSamples, 1);
            string cmdSampleDuration = string.Format("{0} {1}", SetSampleDuration, duration);
            string cmdSetDateTime = string.Format("{0} {1}", SetDateTime, DateTime.Now.ToString("MM/dd/yyyy, HH:mm:ss", ci));
            this.DoCommand(cmdSetDateTime, out response);

            // Now set remaining run parameters
            if (this.DoCommand(cmdNumSamples, out response) && this.DoCommand(cmdSampleDuration, out response))
            {
                // Set the test type
                int testMetric = (mode == MeasurementMode.QUICK) ? 1 : 2;
                this.SetTestMetric(testMetric);

                // Start the measurement
                if (this.DoCommand(StartSample, out response))
                {
                    lock (this.samplingLock)
                    {
                        this.isSampling = true;
                    }
                    // The timer starts only after isSampling is true, so its first tick, 1200 ms
                    // later, proceeds to read data.
                    this.StartSampleTimer();
                }
            }

            // This is true only when the start command was accepted and the timer was armed.
            return this.isSampling;
        }

        /// <summary>
        /// Stops the measurement.
        /// </summary>
        /// <returns></returns>
        public bool StopMeasurement(bool abort = false)
        {
            // Sampling ends with the timer, so a tick already running doesn't restart it.
            lock (this.samplingLock)
            {
                this.isSampling = false;
                this.StopSampleTimer();
            }
            // Stop is sent without retry at most twice in all, and ok reflects only the last
            // attempt.
            bool ok = true;
            string response;
            if (!this.DoCommand(StopSample, out response))
            {
                // If an attempt to stop a failed stop it crashes the RALRITEC. SO just
                // try the stop command once more. if it still fails there's nothing
                // more to do.
                ok = this.DoCommand(StopSample, out response);
            }
            // The test type is reset to 0 whether or not the stop succeeded.
            this.SetTestMetric(0);
            if (this.MeasurementComplete != null)
            {
                // The argument is !abort: a normal stop reports true and an abort reports false.
                // The timer's time-out path reports false and the FIFO path reports true.
                this.dispatcher.Invoke(this.MeasurementComplete, !abort);
            }

            lock (this.samplingLock)
            {
                this.isSampling = false;
            }

            return ok;
        }

        /// <summary>
        /// Reads the diagnostics.
        /// </summary>
        /// <param name="diagnostics">The diagnostics.</param>
        /// <returns></returns>
        public bool ReadDiagnostics(out string diagnostics)
        {
            // The diagnostic reply is returned as text, with no parsing.
            diagnostics = string.Empty;
            return this.DoCommand(ReadDiagData, out diagnostics);
        }

        /// <summary>
        /// Deletes the measurement record.
        /// </summary>
        /// <param name="recordId">The record id.</param>
        /// <returns></returns>
        public bool DeleteMeasurementRecord(uint recordId)
        {
            // The record id is sent as a decimal; apart from DoCommand's ERROR test, the reply is
            // not checked.
            string command = string.Format("{0} {1}", DeleteSampleRecord, recordId);
            string response;
            return this.DoCommand(command, out response);
        }

        /// <summary>
        /// Gets the number of measurement records.
        /// </summary>
        /// <param name="numRecords">The num records.</param>
        /// <returns></returns>
        public bool GetNumberOfMeasurementRecords(out uint numRecords)
        {
            numRecords = 0;
            string retStr;
            // This returns true whenever the command succeeds, even if the reply is not a number;
            // numRecords then stays 0.
            if (this.DoCommand(ReadNumberOfRecords, out retStr))
            {
                uint.TryParse(retStr, out numRecords);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Enables the pumps.
        /// </summary>
        /// <param name="on">if set to <c>true</c> [on].</param>
        /// <returns></returns>
        public bool EnablePumps(bool on = true)
        {
            string response;
            // Sends "WSPUMPSEN 1" or "WSPUMPSEN 0"; the result mirrors DoCommand.
            string command = string.Format("{0} {1}", SetPumpsEnable, on ? 1 : 0);
            if (this.DoCommand(command, out response))
                return true;

            return false;
        }

        /// <summary>
        /// Reads the measurement record.
        /// </summary>
        /// <param name="recordIndex">Index of the record.</param>
        /// <param name="mRecord">The m record.</param>
        /// <returns></returns>
        public bool ReadMeasurementRecord(uint recordIndex, out MeasurementRecord mRecord)
        {
            // Index 0 is rejected before any command is sent and without setting LastError.
            mRecord = null;
            if (recordIndex == 0)
                return false;

            string response;
            string command = string.Format("{0} {1}", ReadSampleRecordIndex, recordIndex);
            bool responseOk = false;
            bool ready = false;

            if (this.DoCommand(command, out response))
            {
                // The header runs through the "N=" line; its length slices off the rest of the
                // first reply, which begins with that line's CRLF.
                string header = this.GetHeader(response);
                int numChars = header.Length;
                mRecord = this.ParseRecordHeader(header);
                if (mRecord != null)
                {
                    // The array is sized from the header's N= count before any values arrive.
                    mRecord.ConcentrationData = new float[mRecord.NumValues];
                    List<float> concrecs = new List<float>();
                    StringBuilder stringBuffer = new StringBuilder(response.Substring(numChars));
                    while (!ready)
                    {
                        // When a complete line is buffered, parse it
                        if (stringBuffer.ToString().EndsWith(CRLF))
                        {
                            List<float> concrecords = this.ParseRecordData(stringBuffer.ToString());
                            if (concrecords.Count > 0)
                                concrecs.AddRange(concrecords);
                            stringBuffer.Remove(0, stringBuffer.Length);
                        }

                        // The loop keeps receiving until at least NumValues values have been
                        // collected; each receive waits with a 2000 timeout.
                        if (concrecs.Count < mRecord.NumValues)
                        {
                            // A zero or negative byte count ends the loop with whatever has been
                            // collected so far.
                            if (this.device.Receive(out response, 2000) <= 0)
                            {
                                // timed out or connection lost
                                ready = true;
                            }
                            else
                            {
                                stringBuffer.Append(response);
                            }
                        }
                        else
                        {
                            ready = true;
                        }
                        numChars = 0;
                    }

                    // Now copy concentration values to record.
                    if (concrecs.Count == mRecord.NumValues)
                    {
                        Array.Copy(concrecs.ToArray(), mRecord.ConcentrationData, mRecord.NumValues);
                        mRecord.MeasurementStatus = MeasurementStatus.Complete;
                        responseOk = true;
                    }
                }
            }

            // Every failure path ends with this generic text, replacing the more specific text
            // DoCommand may have set.
            if (!responseOk)
            {
                this.device.LastError = Strings.T_Command_failed;
            }

            return responseOk;
        }

        /// <summary>
        /// Clears the logged data.
        /// </summary>
        /// <returns></returns>
        public bool ClearLoggedData()
        {
            // Sends with Send and polls with Receive directly rather than through DoCommand, so
            // the exchange takes no deviceLock and gets no automatic retry.
            string response;
            bool ret = false;
            string command = string.Concat(DeleteDatabase, CRLF);
            bool ready = false;
            int loops = 0;
            // Only empty receives count toward the 30-poll limit; replies containing neither ERROR
            // nor OK keep the loop going without counting.
            int maxloops = 30;
            if (this.device.Send(command))
            {
                while (!ready)
                {
                    // Each poll first sleeps one TimerInterval, so even an immediate OK takes at
                    // least a second.
                    Thread.Sleep(TimerInterval);
                    if (this.device.Receive(out response, 2000) > 0)
                    {
                        // ERROR is tested before OK, so a reply containing both counts as a
                        // failure.
                        if (response.Contains("ERROR"))
                        {
                            this.device.LastError = string.Format("{0} ({1})", Strings.T_Command_failed, command);
                            ready = true;
                        }
                        else if (response.Contains("OK"))
                        {
                            ready = true;
                            ret = true;
                        }
                    }
                    else
                    {
                        loops++;
                    }
                    if (loops >= maxloops)
                        ready = true;
                }
            }
            // The trace records the result and how many polls came back empty.
            System.Diagnostics.Trace.WriteLine("ClearLoggedData(): result = " + ret.ToString() + ", retries = " + loops.ToString());
            return ret;
        }

        /// <summary>
        /// Sets the test metric.
        /// </summary>
        /// <param name="testType">Type of the test.</param>
        private void SetTestMetric(int testType)
        {
            string response;
            // The reply is ignored; value 0 is sent on every path that ends a run.
            string command = string.Format("{0} {1}", SetTestType, testType);
            this.DoCommand(command, out response);
        }

        /// <summary>
        /// Does the command.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="response">The response.</param>
        /// <returns></returns>
        private bool DoCommand(string command, out string response, bool retry = false)
        {
            // Shared by every command in the class: it clears LastError, sends the command plus
            // CRLF and waits for the reply, optionally retrying.
            bool ret = true;
            response = string.Empty;
            // LastError is cleared on every call, so it always describes only the latest command.
            this.device.LastError = string.Empty;

            string cmdLF = command + CRLF;
            bool ready = false;
            int retryCount = 0;
            // One command and its reply at a time: the sample timer and the UI thread share the
            // link.
            lock (this.deviceLock)
            {
                while (!ready)
                {
                    // A reply containing ERROR anywhere is a failure even when the exchange itself
                    // worked, and LastError then names the command.
                    if ((ret = this.device.SendAndReceive(cmdLF, out response, 2000)) && response.Contains("ERROR"))
                    {
                        this.device.LastError = string.Format("{0} ({1})", Strings.T_Command_failed, cmdLF);
                        ret = false;
                    }

                    // Without retry there is one attempt. With retry, the first failure makes
                    // retryCount 1 and loops again, and the second makes it 2 and stops, so there
                    // are at most two attempts.
                    ready = ret;
                    if (!ret)
                    {
                        if (!retry)
                        {
                            ready = true;
                        }
                        else if (++retryCount >= 2)
                        {
                            ready = true;
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Reads the measurement value.
        /// </summary>
        /// <param name="cmd">The command.</param>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        private bool ReadMeasurementValue(string cmd, out float value)
        {
            // Parses the reply with the invariant culture, so "1,013.25" reads as 1013.25 and a
            // comma is never taken as the decimal point; on failure the value stays 0 and the
            // result is false.
            value = 0;
            string response;

            bool ret = false;
            if (this.DoCommand(cmd, out response))
            {
                double val = 0;
                const NumberStyles numberStyles = NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite
                                  | NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingSign
                                  | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands
                                  | NumberStyles.AllowExponent;
                if (double.TryParse(response, numberStyles, CultureInfo.InvariantCulture, out val))
                {
                    // The double is narrowed to float, which can drop precision beyond about seven
                    // digits.
                    value = Convert.ToSingle(val);
                    ret = true;
                }
            }
            return ret;
        }

        /// <summary>
        /// Reads the status.
        /// </summary>
        /// <param name="status">The status.</param>
        /// <returns></returns>
        private bool ReadStatus(out uint status)
        {
            string response;
            bool ret = false;
            status = 0;
            // The reply must be a plain unsigned decimal; anything else returns false with status
            // 0.
            if (this.DoCommand(ReadDeviceStatus, out response) && uint.TryParse(response, out status))
            {
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// Zeros the pressure transducers.
        /// </summary>
        /// <returns></returns>
        private bool ZeroPressureTransducers()
        {
            // Turns the pumps off, waits 2000 ms, turns them back on and waits another
            // TimerInterval, blocking for about three seconds.
            string response;
            bool ret = false;

            // Disable the pumps
            string command = string.Format("{0} 0", SetPumpsEnable);
            if (this.DoCommand(command, out response))
            {
                Thread.Sleep(2000);
                command = string.Format("{0} 1", SetPumpsEnable);
                // This is true only if both commands succeed; if the first fails, this method
                // never re-enables the pumps.
                ret = this.DoCommand(command, out response);
                Thread.Sleep(TimerInterval);
            }
            return ret;
        }

        /// <summary>
        /// Starts the sample timer.
        /// </summary>
        private void StartSampleTimer()
        {
            // The timer is created lazily, with a 1200 ms first interval and AutoReset off, so
            // each tick fires once and the handler must restart it.
            if (this.sampleTimer == null)
            {
                this.sampleTimer = new System.Timers.Timer(1200);
                this.sampleTimer.Elapsed += this.OnSampleTimerElapsed;
                this.sampleTimer.AutoReset = false;
            }
            this.sampleTimer.Start();
        }

        /// <summary>
        /// Stops the sample timer.
        /// </summary>
        private void StopSampleTimer()
        {
            if (this.sampleTimer != null)
            {
                // The timer is disposed and nulled so that the next StartSampleTimer builds a
                // fresh one.
                this.sampleTimer.Stop();
                this.sampleTimer.Dispose();
                this.sampleTimer = null;
            }
        }

        /// <summary>
        /// Called when [sample timer elapsed].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void OnSampleTimerElapsed(object sender, System.EventArgs e)
        {
            ((System.Timers.Timer)sender).Stop();

            // Count elapsed time
            ++this.elapsedTimer;

            // Get sample records
            if (this.isSampling)
            {
                // Each tick reads one batch. A run ends on time only in this failure branch, once
                // elapsedTimer has reached sampleLength; for example, with a duration of 60 the
                // earliest end is a failed read at tick 60, about 60.2 seconds after the start.
                if (!this.ReadRealTimeData())
                {
                    // A packet carrying only CommunicationError is delivered, so listeners also
                    // see missed reads.
                    SampleDataPacket mp = new SampleDataPacket();
                    this.device.LastError = Strings.T_No_response_from_instrument;
                    mp.CommunicationError = this.device.LastError;
                    ++this.realTimeCommErrors;
                    if (this.MeasurementDataArrived != null)
                    {
                        this.dispatcher.Invoke(this.MeasurementDataArrived, mp);
                    }
                    if (this.elapsedTimer >= this.sampleLength)
                    {
                        // End of sampling time - stop sampling
                        this.SetTestMetric(0);
                        if (this.MeasurementComplete != null)
                        {
                            // Completion by time reports false, unlike the FIFO path in
                            // ReadRealTimeData, which reports true.
                            this.dispatcher.Invoke(this.MeasurementComplete, false);
                        }
                        lock (this.samplingLock)
                        {
                            this.isSampling = false;
                        }
                    }
                }
                else
                {
                    this.realTimeCommErrors = 0;
                }
            }

            // The restart happens under samplingLock, pairing with StopMeasurement, which clears
            // the flag and disposes the timer under the same lock.
            lock (this.samplingLock)
            {
                if (this.isSampling)
                {
                    // After the 1200 ms first tick, the timer runs at 1000 ms intervals.
                    this.sampleTimer.Interval = TimerInterval;
                    this.sampleTimer.Start();
                }
            }
        }

        /// <summary>
        /// Reads the real time data.
        /// </summary>
        /// <returns></returns>
        private bool ReadRealTimeData()
        {
            // Reads one batch that may hold several packets, raises MeasurementDataArrived for
            // each parsed packet, merges status bits and ends the run if the FIFO bit is set; it
            // returns true if at least one packet parsed.
            SampleDataPacket s = null;
            string response;
            StringBuilder stringBuffer = new StringBuilder();
            bool ready = false;
            // The whole reply is read before another command can use the link.
            lock (this.deviceLock)
            {
                // DoCommand takes deviceLock again on the same thread; Monitor locks are
                // reentrant, so the lock stays held through the follow-up receives below.
                if (!this.DoCommand(ReadRTData, out response))
                {
                    return false;
                }

                stringBuffer.Append(response);

                // First complete the packet read
                while (!ready)
                {
                    // Reading stops once the buffer ends with ENDDATA and CRLF, which may cover
                    // several packets.
                    if (stringBuffer.ToString().EndsWith(EndData))
                    {
                        ready = true;
                    }
                    else if (this.device.Receive(out response, 2000) <= 0)
                    {
                        // On a timeout the partial data is discarded, so the batch counts as a
                        // failed read.
                        ready = true;
                        stringBuffer.Remove(0, stringBuffer.Length);
                    }
                    else
                    {
                        stringBuffer.Append(response);
                    }
                }
            }

            if (stringBuffer.Length == 0)
            {
                Trace.WriteLine("!!!ReadRealTimeData() - buffer length is 0 - return false.");
                return false;
            }
            // Parse records in buffer
            ready = false;
            bool ret = false;
            bool stopSampling = false;

            while (!ready)
            {
                // GetPacket cuts off the first complete packet, or returns empty if there is none.
                string pktBuffer = this.GetPacket(stringBuffer);
                int numChars = pktBuffer.Length;

                if ((s = this.ParseRealTimeData(pktBuffer)) != null)
                {
                    if (this.MeasurementDataArrived != null)
                    {
                        this.dispatcher.Invoke(this.MeasurementDataArrived, s);
                    }
                    // Status and error bits are ORed into the stored words, so they accumulate
                    // across packets until GetDeviceStatus or ConnectToDevice replaces them; for
                    // example, stored status 4 plus packet status 8 becomes 12.
                    this.SetDeviceStatus(
                        this.DeviceStatus | s.DeviceStatus | this.CalibrationStatus,
                        this.DeviceErrors | s.DeviceErrors);

                    // The FIFO status bit ends the run after the whole batch is processed.
                    if ((s.DeviceStatus & (uint)InstrumentStatus.Errors.FIFO) > 0)
                        stopSampling = true;
                    ret = true;
                }
                else
                {
                    // An unparseable packet drops the rest of the buffer, so any later packets in
                    // the batch are lost.
                    numChars = stringBuffer.Length;
                }
                stringBuffer.Remove(0, numChars);
                if (stringBuffer.Length == 0)
                    ready = true;
            }

            // Send message to stop sampling
            if (stopSampling)
            {
                // The flag is cleared under the lock so the tick that called this does not restart
                // the timer; completion reports true.
                lock (this.samplingLock)
                {
                    this.isSampling = false;
                }
                this.SetTestMetric(0);
                if (this.MeasurementComplete != null)
                {
                    this.dispatcher.Invoke(this.MeasurementComplete, true);
                }
            }
            return ret;
        }

        /// <summary>
        /// Parses the real time data.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        /// <returns></returns>
        private SampleDataPacket ParseRealTimeData(string pktBuffer)
        {
            // Make sure buffer contains header and that the expected number
            // of measurement values is present.
            string header = this.GetHeader(pktBuffer);
            // Header fields come from ParseRealTimeHeader; the data after the header must begin
            // with a time index before its first comma.
            SampleDataPacket mPack = this.ParseRealTimeHeader(header);
            int numChars = header.Length;

            if (numChars > 0)
            {
                if (pktBuffer[numChars].ToString() == CRLF)
                {
                    numChars += 1;
                }
            }

            // Data is parsed only when the header gives a positive count; a packet without a count
            // is returned as is, with no data.
            if (mPack != null && mPack.Count > 0)
            {
                StringBuilder dataBuffer = new StringBuilder(pktBuffer.Substring(numChars));
                int index = 0;
                int timeIndex = 0;
                // The text before the first comma becomes TimeIndex; the whole data region then
                // goes to ParseRecordData, which skips the ENDDATA line because it has no comma.
                index = dataBuffer.ToString().IndexOf(',');
                if (index > 0 && int.TryParse(dataBuffer.ToString().Substring(0, index), out timeIndex))
                {
                    mPack.TimeIndex = timeIndex;
                    List<float> concreadings = this.ParseRecordData(dataBuffer.ToString());
                    mPack.ConcentrationData.AddRange(concreadings);
                    // A received count that differs from the expected count is only traced, not
                    // rejected.
                    Trace.WriteLine(String.Concat("ParseRealTimeData():Expected = ", mPack.Count, ", recvd = ", mPack.ConcentrationData.Count));
                }
                else
                {
                    // If the time index is unreadable, the whole packet is discarded.
                    mPack = null;
                }
            }

            return mPack;
        }

        /// <summary>
        /// Returns the first packet, including its ENDDATA and CRLF; a terminator at position 0 or
        /// none at all gives an empty string.
        /// </summary>
        private string GetPacket(StringBuilder buffer)
        {
            string pkt = string.Empty;
            int index = buffer.ToString().IndexOf(EndData);
            if (index > 0)
            {
                // Got one - copy the packet
                try
                {
                    pkt = buffer.ToString().Substring(0, index + EndData.Length);
                }
                catch (Exception)
                {
                    pkt = string.Empty;
                }
            }
            return pkt;
        }

        /// <summary>
        /// Parses the real time header.
        /// </summary>
        /// <param name="header">The header.</param>
        /// <param name="mPack">The m pack.</param>
        private SampleDataPacket ParseRealTimeHeader(string header)
        {
            // Reads six lines: record id, error word, status word,
            // "pressure,temperature,humidity", rate flag, and "N=count"; fewer lines return null.
            if (string.IsNullOrEmpty(header))
                return null;

            string[] fields = { CR, CRLF };
            string[] headers = header.Split(fields, StringSplitOptions.None);
            int numHeaderFields = headers.Length;
            if (numHeaderFields < 6)
            {
                return null;
            }

            SampleDataPacket mPack = new SampleDataPacket();

            // record ID is first
            uint recordId;
            if (uint.TryParse(headers[0], out recordId))
            {
                mPack.RecordId = recordId;
            }

            uint errors = 0;
            // The error word is read only when the DeviceErrorsEnable setting is on, and ignored
            // bits are cleared.
            if (Settings.Default.DeviceErrorsEnable && uint.TryParse(headers[1], out errors))
            {
                mPack.DeviceErrors = errors = errors & ~IgnoredDeviceErrors;
            }

            if (uint.TryParse(headers[2], out errors))
            {
                mPack.DeviceStatus = errors;
            }

            string[] statusFields = headers[3].Split(',');
            NumberStyles numberStyles = NumberStyles.Number;

            // An ambient value that fails to parse is stored as 0, since TryParse outputs 0 on
            // failure.
            if (statusFields.Length >= 3)
            {
                double amb = 0;
                double.TryParse(statusFields[0], numberStyles, CultureInfo.InvariantCulture, out amb);
                mPack.AmbientPressure = Convert.ToSingle(amb);
                double.TryParse(statusFields[1], numberStyles, CultureInfo.InvariantCulture, out amb);
                mPack.AmbientTemperature = Convert.ToSingle(amb);
                double.TryParse(statusFields[2], numberStyles, CultureInfo.InvariantCulture, out amb);
                mPack.AmbientHumidity = Convert.ToSingle(amb);
            }

            int dRate;
            if (int.TryParse(headers[4], out dRate))
            {
                // Flag 1 means a rate of 10; any other number means 1.
                mPack.DataRate = (dRate == 1) ? 10 : 1;
            }

            int count = 0;
            // The count follows the "="; for example, "N=25" gives Count 25.
            statusFields = headers[5].Split('=');
            if (statusFields.Length >= 2 && int.TryParse(statusFields[1], out count))
            {
                mPack.Count = count;
            }
            else
            {
                // Without a readable count the packet is still returned, carrying this error text.
                mPack.CommunicationError = Strings.T_Invalid_data_response;
            }

            return mPack;
        }

        private string GetHeader(string buffer)
        {
            string hdr = string.Empty;
            // The header runs from the start of the buffer through the "N=" line, excluding that
            // line's CRLF. If "N=" or that CRLF is not found, or "N=" is at position 0, the result
            // is an empty header.
            int index = buffer.IndexOf("N=");
            if (index > 0)
            {
                // Found the header - copy the record
                int endIndex = buffer.IndexOf(CRLF, index);
                if (endIndex > 0)
                    hdr = buffer.Substring(0, endIndex);
            }
            return hdr;
        }

        /// <summary>
        /// Parses the record header.
        /// </summary>
        /// <param name="header">The header.</param>
        /// <param name="mRecord">The m record.</param>
        /// <returns></returns>
        private MeasurementRecord ParseRecordHeader(string header)
        {
            // Any malformed required line returns null, which makes ReadMeasurementRecord fail.
            if (string.IsNullOrEmpty(header))
                return null;

            string[] fields = { CRLF };
            // Empty entries are removed, so blank lines do not shift the twelve fixed positions.
            string[] headers = header.Split(fields, StringSplitOptions.RemoveEmptyEntries);
            int numHeaderFields = headers.Length;
            if (numHeaderFields < RecordHeaderLines)
            {
                return null;
            }

            MeasurementRecord mRecord = new MeasurementRecord();

            // record ID is first
            uint recordId = 0;
            // An unparseable record id leaves the default value but does not reject the record.
            if (uint.TryParse(headers[0], out recordId))
            {
                mRecord.RecordId = recordId;
            }

            string[] statusFields = headers[1].Split(',');
            if (statusFields.Length >= 2)
            {
                if (uint.TryParse(statusFields[0], out recordId))
                {
                    mRecord.SampleId = recordId;
                }
                if (uint.TryParse(statusFields[1], out recordId))
                {
                    mRecord.DataId = recordId;
                }
            }
            else
            {
                return null;
            }

            DateTime dt;
            CultureInfo ci = new CultureInfo("en-US");
            // Both dates must match "MM/dd/yyyy HH:mm:ss" exactly, with a space and no comma
            // between the date and the time.
            if (DateTime.TryParseExact(headers[2], "MM/dd/yyyy HH:mm:ss", ci, DateTimeStyles.None, out dt))
            {
                mRecord.StartTime = dt;
            }
            else
            {
                return null;
            }
            if (DateTime.TryParseExact(headers[3], "MM/dd/yyyy HH:mm:ss", ci, DateTimeStyles.None, out dt))
            {
                mRecord.CalDate = dt;
            }
            else
            {
                return null;
            }

            // The firmware text is stored verbatim.
            mRecord.FirmwareVersion = headers[4];

            double amb = 0;
            NumberStyles numberStyles = NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite
                                          | NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingSign
                                          | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands
                                          | NumberStyles.AllowExponent;
            if (double.TryParse(headers[5], numberStyles, CultureInfo.InvariantCulture, out amb))
            {
                mRecord.AmbientPressure = Convert.ToSingle(amb);
            }
            else
            {
                return null;
            }
            if (double.TryParse(headers[6], numberStyles, CultureInfo.InvariantCulture, out amb))
            {
                mRecord.AmbientTemperature = Convert.ToSingle(amb);
            }
            else
            {
                return null;
            }
            if (double.TryParse(headers[7], numberStyles, CultureInfo.InvariantCulture, out amb))
            {
                mRecord.AmbientHumidity = Convert.ToSingle(amb);
            }
            else
            {
                return null;
            }
            if (double.TryParse(headers[8], numberStyles, CultureInfo.InvariantCulture, out amb))
            {
                // The duration is floored, so 59.7 becomes 59.
                mRecord.Duration = (int)Math.Floor(amb);
            }
            else
            {
                return null;
            }

            uint dErrors;
            // The error line is validated only when the setting is on; otherwise DeviceErrors
            // keeps its default.
            if (Settings.Default.DeviceErrorsEnable)
            {
                if (uint.TryParse(headers[9], out dErrors))
                {
                    mRecord.DeviceErrors = dErrors = dErrors & ~IgnoredDeviceErrors;
                }
                else
                {
                    return null;
                }
            }

            int dRate;
            if (int.TryParse(headers[10], out dRate))
            {
                // Flag 1 means a rate of 10 and anything else 1; Mode is then QUICK for rate 10
                // and NORMAL otherwise.
                mRecord.DataRate = (dRate == 1) ? 10 : 1;
            }
            else
            {
                return null;
            }

            mRecord.Mode = (mRecord.DataRate == 10) ? MeasurementMode.QUICK : MeasurementMode.NORMAL;

            // An unreadable count becomes 0 and is accepted.
            statusFields = headers[11].Split('=');
            int nv = 0;
            if (statusFields.Length >= 2)
            {
                int.TryParse(statusFields[1], out nv);
            }
            mRecord.NumValues = nv;

            return mRecord;
        }

        /// <summary>
        /// Each line is "index,value", and the value after the first comma is kept. Lines with no
        /// comma, a leading comma or an unparseable value are skipped, so the list can be shorter
        /// than the line count.
        /// </summary>
        private List<float> ParseRecordData(string buffer)
        {
            List<float> concrecords = new List<float>();
            if (!string.IsNullOrEmpty(buffer))
            {
                string[] fields = { CRLF };
                string[] records = buffer.Split(fields, StringSplitOptions.RemoveEmptyEntries);
                double value = 0;
                NumberStyles numberStyles = NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite
                                              | NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingSign
                                              | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands
                                              | NumberStyles.AllowExponent;
                foreach (string record in records)
                {
                    int index = 0;
                    index = record.IndexOf(',');
                    if (index > 0 && double.TryParse(record.Substring(index + 1), numberStyles, CultureInfo.InvariantCulture, out value))
                    {
                        try
                        {
                            // Negative values are clamped to zero: "12,-0.03" adds 0, while
                            // "12,4.5e1" adds 45.
                            if (value >= 0)
                                concrecords.Add(Convert.ToSingle(value));
                            else
                                concrecords.Add(0.0F);
                        }
                        catch (Exception ex)
                        {
                            // A conversion exception adds 0, so a line that parsed still yields
                            // exactly one value.
                            Trace.WriteLine("ParseRecordData(): Convert.ToSingle exception: " + ex.Message);
                            concrecords.Add(0.0F);
                        }
                    }
                }
            }
            return concrecords;
        }

        /// <summary>
        /// Gets the device properties.
        /// </summary>
        /// <returns></returns>
        private bool GetDeviceProperties()
        {
            // Model, serial and firmware must all answer. The device ID is optional, retried once,
            // and on failure stays as ConnectToDevice left it.
            string model;
            string serial;
            string firmVer;
            string id = string.Empty;
            bool success = true;
            // CR and LF are trimmed from both ends of the model, serial and firmware, but only
            // from the end of the ID.
            char[] trimChars = { '\r', '\n' };

            if (this.DoCommand(ReadModel, out model) &&
                this.DoCommand(ReadSerial, out serial) &&
                this.DoCommand(ReadFirmwareVer, out firmVer))
            {
                this.Model = model.Trim(trimChars);
                this.Serial = serial.Trim(trimChars);
                this.FirmwareVersion = firmVer.Trim(trimChars);

                if (this.DoCommand(ReadDeviceID, out id, true))
                    this.DeviceID = id.TrimEnd(trimChars);
            }
            else
            {
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Reads the calibration date and sets the CALIBRATION bit when the date is too old; the
        /// result is true even when the read or the parse fails.
        /// </summary>
        public bool GetCalibrationStatus()
        {
            bool success = true;
            string dateString;

            if (this.DoCommand(ReadCalDate, out dateString))
            {
                DateTime calDate;
                CultureInfo ci = new CultureInfo("en-US");
                // TrimEnd removes any trailing run of CR and LF characters, not only a single CRLF
                // pair.
                dateString = dateString.TrimEnd(CRLF.ToCharArray());
                // The reply must be "yyyy/MM/dd" exactly; otherwise CalibrationDate and
                // CalibrationStatus are left as they were.
                if (DateTime.TryParseExact(dateString, "yyyy/MM/dd", ci, DateTimeStyles.None, out calDate))
                {
                    this.CalibrationDate = calDate;

                    // check if device calibration is more than 1 year old
                    if ((DateTime.Now - calDate).TotalDays > 365.0)
                    {
                        // A calibration 400 days old sets the bit, one exactly 365 days old does
                        // not, and this method never clears the bit.
                        this.CalibrationStatus = (uint)InstrumentStatus.Errors.CALIBRATION;
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// Gets the device error string.
        /// </summary>
        /// <param name="errorCode">The error code.</param>
        /// <returns></returns>
        public string GetDeviceErrorString(uint errorCode, uint statusCode, char separator = '\r')
        {
            // Messages appear in a fixed order (warm-up, memory full, calibration due), each
            // followed by separator; the error text is added only for a nonzero errorCode. For
            // example, the warm-up and calibration bits with no errors give "warm-up
            // text\rcalibration text\r".
            StringBuilder ret = new StringBuilder();

            if ((statusCode & (uint)InstrumentStatus.Errors.WARMUP) > 0)
            {
                ret.AppendFormat("{0}{1}", Strings.T_Instrument_warmup, separator);
            }

            if ((statusCode & (uint)InstrumentStatus.Errors.MEMORY) > 0)
            {
                ret.AppendFormat("{0}{1}", Strings.T_Instrument_Memory_Full, separator);
            }

            if ((statusCode & (uint)InstrumentStatus.Errors.CALIBRATION) > 0)
            {
                ret.AppendFormat("{0}{1}", Strings.T_Calibration_is_past_due, separator);
            }

            if (errorCode == 0)
                return ret.ToString();

            ret.AppendFormat("{0}", InstrumentErrors.GetString(errorCode, separator));

            return ret.ToString();
        }

        #endregion

        #region Public Events

        /// <summary>
        /// Subscribed to DoSendDeviceMessage in both constructors and raised by SetDeviceStatus.
        /// </summary>
        private event Action<string> SendDeviceMessage;

        /// <summary>
        /// Occurs when [measurement data arrived].
        /// </summary>
        public event Action<SampleDataPacket> MeasurementDataArrived;

        /// <summary>
        /// Occurs when [measurement complete].
        /// </summary>
        public event Action<bool> MeasurementComplete;

        #endregion

        #region Public Properties

        /// <summary>
        /// Forwarded to the link; setting it changes where the next Connect goes.
        /// </summary>
        public string IpAddress
        {
            get { return this.device.IpAddress; }
            set { this.device.IpAddress = value; }
        }

        public int Port
        {
            get { return this.device.Port; }
            set { this.device.Port = value; }
        }

        /// <summary>
        /// Gets or sets the model.
        /// </summary>
        /// <value>The model.</value>
        public string Model { get; set; }

        /// <summary>
        /// Gets or sets the serial.
        /// </summary>
        /// <value>The serial.</value>
        public string Serial { get; set; }

        /// <summary>
        /// Gets or sets the firmware version.
        /// </summary>
        /// <value>The firmware version.</value>
        public string FirmwareVersion { get; set; }

        /// <summary>
        /// Gets or sets the device status.
        /// </summary>
        /// <value>The device status.</value>
        public uint DeviceStatus { get; set; }

        /// <summary>
        /// Gets or sets the device errors.
        /// </summary>
        /// <value>The device errors.</value>
        public uint DeviceErrors { get; set; }

        /// <summary>
        /// Holds either 0 or the CALIBRATION bit, which GetDeviceStatus and ReadRealTimeData OR
        /// into DeviceStatus.
        /// </summary>
        public uint CalibrationStatus { get; set; }
        public DateTime CalibrationDate { get; set; }

        /// <summary>
        /// Gets or sets the device ID.
        /// </summary>
        /// <value>The device ID.</value>
        public string DeviceID { get; set; }

        /// <summary>
        /// Gets or sets the max measurement records.
        /// </summary>
        /// <value>The max measurement records.</value>
        public int MaxMeasurementRecords
        {
            // Always returns 1300.
            get { return maxMeasurementRecords; }
            set { }
        }

        /// <summary>
        /// Set by ConnectToDevice from the identity reads.
        /// </summary>
        public bool DeviceFound { get; set; }

        #endregion
    }
}
