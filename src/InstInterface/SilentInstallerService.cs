/*
 * Holds process-wide settings for unattended installs and chooses which installed version, if any,
 * such a run should update. Every setting is static, so all callers share it, and tests that
 * change one must reset it. ExitWithError logs the message, sets HasError and ends the process
 * with exit code 1. When asked to, it first prints a one-line JSON failure object on standard
 * output.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace InstInterface
{
    /// <summary>
    /// Параметры и правила установки без участия пользователя.
    /// </summary>
    public static class SilentInstallerService
    {
        public static bool IsSilentMode { get; set; }
        public static bool IsHiddenWindow { get; set; }
        public static string InputInstallPath { get; set; }
        public static string InputLogin { get; set; }
        public static string InputPassword { get; set; }
        public static string SaleID { get; set; }
        public static bool ActivateHardware { get; set; } = true;
        /// <summary>null — без ограничений</summary>
        public static SilentInstallationType? SilentInstallationType { get; set; }
        public static bool HasError { get; private set; }

        public static void ExitWithError(string message, bool noReturnJsonResult = true)
        {
            Logger.Write("Ошибка тихой установки: " + message);
            HasError = true;
            if (!noReturnJsonResult)
            {
                // Backslashes are escaped before quotes, because escaping quotes first would have
                // the backslashes added for them doubled again.
                Console.WriteLine("{\"Success\":false,\"Error\":\"" + message.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"}");
            }
            Environment.Exit(1);
        }

        /// <summary>
        /// Выбирает установленную версию для обновления: самую новую из тех, что старше текущей.
        /// </summary>
        public static ProductDescription GetUpdatedProduct(List<ProductDescription> products, Version current,
            out ProductInstructionStatusEnum status, out PageName nextPage)
        {
            status = ProductInstructionStatusEnum.Install;
            nextPage = PageName.PageInstallPath;
            // OnlyTool never updates anything: it returns null with the fresh-install status and
            // page set above.
            if (SilentInstallationType == InstInterface.SilentInstallationType.OnlyTool)
            {
                return null;
            }
            var updated = products.Where(p => ParseVersion(p.Version) < current)
                .OrderByDescending(p => ParseVersion(p.Version)).FirstOrDefault();
            if (updated != null)
            {
                status = ProductInstructionStatusEnum.Update;
                nextPage = PageName.PageLogin;
            }
            else if (SilentInstallationType == InstInterface.SilentInstallationType.OnlyLibrary)
            {
                // OnlyLibrary needs a version to update, so finding none ends the process, with
                // the JSON result printed.
                ExitWithError("Не найдена установленная версия продукта для обновления", false);
            }
            return updated;
        }

        public static Version ParseVersion(string version)
        {
            var beta = version.IndexOf("beta", StringComparison.Ordinal);
            return new Version(beta < 0 ? version : version.Substring(0, beta));
        }
    }
}
