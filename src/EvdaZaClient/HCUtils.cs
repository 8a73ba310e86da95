using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Metadata.W3cXsd2001;
using System.Security.Cryptography;
using System.Text;

namespace EvdaZa
{
    /// <summary>
    /// HCUtils holds the names of the KVP values exchanged with the hosting software
    /// and the helpers used to read the commands and the encrypted passwords it leaves
    /// </summary>
    static class HCUtils
    {
        #region KVP value names

        /// <summary>
        /// Names of the registry values the host and the guest exchange; each must match the host's
        /// spelling exactly, including "Preffered" and "GateWay".
        /// </summary>
        public const string HCFlag = "HCFlag";
        public const string ComputerName = "ComputerName";
        public const string AdminPassword = "AdminPassword";
        public const string PublicIPAddress = "PublicIPAddress";
        public const string PublicSubNetMask = "PublicSubNetMask";
        public const string PublicDefaultGateWay = "PublicDefaultGateWay";
        public const string PublicPrefferedDNS = "PublicPrefferedDNS";
        public const string PrivateIPAddress = "PrivateIPAddress";
        public const string PrivateSubNetMask = "PrivateSubNetMask";
        public const string PrivateDefaultGateWay = "PrivateDefaultGateWay";
        public const string PrivatePrefferedDNS = "PrivatePrefferedDNS";
        public const string HCCommand = "HCCommand";
        public const string LastHCCommand = "LastHCCommand";

        #endregion

        #region Commands

        /// <summary>
        /// Splits a command left by the hosting software, written as
        /// version|name|id|param=value|param=value...
        /// </summary>
        /// <returns>false if the command does not have that form</returns>
        public static bool ParseCommand(string command, ref string version, ref string name, ref string id, ref Dictionary<string, string> parameters)
        {
            // An empty string gives a single field and so fails the length check. A null command
            // throws.
            string[] fields = command.Split('|');
            if (fields.Length < 3)
            {
                // A command has at least version, name and id, so "1.0|changecomputername" is
                // rejected.
                return false;
            }

            // On a later false return these three stay set, and so do any parameters already
            // added.
            version = fields[0];
            name = fields[1];
            id = fields[2];

            for (int i = 3; i < fields.Length; i++)
            {
                int separator = fields[i].IndexOf('=');
                if (separator < 0)
                {
                    return false;
                }
                // A parameter given twice keeps its last value. Entries already in the dictionary
                // are not cleared.
                parameters[fields[i].Substring(0, separator)] = fields[i].Substring(separator + 1);
            }
            return true;
        }

        /// <summary>
        /// Used to read a parameter of a command
        /// </summary>
        /// <returns>The value of the parameter, empty if the command does not hold it</returns>
        public static string GetParamValue(Dictionary<string, string> parameters, string name)
        {
            string value;
            if (parameters.TryGetValue(name, out value))
            {
                return value;
            }
            // A missing parameter and an empty one both come back as "".
            return "";
        }

        #endregion

        #region Passwords

        /// <summary>
        /// Decrypts a password encrypted by the hosting software (AES-256-CBC, PKCS7, Base64)
        /// </summary>
        /// <returns>The password as text; throws if the text does not decrypt</returns>
        public static string Decrypt(string encrypted)
        {
            // Throws FormatException when the text is not Base64.
            byte[] cipher = Convert.FromBase64String(encrypted);

            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                // 64 hex digits give 32 bytes, so this is AES-256. The IV's 32 hex digits give the
                // 16-byte block size.
                aes.Key = SoapHexBinary.Parse(passwordKey).Value;
                aes.IV = SoapHexBinary.Parse(passwordIV).Value;

                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    // A wrong key usually shows up as a CryptographicException from the PKCS7
                    // padding check.
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
                }
            }
        }

        #endregion

        // Key and IV shared with the hosting software, in hex
        private const string passwordKey = "219b53808bb9a113025a48ead021003504bed3de8089b50544b484b75feb157b";
        private const string passwordIV = "24ba00d1f7c1f64885d7ed5bd20ea632";
    }
}
