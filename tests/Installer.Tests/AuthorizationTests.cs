/*
 * Exercises AuthorizationService sign-in, demo registration and licence requests against
 * SupportLib. That library reads accounts from useraccounts.txt and answers from sales held in
 * memory. Each test writes its own random login with the password "secret" into that file, which
 * TestBase deletes before and after every test.
 */
using System;
using System.IO;
using System.Linq;
using InstGlobal;
using InstGlobal.UserAuth;
using InstHostWpf.Services;
using SupportLib;
using Xunit;

namespace Installer.Tests
{
    public class AuthorizationTests : TestBase
    {
        /// <summary>
        /// A fresh GUID per test instance keeps logins apart. UserAreaFunctions.Instance keeps
        /// sales for the whole process, so a reused login would see sales added by another test.
        /// </summary>
        private readonly string login = Guid.NewGuid().ToString("N") + "@example.com";
        private readonly AuthorizationService service;

        public AuthorizationTests()
        {
            // Load clears the service singletons, so GetInstance below builds a new
            // AuthorizationService, which is then given the freshly loaded product.
            var product = Load();
            service = AuthorizationService.GetInstance();
            service.CurrentProduct = product;
            // The base constructor has already deleted the accounts file, so this line and any
            // demo users the test registers are its only accounts.
            File.AppendAllText(Accounts, login + "\tsecret" + Environment.NewLine);
        }

        private static SaleHardwareAccessibility Sale(string id, int cost)
        {
            return new SaleHardwareAccessibility { Sale = new SaleDescription { Id = id, Name = "ZenvalorPoster Pro" }, Cost = cost };
        }

        [Fact]
        public void DemoRegistrationSignsInANewEmailOnce()
        {
            var email = "demo-" + login;
            // SupportLib's registration appends the e-mail with an empty password and then signs
            // in, so the empty Password here is what matches.
            service.Registration(new User { Login = email, Password = "" });
            Assert.Equal(ErrCode.Successfull, service.ErrorCode);
            Assert.Equal(email, service.LoggedUser.Login);

            // The e-mail is now a line in the accounts file, so registering it again gives
            // ERR_USER_AUTH_DEMO_EXISTS.
            service.Registration(new User { Login = email, Password = "" });
            Assert.Equal(ErrCode.ERR_USER_AUTH_DEMO_EXISTS, service.ErrorCode);
        }

        [Fact]
        public void SignInChecksThePasswordAndStoresLoginAndHash()
        {
            service.Authorize(new User { Login = login, Password = "wrong" });
            Assert.Equal(ErrCode.ERR_USER_AUTH_WRONG_PASSWORD, service.ErrorCode);
            Assert.Null(service.LoggedUser);

            service.Authorize(new User { Login = login, Password = "secret" });
            Assert.Equal(ErrCode.Successfull, service.ErrorCode);
            // A successful sign-in is expected to have saved the login and a non-empty password
            // hash under this company, locale and product.
            var stored = UserAuthInfo.GetAuthInfoFromRegistry("CyneRex", "EN", "ZenvalorPoster");
            Assert.Equal(login, stored.Login);
            Assert.False(string.IsNullOrEmpty(stored.PasswordHash));

            // LoginPage signs in again with the stored hash in place of the password
            service.Authorize(stored);
            Assert.Equal(ErrCode.Successfull, service.ErrorCode);
        }

        [Fact]
        public void GetLicenseDependsOnTheUsersSales()
        {
            service.Authorize(new User { Login = login, Password = "secret" });

            // With no sales GetLicense still returns true, and the reason is left in ErrorCode.
            Assert.True(service.GetLicense());
            Assert.Equal(ErrCode.NotSaleForUser, service.ErrorCode);

            // With one sale the licence server refuses, so no licence is kept, but the sale's Id
            // is already recorded on the product.
            UserAreaFunctions.Instance.AddSale(login, Sale("sale-1", 300));
            Assert.True(service.GetLicense());
            Assert.Equal(ErrCode.ERR_LICENSE_REFUSED, service.ErrorCode);
            Assert.Null(service.ProductLicense);
            Assert.Equal("sale-1", service.CurrentProduct.SaleId);

            UserAreaFunctions.Instance.AddSale(login, Sale("sale-2", 100));
            Assert.True(service.GetLicense());
            Assert.Equal(ErrCode.Successfull, service.ErrorCode);
            // The cheaper sale-2 (cost 100) is expected first, although it was added after sale-1
            // (cost 300).
            Assert.Equal(new[] { "sale-2", "sale-1" }, service.Accessibilities.Select(a => a.Sale.Id));
            // the hardware-ID generator is removed with its own folder, never the temp folder itself
            Assert.True(Directory.Exists(Path.GetTempPath()));
        }
    }
}
