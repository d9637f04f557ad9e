/*
 * Shared setup for the installer tests. Each test starts and ends with the product's registry key,
 * the accounts file and a random temporary install root removed. Load rebuilds the service
 * singletons and loads the shipped instruction, with TestProcessor receiving its reports.
 * RegisterVersion makes a version look installed in the registry. Parallel runs are disabled
 * because this state and the singletons belong to the whole process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using InstHostWpf.Services;
using InstInterface;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Installer.Tests
{
    /// <summary>Records what the instruction reports, as InstallationPage would receive it.</summary>
    public class TestProcessor : IProductInstallInstructionProcessor
    {
        public string InstallPath { get; set; }
        public string ChosenPath { get; set; }
        public bool IsAbortedByUser { get; set; }
        public List<int> Progress { get; } = new List<int>();
        public string Error { get; private set; }
        /// <summary>
        /// Stays null until InstallProcessDone is called, so a failure that was reported differs
        /// from no report at all.
        /// </summary>
        public bool? Done { get; private set; }

        public void ReportProgress(string operationName, int progressState, bool writeToLog = true) => Progress.Add(progressState);
        public void InstallProcessError(string errorTitle, string errorMessage) => Error = errorTitle + ": " + errorMessage;
        public void InstallProcessDone(bool isSuccess) => Done = isSuccess;
    }

    /// <summary>Fresh singletons, a temp install root and no ZenvalorPoster keys in (Mono's) registry.</summary>
    public abstract class TestBase : IDisposable
    {
        protected const string ProductKey = @"SOFTWARE\CyneRex\EN\ZenvalorPoster";
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "InstallerTests-" + Guid.NewGuid().ToString("N"));
        protected TestProcessor Processor = new TestProcessor();
        /// <summary>
        /// Expected to be the folder holding SupportLib.dll, where SupportLib reads
        /// useraccounts.txt.
        /// </summary>
        protected static readonly string Accounts = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "useraccounts.txt");

        protected TestBase()
        {
            // Clears anything an earlier aborted run left behind before the test begins.
            Dispose();
        }

        protected string Target => Path.Combine(Root, "EN", "ZenvalorPoster", "7.1.0.0");

        /// <summary>Loads the shipped instruction as PageControl does.</summary>
        protected IProductInstallInstruction Load()
        {
            foreach (var type in new[] { typeof(InstructionLoader), typeof(AuthorizationService), typeof(RequirementService), typeof(PathValidationService) })
            {
                // Nulls each service's private static instance field, so the next GetInstance
                // builds a new one for this load.
                type.GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            }
            InstructionLoader.GetInstance().LoadSoftInstructions(Processor);
            return InstructionLoader.GetInstance().product;
        }

        protected static void RegisterVersion(string version, string installDir, string buildDate = null)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(ProductKey + @"\" + version))
            {
                key.SetValue("InstallDir", installDir);
                key.SetValue("SuccessInstall", "True");
                // Default build date; passing another one makes the entry a different build of the
                // same version.
                key.SetValue("BuildDate", buildDate ?? "2025-01-01T00:00:00.0000000Z");
            }
        }

        public void Dispose()
        {
            // With false, a missing key is not an error.
            Registry.CurrentUser.DeleteSubKeyTree(ProductKey, false);
            File.Delete(Accounts);
            if (Directory.Exists(Root))
            {
                Directory.Delete(Root, true);
            }
        }
    }
}
