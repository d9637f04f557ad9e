/*
 * Installs or removes one product version by copying every file from the Payload folder beside
 * this assembly into root\Locale\Name\Version. It records that folder under HKCU
 * SOFTWARE\Manufacturer\Locale\Name\Version, the layout Utils.CheckProductRegistration reads back.
 * Install picks its branch from Status and reports progress, errors and the final result through
 * InstructionProcessor. Before copying it records the registry values and whether the target
 * folder existed, so Undo can roll back a failure or a user abort.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using InstInterface;
using InstInterface.Requirements;
using Microsoft.Win32;

namespace Instructions
{
    /// <summary>
    /// Инструкция установки ZenvalorPoster: файлы продукта из папки Payload рядом с Instructions.dll.
    /// </summary>
    public class ZenvalorPosterInstruction : IProductInstallInstruction
    {
        /// <summary>
        /// AddCustomParam overwrites an existing name, and GetCustomParam returns null for a name
        /// that was never added.
        /// </summary>
        private readonly Dictionary<string, string> customParams = new Dictionary<string, string>();

        public ProductDescription ProductDescription { get; } = new ProductDescription
        {
            Manufacturer = "CyneRex",
            Name = "ZenvalorPoster",
            Locale = "EN",
            Version = "7.1.0.0",
            TypeID = 1,
            ProductSize = 1,
            BuildDate = new DateTime(2026, 8, 1, 0, 0, 0, DateTimeKind.Utc),
            BuildId = "7100"
        };

        public ProductInstructionStatusEnum Status { get; set; }
        public ProductDescription UpdatedProduct { get; set; }
        public IProductInstallInstructionProcessor InstructionProcessor { get; set; }
        public bool OnlyUpdateOldVersion => false;
        public string SaleId { get; set; }
        public string OldExternalAssembliesPath { get; set; }
        public bool UninstallIsDeleteFromAppData { get; set; }
        public bool UninstallIsDeleteFromProgramFiles { get; set; }
        public List<ILicense> Licenses { get; } = new List<ILicense>();

        /// <summary>
        /// Resolved from the assembly's own location, so the Payload folder must sit beside the
        /// DLL, not beside the process executable.
        /// </summary>
        private static string PayloadPath => Path.Combine(Path.GetDirectoryName(typeof(ZenvalorPosterInstruction).Assembly.Location), "Payload");

        public string GetCustomParam(string name)
        {
            return customParams.TryGetValue(name, out var value) ? value : null;
        }

        public void AddCustomParam(string name, string value)
        {
            customParams[name] = value;
        }

        public List<ProductRequirement> GetRequirements()
        {
            return new List<ProductRequirement> { new NetFrameworkRequirement() };
        }

        public void Install()
        {
            var processor = InstructionProcessor;
            var root = processor.InstallPath ?? processor.ChosenPath
                       ?? Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(UpdatedProduct.InstallDir)));
            var target = Path.Combine(root, ProductDescription.Locale, ProductDescription.Name, ProductDescription.Version);
            var keyPath = string.Format(@"SOFTWARE\{0}\{1}\{2}\{3}", ProductDescription.Manufacturer,
                ProductDescription.Locale, ProductDescription.Name, ProductDescription.Version);
            // Removal uses the same target folder and key as installation and does none of the
            // rollback bookkeeping.
            if (Status == ProductInstructionStatusEnum.Delete)
            {
                Delete(target, keyPath);
                return;
            }

            // Captured before anything is created, so Undo deletes the whole folder only when this
            // run created it.
            var targetCreated = !Directory.Exists(target);
            // null means the version key did not exist, which makes Undo delete the key instead of
            // restoring its values.
            var oldValues = ReadValues(keyPath);
            var written = new List<string>();
            try
            {
                Logger.Write("Установка в " + target);
                Directory.CreateDirectory(target);
                // InstallDir is written with SuccessInstall set to "False" before any file is
                // copied. SuccessInstall becomes "True" only after all files and licenses are in
                // place.
                using (var key = Registry.CurrentUser.CreateSubKey(keyPath))
                {
                    key.SetValue("InstallDir", target);
                    key.SetValue("SuccessInstall", "False");
                }

                var copies = FilesOf(PayloadPath, target);
                // Assemblies kept from an earlier install are copied into Progs\ExternalAssemblies
                // under the new folder, after the payload files.
                if (!string.IsNullOrEmpty(OldExternalAssembliesPath))
                {
                    copies.AddRange(FilesOf(OldExternalAssembliesPath, Path.Combine(target, "Progs", "ExternalAssemblies")));
                }
                for (var i = 0; i < copies.Count; i++)
                {
                    // The abort flag is checked before each file, so an abort stops between
                    // copies, rolls back and reports failure without an error message.
                    if (processor.IsAbortedByUser)
                    {
                        Logger.Write("Установка прервана пользователем");
                        Undo(target, targetCreated, keyPath, oldValues, written);
                        processor.InstallProcessDone(false);
                        return;
                    }
                    var destination = copies[i].Value;
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    // Only files that did not exist beforehand are recorded. Rollback therefore
                    // deletes new files but leaves overwritten ones with the copied content.
                    if (!File.Exists(destination))
                    {
                        written.Add(destination);
                    }
                    File.Copy(copies[i].Key, destination, true);
                    // The percentage uses integer division over all copies: with 3 files it
                    // reports 33, 66 and 100. An empty list never reaches this line.
                    processor.ReportProgress("Копирование " + Path.GetFileName(destination), (i + 1) * 100 / copies.Count);
                }

                // Licenses are written after the files, so a failing Save still leads to the
                // rollback in the catch block.
                foreach (var license in Licenses)
                {
                    license.Save(target);
                }
                using (var key = Registry.CurrentUser.CreateSubKey(keyPath))
                {
                    key.SetValue("SuccessInstall", "True");
                    // Written in the round-trip "o" format, which Utils.CheckProductRegistration
                    // parses back with RoundtripKind.
                    key.SetValue("BuildDate", ProductDescription.BuildDate.ToString("o", CultureInfo.InvariantCulture));
                    key.SetValue("BuildId", ProductDescription.BuildId);
                }
            }
            catch (Exception e)
            {
                Logger.Write("Ошибка установки: ", e);
                Undo(target, targetCreated, keyPath, oldValues, written);
                processor.InstallProcessError("Ошибка установки", e.Message);
                processor.InstallProcessDone(false);
                return;
            }
            processor.InstallProcessDone(true);
        }

        private void Delete(string target, string keyPath)
        {
            try
            {
                Logger.Write("Удаление из " + target);
                // With UninstallIsDeleteFromProgramFiles the whole version folder is deleted.
                // Otherwise only the files whose paths the current Payload would produce are
                // deleted, leaving folders and any other files in place.
                if (UninstallIsDeleteFromProgramFiles)
                {
                    if (Directory.Exists(target))
                    {
                        Directory.Delete(target, true);
                    }
                }
                else
                {
                    foreach (var file in FilesOf(PayloadPath, target).Select(copy => copy.Value).Where(File.Exists))
                    {
                        File.Delete(file);
                    }
                }
                // The settings folder is ApplicationData\Manufacturer\Name, shared by all locales
                // and versions, and it is removed only on request.
                var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    ProductDescription.Manufacturer, ProductDescription.Name);
                if (UninstallIsDeleteFromAppData && Directory.Exists(appData))
                {
                    Directory.Delete(appData, true);
                }
                Registry.CurrentUser.DeleteSubKeyTree(keyPath, false);
            }
            catch (Exception e)
            {
                Logger.Write("Ошибка удаления: ", e);
                InstructionProcessor.InstallProcessError("Ошибка удаления", e.Message);
                InstructionProcessor.InstallProcessDone(false);
                return;
            }
            InstructionProcessor.InstallProcessDone(true);
        }

        /// <summary>Пары «файл — куда копировать» для всех файлов папки from</summary>
        private static List<KeyValuePair<string, string>> FilesOf(string from, string to)
        {
            // Each destination is the file path with the source prefix and any leading separator
            // removed. For example, with from D:\Payload, D:\Payload\bin\a.dll maps to
            // to\bin\a.dll.
            return Directory.GetFiles(from, "*", SearchOption.AllDirectories)
                .Select(file => new KeyValuePair<string, string>(file, Path.Combine(to, file.Substring(from.Length).TrimStart('\\', '/'))))
                .ToList();
        }

        private static Dictionary<string, object> ReadValues(string keyPath)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(keyPath))
            {
                // Returns null for a missing key but an empty dictionary for a key with no values,
                // and Undo relies on that difference.
                return key?.GetValueNames().ToDictionary(name => name, name => key.GetValue(name));
            }
        }

        /// <summary>Откат: удаляет записанное установкой и возвращает прежние значения реестра</summary>
        private static void Undo(string target, bool targetCreated, string keyPath, Dictionary<string, object> oldValues, List<string> written)
        {
            // Each step is best effort: a failure inside rollback is only logged, so callers still
            // go on to report the result.
            try
            {
                Logger.Write("Откат установки");
                if (targetCreated && Directory.Exists(target))
                {
                    Directory.Delete(target, true);
                }
                foreach (var file in written.Where(File.Exists))
                {
                    File.Delete(file);
                }
                if (oldValues == null)
                {
                    Registry.CurrentUser.DeleteSubKeyTree(keyPath, false);
                    return;
                }
                // Only the earlier values are written back, and the key itself is kept.
                using (var key = Registry.CurrentUser.CreateSubKey(keyPath))
                {
                    foreach (var value in oldValues)
                    {
                        key.SetValue(value.Key, value.Value);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Write("Ошибка отката установки: ", e);
            }
        }
    }
}
