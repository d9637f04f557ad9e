/*
 * Checks how GetUpdatedProduct chooses an installed version to update from a fixed, unsorted list.
 * The list includes a newer version and a beta.
 */
using System;
using System.Collections.Generic;
using InstInterface;
using Xunit;

namespace Installer.Tests
{
    public class SilentInstallerTests
    {
        /// <summary>
        /// The list is in no particular order and holds a newer 7.2 and a 7.1 beta, so the choice
        /// has to sort the versions and skip both for current 7.1.
        /// </summary>
        private static readonly List<ProductDescription> Installed = new List<ProductDescription>
        {
            new ProductDescription { Version = "7.2.0.0" },
            new ProductDescription { Version = "6.0.0.0" },
            new ProductDescription { Version = "7.0.0.0" },
            new ProductDescription { Version = "7.1.0.0beta1" }
        };

        [Fact]
        public void NewestOlderVersionIsUpdatedThroughSignIn()
        {
            var product = SilentInstallerService.GetUpdatedProduct(Installed, new Version("7.1.0.0"), out var status, out var page);

            Assert.Equal("7.0.0.0", product.Version);
            Assert.Equal(ProductInstructionStatusEnum.Update, status);
            Assert.Equal(PageName.PageLogin, page);
        }

        [Fact]
        public void OnlyToolInstallsStandalone()
        {
            // SilentInstallationType is static and shared by all tests, so finally puts back null.
            SilentInstallerService.SilentInstallationType = SilentInstallationType.OnlyTool;
            try
            {
                var product = SilentInstallerService.GetUpdatedProduct(Installed, new Version("7.1.0.0"), out var status, out var page);

                Assert.Null(product);
                Assert.Equal(ProductInstructionStatusEnum.Install, status);
                Assert.Equal(PageName.PageInstallPath, page);
            }
            finally
            {
                SilentInstallerService.SilentInstallationType = null;
            }
        }

        [Fact]
        public void NoOlderVersionGivesAFreshInstall()
        {
            var product = SilentInstallerService.GetUpdatedProduct(Installed, new Version("6.0.0.0"), out var status, out var page);

            Assert.Null(product);
            Assert.Equal(ProductInstructionStatusEnum.Install, status);
            Assert.Equal(PageName.PageInstallPath, page);
        }
    }
}
