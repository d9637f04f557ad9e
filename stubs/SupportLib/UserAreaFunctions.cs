// Stand-in for the maker's account-service client library (SupportLib): the user area of its server.
// Billing answers unpaid: nobody has a sale unless a test's own call to AddSale gives one.
using System.Collections.Generic;
using System.Linq;
using InstInterface;

namespace SupportLib
{
    public class UserAreaFunctions
    {
        public static class UserAreaLocalization
        {
            public static string Localization { get; set; }
        }

        public static UserAreaFunctions Instance { get; } = new UserAreaFunctions();

        private readonly Dictionary<string, List<SaleHardwareAccessibility>> sales = new Dictionary<string, List<SaleHardwareAccessibility>>();

        public bool NeedTraceRequests { get; set; }

        /// <summary>Ошибка связи с сервером; у заглушки её нет</summary>
        public ErrCode? Error { get; private set; }

        public void AddSale(string login, SaleHardwareAccessibility sale)
        {
            lock (sales)
            {
                if (!sales.ContainsKey(login))
                {
                    sales[login] = new List<SaleHardwareAccessibility>();
                }
                sales[login].Add(sale);
            }
        }

        internal List<SaleHardwareAccessibility> GetAvailableSales(string login)
        {
            Trace("GetAvailableSales " + login);
            lock (sales)
            {
                return sales.TryGetValue(login, out var list) ? list.ToList() : new List<SaleHardwareAccessibility>();
            }
        }

        public List<SaleDescription> GetSalesForUser(string login, string passwordHash, string productType)
        {
            return GetAvailableSales(login).Select(s => s.Sale).ToList();
        }

        public List<string> GetPurchasedProducts(string login, string password)
        {
            return GetAvailableSales(login).Select(s => s.Sale.Name).ToList();
        }

        public string ResolveUserLogin(string login, ref ErrCode errCode)
        {
            Trace("ResolveUserLogin " + login);
            errCode = ErrCode.Successfull;
            return login;
        }

        internal void Trace(string request)
        {
            if (NeedTraceRequests)
            {
                Logger.Write("Запрос к серверу: " + request);
            }
        }
    }
}
