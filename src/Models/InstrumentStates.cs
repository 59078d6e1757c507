/*
 * Names the instrument's status bits as single-bit uint flags, combines some into masks, and maps
 * single flags to localized text. The static constructor builds the lookup table before first use,
 * and Lookup reads it by exact key.
 */
using System.Collections.Generic;
using RALRITEC.Resources;

namespace RALRITEC.Models
{
    /// <summary>
    /// Status flags reported by the instrument
    /// </summary>
    public static class InstrumentStates
    {
        /// <summary>
        /// Each constant is a distinct bit, so several states can be set in one status word.
        /// </summary>
        public const uint ACPluggedIn = 0x0000008;
        public const uint MemoryLow = 0x0000010;
        public const uint NotUsed1 = 0x0000020;
        
        public const uint WarmUp = 0x0000040;
        public const uint Idle = 0x0000080;
        public const uint PreScan = 0x0000100;
        public const uint Sampling = 0x0000200;
        public const uint CalibrationDue = 0x0000400;


        public const uint TransferringToUSB = 0x0010000;
        public const uint MemoryFull = 0x0020000;
        public const uint LowBattery = 0x0040000;

        /// <summary>
        /// NotReady is WarmUp 0x40 | MemoryFull 0x20000 | LowBattery 0x40000 = 0x60040;
        /// NotReadyOrCalibration adds CalibrationDue 0x400, giving 0x60440.
        /// </summary>
        public const uint NotReady = WarmUp | MemoryFull | LowBattery;
        public const uint NotReadyOrCalibration = WarmUp | MemoryFull | LowBattery | CalibrationDue;

        private static Dictionary<uint, string> status;

        // Type initializer
        static InstrumentStates()
        {
            Initialize();
        }

        /// <summary>
        /// Being public, it can be called again to rebuild the table from the current Strings
        /// values.
        /// </summary>
        public static void Initialize()
        {
            status = null;

            // MemoryLow and NotUsed1 have no entry, and ACPluggedIn maps to empty text, so Lookup
            // yields an empty string for all three.
            status = new Dictionary<uint, string>() {
                { ACPluggedIn, string.Empty },
                 { WarmUp, Strings.T_Instrument_warmup },
                 { Idle, Strings.T_Instrument_idle},
                 { PreScan, Strings.T_Instrument_prescan },
                 { Sampling, Strings.T_Instrument_sampling },
                 { CalibrationDue, Strings.T_Calibration_is_past_due },
                 { TransferringToUSB, Strings.T_Instrument_transferring_data_to_USB },
                 { MemoryFull, Strings.T_Instrument_Memory_Full},
                { LowBattery, Strings.T_Low_Battery }
            };
        }

        /// <summary>
        /// Converts the status to a string
        /// </summary>
        /// <returns>The string details for the status</returns>
        public static string Lookup(uint statusCode)
        {
            // in cases of an unexpected error, don't cause an exception - just return an empty string
            if (status.ContainsKey(statusCode))
            {
                // Keys are single flags, so a combined word such as Idle | ACPluggedIn (0x88)
                // finds no entry and falls through to the empty string.
                return status[statusCode];
            }

            return string.Empty;
        }
    }
}
