using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace RALRITEC.Services
{
    /// <summary>
    /// The key of this computer, shown as Application Key and printed on reports and exports.
    /// </summary>
    public static class FingerPrint
    {
        private static string fingerPrint;

        /// <summary>
        /// A hash of the machine name and the physical address of the first network adapter, as
        /// upper-case hex in groups of four joined by '-'. Computed once.
        /// </summary>
        public static string Value()
        {
            if (string.IsNullOrEmpty(fingerPrint))
            {
                fingerPrint = GetHash(Environment.MachineName + FirstPhysicalAddress());
            }
            return fingerPrint;
        }

        private static string FirstPhysicalAddress()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(ni => ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(ni => ni.GetPhysicalAddress().ToString())
                .FirstOrDefault(address => !string.IsNullOrEmpty(address));
        }

        private static string GetHash(string identifiers)
        {
            byte[] hash;
            using (var md5 = MD5.Create())
            {
                hash = md5.ComputeHash(Encoding.UTF8.GetBytes(identifiers));
            }

            var sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i += 2)
            {
                if (sb.Length > 0)
                    sb.Append('-');
                sb.AppendFormat("{0:X2}{1:X2}", hash[i], hash[i + 1]);
            }
            return sb.ToString();
        }
    }
}
