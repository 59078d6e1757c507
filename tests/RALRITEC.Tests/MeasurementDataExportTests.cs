/*
 * Checks that exporting measurement records writes one CSV file per record into an existing
 * folder, and writes nothing when the folder is missing. The test builds a single official record,
 * exports it twice, and checks the file name, several header rows and the timed readings at the
 * end of the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RALRITEC.Models;
using RALRITEC.Services;
using Xunit;

namespace RALRITEC.Tests
{
    public class MeasurementDataExportTests
    {
        [Fact]
        public void WritesOneCsvPerRecordWithHeaderAndTimedReadings()
        {
            // A fresh folder under the temp path, named with a new GUID, keeps each run from
            // seeing files that an earlier run left behind.
            string dir = Path.Combine(Path.GetTempPath(), "ralritec-export-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var record = new MeasurementRecord(MeasurementMode.Official)
            {
                RecordId = 0x10001,
                Model = "NT-1",
                Serial = "SN42",
                ApplicationKey = "ABCD-EF01",
                StartTime = new DateTime(2026, 3, 4, 5, 6, 7),
                CalDate = new DateTime(2026, 1, 2),
                FirmwareVersion = "1.2.3",
                AmbientPressure = 101.5f,
                AmbientTemperature = 22.5f,
                AmbientHumidity = 40f,
                ConcentrationData = new float[] { 1500.5f, 2000f, 2500f }
            };

            int written = new MeasurementDataExport().Export(new List<MeasurementRecord> { record }, dir);
            // The same record is exported to a folder that was never created; the assertions below
            // expect a count of 0 and still only one file in the test folder.
            int missing = new MeasurementDataExport().Export(new List<MeasurementRecord> { record }, Path.Combine(dir, "missing"));

            Assert.Equal(1, written);
            Assert.Equal(0, missing);
            string file = Assert.Single(Directory.GetFiles(dir));
            // The name joins RecordId in decimal with StartTime as yyyyMMdd_HHmmss: 0x10001 is
            // 65537, and 2026-03-04 05:06:07 becomes 20260304_050607.
            Assert.Equal("65537_20260304_050607.csv", Path.GetFileName(file));
            string[] lines = File.ReadAllLines(file);
            Assert.Contains("Serial,SN42", lines);
            Assert.Contains("Application Key,ABCD-EF01", lines);
            Assert.Contains("Ambient Pressure (kPa),101.5", lines);
            // The last three lines pair each concentration with an elapsed time that steps by 0.1
            // from 0, so the readings 1500.5, 2000 and 2500 get the times 0, 0.1 and 0.2.
            Assert.Equal(new[] { "0,1500.5", "0.1,2000", "0.2,2500" }, lines.Skip(lines.Length - 3));
            Directory.Delete(dir, true);
        }
    }
}
