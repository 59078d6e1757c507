using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RALRITEC.Models
{
    /// <summary>
    /// Helper class with basic measurement statistics
    /// </summary>
    internal static class Statistics
    {
        /// <summary>
        /// Compute the mean of the array of floats, between the given indexes
        /// </summary>
        /// <param name="values">array of floats (selected by user)</param>
        /// <param name="startIndex">start index of selected values </param>
        /// <param name="count">number of values to consider</param>
        /// <returns>the computed value (0.0F if error)</returns>
        public static decimal Mean(float[] values, int startIndex, int count)
        {
            // Precondition: count is greater than zero and startIndex is not negative. A range
            // past the end of the array returns 0.
            if (values.Length >= startIndex + count)
            {
                decimal mean = 0.0M;
                // The sum is built in decimal, and each float converts with about 7 significant
                // digits. For example, {1, 2, 3} from index 0 with count 3 gives 2.
                for (int i = startIndex; i < startIndex + count; ++i)
                    mean += Convert.ToDecimal(values[i]);

                return mean / count;
            }
            return new decimal(0.0F);
        }

        /// <summary>
        /// Each sample is clamped to [minValue, maxValue] before averaging. For example, {-5, 10,
        /// 1000000} with bounds 0 and 1000 gives (0 + 10 + 1000) / 3 ≈ 336.67.
        /// </summary>
        public static decimal OverallMean(float[] values, int startIndex, int count, decimal minValue, decimal maxValue)
        {
            if (values.Length >= startIndex + count)
            {
                decimal overall = 0.0M;

                decimal sample = 0.0M;
                for (int i = startIndex; i < startIndex + count; ++i)
                {
                    sample = Convert.ToDecimal(values[i]);
                    if (sample < minValue)
                        sample = minValue;
                    else if (sample > maxValue)
                        sample = maxValue;

                    overall += sample;
                }
                return overall / count;
            }
            return 0.0M;
        }

        public static decimal Max(float[] values, int startIndex, int count)
        {
            // Because max starts at zero, the result is never negative. An all-negative or
            // out-of-range selection returns 0.
            float max = 0.0F;
            if (values.Length >= startIndex + count)
            {
                for (int i = startIndex; i < startIndex + count; ++i)
                    max = (values[i] > max) ? values[i] : max;
            }
            return Convert.ToDecimal(max);
        }
        /// <summary>
        /// (Overload) Compute the Standard Deviation of the array of floats, between the given indexes
        /// </summary>
        /// <param name="values">array of floats (selected by user)</param>
        /// <param name="mean">the mean value for the given data set</param>
        /// <returns>the computed value (-0.1 if error or zero samples)</returns>
        public static decimal StandardDeviation(float[] values, decimal mean)
        {
            return StandardDeviation(values, 0, values.Count(), mean);
        }
        /// <summary>
        /// (Overload) Compute the Standard Deviation of the array of floats, between the given indexes
        /// </summary>
        /// <param name="values">array of floats (selected by user)</param>
        /// <param name="startIndex">start index of selected values </param>
        /// <param name="count">number of values to be considered</param>
        /// <param name="mean">the mean value for the given data set</param>
        /// <returns>the computed value (-0.1 if error or zero samples)</returns>
        public static decimal StandardDeviation(float[] values, int startIndex, int count, decimal mean)
        {
            if (count <= 1)
                return -0.1M;

            double diffmeansquares = 0.0F;
            int numSamples = 0;
            for (int i = startIndex; i < startIndex + count; ++i)
            {
                // Negative samples are skipped and do not count toward the divisor.
                if (values[i] >= 0.0F)
                {
                    diffmeansquares += Math.Pow((values[i] - (float)mean), 2);
                    ++numSamples;
                }
            }
            return StandardDeviation(diffmeansquares, numSamples, mean);
        }
        /// <summary>
        /// (Overloaded) Compute the Standard Deviation of the given array of floats
        /// </summary>
        /// <param name="diffMeanSquares">the sum of the squares of the differences of each sample mean</param>
        /// <param name="count">number of samples</param>
        /// <param name="mean">the mean value for the samples</param>
        /// <returns>the computed value or -0.1 if count &le; 1</returns>
        public static decimal StandardDeviation(double diffMeanSquares, int count, decimal mean)
        {
            if (count <= 1)
                return -0.1M;

            // This is the sample standard deviation, dividing by n - 1. For example, {2, 4, 6}
            // with mean 4 gives a squared sum of 8, then 8 / 2 = 4, so the result is 2.
            return Convert.ToDecimal(Math.Sqrt(diffMeanSquares / (count - 1)));
        }

        /// <summary>
        /// Compute the coefficient of variance
        /// </summary>
        /// <param name="stdDev">the std. dev.</param>
        /// <param name="mean">the mean</param>
        /// <returns>the computed value or 0.0F if mean is zero</returns>
        /// <remarks>to avoid div by zero error, returns 0.0F when mean is zero</remarks>
        public static decimal CoefficientOfVariance(decimal stdDev, decimal mean)
        {
            // For example, stdDev 2 and mean 4 give 0.5.
            if (mean != 0.0M)
                return stdDev / mean;
            return 0.0M;
        }

    }


    /// <summary>
    /// Supplies localized display names for MeasurementResult values from the Strings resources.
    /// </summary>
    public class MeasurementResultConverter : Infralution.Localization.Wpf.ResourceEnumConverter
    {
        public MeasurementResultConverter()
            : base(typeof(MeasurementResult), Resources.Strings.ResourceManager)
        {
        }
    }

    /// <summary>
    /// Helper class for interpreting instrument error codes
    /// </summary>
    public static class InstrumentErrors
    {
        /// <summary>
        /// Each code is a single bit, so a status word can carry several errors at once.
        /// </summary>
        public const uint DeltaT = 0x01;
        public const uint BypassFlow = 0x02;
        public const uint DilutionFlow = 0x04;
        public const uint CPCFlow = 0x08;
        public const uint WickSensor = 0x10;
        public const uint LaserPower = 0x20;
        public const uint DilutionReturnFlow = 0x40;
        public const uint HighConc = 0x80;
        public const uint PulseHeight = 0x100;
        public const uint OpticsTemp = 0x200;
        public const uint LowConc = 0x400;
        public const uint DilutionRatio = 0x800;
        public const uint Tilted = 0x1000;
        public const uint SaturatorTemp = 0x2000;
        public const uint CondenserTemp = 0x4000;
        public const uint HeaterTemp = 0x8000;
        public const uint Unused2 = 0x10000;
        public const uint CPCInlet = 0x20000;
        /// <summary>
        /// WickSensor, Tilted and Unused2 have no text. A bit without an entry contributes only a
        /// separator in GetString.
        /// </summary>
        public const uint Ignored = (WickSensor | DilutionReturnFlow | Tilted | CPCInlet);

        static Dictionary<uint, string> errors;

        static InstrumentErrors()
        {
            Initialize();
        }

        /// <summary>
        /// Rebuilds the table with the resource texts of the current culture. Call it again after a
        /// culture change to refresh them.
        /// </summary>
        public static void Initialize()
        {
            errors = null; // garbage collect
            errors = new Dictionary<uint, string>
            {
                { DeltaT, Resources.Strings.T_Temperature_out_of_range },
                { BypassFlow, Resources.Strings.T_Bypass_flow_error },
                { DilutionFlow, Resources.Strings.T_Dilution_flow_error },
                { CPCFlow, Resources.Strings.T_CPC_flow_error },
                { LaserPower, Resources.Strings.T_Laser_out_of_range },
                { DilutionReturnFlow, Resources.Strings.T_Dilution_return_flow_error },
                { HighConc, Resources.Strings.T_Concentration_high },
                { PulseHeight, Resources.Strings.T_Low_pulse },
                { OpticsTemp, Resources.Strings.T_Optics_temperature_error},
                { LowConc, Resources.Strings.T_Concentration_low},
                { DilutionRatio,Resources.Strings.T_Dilution_ratio_error},
                { SaturatorTemp, Resources.Strings.T_Saturator_temp_out_of_range },
                { CondenserTemp, Resources.Strings.T_Condensor_temp_out_of_range },
                { HeaterTemp, Resources.Strings.T_Heater_temp_out_of_range },
                { CPCInlet, Resources.Strings.T_CPC_inlet_temp_error }
            };
        }

        /// <summary>
        /// Only single-bit codes match. A combined or unknown code returns an empty string.
        /// </summary>
        public static string Lookup(uint errCode)
        {
            if (errors.ContainsKey(errCode))
            {
                return errors[errCode];
            }
            return string.Empty;
        }

        public static string GetString(uint errorCode, char separator = '\r')
        {
            if (errorCode == 0)
            {
                return string.Empty;
            }

            System.Text.StringBuilder sb = new StringBuilder();

            uint mask = 0x0001;
            // Tests all 32 bits, lowest first, and ends each text with the separator. For example,
            // 0x05 gives the DeltaT text, separator, DilutionFlow text, separator.
            for (int i = 0; i < 32; ++i)
            {
                uint element = 0;
                if ((element = (mask & errorCode)) > 0)
                {
                    sb.AppendFormat("{0}{1}", Lookup(element), separator);
                }
                mask = mask << 1;
            }
            return sb.ToString();
        }
    }
}
