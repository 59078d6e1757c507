/*
 * Maps the three communication error codes to localized message text through a table filled once
 * by the static constructor; GetErrorString returns that text.
 */
using System.Collections.Generic;
using RALRITEC.Resources;

namespace RALRITEC.Services
{
    public static class CommunicationErrors
    {
        public const int Err_Invalid_Address = 1;
        public const int Err_Unknown_Address = 2;
        public const int Err_Command_Failed = 3;

        private static Dictionary<int, string> errs;

        static CommunicationErrors()
        {
            errs = new Dictionary<int, string>
            {
                {Err_Invalid_Address, Strings.T_Invalid_address},
                {Err_Unknown_Address, Strings.T_Unknown_address},
                {Err_Command_Failed, Strings.T_Command_failed}
            };
        }

        /// <summary>
        /// Any other code, including 0 and negatives, returns the generic unknown-error text.
        /// </summary>
        public static string GetErrorString(int errCode)
        {
            if (errs.ContainsKey(errCode))
            {
                return errs[errCode];
            }
            return Strings.T_Unknown_error;
        }

    }
}
