using System;
using Microsoft.Win32;

namespace EvdaZa
{
    /// <summary>
    /// RegistryEntry is the class used to fectch or Save the values of the registry
    /// The registry key though kept hard coded can be changed accordingly
    /// </summary>
    class RegistryEntry
    {
        #region Reading registry keys

        /// <summary>
        /// Used to read a value from the registry key
        /// </summary>
        /// <returns>The value stored in Local machine, empty if an error occurs</returns>
        public string Read(string KeyName, bool external)
        {
            // Opening the registry key
            RegistryKey rk = baseRegistryKey;

            // OpenSubKey returns null when the subkey is missing. The dereference below then
            // throws and the catch returns "", so a missing subkey and a missing value both read
            // as "". external picks the External subkey; otherwise Guest is used.
            try
            {
                // Open a subKey as read-only
                if (external)
                {
                    // ToString turns non-string values into text, so a DWORD of 1 reads as "1".
                    RegistryKey sk1 = rk.OpenSubKey(subKeyExternal);
                    // If the RegistryKey exists I get its value
                    // or an empty string is returned.
                    string value = sk1.GetValue(KeyName, "").ToString();
                    // Once all the keys are got, hit the close button.
                    sk1.Close();
                    rk.Close();
                    return value;
                }
                else
                {
                    RegistryKey sk1 = rk.OpenSubKey(subKeyGeust);
                    // If the RegistryKey exists I get its value
                    // or an empty string is returned.
                    string value = sk1.GetValue(KeyName, "").ToString();
                    // Once all the keys are got, hit the close button.
                    sk1.Close();
                    rk.Close();
                    return value;
                }
            }
            catch (System.Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Used to read a value from the registry key
        /// </summary>
        /// <returns>The value stored in Local machine, empty if an error occurs</returns>
        public string Read(string KeyName)
        {
            // Opening the registry key
            RegistryKey rk = baseRegistryKey;

            // This overload always reads from the External subkey.
            try
            {
                // Open a subKey as read-only
                RegistryKey sk1 = rk.OpenSubKey(subKeyExternal);
                // If the RegistryKey exists I get its value
                // or an empty string is returned.
                string value = sk1.GetValue(KeyName, "").ToString();
                // Once all the keys are got, hit the close button.
                sk1.Close();
                rk.Close();
                return value;
            }
            catch (System.Exception)
            {
                return "";
            }
        }

        #endregion

        #region Writing registry keys

        /// <summary>
        /// Method is to set/write a registry key
        /// </summary>
        /// <param name="KeyName">The name of the registry key</param>
        /// <param name="Value">The value of the registry key</param>
        public bool Write(string KeyName, object Value, bool external)
        {
            // Write never creates the subkey: a missing one gives a null key, the throw is caught
            // and false is returned. SetValue stores an int as a DWORD and a string as REG_SZ.
            try
            {
                // Setting
                RegistryKey rk = baseRegistryKey;
                // Open the subKey with write access
                RegistryKey sk1;
                if (external)
                {
                    sk1 = rk.OpenSubKey(subKeyExternal, true);
                }
                else
                {
                    sk1 = rk.OpenSubKey(subKeyGeust, true);
                }
                // Save the value
                sk1.SetValue(KeyName, Value);

                sk1.Close();
                rk.Close();
                return true;
            }
            catch (System.Exception e)
            {
                // An error occurred and then the methods return a message witch contains the error description
                getErrorMessage(e, "Writing registry " + KeyName);
                // The message from getErrorMessage is discarded; callers only see false.
                return false;
            }
        }

        #endregion

        #region Key Deletion

        /// <summary>
        /// Deletes a value, not a key. A missing subkey counts as success. A missing value makes
        /// DeleteValue throw, so false is returned.
        /// </summary>
        public bool DeleteKey(string KeyName, bool external)
        {
            try
            {
                // Opening the key
                RegistryKey rk = baseRegistryKey;
                RegistryKey sk1;
                if (external)
                {
                    sk1 = rk.OpenSubKey(subKeyExternal, true);
                }
                else
                {
                    sk1 = rk.OpenSubKey(subKeyGeust, true);
                }
                // If the RegistrySubKey doesn't exists -> (true)
                if (sk1 == null)
                {
                    return true;
                }
                else
                    sk1.DeleteValue(KeyName);

                sk1.Close();
                rk.Close();
                return true;
            }
            catch (System.Exception e)
            {
                getErrorMessage(e, "Writing registry " + KeyName.ToUpper());
                return false;
            }
        }

        /// <summary>
        /// Removes the whole External subkey with all its values and subkeys; a missing subkey
        /// counts as success.
        /// </summary>
        public bool DeleteSubKeyTree()
        {
            try
            {
                // Opening the key
                RegistryKey rk = baseRegistryKey;
                RegistryKey sk1 = rk.OpenSubKey(subKeyExternal);
                //If the RegistrySubKey exists
                if (sk1 != null)
                {
                    rk.DeleteSubKeyTree(subKeyExternal);
                }
                return true;
            }
            catch (System.Exception e)
            {
                getErrorMessage(e, "Deleting SubKey " + subKeyExternal);
                return false;
            }
        }

        /// <summary>
        /// 0 is returned both for a missing subkey and on error, so it cannot be told apart from a
        /// key with no subkeys.
        /// </summary>
        public int SubKeyCount()
        {
            try
            {
                // Opening the key
                RegistryKey rk = baseRegistryKey;
                RegistryKey sk1 = rk.OpenSubKey(subKeyExternal);
                // If the RegistrySubKey doesn't exists
                if (sk1 != null)
                {
                    return sk1.SubKeyCount;
                }
                else
                    return 0;
            }
            catch (System.Exception e)
            {
                getErrorMessage(e, "Retriving subkeys of " + subKeyExternal);
                return 0;
            }
        }

        /// <summary>
        /// 0 is returned both for a missing subkey and on error, so it cannot be told apart from a
        /// key with no values.
        /// </summary>
        public int ValueCount()
        {
            try
            {
                // Opening the key
                RegistryKey rk = baseRegistryKey;
                RegistryKey sk1 = rk.OpenSubKey(subKeyExternal);
                // If the RegistrySubKey doesn't exists
                if (sk1 != null)
                {
                    return sk1.ValueCount;
                }
                else
                    return 0;
            }
            catch (System.Exception e)
            {
                getErrorMessage(e, "Retriving keys of " + subKeyExternal);
                return 0;
            }
        }

        #endregion

        #region private methods

        /// <summary>
        /// What to do when an exception is caught.
        /// Actually a message is returned.
        /// </summary>
        /// <param name="e">Exception raised</param>
        /// <param name="Title">Title of the message</param>
        public string getErrorMessage(Exception e, string Title)
        {
            // showError is false, so this returns "" unless that field is changed.
            if (showError)
            {
                return e.Message;
            }
            else
                return "";
        }

        #endregion

        private string subKeyExternal = "SOFTWARE\\Microsoft\\Virtual Machine\\External\\";
        private string subKeyGeust = "SOFTWARE\\Microsoft\\Virtual Machine\\Guest\\";
        private string subKeyHC = "SOFTWARE\\EvriDor\\HyperVComponent";
        private bool showError = false;
        /// <summary>
        /// All paths are relative to HKEY_LOCAL_MACHINE. Writing there needs administrative rights,
        /// which the LocalSystem account set in CronInstaller has.
        /// </summary>
        RegistryKey baseRegistryKey = Registry.LocalMachine;

        #region EvriDor Keys

        /// <summary>
        /// Reads from the component's own key, subKeyHC. A missing key or value makes the call
        /// chain throw, so both read as empty.
        /// </summary>
        public string ReadEvdaZaKey(string keyName)
        {
            // Opening the registry key 
            RegistryKey rk = baseRegistryKey;

            try
            {
                string regLocation = subKeyHC;
                RegistryKey hcKey = rk.OpenSubKey(regLocation);

                string value = hcKey.GetValue(keyName).ToString();
                hcKey.Close();
                rk.Close();
                return value;
            }
            catch (System.Exception)
            {
                return string.Empty;
            }

        }

        /// <summary>
        /// Used to update the component's own registry keys
        /// </summary>
        /// <returns>true if successful else false</returns>
        public bool WriteEvdaZaKey(string keyName, object Value)
        {
            // As with Write, subKeyHC must already exist; it is not created here.
            try
            {
                // Setting
                RegistryKey rk = baseRegistryKey;

                RegistryKey sk1 = rk.OpenSubKey(subKeyHC, true);

                // Save the value
                sk1.SetValue(keyName, Value);

                sk1.Close();
                rk.Close();
                return true;
            }
            catch (System.Exception e)
            {
                // An error occurred and then the methods return a message witch contains the error description
                getErrorMessage(e, "Writing registry " + keyName);
                return false;
            }
        }

        #endregion
    }
}
