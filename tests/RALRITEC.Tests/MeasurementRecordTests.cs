/*
 * Checks the validation messages that a measurement record returns through its string indexer, one
 * property name at a time. The tests cover the limits on total duration, the characters allowed in
 * the official machine fields, the inclusive ambient limits, and the concentration limits on the
 * means. The expected texts come from the Strings resources. A valid property gives back either an
 * empty string or null, depending on which property is asked about.
 */
using RALRITEC.Models;
using RALRITEC.Resources;
using Xunit;

namespace RALRITEC.Tests
{
    public class MeasurementRecordTests
    {
        [Fact]
        public void TotalDurationMustLieBetween10And28800Seconds()
        {
            // The total is Duration times NumMeasurements: 3600 × 8 = 28800, which is exactly the
            // maximum and gives no error, while 9 measurements make 32400 and fail.
            var record = new MeasurementRecord { Duration = 3600, NumMeasurements = 8 };
            Assert.Equal(string.Empty, record["MeasurementDuration"]);

            record.NumMeasurements = 9;
            // A total that is too long is reported under NumMeasurements, while a total that is
            // too short is reported under MeasurementDuration.
            Assert.Equal(Strings.T_The_total_maximum_measurement_duration, record["NumMeasurements"]);

            // A total of 9 × 1 = 9 seconds is one below the minimum of 10.
            record.Duration = 9;
            record.NumMeasurements = 1;
            Assert.Equal(Strings.T_Please_specify_a_total_measurement_duration_at_least, record["MeasurementDuration"]);
        }

        [Fact]
        public void OfficialFieldsRejectFileNameAndControlCharacters()
        {
            // A slash or a tab makes a field invalid, a space is accepted, and an empty EngineId
            // gives no error.
            var record = new MeasurementRecord(MeasurementMode.Official)
            {
                MachineId = "Truck/7",
                MachineMake = "Make\tOne",
                MachineModel = "Model 1",
                EngineId = ""
            };

            Assert.Equal(Strings.T_Invalid_characters, record["MachineId"]);
            Assert.Equal(Strings.T_Invalid_characters, record["MachineMake"]);
            Assert.Equal(string.Empty, record["MachineModel"]);
            Assert.Equal(string.Empty, record["EngineId"]);
        }

        [Fact]
        public void AmbientLimitsAreInclusive()
        {
            // Each value sits exactly on a limit and is accepted; a valid ambient property gives
            // null rather than an empty string.
            var record = new MeasurementRecord { AmbientPressure = 86f, AmbientTemperature = 40f, AmbientHumidity = 10f };
            Assert.Null(record["AmbientPressure"]);
            Assert.Null(record["AmbientTemp"]);
            Assert.Null(record["AmbientHumidity"]);

            // Each value lies just outside its range, and every one is rejected with the same
            // Invalid text.
            record.AmbientPressure = 85.9f;
            record.AmbientTemperature = -10.1f;
            record.AmbientHumidity = 85.1f;
            Assert.Equal(Strings.T_Invalid, record["AmbientPressure"]);
            Assert.Equal(Strings.T_Invalid, record["AmbientTemp"]);
            Assert.Equal(Strings.T_Invalid, record["AmbientHumidity"]);
        }

        [Fact]
        public void MeansAreCheckedAgainstTheConcentrationLimits()
        {
            // A mean of 999 is below the lower limit and its message starts with "<"; 5000 and
            // 5000000 are both accepted as means.
            var record = new MeasurementRecord(MeasurementMode.Official)
            {
                MeanValues = new float[] { 999f, 5000f, 5000000f },
                Result = MeasurementResult.Pass,
                OverallMean = 5000000m
            };

            Assert.StartsWith("<", record["Mean1"]);
            Assert.Equal(string.Empty, record["Mean2"]);
            Assert.Equal(string.Empty, record["Mean3"]);
            // Unlike a mean, an overall mean at the maximum fails.
            Assert.StartsWith(">", record["OverallMean"]);

            // An Invalid result replaces the range message for the overall mean.
            record.Result = MeasurementResult.Invalid;
            Assert.Equal(Strings.T_Invalid, record["OverallMean"]);
        }
    }
}
