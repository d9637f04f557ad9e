/*
 * Saves and reads a user's login and password hash as the values Login and PasswordHash under HKCU
 * SOFTWARE\manufacturer\locale\name. That is the same key whose version subkeys
 * Utils.CheckProductRegistration enumerates.
 */
using InstGlobal.UserAuth;
using Microsoft.Win32;

namespace InstGlobal
{
    /// <summary>
    /// Хранит логин и хеш пароля пользователя в реестре, в ключе продукта.
    /// </summary>
    public static class UserAuthInfo
    {
        public static void StoreAuthInfoToRegistry(string manufacturer, string locale, string name, User user)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(ProductKey(manufacturer, locale, name)))
            {
                key.SetValue("Login", user.Login);
                key.SetValue("PasswordHash", user.PasswordHash);
            }
        }

        public static User GetAuthInfoFromRegistry(string manufacturer, string locale, string name)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(ProductKey(manufacturer, locale, name)))
            {
                // A missing key or a missing Login gives null, so a stored hash without a login is
                // never returned. A missing PasswordHash still yields a user, with a null hash.
                var login = key?.GetValue("Login") as string;
                if (login == null)
                {
                    return null;
                }
                return new User { Login = login, PasswordHash = key.GetValue("PasswordHash") as string };
            }
        }

        private static string ProductKey(string manufacturer, string locale, string name)
        {
            return string.Format(@"SOFTWARE\{0}\{1}\{2}", manufacturer, locale, name);
        }
    }
}
