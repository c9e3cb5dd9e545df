/*
 * Reads and writes per-user settings under the current user's SOFTWARE\Solvelin registry key, or
 * under a subkey named by productName when one is given. Both methods build the same path, so a
 * value saved for a product can be read back with the same product name, as in "X" giving
 * SOFTWARE\Solvelin\X.
 */
using System;
using Lanralin;
using Microsoft.Win32;

namespace FensaVio
{
    public class AceRegistry
    {
        const string RegistryAppKey = @"SOFTWARE\Solvelin";

        public static string GetFromRegistry(string productName, string regKey)
        {
            string path = RegistryAppKey;
            if (!String.IsNullOrEmpty(productName))
            {
                path = $@"{path}\{productName}";
            }

            string val = null;
            using (var key = Registry.CurrentUser.OpenSubKey(path))
            {
                // A missing key returns null rather than throwing, the same result as a missing
                // value.
                if (key == null) { return null; }
                var value = key.GetValue(regKey);
                if (value != null)
                {
                    // Any stored type comes back as text, so a DWORD of 5 reads as "5".
                    val = value.ToString();
                }
            }
            return val;
        }

        public static void SaveToRegistry(string productName, string regKey, object regVal)
        {
            string path = RegistryAppKey;
            if (!String.IsNullOrEmpty(productName))
            {
                path = $@"{path}\{productName}";
            }
            // The key is opened writable first and created only when it does not exist yet.
            var key = Registry.CurrentUser.OpenSubKey(path, true);
            if (key == null)
            {
                key = Registry.CurrentUser.CreateSubKey(path);
                if (key == null)
                {
                    AceLogger.WriteError("Cannot write to registry {0}", path);
                    return;
                }
            }

            key.SetValue(regKey, regVal);
            key.Close();
        }

    }
}
