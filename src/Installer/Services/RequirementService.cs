/*
 * Singleton that gathers install requirements from every product in Soft, evaluates each distinct
 * one once, and then notifies Defined subscribers. Soft must be set before Define is called. If
 * any gathered requirement needs a reboot, it marks that in HKCU\SOFTWARE\CyneRex, enables the
 * shutdown privilege for this process, and asks Windows to restart after 10 seconds. It then exits
 * the WinForms application loop.
 */
using System.Collections.Generic;
using System.Linq;
using InstInterface;
using System;
using InstInterface.Requirements;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace InstHostWpf.Services
{
    class RequirementService
    {
        /// <summary>
        /// Mirrors the Win32 TOKEN_PRIVILEGES structure with a single LUID_AND_ATTRIBUTES entry: a
        /// count, an 8-byte LUID and the attributes. Pack = 1 stops padding from being inserted
        /// before the long, keeping the 16-byte native layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct TokPriv1Luid
        {
            public int Count;
            public long Luid;
            public int Attr;
        }

        /// <summary>
        /// These are the Win32 values for enabling a privilege and for the token access rights that
        /// OpenProcessToken requests.
        /// </summary>
        internal const int SE_PRIVILEGE_ENABLED = 0x00000002;
        internal const int TOKEN_QUERY = 0x00000008;
        internal const int TOKEN_ADJUST_PRIVILEGES = 0x00000020;
        internal const string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";

        private static RequirementService instance;

        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern bool AdjustTokenPrivileges(
            IntPtr htok, bool disall, ref TokPriv1Luid newst,
            int len, IntPtr prev, IntPtr relen);

        [DllImport("kernel32.dll", ExactSpelling = true)]
        internal static extern IntPtr GetCurrentProcess();

        [DllImport("advapi32.dll", EntryPoint = "InitiateSystemShutdown")]
        private static extern int InitiateSystemShutdown(string lpMachineName, string lpMessage, int dwTimeout, bool bForceAppsClosed, bool bRebootAfterShutdown);

        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern bool OpenProcessToken(IntPtr h, int acc, ref IntPtr phtok);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool LookupPrivilegeValue(string host, string name,
            ref long pluid);

        /// <summary>
        /// Invoked once per Define, after the requirement list is final and before any reboot
        /// handling.
        /// </summary>
        public Action Defined;

        private RequirementService()
        {
        }

        /// <summary>
        /// Copied into each requirement before its own Define runs.
        /// </summary>
        public bool NoAddSoftware { get; set; }

        public List<IProductInstallInstruction> Soft { get; set; }

        public List<ProductRequirement> Requirements { get; } = new List<ProductRequirement>();

        /// <summary>
        /// True when at least one requirement reports IsAvailable false. An empty list gives false.
        /// </summary>
        public bool ContainsMissing => Requirements.Select(req => req.IsAvailable).Contains(false);

        public bool NeedReboot { get; set; }

        public static RequirementService GetInstance()
        {
            return instance ?? (instance = new RequirementService());
        }

        #region public

        /// <summary>
        /// Формирует список требований.
        /// </summary>
        public void Define()
        {
            DefineRequirements();
        }

        #endregion

        #region private

        /// <summary>
        /// Формирование списка требований.
        /// </summary>
        private void DefineRequirements()
        {
            // The list is cleared only when Soft is set. With Soft null, the foreach below throws
            // NullReferenceException.
            if (Soft != null)
            {
                Requirements.Clear();
            }
            bool isExit = false;

            foreach (var product in Soft)
            {
                if (isExit)
                {
                    break;
                }

                var reqs = product.GetRequirements();

                foreach (var requirement in reqs)
                {
                    // Contains uses ProductRequirement's equality, so a requirement shared by
                    // several products is evaluated and listed once.
                    if (Requirements.Contains(requirement))
                    {
                        continue;
                    }

                    // Set before Define, so the evaluation can take the flag into account.
                    requirement.NoAddSoftware = NoAddSoftware;
                    requirement.Define();

                    Requirements.Add(requirement);

                    // A requirement with BreakProccess is still kept in the list, but isExit stops
                    // both loops, so no later requirement is evaluated.
                    if (requirement.BreakProccess)
                    {
                        isExit = true;
                        break;
                    }
                }
            }

            // NeedReboot is only ever set to true here, never reset, so a true value persists
            // across later Define calls.
            foreach (var req in Requirements)
            {
                if (req.NeedReboot)
                {
                    NeedReboot = true;
                    break;
                }
            }

            // Subscribers run before the reboot branch, so they see the complete list even when
            // the machine is about to restart.
            DefinedCall();

            // The order matters: the registry mark is written, the shutdown privilege is enabled
            // (InitiateSystemShutdown requires it), then a reboot is scheduled with a 10-second
            // timeout without forcing applications closed.
            if (NeedReboot)
            {
                NeedRebootToRegistry();
                SetPriv();
                InitiateSystemShutdown(null, null, 10, false, true);

                Application.Exit();
            }
        }

        /// <summary>
        /// Вызов события определения требований.
        /// </summary>
        private void DefinedCall()
        {
            if (Defined != null)
            {
                Defined();
            }
        }

        /// <summary>
        /// Отметка в реестре о необходимости рестарта.
        /// </summary>
        private void NeedRebootToRegistry()
        {
            try
            {
                // Opened writable so that the CyneRex subkey can be created or updated. A missing
                // SOFTWARE key leaves the registry untouched.
                RegistryKey softwareKey = Registry.CurrentUser.OpenSubKey("SOFTWARE", true);

                if (softwareKey != null)
                {
                    // Reuses an existing CyneRex subkey or creates a new one.
                    RegistryKey key = softwareKey.GetSubKeyNames().Contains("CyneRex") ? softwareKey.OpenSubKey("CyneRex", true) : softwareKey.CreateSubKey("CyneRex");

                    if (key != null)
                    {
                        // The current local time is stored through DateTime.ToBinary, and because
                        // it is a long, SetValue writes it as a QWORD.
                        key.SetValue("NeedReboot", DateTime.Now.ToBinary());
                        key.Close();
                    }
                    softwareKey.Close();
                }
            }
            catch (Exception e)
            {
                Logger.Write("Запись в реестр о необходимости перезагрузки: " + e, e);
            }
        }

        /// <summary>
        /// Установка приватности приложению перезагрузить ПК для устанавливаемой программы автоматом.
        /// </summary>
        private void SetPriv()
        {
            try
            {
                IntPtr hToken = IntPtr.Zero;
                // Opens this process's token with rights to query it and adjust its privileges.
                if (OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, ref hToken))
                {
                    TokPriv1Luid tp;
                    tp.Count = 1;
                    tp.Attr = SE_PRIVILEGE_ENABLED;
                    tp.Luid = 0;

                    // Fills the LUID of SeShutdownPrivilege into the single entry, then enables
                    // that privilege on the token.
                    LookupPrivilegeValue(null, SE_SHUTDOWN_NAME, ref tp.Luid);
                    AdjustTokenPrivileges(hToken, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);
                }
            }
            catch (Exception e)
            {
                Logger.Write("Установка привелегий приложению: " + e, e);
            }
        }

        #endregion
    }
}
