/*
 * Lists the versions of a product recorded under HKCU SOFTWARE\manufacturer\locale\name, one
 * subkey per version. It splits them into the requested version and all the others.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using InstInterface;
using Microsoft.Win32;

namespace InstHost
{
    public static class Utils
    {
        /// <summary>
        /// Читает установленные версии продукта из реестра (ключи версий со значением InstallDir).
        /// </summary>
        /// <returns>true, если версия version среди них</returns>
        public static bool CheckProductRegistration(string manufacturer, string locale, string name, string version,
            out ProductDescription sameVersion, out List<ProductDescription> otherVersions)
        {
            sameVersion = null;
            otherVersions = new List<ProductDescription>();
            using (var productKey = Registry.CurrentUser.OpenSubKey(string.Format(@"SOFTWARE\{0}\{1}\{2}", manufacturer, locale, name)))
            {
                // A missing product key yields no subkeys, so the method returns false with an
                // empty otherVersions.
                foreach (var versionName in productKey?.GetSubKeyNames() ?? new string[0])
                {
                    using (var versionKey = productKey.OpenSubKey(versionName))
                    {
                        var installDir = versionKey?.GetValue("InstallDir") as string;
                        // Subkeys without an InstallDir string are skipped. SuccessInstall is not
                        // read, so a version whose install got only as far as writing InstallDir
                        // is still listed.
                        if (installDir == null)
                        {
                            continue;
                        }
                        var buildDate = versionKey.GetValue("BuildDate") as string;
                        // BuildDate is parsed with RoundtripKind to read the round-trip "o" text
                        // that ZenvalorPosterInstruction.Install writes. A missing value becomes
                        // DateTime.MinValue.
                        var product = new ProductDescription
                        {
                            Manufacturer = manufacturer,
                            Locale = locale,
                            Name = name,
                            Version = versionName,
                            InstallDir = installDir,
                            BuildDate = buildDate == null ? DateTime.MinValue : DateTime.Parse(buildDate, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                            BuildId = versionKey.GetValue("BuildId") as string
                        };
                        if (versionName == version)
                        {
                            sameVersion = product;
                        }
                        else
                        {
                            otherVersions.Add(product);
                        }
                    }
                }
            }
            return sameVersion != null;
        }
    }
}
