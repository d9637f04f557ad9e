// Stand-in for the maker's account-service client library (SupportLib): sign-in, hardware file and licences.
// Accounts are lines "login<TAB>password" in useraccounts.txt beside SupportLib.dll (none shipped).
// The licence server always refuses. Every callback runs before the call returns.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using InstGlobal.UserAuth;
using InstInterface;

namespace SupportLib
{
    public class UserOperations
    {
        private string accountsPath;

        public Action<User, ErrCode> GetUserDone;
        public Action<string> CreateHardwareFileDone;
        public Action<System.Collections.Generic.List<SaleHardwareAccessibility>, ErrCode> GetAvailableSalesDone;
        public Action<User, bool, ErrCode> AddDemoSaleDone;
        public Action<ILicense, ErrCode> GetLicensesDone;
        public Action<string> GetProxifierLicenseKeyDone;

        public void Init()
        {
            accountsPath = Path.Combine(Path.GetDirectoryName(typeof(UserOperations).Assembly.Location), "useraccounts.txt");
        }

        public void GetUser(User user)
        {
            UserAreaFunctions.Instance.Trace("GetUser " + user.Login);
            var lines = File.Exists(accountsPath) ? File.ReadAllLines(accountsPath) : new string[0];
            for (var i = 0; i < lines.Length; i++)
            {
                var account = lines[i].Split('\t');
                if (account.Length == 2 && account[0] == user.Login
                    && (user.Password == account[1] || user.PasswordHash == Hash(account[1])))
                {
                    user.UserId = (i + 1).ToString();
                    user.PasswordHash = Hash(account[1]);
                    GetUserDone?.Invoke(user, ErrCode.Successfull);
                    return;
                }
            }
            GetUserDone?.Invoke(null, ErrCode.ERR_USER_AUTH_WRONG_PASSWORD);
        }

        public void RegisterDemoUser(User user, string locale)
        {
            UserAreaFunctions.Instance.Trace("RegisterDemoUser " + user.Login);
            if (File.Exists(accountsPath) && File.ReadAllLines(accountsPath).Any(line => line.Split('\t')[0] == user.Login))
            {
                GetUserDone?.Invoke(null, ErrCode.ERR_USER_AUTH_DEMO_EXISTS);
                return;
            }
            File.AppendAllText(accountsPath, user.Login + "\t" + Environment.NewLine);
            GetUser(user);
        }

        public void AddDemoSaleForUser(User user, string locale, int typeId)
        {
            UserAreaFunctions.Instance.Trace("AddDemoSaleForUser " + user.Login);
            AddDemoSaleDone?.Invoke(user, false, ErrCode.NotSaleForUser);
        }

        public void CreateHardwareFile(string hidGenPath)
        {
            if (!File.Exists(hidGenPath))
            {
                throw new FileNotFoundException("Генератор идентификатора оборудования не найден", hidGenPath);
            }
            CreateHardwareFileDone?.Invoke(string.Join(";", Environment.MachineName, Environment.ProcessorCount, Environment.OSVersion));
        }

        public void GetAvailableSales(User user, ProductDescription product, string hardwareFile)
        {
            GetAvailableSalesDone?.Invoke(UserAreaFunctions.Instance.GetAvailableSales(user.Login), ErrCode.Successfull);
        }

        public void GetLicenses(User user, ProductDescription product, SaleHardwareAccessibility accessibility)
        {
            UserAreaFunctions.Instance.Trace("GetLicenses " + user.Login + " " + accessibility.Sale.Id);
            GetLicensesDone?.Invoke(null, ErrCode.ERR_LICENSE_REFUSED);
        }

        public void GetProxifierLicenseKey(User user, SaleDescription sale)
        {
            GetProxifierLicenseKeyDone?.Invoke(null);
        }

        private static string Hash(string password)
        {
            using (var sha = SHA256.Create())
            {
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(password)).Select(b => b.ToString("x2")));
            }
        }
    }
}
