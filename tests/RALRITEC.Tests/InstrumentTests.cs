/*
 * Drives RALRITECMeasurementDataSource against an InstrumentServer that the constructor starts on
 * a system-chosen port and Dispose stops, so each test gets its own instance. Tests set up the
 * instrument's state either through its properties or by feeding commands straight to Answer
 * (RecordRun), then connect and check what the data source reports. Where a test needs a
 * misbehaving instrument, ConnectThrough puts a one-client listener in front. Each command goes to
 * a lambda that usually forwards it to instrument.Answer but may cut, split or replace the reply.
 * The last two tests build view models over a connected source.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Instrument;
using RALRITEC.Models;
using RALRITEC.Resources;
using RALRITEC.Services;
using RALRITEC.ViewModels;
using Xunit;

namespace RALRITEC.Tests
{
    /// <summary>
    /// The instrument jobs, through the program's data source against the instrument stand-in.
    /// </summary>
    public class InstrumentTests : IDisposable
    {
        private readonly InstrumentServer instrument = new InstrumentServer();

        public InstrumentTests()
        {
            // A status word that changes reaches Dispatcher.Invoke with arguments, which Mono
            // doesn't implement, so the stand-in reports status 0 as the program starts with.
            instrument.IdleStatus = 0;
            // Port 0 lets the system choose; Connect reads the chosen one back from
            // instrument.Port.
            instrument.Start(0);
        }

        public void Dispose()
        {
            instrument.Stop();
        }

        private RALRITECMeasurementDataSource Connect()
        {
            return new RALRITECMeasurementDataSource("127.0.0.1", instrument.Port);
        }

        /// <summary>
        /// Connects through a one-client listener that hands each command line to answer, which
        /// writes the reply and returns false to close the connection.
        /// </summary>
        private static RALRITECMeasurementDataSource ConnectThrough(Func<string, TcpClient, bool> answer)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new Thread(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                using (var reader = new System.IO.StreamReader(client.GetStream(), Encoding.ASCII))
                {
                    string command;
                    // The loop ends when the data source closes its side (ReadLine gives null) or
                    // answer returns false, and the using blocks then close the connection.
                    while ((command = reader.ReadLine()) != null && answer(command, client))
                    {
                    }
                }
            }) { IsBackground = true }.Start();
            var source = new RALRITECMeasurementDataSource("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            // The data source connects in its constructor, so the listener is needed only until
            // then. The accepted client stays open after Stop, and no second client can connect.
            listener.Stop();
            return source;
        }

        /// <summary>A run of the given length at ten readings a second, stored by the stand-in.</summary>
        private void RecordRun(int seconds)
        {
            instrument.Answer("WSFDR 1");
            instrument.Answer("WSSDUR " + seconds);
            instrument.Answer("MSTART");
            for (int s = 0; s < seconds; s++)
                instrument.Answer("RDRTDATA");
        }

        [Fact]
        public void ConnectingReadsTheInstrumentProperties()
        {
            instrument.Serial = "SN-77";
            instrument.DeviceId = "2.1.0.0";
            instrument.CalibrationDate = new DateTime(2026, 5, 17);

            var source = Connect();

            Assert.True(source.DeviceFound);
            Assert.Equal("NPET-1", source.Model);
            Assert.Equal("SN-77", source.Serial);
            Assert.Equal("1.0.0", source.FirmwareVersion);
            Assert.Equal("2.1.0.0", source.DeviceID);
            Assert.Equal(new DateTime(2026, 5, 17), source.CalibrationDate);
            source.Disconnect();
        }

        [Fact]
        public void ConnectingWhereNothingListensLeavesTheDeviceNotFound()
        {
            int port = ClientSocketTests.FreePort();

            var source = new RALRITECMeasurementDataSource("127.0.0.1", port);

            Assert.False(source.DeviceFound);
            Assert.Equal(string.Empty, source.Model);
            Assert.Contains(port.ToString(), source.GetLastError());
        }

        [Fact]
        public void ReadMeasurementRecordReturnsAStoredRunPartByPart()
        {
            RecordRun(70);
            var source = Connect();

            MeasurementRecord first, second, none;
            Assert.True(source.ReadMeasurementRecord(1, out first));
            Assert.True(source.ReadMeasurementRecord(2, out second));

            // RecordId holds the sample id in its upper 16 bits and the part's DataId in the
            // lower: sample 1, part 1 gives 65537. A 70 s run is stored as a 60 s part of 600
            // readings and a 10 s part of 100.
            Assert.Equal((1u << 16) | 1u, first.RecordId);
            Assert.Equal(1u, first.SampleId);
            Assert.Equal(2u, second.DataId);
            Assert.Equal(60, first.Duration);
            Assert.Equal(10, second.Duration);
            Assert.Equal(10, first.DataRate);
            Assert.Equal(MeasurementMode.QUICK, first.Mode);
            Assert.Equal("1.0.0", first.FirmwareVersion);
            Assert.Equal(101.3f, first.AmbientPressure, 3);
            Assert.Equal(MeasurementStatus.Complete, first.MeasurementStatus);
            Assert.Equal(600, first.ConcentrationData.Length);
            Assert.Equal(100, second.ConcentrationData.Length);
            Assert.All(first.ConcentrationData, v => Assert.InRange(v, 200000f, 249999f));

            // Index 0 fails without asking the instrument, so no error is recorded.
            Assert.False(source.ReadMeasurementRecord(0, out none));
            Assert.Equal(string.Empty, source.GetLastError());

            // Only two parts exist, so index 3 makes the instrument refuse the command, and the
            // data source records the localized failure text.
            Assert.False(source.ReadMeasurementRecord(3, out none));
            Assert.Equal(Strings.T_Command_failed, source.GetLastError());
            source.Disconnect();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task ReadMeasurementRecordFailsWhenTheInstrumentDropsTheConnectionMidReply(bool beforeTheCountLineEnds)
        {
            RecordRun(10);
            // Answers as the stand-in does, but sends half of the record, or its header up to the
            // end of the count line, and closes.
            var source = ConnectThrough((command, client) =>
            {
                string reply = instrument.Answer(command);
                bool dropping = command.StartsWith("DBRDRECORDI");
                if (dropping)
                    reply = reply.Substring(0, beforeTheCountLineEnds ? reply.IndexOf("\r\n", reply.IndexOf("N=")) : reply.Length / 2);
                byte[] bytes = Encoding.ASCII.GetBytes(reply);
                client.GetStream().Write(bytes, 0, bytes.Length);
                return !dropping;
            });

            var read = Task.Run(() => { MeasurementRecord record; return source.ReadMeasurementRecord(1, out record); });

            // The ten-second delay keeps a hung read from stalling the test, and Assert.Same
            // checks that the read finished first.
            Assert.Same(read, await Task.WhenAny(read, Task.Delay(10000)));
            Assert.False(await read);
        }

        [Fact]
        public void StopMeasurementWorksWithoutARunAndWaitsForTheReadingInProgress()
        {
            var midReply = new ManualResetEventSlim();
            bool commandArrivedMidReply = false;
            // Answers as the stand-in does, but leaves the instrument idle, so no status change
            // reaches Dispatcher.Invoke, and sends the first reading's reply in two halves a
            // second apart.
            var source = ConnectThrough((command, client) =>
            {
                byte[] reply = Encoding.ASCII.GetBytes(command == "MSTART" ? "OK\r\n" : instrument.Answer(command));
                int first = command == "RDRTDATA" && !midReply.IsSet ? reply.Length / 2 : reply.Length;
                client.GetStream().Write(reply, 0, first);
                if (first < reply.Length)
                {
                    midReply.Set();
                    Thread.Sleep(1000);
                    commandArrivedMidReply = client.Available > 0;
                    client.GetStream().Write(reply, first, reply.Length - first);
                }
                return true;
            });

            // Stopping before any run has started still reports success.
            Assert.True(source.StopMeasurement());
            Assert.True(source.StartMeasurement(10, 40, MeasurementMode.QUICK));
            Assert.True(midReply.Wait(10000));
            // This stop is called while a reading's reply is half sent. commandArrivedMidReply
            // staying false shows that the stop command was held back until that reply was
            // complete.
            Assert.True(source.StopMeasurement());
            Assert.False(commandArrivedMidReply);
            Assert.True(source.StopMeasurement());
            source.Disconnect();
        }

        [Fact]
        public void RecordsAreCountedDeletedAndCleared()
        {
            // 130 seconds make three parts: 60 s, 60 s and 10 s.
            RecordRun(130);
            var source = Connect();
            uint count;

            Assert.True(source.GetNumberOfMeasurementRecords(out count));
            Assert.Equal(3u, count);

            // Deletes part 2 of sample 1. Afterwards index 2 reads the former third part (DataId
            // 3), so ReadMeasurementRecord counts positions among the remaining records, not data
            // ids.
            Assert.True(source.DeleteMeasurementRecord((1u << 16) | 2u));
            Assert.True(source.GetNumberOfMeasurementRecords(out count));
            Assert.Equal(2u, count);
            MeasurementRecord record;
            Assert.True(source.ReadMeasurementRecord(2, out record));
            Assert.Equal(3u, record.DataId);

            Assert.True(source.ClearLoggedData());
            Assert.True(source.GetNumberOfMeasurementRecords(out count));
            Assert.Equal(0u, count);
            source.Disconnect();
        }

        [Fact]
        public void CalibrationMoreThanAYearOldSetsTheCalibrationBit()
        {
            // 300 days old leaves the status at 0, while 366 days sets the CALIBRATION bit.
            instrument.CalibrationDate = DateTime.Today.AddDays(-300);
            var source = Connect();
            Assert.True(source.GetCalibrationStatus());
            Assert.Equal(0u, source.CalibrationStatus);

            // The date changes after connecting. GetCalibrationStatus reads it again, as the
            // updated CalibrationDate shows.
            instrument.CalibrationDate = DateTime.Today.AddDays(-366);
            Assert.True(source.GetCalibrationStatus());
            Assert.Equal((uint)InstrumentStatus.Errors.CALIBRATION, source.CalibrationStatus);
            Assert.Equal(DateTime.Today.AddDays(-366), source.CalibrationDate);
            source.Disconnect();
        }

        [Fact]
        public void OfficialWizardPagesLetTheUserOnOnlyWhenTheirStepIsDone()
        {
            ViewModelTests.UseExistingReportFolders();
            var source = Connect();
            // The wizard itself can't load under Mono (its general run page holds a
            // WindowsFormsHost), so its official pages are built on one record as it builds them.
            var record = new MeasurementRecord(MeasurementMode.Official);
            var setup = new MeasurementSetupViewModel(record, source, null);
            var ready = new MeasurementReadyViewModel(record, source, null);
            var run = new MeasurementRunViewModel(record, source, null);

            setup.MachineMake = "Make";
            setup.MachineModel = "Model";
            setup.MachineOperator = "Ann";
            setup.MachineId = "Truck 7";
            // With the other four fields filled, the setup page stays invalid until EngineId is
            // set as well.
            Assert.False(setup.IsValid());
            setup.EngineId = "E-1";
            Assert.True(setup.IsValid());

            Assert.True(ready.IsValid());
            // An official run starts in the Ready state with a 40 s duration and can't be passed
            // before it runs.
            Assert.Equal(MeasurementStatus.Ready, run.MeasurementStatus);
            Assert.Equal(TimeSpan.FromSeconds(40), run.MeasurementDuration);
            Assert.False(run.IsValid());

            instrument.Stop();
            Assert.False(source.ConnectToDevice("127.0.0.1", instrument.Port));
            Assert.False(setup.IsValid());
            Assert.False(ready.IsValid());
        }

        [Fact]
        public void DiagnosticsListsTheLocalizedRowsAndFlagsLowPressure()
        {
            ViewModelTests.UseExistingReportFolders();
            // 85.9 kPa is low enough to be flagged. The other twelve rows have no error, as
            // Assert.Single checks, and the value is shown with the localized kPa unit.
            instrument.AmbientPressure = 85.9f;
            var source = Connect();

            var vm = new DiagnosticsViewModel(source, null);

            Assert.Equal(Strings.T_Diagnostics, vm.DisplayName);
            Assert.Equal(13, vm.DiagnosticsCollection.Count);
            Assert.Equal(Strings.T_Heater_Temperature, vm.DiagnosticsCollection[0].ItemName);
            var pressure = vm.DiagnosticsCollection.Single(i => i.ItemName == Strings.T_Ambient_Pressure);
            Assert.True(pressure.ItemHasError);
            Assert.StartsWith("85", pressure.ItemValue);
            Assert.EndsWith(Strings.T_kPa, pressure.ItemValue);
            Assert.Single(vm.DiagnosticsCollection, i => i.ItemHasError);
            vm.Cleanup();
        }
    }
}
