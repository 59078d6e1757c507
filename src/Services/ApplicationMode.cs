/*
 * Decides whether the application runs in conformance or normal mode. Value computes the mode on
 * its first call through GetMode, which reads a saved hash from an XML settings file beside the
 * executing assembly and compares it with the hash GetMd5Hash produces; the result is kept in a
 * static field.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Text;
using System.Xml;
using System.Security.Cryptography;
using RALRITEC.Models;

namespace RALRITEC.Services
{
    public static class ApplicationMode
    {
        private static AppMode mode;

        public static AppMode Value()
        {
            // GetMode only returns Normal or Conformance, so after the first call the stored value
            // is reused and the file is not read again.
            if (mode == AppMode.UnInitialized)
            {
                mode = GetMode();
            }

            return mode;
        }

        private static AppMode GetMode()
        {
            var exePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var versionFile = Path.Combine(exePath, "conformance.settings");

            // A missing file, or any failure while reading it, falls back to Normal.
            if (!File.Exists(versionFile))
            {
                return AppMode.Normal;
            }

            string savedHash; 
            try
            {
                using (var reader = XmlReader.Create(versionFile))
                {
                    // Read moves to the first node; ReadStartElement then requires a password
                    // element at the next content node, or an exception is caught below.
                    reader.Read();
                    reader.ReadStartElement("password");
                    savedHash = reader.ReadString();
                    reader.ReadEndElement();
                }
            }
            catch(Exception ex)
            {
                return AppMode.Normal;
            }

            var password = new SecureString();
            "<password>".ToCharArray().ToList().ForEach(c => password.AppendChar(c));

            var providedHash = GetMd5Hash(password.ToString());
            // The comparison is case-sensitive and GetMd5Hash emits lowercase hex, so the saved
            // hash must be lowercase to match.
            if (string.Compare(savedHash, providedHash) == 0)
            {
                return AppMode.Conformance;
            }

            return AppMode.Normal;
        }

        private static string GetMd5Hash(string input)
        {
            var sBuilder = new StringBuilder();
            try
            {
                MD5 md5Hash = new MD5CryptoServiceProvider();

                // Convert the input string to a byte array and compute the hash.
                md5Hash.ComputeHash(Encoding.Unicode.GetBytes(input));

                // Create a new Stringbuilder to collect the bytes
                // and create a string.
                // Loop through each byte of the hashed data 
                // and format each one as a hexadecimal string.
                var data = md5Hash.Hash;
                // The input bytes are UTF-16 little-endian from Encoding.Unicode; two hex digits
                // per byte turn the 16-byte digest into a 32-character string.
                for (var i = 0; i < data.Length; i++)
                {
                    sBuilder.Append(data[i].ToString("x2"));
                }
            }
            catch (Exception ex)
            {
                // On failure whatever the builder holds so far, possibly nothing, is returned
                // instead of throwing.
                Console.WriteLine("Unable to create md5 hash.");
                Console.WriteLine(ex.ToString());
            }

            // Return the hexadecimal string.
            return sBuilder.ToString();
        }
    }
}
