/*
 * Keeps licensing state as files in a folder under the user's application data directory. A
 * license-accepted marker file records acceptance, and a serial file holds the activated serial on
 * its first line. A serial is checked by trimming it, uppercasing it, turning each char into one
 * byte, taking the MD5 digest and looking up its Base64 text in hash, a list that derived classes
 * can reach. GetLicenseOrder uses the same digest to report which entry matched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Core.Code
{
    public abstract class ActivationManagerBase
    {
        //constants
        private const string DEF_LICENSE_ACCEPT_FILE_NAME = "LicenseAccepted";
        private const string DEF_FILE_NAME = "SerialNumber";

        //protected fields
        protected string DEF_FOLDER_NAME = string.Empty;
        /// <summary>
        /// Holds the Base64 MD5 digests of accepted serials; the order matters because
        /// GetLicenseOrder returns a 1-based position in this list.
        /// </summary>
        protected List<string> hash = new List<string>();

        //public methods

        public bool IsLicenseAccepted()
        {
            string folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), DEF_FOLDER_NAME);
            folderPath = Path.Combine(folderPath, DEF_LICENSE_ACCEPT_FILE_NAME);

            bool licenseAccepted = File.Exists(folderPath);
            return licenseAccepted;
        }

        public void SetLicenseAccepted()
        {
            string folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), DEF_FOLDER_NAME);

            if(!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }

            folderPath = Path.Combine(folderPath, DEF_LICENSE_ACCEPT_FILE_NAME);

            // The file's existence alone marks acceptance, and the file stays empty.
            if(!File.Exists(folderPath))
            {
                File.Create(folderPath);
            }
        }

        public bool TryActivate(string serialNumber)
        {
            bool result = IsSerialNumberValid(serialNumber);
            if (result)
            {
                string folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), DEF_FOLDER_NAME);
                if(!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }
                folderPath = Path.Combine(folderPath, DEF_FILE_NAME);
                // Passing false overwrites the file, so a new valid serial replaces the old one;
                // an invalid serial leaves the stored file untouched.
                using (StreamWriter sw = new StreamWriter(folderPath, false))
                {
                    sw.WriteLine(serialNumber);
                    sw.Flush();
                }
            }

            return result;
        }

        public bool IsLicensed()
        {
            string key = GetLicenseNumber();

            // The stored serial is revalidated on each call, so removing its digest from hash
            // makes it fail here.
            return IsSerialNumberValid(key);
        }

        public string GetLicenseNumber()
        {
            string serialNumber = string.Empty;
            string licenseFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), DEF_FOLDER_NAME);
            licenseFile = Path.Combine(licenseFile, DEF_FILE_NAME);

            if (File.Exists(licenseFile))
            {
                using (StreamReader sr = new StreamReader(licenseFile))
                {
                    // Only the first line is read; a missing or empty file leaves the result
                    // empty.
                    if (!sr.EndOfStream)
                        serialNumber = sr.ReadLine();
                }
            }
            return serialNumber;
        }

        /// <summary>
        /// Returns license number if current license is actual
        /// zero if license in file has not been accepted
        /// </summary>
        /// <returns></returns>
        public int GetLicenseOrder()
        {
            string key = GetLicenseNumber();

            MD5 md5 = MD5.Create();
            List<byte> input =
                key.Trim().ToUpper().ToList().ConvertAll<byte>(a => (byte)a);

            string hashCode = Convert.ToBase64String(md5.ComputeHash(input.ToArray()));
            // IndexOf gives -1 when the digest is absent, so no match yields 0, and a match on the
            // third entry yields 3.
            int result = hash.IndexOf(hashCode) + 1;

            return result;
        }

        //private methods
        private bool IsSerialNumberValid(string serialNumber)
        {
            MD5 md5 = MD5.Create();
            List<byte> input =
                serialNumber.Trim().ToUpper().ToList().ConvertAll<byte>(a => (byte)a);

            string hashCode = Convert.ToBase64String(md5.ComputeHash(input.ToArray()));
            bool result = hash.Contains(hashCode);
            return result;
        }
    }
}
