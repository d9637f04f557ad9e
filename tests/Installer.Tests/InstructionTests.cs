/*
 * Runs the shipped instruction end to end, using a temporary install root and the current user's
 * registry. It covers a fresh install, choosing among other versions, uninstall, a user abort and
 * a failed reinstall. TestProcessor records the progress, errors and done flag the instruction
 * reports. TestLicense writes a licence file, or throws to force a failure while licences are
 * saved.
 */
using System;
using System.IO;
using System.Linq;
using InstHost;
using InstHostWpf.Services;
using InstInterface;
using Microsoft.Win32;
using Xunit;

namespace Installer.Tests
{
    public class InstructionTests : TestBase
    {
        private class TestLicense : ILicense
        {
            /// <summary>
            /// When set, Save throws an IOException whose message the failure test looks for.
            /// </summary>
            public bool Fails;

            public void Save(string directory)
            {
                if (Fails)
                {
                    throw new IOException("диск недоступен");
                }
                File.WriteAllText(Path.Combine(directory, "test.license"), "licence");
            }
        }

        [Fact]
        public void InstallLeavesPayloadAndRegistryThenLoaderOffersReinstall()
        {
            var product = Load();
            Assert.Equal(ProductInstructionStatusEnum.Install, product.Status);
            var assemblies = Path.Combine(Root, "old", "ExternalAssemblies");
            Directory.CreateDirectory(assemblies);
            File.WriteAllText(Path.Combine(assemblies, "plugin.dll"), "plugin");
            // An old ExternalAssemblies folder is expected to be copied into
            // Progs\ExternalAssemblies of the new install.
            product.OldExternalAssembliesPath = assemblies;
            product.Licenses.Add(new TestLicense());
            Processor.InstallPath = Root;

            product.Install();

            Assert.True(Processor.Done);
            Assert.Equal(100, Processor.Progress.Last());
            Assert.True(File.Exists(Path.Combine(Target, "readme.txt")));
            Assert.True(File.Exists(Path.Combine(Target, "Progs", "settings.ini")));
            Assert.True(File.Exists(Path.Combine(Target, "Progs", "ExternalAssemblies", "plugin.dll")));
            Assert.True(File.Exists(Path.Combine(Target, "test.license")));
            using (var key = Registry.CurrentUser.OpenSubKey(ProductKey + @"\7.1.0.0"))
            {
                Assert.Equal(Target, key.GetValue("InstallDir"));
                Assert.Equal("True", key.GetValue("SuccessInstall"));
                // The key named after the version records the folder, a success flag and the build
                // id.
                Assert.Equal("7100", key.GetValue("BuildId"));
            }

            // Loading again after the same version was installed gives Reinstall and offers the
            // earlier root as ChosenPath.
            product = Load();
            Assert.Equal(ProductInstructionStatusEnum.Reinstall, product.Status);
            Assert.Equal(Root, InstructionLoader.GetInstance().ChosenPath);
        }

        [Fact]
        public void OtherVersionsWaitForChoiceNewestFirstReleaseBeforeBeta()
        {
            RegisterVersion("7.0.0.0beta2", Path.Combine(Root, "EN", "ZenvalorPoster", "7.0.0.0beta2"));
            RegisterVersion("7.0.0.0", Path.Combine(Root, "EN", "ZenvalorPoster", "7.0.0.0"));
            RegisterVersion("6.5.0.0", Path.Combine(Root, "EN", "ZenvalorPoster", "6.5.0.0"));

            var product = Load();

            Assert.Equal(ProductInstructionStatusEnum.WaitSelectProduct, product.Status);
            Assert.Equal(new[] { "7.0.0.0", "7.0.0.0beta2", "6.5.0.0" },
                InstructionLoader.GetInstance().OtherProducts.Select(p => p.Version));
        }

        [Fact]
        public void UninstallModeDeletesTheSameBuildOnly()
        {
            Processor.InstallPath = Root;
            Load().Install();
            try
            {
                // AppSettings.Instance is shared by the whole process, so finally switches
                // uninstall mode back off for the other tests.
                AppSettings.Instance.Uninstall = true;
                var product = Load();
                Assert.Equal(ProductInstructionStatusEnum.Delete, product.Status);

                // The uninstall runs with only ChosenPath set, pointing at the earlier install
                // root.
                Processor.InstallPath = null;
                Processor.ChosenPath = Root;
                product.UninstallIsDeleteFromProgramFiles = true;
                product.Install();

                Assert.True(Processor.Done);
                Assert.False(Directory.Exists(Target));
                Assert.Null(Registry.CurrentUser.OpenSubKey(ProductKey + @"\7.1.0.0"));

                RegisterVersion("7.1.0.0", Target, "2020-01-01T00:00:00.0000000Z");
                Assert.Equal(ProductInstructionStatusEnum.Inactive, Load().Status);
            }
            finally
            {
                AppSettings.Instance.Uninstall = false;
            }
        }

        [Fact]
        public void AbortAtTheFirstFileLeavesNothingBehind()
        {
            var product = Load();
            Processor.InstallPath = Root;
            // The abort flag is already set when Install starts, so the run stops at once. Done is
            // reported as false, no error is reported, and no folder or registry key is left.
            Processor.IsAbortedByUser = true;

            product.Install();

            Assert.False(Processor.Done);
            Assert.Null(Processor.Error);
            Assert.False(Directory.Exists(Target));
            Assert.Null(Registry.CurrentUser.OpenSubKey(ProductKey + @"\7.1.0.0"));
        }

        [Fact]
        public void FailedReinstallReportsTheErrorAndRestoresTheRegistry()
        {
            Processor.InstallPath = Root;
            Load().Install();
            var product = Load();
            // Saving this licence throws during the reinstall, so its message must reach the error
            // report. The earlier files and SuccessInstall flag must stay.
            product.Licenses.Add(new TestLicense { Fails = true });

            product.Install();

            Assert.False(Processor.Done);
            Assert.Contains("диск недоступен", Processor.Error);
            Assert.True(File.Exists(Path.Combine(Target, "readme.txt")));
            using (var key = Registry.CurrentUser.OpenSubKey(ProductKey + @"\7.1.0.0"))
            {
                Assert.Equal("True", key.GetValue("SuccessInstall"));
            }
        }
    }
}
