/*
 * Finds the product install instruction, either by scanning every DLL in the application folder or
 * from the assembly behind Instructions.Loader.Init, and sets its status from the registry. Each
 * type implementing InstInterface.IProductInstallInstruction outside that namespace is
 * instantiated, but only the first one becomes product. That instance gets the processor, a
 * default localization, the other installed versions sorted newest first, and a status of
 * reinstall, update, user choice, install, delete or inactive, chosen by registration and
 * uninstall mode. Other services then read product, OtherProducts and ChosenPath from this
 * singleton.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using InstHost;
using SupportLib;
using Globalization = System.Globalization;

namespace InstHostWpf.Services
{
    internal class InstructionLoader
    {
        private static InstructionLoader instance;

        /// <summary>
        /// Null until an instruction is found; set once, so later matching types are ignored.
        /// </summary>
        public InstInterface.IProductInstallInstruction product { get; private set; }
        /// <summary>
        /// Other registered products from Utils.CheckProductRegistration, sorted by descending
        /// version so index 0 is the newest.
        /// </summary>
        public List<InstInterface.ProductDescription> OtherProducts { get; private set; }
        /// <summary>
        /// Install folder of an already registered product, set only in the reinstall case.
        /// </summary>
        public string ChosenPath { get; set; }

        public static InstructionLoader GetInstance()
        {
            return instance ?? (instance = new InstructionLoader());
        }

        private InstructionLoader()
        {
            OtherProducts = new List<InstInterface.ProductDescription>();
        }

        /// <summary>
        /// A DLL that fails to load or inspect is logged and skipped, so in external mode product
        /// can stay null without a dedicated message; in built-in mode a missing instruction is
        /// logged through the thrown exception.
        /// </summary>
        public void LoadSoftInstructions(InstInterface.IProductInstallInstructionProcessor processor)
        {
            var namespaceName = "InstInterface";
            var interfaceName = "IProductInstallInstruction";

            if (EntryPoint.ExtInstallInstruction)
            {
                var curDir = AppDomain.CurrentDomain.BaseDirectory;
                InstInterface.Logger.Write("Папка с плагинами:" + curDir);
                // Every DLL in the base directory is tried, including ones without instructions;
                // types are matched by the interface's full name.
                var assemblies = Directory.GetFiles(curDir, "*.dll");
                foreach (string assembly in assemblies)
                {
                    try
                    {
                        Assembly dllAssembly;
                        try
                        {
                            dllAssembly = Assembly.LoadFile(assembly);
                        }
                        catch (Exception exception)
                        {
                            InstInterface.Logger.Write("", exception);
                            continue;
                        }
                        LoadInstruction(dllAssembly, namespaceName, interfaceName, processor);
                    }
                    catch (Exception error)
                    {
                        InstInterface.Logger.Write("", error);
                    }
                }
            }
            else
            {
                Assembly curAssem = Assembly.GetAssembly(Instructions.Loader.Init());
                try
                {
                    LoadInstruction(curAssem, namespaceName, interfaceName, processor);
                    if (product == null)
                    {
                        throw new Exception("Инструкции установки не найдены");
                    }
                }
                catch (Exception error)
                {
                    InstInterface.Logger.Write("", error);
                }
            }
        }

        private void LoadInstruction(Assembly assembly, string interfaceNamespace, string interfaceName, InstInterface.IProductInstallInstructionProcessor processor)
        {
            // Matching types are instantiated even after product is set, though only the first one
            // is configured and kept.
            foreach (var typ in assembly.GetTypes())
            {
                // Types declared in the InstInterface namespace itself are excluded, so only
                // implementations from other namespaces qualify.
                if (typ.GetInterface(interfaceNamespace + "." + interfaceName) != null &&
                    typ.Namespace != interfaceNamespace)
                {
                    var curProduct = (InstInterface.IProductInstallInstruction)Activator.CreateInstance(typ);
                    if (product == null)
                    {
                        // The user-area localization takes the product locale only when none was
                        // set earlier.
                        if (String.IsNullOrEmpty(UserAreaFunctions.UserAreaLocalization.Localization))
                        {
                            UserAreaFunctions.UserAreaLocalization.Localization = curProduct.ProductDescription.Locale;
                        }
                        curProduct.InstructionProcessor = processor;
                        string message =
                            $"Инструкция загружена: Продукт \"{curProduct.ProductDescription.Name}\", версия {curProduct.ProductDescription.Version}, дата {curProduct.ProductDescription.BuildDate.ToShortDateString()}, BuildId {curProduct.ProductDescription.BuildId}";
                        InstInterface.Logger.Write(message);
                        InstInterface.ProductDescription oldVersionProduct;
                        var isProductRegistered = Utils.CheckProductRegistration(curProduct.ProductDescription.Manufacturer,
                            curProduct.ProductDescription.Locale,
                            curProduct.ProductDescription.Name, curProduct.ProductDescription.Version,
                            out oldVersionProduct, out List<InstInterface.ProductDescription> otherProducts);
                        OtherProducts = otherProducts;
                        // Arguments are swapped to sort newest first, e.g. 1.2, 2.0, 1.10 become
                        // 2.0, 1.10, 1.2.
                        OtherProducts.Sort((a, b) => CompareVersions(b.Version, a.Version));

                        string productInstallDir = null;
                        if (isProductRegistered)
                        {
                            string productRegistryKey = string.Format(@"SOFTWARE\{0}\{1}\{2}\{3}",
                                curProduct.ProductDescription.Manufacturer,
                                curProduct.ProductDescription.Locale,
                                curProduct.ProductDescription.Name,
                                curProduct.ProductDescription.Version);
                            productInstallDir = RegistryActions.GetSubKeyValue(productRegistryKey, "InstallDir") as string;
                            string productSuccessInstall = RegistryActions.GetSubKeyValue(productRegistryKey, "SuccessInstall") as string;

                            if (productInstallDir != null)
                            {
                                // Drops the last three segments of the registered install dir,
                                // e.g. C:\Apps\A\B\C\D becomes C:\Apps\A; with three or fewer
                                // segments the result is an empty string, not null.
                                char dirDelim = Path.DirectorySeparatorChar;
                                var pathParts = productInstallDir.Split(dirDelim);
                                productInstallDir = "";
                                for (var i = 0; i < pathParts.Length - 3; i++)
                                {
                                    productInstallDir += pathParts[i];
                                    if (i < pathParts.Length - 4)
                                    {
                                        productInstallDir += dirDelim.ToString();
                                    }
                                }
                            }
                            
                            // The product counts as installed only if SuccessInstall is missing or
                            // parses to true and an install dir was read; a value that is not a
                            // boolean makes bool.Parse throw, which the caller logs, and product
                            // then stays unset.
                            isProductRegistered = (productSuccessInstall == null || bool.Parse(productSuccessInstall)) && isProductRegistered && productInstallDir != null;
                        }

                        // Install mode: a valid registration means reinstall into the stored
                        // folder; with other versions present the status depends on update-only
                        // and demo flags; with none it is a fresh install.
                        if (!AppSettings.Instance.Uninstall)
                        {
                            if (isProductRegistered)
                            {
                                InstInterface.Logger.Write(string.Format("Продукт \"{0}\" уже установлен в системе. Версия: {1}, дата: {2}, BuildId: {3}",
                                        oldVersionProduct.Name, oldVersionProduct.Version, oldVersionProduct.BuildDate.ToShortDateString(),
                                        oldVersionProduct.BuildId));
                                curProduct.Status = InstInterface.ProductInstructionStatusEnum.Reinstall;
                                ChosenPath = productInstallDir;
                                InstInterface.Logger.Write(
                                    $"Статус инструкции \"{curProduct.ProductDescription.Name}\": Переустановка");
                            }
                            else if (OtherProducts.Count > 0)
                            {
                                if (curProduct.OnlyUpdateOldVersion || // Продукт имеет либо только обновление
                                    curProduct.GetCustomParam("IsDemoWithLicense") == "true" || // Продукт имеет демо цикл (триал или демо с лицензией)
                                    curProduct.GetCustomParam("IsFreeDemo") == "true") // Продукт имеет бесплатное демо
                                {
                                    // In silent mode the status and updated product come from
                                    // SilentInstallerService and are applied only if it reports no
                                    // error; an OnlyTool silent run is first told to exit with an
                                    // error.
                                    if (InstInterface.SilentInstallerService.IsSilentMode)
                                    {
                                        if (InstInterface.SilentInstallerService.SilentInstallationType ==
                                            InstInterface.SilentInstallationType.OnlyTool)
                                            InstInterface.SilentInstallerService.ExitWithError(
                                                "Инструкция устанавливаемого продукта не поддерживает отдельно стоящую установку",
                                                noReturnJsonResult: false);

                                        InstInterface.ProductInstructionStatusEnum instructionStatus = default(InstInterface.ProductInstructionStatusEnum);
                                        InstInterface.PageName returnPage = default(InstInterface.PageName);
                                        var updatedProduct = InstInterface.SilentInstallerService.GetUpdatedProduct(OtherProducts,
                                            InstInterface.SilentInstallerService.ParseVersion(curProduct.ProductDescription.Version),
                                            out instructionStatus, out returnPage);

                                        if (!InstInterface.SilentInstallerService.HasError)
                                        {
                                            curProduct.Status = instructionStatus;
                                            curProduct.UpdatedProduct = updatedProduct;
                                        }
                                    }
                                    else
                                    {
                                        // Выбираем последний продукт для обновления
                                        curProduct.Status = InstInterface.ProductInstructionStatusEnum.Update;
                                        // OtherProducts is sorted newest first, so index 0 is the
                                        // latest installed version.
                                        curProduct.UpdatedProduct = OtherProducts[0];
                                    }
                                    InstInterface.Logger.Write(
                                        $"Статус инструкции \"{curProduct.ProductDescription.Name}\": Режим \"только обновление\"");
                                }
                                else
                                {
                                    // Products without update-only or demo flags leave the choice
                                    // between installing and updating to the user.
                                    curProduct.Status = InstInterface.ProductInstructionStatusEnum.WaitSelectProduct;
                                    InstInterface.Logger.Write(
                                        $"Статус инструкции \"{curProduct.ProductDescription.Name}\": Ожидается выбор пользователя");                                    
                                }
                            }
                            else
                            {
                                // A silent OnlyLibrary run is told to exit with an error when no
                                // other version is installed.
                                if (InstInterface.SilentInstallerService.IsSilentMode &&
                                    InstInterface.SilentInstallerService.SilentInstallationType ==
                                    InstInterface.SilentInstallationType.OnlyLibrary)
                                        InstInterface.SilentInstallerService.ExitWithError(
                                            "Инструкция устанавливаемого продукта не поддерживает отдельно стоящую установку",
                                            noReturnJsonResult: false);

                                curProduct.Status = InstInterface.ProductInstructionStatusEnum.Install;
                                InstInterface.Logger.Write(
                                    $"Статус инструкции \"{curProduct.ProductDescription.Name}\": Установка");
                            }
                        }
                        else
                        {
                            // Uninstall mode: only an installed copy with the same version and
                            // build date is marked for deletion; anything else is inactive.
                            if (isProductRegistered)
                            {
                                InstInterface.Logger.Write(string.Format("Продукт \"{0}\" уже установлен в системе. Версия: {1}, дата: {2}, BuildId: {3}",
                                        oldVersionProduct.Name, oldVersionProduct.Version, oldVersionProduct.BuildDate.ToShortDateString(),
                                        oldVersionProduct.BuildId));
                                if (CompareVersions(curProduct.ProductDescription.Version, oldVersionProduct.Version) == 0
                                    && curProduct.ProductDescription.BuildDate == oldVersionProduct.BuildDate)
                                {
                                    // The chosen path is the part of the old install dir before
                                    // the first "\<locale>" segment, e.g. C:\Soft\EN\App with
                                    // locale EN gives C:\Soft.
                                    var productInstallDirs = oldVersionProduct.InstallDir.Split(new[] {"\\" + oldVersionProduct.Locale}, StringSplitOptions.RemoveEmptyEntries);
                                    curProduct.InstructionProcessor.ChosenPath = productInstallDirs[0];
                                    curProduct.Status = InstInterface.ProductInstructionStatusEnum.Delete;
                                    InstInterface.Logger.Write($"Статус инструкции \"{curProduct.ProductDescription.Name}\": Удаление");
                                }
                                else
                                {
                                    curProduct.Status = InstInterface.ProductInstructionStatusEnum.Inactive;
                                    InstInterface.Logger.Write($"Статус инструкции \"{curProduct.ProductDescription.Name}\": Неактивна");
                                }
                            }
                            else
                            {
                                curProduct.Status = InstInterface.ProductInstructionStatusEnum.Inactive;
                                InstInterface.Logger.Write($"Статус инструкции \"{curProduct.ProductDescription.Name}\": Неактивна");
                            }
                        }
                        product = curProduct;
                    }
                }
            }
        }

        /// <summary>
        /// Returns negative, zero or positive like CompareTo. Text from "beta" on is split off, the
        /// numeric parts are compared as System.Version (two to four components, or it throws), and
        /// on a tie a release ranks above a beta. Two betas compare by number when both parse,
        /// otherwise by string: 2.1beta3 vs 2.1beta10 compares 3 with 10, giving negative, and 2.1
        /// vs 2.1beta3 gives 1.
        /// </summary>
        private static int CompareVersions(string v1, string v2)
        {
            if (v1 == v2) return 0;
            var v1dig = v1;
            var v1term = "";
            var v2dig = v2;
            var v2term = "";
            if (v1.Contains("beta"))
            {
                v1dig = v1.Substring(0, v1.IndexOf("beta"));
                v1term = v1.Substring(v1.IndexOf("beta"), v1.Length - v1.IndexOf("beta"));
            }
            if (v2.Contains("beta"))
            {
                v2dig = v2.Substring(0, v2.IndexOf("beta"));
                v2term = v2.Substring(v2.IndexOf("beta"), v2.Length - v2.IndexOf("beta"));
            }
            Version v1v = new Version(v1dig);
            Version v2v = new Version(v2dig);
            if (!v1v.Equals(v2v)) return v1v.CompareTo(v2v);
            if (v1term == "" && v2term != "") return 1;
            if (v1term != "" && v2term == "") return -1;
            if (int.TryParse(v1term.Replace("beta", ""), out var v1num) && int.TryParse(v2term.Replace("beta", ""), out var v2num)) return v1num.CompareTo(v2num);
            return v1term.CompareTo(v2term);
        }
    }
}
