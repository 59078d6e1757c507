/*
 * Turns each measurement record into a CSV text file. The file holds name/value header rows, a
 * blank line, a column-title row and one row per concentration reading with its time in seconds.
 * Export loops over the records and ToCsv builds each file's text, while Line and Quote escape
 * every header field. Numbers and dates are written with the invariant culture, so decimal points
 * and date order don't follow the user's locale, while the row names come from the localized
 * Strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using RALRITEC.Models;
using RALRITEC.Resources;

namespace RALRITEC.Services
{
    /// <summary>
    /// Writes measurement records as CSV files, one file per record.
    /// </summary>
    public class MeasurementDataExport
    {
        /// <summary>
        /// Writes each record to directory, named from its id and start time. Returns the number of
        /// files written; a file that can't be written is traced and not counted.
        /// </summary>
        public int Export(List<MeasurementRecord> records, string directory)
        {
            int numFiles = 0;
            foreach (MeasurementRecord record in records)
            {
                // The name is built from the id and the start time to the second, e.g. id 65537
                // gives "65537_" followed by the date and time digits and ".csv". Two records with
                // the same id and start second get the same name.
                string fileName = string.Format(CultureInfo.InvariantCulture, "{0}_{1:yyyyMMdd_HHmmss}.csv", record.RecordId, record.StartTime);
                string path = Path.Combine(directory, fileName);
                try
                {
                    // WriteAllText replaces any existing file of that name. Encoding.UTF8 puts a
                    // byte-order mark at the start of the file.
                    File.WriteAllText(path, ToCsv(record), Encoding.UTF8);
                    numFiles++;
                }
                catch (Exception ex)
                {
                    // A failed file only breaks this iteration; the remaining records are still
                    // exported.
                    System.Diagnostics.Trace.WriteLine("MeasurementDataExport: unable to write " + path + ": " + ex.Message);
                }
            }
            return numFiles;
        }

        private static string ToCsv(MeasurementRecord record)
        {
            CultureInfo ci = CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            sb.AppendLine(Line(Strings.T_Model, record.Model));
            sb.AppendLine(Line(Strings.T_Serial, record.Serial));
            sb.AppendLine(Line(Strings.T_Application_Key, record.ApplicationKey));
            // IsOfficial picks the label that names the kind of run.
            sb.AppendLine(Line(Strings.T_Measurement_Data, record.IsOfficial ? Strings.T_Official_Measurement : Strings.T_General_Measurement));
            sb.AppendLine(Line(Strings.T_Start_Time, record.StartTime.ToString("yyyy-MM-dd HH:mm:ss", ci)));
            sb.AppendLine(Line(Strings.T_Last_Calibration, record.CalDate.ToString("yyyy-MM-dd", ci)));
            sb.AppendLine(Line(Strings.T_Firmware_Version, record.FirmwareVersion));
            sb.AppendLine(Line(Strings.T_Data_Rate, record.DataRate.ToString(ci)));
            sb.AppendLine(Line(Strings.T_Ambient_Pressure_kPa, record.AmbientPressure.ToString(ci)));
            sb.AppendLine(Line(Strings.T_Ambient_Temperature_C, record.AmbientTemperature.ToString(ci)));
            sb.AppendLine(Line(Strings.T_Ambient_Humidity_percent, record.AmbientHumidity.ToString(ci)));
            sb.AppendLine();
            sb.AppendLine(Line(Strings.T_seconds_abbrev, Strings.T_Concentration));

            float[] data = record.ConcentrationData;
            for (int i = 0; i < data.Length; i++)
            {
                // The time is the reading's index over the data rate in double arithmetic. For
                // example, DataRate 10 and i = 25 give 2.5. A DataRate of 0 gives NaN or Infinity
                // rather than an exception. The reading rows bypass Quote, which the invariant
                // culture's numbers don't need.
                sb.AppendLine(string.Format(ci, "{0},{1}", (double)i / record.DataRate, data[i]));
            }
            return sb.ToString();
        }

        private static string Line(string name, string value)
        {
            return string.Format("{0},{1}", Quote(name), Quote(value));
        }

        private static string Quote(string text)
        {
            // A null value becomes an empty field.
            text = text ?? string.Empty;
            // Only a field holding a comma, a quote, CR or LF is wrapped in quotes, with each
            // inner quote doubled. For example, 1,5 becomes "1,5" and a"b becomes "a""b".
            if (text.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0)
                return text;
            return "\"" + text.Replace("\"", "\"\"") + "\"";
        }
    }
}
