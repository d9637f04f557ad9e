/*
 * Small helpers over HKEY_CURRENT_USER: an existence check, a value read and a value write by
 * path, and enumeration of a key's subkeys. Paths are relative to the current user hive, and
 * missing keys yield false, null or an empty list.
 */
using System.Collections.Generic;
using Microsoft.Win32;

namespace InstHostWpf.Services
{
    static class RegistryActions
    {
        public static bool IsSubKeyExists(string registryPath)
        {
            using (RegistryKey productSubKey = Registry.CurrentUser.OpenSubKey(registryPath, false))
            {
                if (productSubKey == null) return false;
                productSubKey.Close();
                return true;
            }
        }

        /// <summary>
        /// Writes only into an existing key unless create is true, in which case a missing key is
        /// created; returns false just when the key is missing and create is false.
        /// </summary>
        public static bool WriteValueToSubKey(string registryPath, string name, object value, bool create = false)
        {
            if (IsSubKeyExists(registryPath) == false)
            {
                if (create)
                {
                    using (RegistryKey productSubKey = Registry.CurrentUser.CreateSubKey(registryPath))
                    {
                        productSubKey.SetValue(name, value);
                        productSubKey.Close();
                        return true;
                    }
                }
                return false;
            }
            using (RegistryKey productSubKey = Registry.CurrentUser.OpenSubKey(registryPath, true))
            {
                productSubKey.SetValue(name, value);
                productSubKey.Close();
                return true;
            }
        }

        public static object GetSubKeyValue(string registryPath, string name)
        {
            using (RegistryKey productSubKey = Registry.CurrentUser.OpenSubKey(registryPath))
            {
                object res = productSubKey?.GetValue(name);
                productSubKey?.Close();
                return res;
            }
        }

        /// <summary>
        /// Subkeys are opened read-only and returned open, so the caller owns disposing them; empty
        /// names are skipped, and subkeys that fail to open are left out.
        /// </summary>
        public static List<RegistryKey> GetSubKeys(RegistryKey parent)
        {
            var result = new List<RegistryKey>();

            if (parent != null)
            {
                foreach (var subkeyName in parent.GetSubKeyNames())
                {
                    if (string.IsNullOrEmpty(subkeyName)) continue;

                    var subKey = parent.OpenSubKey(subkeyName);

                    if (subKey != null) result.Add(subKey);
                }
            }
            return result;
        }
    }
}
