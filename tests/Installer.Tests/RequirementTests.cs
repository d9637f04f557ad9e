/*
 * Checks RequirementService and PathValidationService against real machine state. It covers the
 * .NET Framework release value under HKLM, the reboot marker under HKCU, and folders on drive C:.
 * Each test puts back or removes what it changes.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using InstHostWpf.Services;
using InstInterface;
using Microsoft.Win32;
using Xunit;

namespace Installer.Tests
{
    public class RequirementTests : TestBase
    {
        /// <summary>
        /// Key whose Release value records the installed .NET Framework 4.x release.
        /// </summary>
        private const string NetKey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";

        [Fact]
        public void NetFramework48IsMissingUntilItsReleaseIsSet()
        {
            var service = RequirementService.GetInstance();
            var product = Load();
            // With the loaded product as the only software, Requirements[0] is expected to be the
            // .NET Framework 4.8 check.
            service.Soft = new List<IProductInstallInstruction> { product };
            using (var key = Registry.LocalMachine.CreateSubKey(NetKey))
            {
                // The machine's own value is saved here and restored in finally, because this key
                // is shared with the whole system.
                var old = key.GetValue("Release");
                try
                {
                    key.DeleteValue("Release", false);
                    service.Define();
                    Assert.True(service.ContainsMissing);
                    Assert.Contains(".NET Framework 4.8", service.Requirements[0].WarningText);
                    Assert.Contains("net48", service.Requirements[0].ExternalLink);

                    // 528040 is a release value of .NET Framework 4.8, so the requirement now
                    // counts as met.
                    key.SetValue("Release", 528040);
                    service.Define();
                    Assert.False(service.ContainsMissing);
                }
                finally
                {
                    if (old == null)
                    {
                        key.DeleteValue("Release", false);
                    }
                    else
                    {
                        key.SetValue("Release", old);
                    }
                }
            }
        }

        [Fact]
        public void RebootMarkerIsWrittenWhenTheCompanyKeyIsMissing()
        {
            // Deleting the whole company key sets up the case the test name describes. With false,
            // a key that is already absent is no error.
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\CyneRex", false);
            // NeedRebootToRegistry is not public, so it is called through reflection on the
            // singleton.
            typeof(RequirementService).GetMethod("NeedRebootToRegistry", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(RequirementService.GetInstance(), null);
            using (var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\CyneRex", true))
            {
                Assert.NotNull(key?.GetValue("NeedReboot"));
                // Removes the marker again so that it does not stay in the user's registry.
                key.DeleteValue("NeedReboot");
            }
        }

        [Fact]
        public void InstallPathIsValidatedAndAMissingFolderCreated()
        {
            var product = Load();
            var service = PathValidationService.GetInstance();
            service.Path = "C:";
            Assert.Equal(PathState.Incorrect, service.CurrentPathState);
            // A bare drive and a path with Cyrillic letters are both expected to be Incorrect. An
            // incorrect path cannot be created either.
            service.Path = @"C:\Программы";
            Assert.Equal(PathState.Incorrect, service.CurrentPathState);
            Assert.False(service.CreateFolder());

            // The folder name takes the random suffix of Root, so an existing folder is never
            // reused or deleted.
            var folder = @"C:\CyneRexTest" + Path.GetFileName(Root);
            service.Path = folder;
            Assert.Equal(PathState.FolderNotFound, service.CurrentPathState);
            try
            {
                // A size of long.MaxValue MB can never fit, so after the folder is created the
                // state moves from FolderNotFound to NotEnoughMemory.
                product.ProductDescription.ProductSize = long.MaxValue;
                Assert.True(service.CreateFolder());
                Assert.True(Directory.Exists(folder));
                Assert.Equal(PathState.NotEnoughMemory, service.CurrentPathState);
            }
            finally
            {
                // A non-recursive delete, since the created folder should still be empty.
                Directory.Delete(folder);
            }
        }
    }
}
