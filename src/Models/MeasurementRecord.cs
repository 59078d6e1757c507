/*
 * Holds the settings and device results of one measurement and validates them for data binding
 * through IDataErrorInfo. The indexer maps a bound name to one private check. That check returns
 * null or an empty string for no error, a localized message, or a "<min" or ">max" text built from
 * the concentration limits in application settings. The mode constructor seeds input defaults,
 * while the parameterless one leaves all fields at their defaults for a data source to fill from
 * the device.
 */
using System;

using System.ComponentModel;
using System.IO;
using System.Linq;
using RALRITEC.Resources;
using Infralution.Localization.Wpf;

namespace RALRITEC.Models
{
	public class MeasurementRecord : IDataErrorInfo
	{
		private const int DefaultGeneralMeasurementDuration = 3600;
		private float[] _concentrationData;
		private float[] _meanValues;

		public MeasurementRecord() { }

		/// <summary>
		/// Official mode fixes 40 s at 10 values per second. Other modes take the duration from
		/// settings and use 10 values per second only in conformance mode, else 1.
		/// </summary>
		public MeasurementRecord(MeasurementMode mode, bool isConformanceMode = false)
		{
			Mode = mode;
			NumMeasurements = 1;
			Continous = false;
			if (mode == MeasurementMode.Official)
			{
				Duration = 40;
				DataRate = 10;
			}
			else
			{
				Duration = Properties.Settings.Default.GeneralMeasurementDuration;
				DataRate = isConformanceMode ? 10 : 1;
			}

			MeasurementStatus = MeasurementStatus.None;
			Result = null;
		}

		public string Error { get { return null; } }

		/// <summary>
		/// Keys are binding names: "MeasurementDuration", "Mean1" to "Mean3" and "AmbientTemp"
		/// stand for Duration, MeanValues[0..2] and AmbientTemperature. Unknown names give
		/// String.Empty and skipped checks leave null, and binding treats both as no error.
		/// </summary>
		public string this[string propertyName]
		{
			get
			{
				string res = null;
				switch (propertyName)
				{
					// Both names check the product Duration × NumMeasurements, so editing either
					// one re-checks the same total.
					case "MeasurementDuration":
					case "NumMeasurements":
						res = ValidateTotalSampleDuration();
						break;
					case "MachineMake":
						res = ValidateOfficialInput(MachineMake);
						break;
					case "MachineModel":
						res = ValidateOfficialInput(MachineModel);
						break;
					case "MachineOperator":
						res = ValidateOfficialInput(MachineOperator);
						break;
					case "MachineId":
						res = ValidateMachineID(MachineId);
						break;
					case "EngineId":
						res = ValidateOfficialInput(EngineId);
						break;
					// A non-null MeanValues must hold at least three values for the Mean3 lookup.
					case "Mean1":
						if (MeanValues != null)
						{
							res = ValidateMeanValue(MeanValues[0]);
						}
						break;
					case "Mean2":
						if (MeanValues != null)
						{
							res = ValidateMeanValue(MeanValues[1]);
						}
						break;
					case "Mean3":
						if (MeanValues != null)
						{
							res = ValidateMeanValue(MeanValues[2]);
						}
						break;

					// No result shows nothing, and an Invalid result shows the Invalid text
					// instead of a range check.
					case "OverallMean":
						if (Result != null)
						{
							if (Result != MeasurementResult.Invalid)
							{
								res = ValidateOverallMean();
							}
							else
							{
								res = Strings.T_Invalid;
							}
						}
						break;
					// Accepted ranges are inclusive: humidity 10–85, pressure 86–106 and
					// temperature −10–40. For example, humidity 90 returns the Invalid text.
					case "AmbientHumidity":
						if (AmbientHumidity > 85.0f || AmbientHumidity < 10.0f)
						{
							res = Strings.T_Invalid;
						}
						break;
					case "AmbientPressure":
						if (AmbientPressure > 106.0f || AmbientPressure < 86.0f)
						{
							res = Strings.T_Invalid;
						}
						break;
					case "AmbientTemp":
						if (AmbientTemperature > 40.0f || AmbientTemperature < -10.0f)
						{
							res = Strings.T_Invalid;
						}
						break;
					default:
						res = String.Empty;
						break;
				}

				return res;
			}
		}

		#region Properties
		// Input Properties
		public MeasurementMode Mode { get; set; }
		public MeasurementResult? Result { get; set; }
		public int Duration { get; set; }
		public string MachineId { get; set; }
		public string EngineId { get; set; }
		public string MachineModel { get; set; }
		public string MachineMake { get; set; }
		public string MachineOperator { get; set; }
		public int NumMeasurements { get; set; }
		public bool Continous { get; set; }
		public string Model { get; set; }
		public string Serial { get; set; }
		public string ApplicationKey { get; set; }

