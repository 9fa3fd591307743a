/*
 * Reads a named value from a subkey of HKEY_LOCAL_MACHINE as text; the one-argument overload
 * passes a fixed default subkey.
 */
using System;
using Microsoft.Win32;

namespace FinestraSettings
{
    class FinestraRegistry
    {
        public string getFinestraRegEntry(string pName)
        {
            return getFinestraRegEntry(pName,@"SOFTWARE\LandeLio");
        }

        public string getFinestraRegEntry(string pName, string pKey)
        {
            RegistryKey rkey;
            rkey = Registry.LocalMachine.OpenSubKey(pKey);

            try
            {
                if (rkey != null)
                {
                    // A missing value gives the empty default, and a missing subkey gives an empty
                    // string below. Other value types come back through ToString, so a DWORD 1
                    // reads as "1".
                    return rkey.GetValue(pName, "").ToString();
                }
                else return "";
            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                if (rkey != null)
                {
                    rkey.Close();
                }
            }
        }
    }
}
