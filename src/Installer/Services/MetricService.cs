/*
 * Builds a link describing an installation (application, edition, version, language, install kind
 * and user id) and keeps it in a static field, so OpenPage can later start it through
 * Process.Start. SetAttributes parses the product name and status. For an Install status it also
 * checks the registry and the user's sales to tell a first install from a repeat. Any failure
 * clears the link, and OpenPage then does nothing.
 */
using System;
using System.Diagnostics;
using System.Linq;
using InstGlobal.UserAuth;
using SupportLib;

namespace InstHostWpf.Services
{
    static class MetricService
    {
        static readonly string _sourceLink = "https://www.vendor.example/";
        static string _preparedLink;

        /// <summary>
        /// Only these five lower-case editions are kept; anything else, including null, becomes
        /// empty.
        /// </summary>
        static bool IsValidAppType(string appType)
        {
            return appType == "lite"
                   || appType == "standard"
                   || appType == "pro"
                   || appType == "demo"
                   || appType == "enterprise";
        }

        public static void SetAttributes(InstInterface.IProductInstallInstruction product, User user)
        {
            try
            {
                var desc = product.ProductDescription;
                // The lower-cased name is split on spaces: the first word is the app and the
                // second the edition, e.g. "Foo Pro" gives app foo and type pro.
                var productAttributes = desc.Name.ToLower().Split(' ');

                var app = productAttributes[0];
                var appType = productAttributes.Length > 1
                    ? productAttributes[1]
                    : null;

                if (!IsValidAppType(appType)) appType = string.Empty;

                var specialAttrs = false;
                // A single-word name made of a specific prefix followed directly by an edition is
                // split into the two, and specialAttrs makes productType join them without a
                // space.
                if (productAttributes.Length == 1 &&
                    app.StartsWith("zennodroid") && app != "zennodroid")
                {
                    string type = app.Substring("zennodroid".Length);
                    if (IsValidAppType(type))
                    {
                        app = "zennodroid";
                        appType = type;
                        specialAttrs = true;
                    }
                }

                var version = desc.Version;
                var lang = desc.Locale.ToLower();

                var userId = user.UserId;

                var typeOfInstall = string.Empty;

                // Install starts as repeat_install and becomes first_install only when no matching
                // local install exists and no user sale has hardware; a demo edition also needs no
                // purchased product whose name contains the app. Any other status throws, which
                // the catch turns into an empty link.
                switch (product.Status)
                {
                    case InstInterface.ProductInstructionStatusEnum.Update:
                        typeOfInstall = "update";
                        break;
                    case InstInterface.ProductInstructionStatusEnum.Reinstall:
                        typeOfInstall = "repeat_install";
                        break;
                    case InstInterface.ProductInstructionStatusEnum.Install:
                        typeOfInstall = "repeat_install";
                        if (ExistsLocal(app, appType)) break;

                        var productType =
                            app + (string.IsNullOrEmpty(appType) ? "" : specialAttrs ? appType : " " + appType);
                        var userSales =
                            UserAreaFunctions.Instance.GetSalesForUser(user.Login, user.PasswordHash, productType);
                        if (userSales.All(s => s.HardwareList.Count == 0))
                        {
                            if (appType == "demo")
                            {
                                var userSubs =
                                    UserAreaFunctions.Instance.GetPurchasedProducts(user.Login, user.Password);

                                if (userSubs.Count(pName => pName.ToLower().Contains(app)) == 0)
                                    typeOfInstall = "first_install";
                            }
                            else typeOfInstall = "first_install";
                        }
                        break;
                    default:
                        throw new InvalidOperationException("Unknown Product installation status");
                }

                // cn is mapped to zh only in the path segment, app_lang keeps the original value,
                // and app_type is left out when no edition is known.
                _preparedLink = _sourceLink
                                + (lang == "cn" ? "zh" : lang) + "/installed/"
                                + "?app=" + app + (string.IsNullOrEmpty(appType) ? "" : "&app_type=" + appType)
                                + "&app_ver=" + version
                                + "&app_lang=" + lang
                                + "&toi=" + typeOfInstall
                                + "&uid=" + userId;
            }
            catch (Exception ex)
            {
                InstInterface.Logger.WriteE("Ошибка подготовки ссылки успешной установки: " + ex.Message + Environment.NewLine + ex.StackTrace);
                _preparedLink = string.Empty;
            }
        }

        public static void OpenPage()
        {
            if (!string.IsNullOrEmpty(_preparedLink)) Process.Start(_preparedLink);
        }

        /// <summary>
        /// True if any per-user product key under the company registry folder has a name containing
        /// both app and edition and a version subkey with a non-empty InstallDir; an empty appType
        /// matches every name.
        /// </summary>
        static bool ExistsLocal(string app, string appType)
        {
            var companyKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\CyneRex");

            foreach (var localeKey in RegistryActions.GetSubKeys(companyKey))
            {
                foreach (var productKey in RegistryActions.GetSubKeys(localeKey))
                {
                    if (!productKey.Name.ToLower().Contains(app) || !productKey.Name.ToLower().Contains(appType))
                        continue;
                    foreach (var versionKey in RegistryActions.GetSubKeys(productKey))
                    {
                        if (!string.IsNullOrEmpty(versionKey.GetValue("InstallDir")?.ToString()))
                            return true;
                    }
                }
            }
            return false;
        }
    }
}
