/*
 * Loads a license key when constructed, from a file under the common application data folder, and
 * exposes the values packed into it. The decrypted key text is semicolon-separated: license
 * version, app version, donation amount, and the generation time as a long read with
 * DateTime.FromBinary. ApplyLicenseKey decrypts and parses a key with StringCipher and, whenever
 * IsKeyValid holds afterwards, writes LicenseKey back to the file. Failures while reading,
 * decrypting, parsing or saving are swallowed.
 */
using System;
using System.IO;

namespace ModbusTool.License
{
    internal class License
    {
        private static readonly string mPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "ModbusTool", "License.lic");

        public int LicenseVersion { get; private set; }
        public int LicenseAppVersion { get; private set; }
        public DateTime KeyGenerationTime { get; private set; }
        public double Donation { get; private set; }
        public string LicenseKey { get; private set; }

        /// <summary>
        /// If the file is missing or unreadable, LicenseKey is empty and the numeric properties
        /// stay at zero. The file holds one length-prefixed string as written by BinaryWriter.
        /// </summary>
        public License()
        {
            FileStream sr = null;
            try
            {
                if (File.Exists(mPath))
                {
                    sr = new FileStream(mPath, FileMode.Open, FileAccess.Read);
                    var reader = new BinaryReader(sr);
                    var val = reader.ReadString();
                    ApplyLicenseKey(val);
                }
                else
                {
                    LicenseKey = string.Empty;
                }
            }
            catch (Exception)
            {
                LicenseKey = string.Empty;
            }
            finally
            {
                sr?.Close();
            }
        }

        /// <summary>
        /// Creates the folder if needed and replaces the file; any write error is ignored, so a
        /// failed save gives no sign.
        /// </summary>
        private void Save()
        {
            FileStream sout = null;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(mPath));
                sout = new FileStream(mPath, FileMode.Create, FileAccess.Write);
                var writer = new BinaryWriter(sout);
                writer.Write(LicenseKey);
                writer.Flush();
            }
            catch (Exception)
            {
                // ignored
            }
            finally
            {
                sout?.Close();
            }
        }

        internal bool IsKeyValid()
        {
            var isKeyValid = false;
            try
            {
                // Both conditions are required: a key with a generation time but a donation of 0
                // parses successfully yet is not valid.
                if (KeyGenerationTime > DateTime.MinValue && Donation > 0) isKeyValid = true;
            }
            catch (Exception)
            {
                isKeyValid = false;
            }

            return isKeyValid;
        }

        internal bool ApplyLicenseKey(string key)
        {
            var result = false;
            try
            {
                string decryptedKey = StringCipher.Decrypt(key, "!@#$%^&*");
                string[] elems = decryptedKey.Split(';');
                // At least four fields are required, and any extra fields are ignored.
                if (elems.Length > 3)
                {
                    LicenseVersion = int.Parse(elems[0]);
                    LicenseAppVersion = int.Parse(elems[1]);
                    Donation = double.Parse(elems[2]);
                    KeyGenerationTime = DateTime.FromBinary(long.Parse(elems[3]));
                    if (KeyGenerationTime > DateTime.MinValue)
                        result = true;
                }

                // LicenseKey is stored even when there are too few fields, but not when decryption
                // or parsing throws. Fields parsed before such a throw keep their new values.
                LicenseKey = key;
            }
            catch (Exception)
            {
                result = false;
            }

            // This runs after the catch and checks the current property values, so a valid key
            // loaded by the constructor is written back to the same file.
            if (IsKeyValid()) Save();

            return result;
        }

        /// <summary>
        /// Builds the same four-field layout that ApplyLicenseKey reads, with the current UTC ticks
        /// as the fourth field.
        /// </summary>
        private string GenerateKey(short licenseVersion, short licenseAppVersion, double donation)
        {
            string keyData = $"{licenseVersion};{licenseAppVersion};{donation};{DateTime.UtcNow.Ticks}";
            return StringCipher.Encrypt(keyData, "!@#$%^&*");
        }
    }
}