		// Output properties
		// INDEX = SAMPLEID + DATAID
		public uint RecordId { get; set; }
		public uint SampleId { get; set; }
		public uint DataId { get; set; }

		public DateTime StartTime { get; set; }
		public DateTime CalDate { get; set; }
		public string FirmwareVersion { get; set; }
		public float AmbientPressure { get; set; }
		public float AmbientTemperature { get; set; }
		public float AmbientHumidity { get; set; }
		public int DataRate { get; set; }
		public int NumValues { get; set; }
		public uint DeviceStatus { get; set; }
		public uint DeviceErrors { get; set; }
		public float[] ConcentrationData { get { return _concentrationData; } set { _concentrationData = value; } }
		public float[] MeanValues
		{
			get { return _meanValues; }
			set { _meanValues = value; }
		}

		public decimal Min { get; set; }
		public decimal OverallMean { get; set; }
		public decimal Max { get; set; }
		public decimal StandardDeviation { get; set; }
		public MeasurementStatus MeasurementStatus { get; set; }
		public string ReportPathname { get; set; }

		public string CompanyName { get; set; }
		public string Address { get; set; }
		public string Contact { get; set; }
		#endregion

		#region Calculated Properties
		public bool IsOfficial { get { return Mode == MeasurementMode.Official; } }
		#endregion

		#region Private Methods
		/// <summary>
		/// Example: 3600 s × 9 runs = 32400 exceeds 28800 and fails, and 3 s × 3 = 9 is below 10
		/// and fails.
		/// </summary>
		private string ValidateTotalSampleDuration()
		{
			if (Duration*NumMeasurements > 28800)
			{
				return Strings.T_The_total_maximum_measurement_duration;
			}

			if (Duration*NumMeasurements < 10)
			{
				return Strings.T_Please_specify_a_total_measurement_duration_at_least;
			}

			return string.Empty;
		}

		/// <summary>
		/// Null or empty text passes, and text fails only if it holds a control character such as a
		/// tab or newline.
		/// </summary>
		private string ValidateOfficialInput(string input)
		{
			if (string.IsNullOrEmpty(input))
			{
				return string.Empty;
			}

			if (input.ToCharArray().All(c => !char.IsControl(c)))
			{
				return string.Empty;
			}

			return Strings.T_Invalid_characters;
		}

		/// <summary>
		/// Any character from Path.GetInvalidFileNameChars, such as '/', rejects the ID, while null
		/// or empty passes.
		/// </summary>
		private string ValidateMachineID(string name)
		{
			if (string.IsNullOrEmpty(name) == false)
			{
				char[] chars = Path.GetInvalidFileNameChars().ToArray();
				
				if (chars.Any(c => name.ToArray().Contains(c)))
				{
					return Strings.T_Invalid_characters;
				}
			}

			return string.Empty;
		}

		/// <summary>
		/// Values exactly at a limit pass. A value below MinConcentration returns "&lt;" plus the
		/// limit in "0E0" form, so a limit of 1000 gives "&lt;1E3".
		/// </summary>
		private string ValidateMeanValue(float val)
		{
			if (val < Properties.Settings.Default.MinConcentration)
			{
				return $"<{Properties.Settings.Default.MinConcentration.ToString("0E0", CultureManager.CurrentCulture)}";
			}

			if (val > Properties.Settings.Default.MaxConcentration)
			{
				return $">{Properties.Settings.Default.MaxConcentration.ToString("0E0", CultureManager.CurrentCulture)}";
			}

			return string.Empty;
		}

		/// <summary>
		/// Unlike ValidateMeanValue, the limits here are exclusive: a mean equal to
		/// MaxConcentration gives "&gt;max", and one equal to MinConcentration falls through to
		/// "&lt;min".
		/// </summary>
		private string ValidateOverallMean()
		{
			if (decimal.Compare(OverallMean, (decimal)Properties.Settings.Default.MaxConcentration) == 0 ||
				decimal.Compare(OverallMean,( decimal)Properties.Settings.Default.MaxConcentration) > 0)
			{
				return $">{Properties.Settings.Default.MaxConcentration.ToString("0E0", CultureManager.CurrentCulture)}";
			}
			if (decimal.Compare(OverallMean, (decimal)Properties.Settings.Default.MinConcentration) > 0)
			{
				return string.Empty;
			}

			return $"<{Properties.Settings.Default.MinConcentration.ToString("0E0", CultureManager.CurrentCulture)}";
				

		}
		#endregion

	}
}
