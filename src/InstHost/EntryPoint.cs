/*
 * Parses command-line switches into static settings on AppSettings, EntryPoint and
 * SilentInstallerService. It then either runs the installation window or, with -reloadlicense,
 * only fetches a new license for a version that is already installed. On the license path no main
 * window is run; ReloadLicense shows its own dialog and message boxes.
 */
using System;
using System.Windows;
using InstHostWpf.Forms;
using InstHostWpf.Services;
using InstInterface;
using SupportLib;

namespace InstHost
{
    public static class EntryPoint
    {
        /// <summary>Писать в журнал запросы к серверу (-trace)</summary>
        public static bool NeedTraceRequests { get; set; }
        /// <summary>Загружать инструкции из DLL рядом с установщиком (-ext)</summary>
        public static bool ExtInstallInstruction { get; set; }

        [STAThread]
        public static void Main(string[] args)
        {
            var reloadLicense = false;
            foreach (var arg in args)
            {
                // Splitting at the first '=' only keeps any later '=' characters in the value:
                // "-path=C:\a=b" gives the switch "-path" and the value "C:\a=b". With no '=' the
                // value is null.
                var parts = arg.Split(new[] { '=' }, 2);
                var value = parts.Length > 1 ? parts[1] : null;
                // Switch names are matched case-insensitively and unknown switches are ignored. If
                // a switch appears twice, the later one overwrites the earlier.
                switch (parts[0].ToLowerInvariant())
                {
                    case "-uninstall": AppSettings.Instance.Uninstall = true; break;
                    case "-ext": ExtInstallInstruction = true; break;
                    case "-trace": NeedTraceRequests = true; break;
                    case "-reloadlicense": reloadLicense = true; break;
                    case "-silent": SilentInstallerService.IsSilentMode = true; break;
                    case "-hidden": SilentInstallerService.IsHiddenWindow = true; break;
                    case "-login": SilentInstallerService.InputLogin = value; break;
                    case "-password": SilentInstallerService.InputPassword = value; break;
                    case "-path": SilentInstallerService.InputInstallPath = value; break;
                    case "-saleid": SilentInstallerService.SaleID = value; break;
                    case "-noactivate": SilentInstallerService.ActivateHardware = false; break;
                    case "-type":
                        // The type name is matched ignoring case, so "onlytool" selects OnlyTool.
                        // A name that is not in SilentInstallationType makes Enum.Parse throw.
                        SilentInstallerService.SilentInstallationType = (SilentInstallationType)Enum.Parse(typeof(SilentInstallationType), value, true);
                        break;
                }
            }
            var application = new Application();
            if (reloadLicense)
            {
                ReloadLicense();
            }
            else
            {
                application.Run(new InstallationWindow());
            }
        }

        /// <summary>
        /// Повторное получение лицензии для установленной версии продукта.
        /// </summary>
        private static void ReloadLicense()
        {
            var loader = InstructionLoader.GetInstance();
            loader.LoadSoftInstructions(null);
            // The loaded instruction's description supplies the manufacturer, locale, name and
            // version used to look up the installed copy in the registry.
            var description = loader.product.ProductDescription;
            var authorizationService = AuthorizationService.GetInstance();
            authorizationService.CurrentProduct = loader.product;
            // Only an exact match of the loaded version counts and other installed versions are
            // ignored. installed supplies the folder the license is written to.
            if (!Utils.CheckProductRegistration(description.Manufacturer, description.Locale, description.Name, description.Version,
                out ProductDescription installed, out _))
            {
                MessageBox.Show("Продукт " + description.Name + " " + description.Version + " не установлен", "Обновление лицензии");
                return;
            }
            // ShowDialog returns null when the window is closed without a result, so any value
            // other than true cancels.
            if (new ReloadLicenseWindow(description).ShowDialog() != true)
            {
                return;
            }
            authorizationService.GetLicense();
            if (authorizationService.ProductLicense != null)
            {
                authorizationService.ProductLicense.Save(installed.InstallDir);
                Logger.Write("Лицензия сохранена в " + installed.InstallDir);
                MessageBox.Show("Лицензия обновлена", "Обновление лицензии");
            }
            else
            {
                MessageBox.Show(authorizationService.ErrorCode.GetEnumDescription(), "Ошибка получения лицензии");
            }
        }
    }
}
