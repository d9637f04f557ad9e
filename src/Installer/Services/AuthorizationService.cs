/*
 * Drives user login, registration and license retrieval through one UserOperations object whose
 * completion callbacks are attached once, in the private constructor. Authorize or Registration
 * sets LoggedUser. GetLicense then writes the embedded hidgen tool to a temp folder, has
 * CreateHardwareFile run it and deletes the folder, and CreateHardwareFileDone passes the file
 * content to GetAvailableSales. One sale leads straight to a license request, while several are
 * kept in Accessibilities for the caller to pick and pass to GetLicenses. Results surface only
 * through shared state: ErrorCode, LoggedUser, ProductLicense and the current product's custom
 * params.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Mail;
using System.Threading.Tasks;
using InstGlobal.UserAuth;
using InstHost;
using Instructions;
using SupportLib;
using InstInterface;
using Microsoft.Win32;

namespace InstHostWpf.Services
{
    public class AuthorizationService
    {
        /// <summary>
        /// Created and initialised in the constructor; every callback below is attached to this one
        /// instance, so all results flow back into this service's properties.
        /// </summary>
        private UserOperations userOperations;

        private IProductInstallInstruction product;
        /// <summary>
        /// Sale used for the current license request; cleared whenever a hardware file result
        /// arrives and read again when a Proxifier key is requested after licenses arrive.
        /// </summary>
        private SaleDescription selectedSale;
        private static AuthorizationService instance;

        /// <summary>
        /// Last result of whichever operation ran; callbacks overwrite it, so callers must read it
        /// right after the call whose outcome they need.
        /// </summary>
        public ErrCode ErrorCode { get; set; }
        public User LoggedUser { get; set; }
        public List<SaleHardwareAccessibility> Accessibilities { get; set; }
        public ILicense ProductLicense { get; private set; }
        public bool DemoWithLicense { get; set; }
        /// <summary>
        /// Each read writes the embedded "hidgen" resource bytes to HID.exe in a hidgen folder
        /// under the user temp path, overwriting any earlier copy, and returns that file path;
        /// GetLicense deletes the folder afterwards.
        /// </summary>
        private string HidGenPath
        {
            get
            {
                var hidData = InstInterface.ResourcesProvider.GetResource("hidgen");
                var tempDirPath = Path.Combine(Path.GetTempPath(), "hidgen");
                var tempHidPath = Path.Combine(tempDirPath, "HID.exe");
                if (!Directory.Exists(tempDirPath))
                {
                    Directory.CreateDirectory(tempDirPath);
                }
                File.WriteAllBytes(tempHidPath, hidData);
                return tempHidPath;
            }
        }

        public IProductInstallInstruction CurrentProduct
        {
            get { return product; }
            // Null assignments are ignored, so the previous product stays; a non-null product also
            // refreshes CurrentProductDescription, which the callbacks and the registry write
            // read.
            set
            {
                if (value == null) return;
                product = value;
                CurrentProductDescription = product.ProductDescription;
            }
        }

        public ProductDescription CurrentProductDescription { get; set; }

        private AuthorizationService()
        {

            // Any exception during setup is only logged, so the instance can be returned with
            // userOperations partly configured or not created.
            try
            {
                Logger.Write("Инициализация сервиса авторизации");
                userOperations = new UserOperations();
                userOperations.Init();
                UserAreaFunctions.Instance.NeedTraceRequests = EntryPoint.NeedTraceRequests;
                // On success the metric link is prepared, the user's auth info is stored in the
                // registry under the current product's manufacturer, locale and name, old license
                // files may be removed, and a demo sale is requested in the background when
                // DemoWithLicense is set; a null user or failing code only records the error.
                userOperations.GetUserDone = (user, errCode) =>
                {
                    if (user == null || errCode != ErrCode.Successfull)
                    {
                        ErrorCode = errCode;
                        return;
                    }
                    MetricService.SetAttributes(InstructionLoader.GetInstance().product, user);
                    InstGlobal.UserAuthInfo.StoreAuthInfoToRegistry(CurrentProductDescription.Manufacturer, CurrentProductDescription.Locale,
                        CurrentProductDescription.Name, user);
                    DeleteOldLicense();
                    if (DemoWithLicense)
                    {
                        Task.Run(() => { userOperations.AddDemoSaleForUser(user, CurrentProductDescription.Locale, CurrentProductDescription.TypeID); });
                    }
                };
                // An empty result means no hardware file was produced, so no sale lookup follows
                // and selectedSale stays cleared.
                userOperations.CreateHardwareFileDone = fileContent =>
                {
                    selectedSale = null;
                    if (String.IsNullOrEmpty(fileContent))
                    {
                        return;
                    }
                    userOperations.GetAvailableSales(LoggedUser, CurrentProductDescription, fileContent);
                };
                // Zero sales become NotSaleForUser. Exactly one sale is selected, stored in the
                // registry, marked NeedActivate and has its licenses requested at once. Several
                // are kept and sorted by ascending Cost, e.g. costs 30, 10, 20 become 10, 20, 30,
                // for the user to pick.
                userOperations.GetAvailableSalesDone = (accessibilities, errCode) =>
                {
                    ErrorCode = errCode;
                    if (errCode != ErrCode.Successfull)
                    {
                        return;
                    }
                    if (accessibilities.Count == 0)
                    {
                        ErrorCode = ErrCode.NotSaleForUser;
                        return;
                    }
                    if (accessibilities.Count == 1)
                    {
                        selectedSale = accessibilities[0].Sale;
                        WriteSaleIdToRegistry(selectedSale);
                        accessibilities[0].Sale.NeedActivate = true;
                        userOperations.GetLicenses(LoggedUser, CurrentProductDescription, accessibilities[0]);
                    }
                    if (accessibilities.Count > 1)
                    {
                        Accessibilities = accessibilities;
                        Accessibilities.Sort((item1, item2) => item1.Cost - item2.Cost);
                    }
                };
                userOperations.AddDemoSaleDone = (user, result, error) =>
                {
                    ErrorCode = error;
                };
                // ErrorCode is updated even when no license arrives; a received license is kept,
                // and when the product's IsNeedProxifierLicense param equals "true" a Proxifier
                // key is requested for the selected sale.
                userOperations.GetLicensesDone = (license, errCode) =>
                {
                    ErrorCode = errCode;
                    if (license == null)
                    {
                        return;
                    }
                    ProductLicense = license;

                    if (CurrentProduct.GetCustomParam("IsNeedProxifierLicense") == "true")
                    {
                        userOperations.GetProxifierLicenseKey(LoggedUser, selectedSale);
                    }
                };
                // A non-empty key is stored on the current product as custom param ProxifierKey;
                // an empty one leaves the product unchanged.
                userOperations.GetProxifierLicenseKeyDone = proxifierKey =>
                {
                    if (String.IsNullOrEmpty(proxifierKey))
                    {
                        return;
                    }
                    CurrentProduct.AddCustomParam("ProxifierKey", proxifierKey);
                };
            }
            catch (Exception e)
            {
                Logger.Write("Ошибка инициализации: ", e);
            }
        }

        /// <summary>
        /// Lazily creates the single instance on the first call and returns that same instance
        /// afterwards.
        /// </summary>
        public static AuthorizationService GetInstance()
        {
            return instance ?? (instance = new AuthorizationService());
        }

        /// <summary>
        /// Returns false without a logged user or when a step throws; true only means
        /// CreateHardwareFile was called without throwing, since sales and licenses arrive later
        /// through the callbacks and ErrorCode.
        /// </summary>
        public bool GetLicense()
        {
            try
            {
                if (LoggedUser == null)
                {
                    return false;
                }

                string tempHidPath = HidGenPath;
                try
                {
                    userOperations.CreateHardwareFile(tempHidPath);
                }
                finally
                {
                    //Удаляем после выполнения независимо выполнено ли было заверешние
                    try
                    {
                        // Deletes the whole hidgen temp folder, not just HID.exe; a failed delete
                        // is logged but does not change the return value.
                        var directory = Path.GetDirectoryName(tempHidPath);
                        if (directory != null && Directory.Exists(directory))
                        {
                            Directory.Delete(directory, true);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Write($"Не удалось удалить HidGen.exe: {e}", e);
                    }
                }
                return true;
            }
            catch (Exception error)
            {
                Logger.Write("Ошибка получения лицензии: ", error);
                return false;
            }
        }

        /// <summary>
        /// Used when the user picks one of several Accessibilities; it mirrors the single-sale path
        /// in GetAvailableSalesDone but does not set NeedActivate.
        /// </summary>
        public void GetLicenses(SaleHardwareAccessibility accessibility)
        {
            selectedSale = accessibility.Sale;
            WriteSaleIdToRegistry(selectedSale);
            userOperations.GetLicenses(LoggedUser, CurrentProductDescription, accessibility);
        }

        /// <summary>
        /// A pending UserAreaFunctions error is copied to ErrorCode and stops the login. Otherwise
        /// ErrorCode is preset to Successfull and read straight after GetUser, so LoggedUser is set
        /// unless GetUserDone has already stored a failure; any exception maps to ERR_NETWORK.
        /// </summary>
        public void Authorize(User user)
        {
            try
            {
                Logger.Write("Процедура авторизации пользователя");
                if (UserAreaFunctions.Instance.Error != null)
                {
                    ErrorCode = (ErrCode) UserAreaFunctions.Instance.Error;
                    return;
                }
                ErrorCode = ErrCode.Successfull;
                userOperations.GetUser(user);
                if (ErrorCode == ErrCode.Successfull)
                {
                    LoggedUser = user;
                }
            }
            catch (Exception error)
            {
                Logger.Write("Ошибка авторизации: ", error);
                ErrorCode = ErrCode.ERR_NETWORK;
            }
        }

        /// <summary>
        /// Returns whether MailAddress accepts the string; a null, empty or malformed value throws
        /// inside the constructor and yields false after logging.
        /// </summary>
        public bool IsCorrectEmail(string email)
        {
            try
            {
                var addr = new MailAddress(email);
                return true;
            }
            catch (Exception error)
            {
                Logger.Write("", error);
                return false;
            }
        }

        /// <summary>
        /// Same preset-then-check pattern as Authorize, using the product's locale; it reads
        /// product directly, so without a current product the null access lands in the catch as
        /// ERR_NETWORK.
        /// </summary>
        public void Registration(User user)
        {
            try
            {
                Logger.Write("Процедура регистрации пользователя");
                ErrorCode = ErrCode.Successfull;
                userOperations.RegisterDemoUser(user, product.ProductDescription.Locale);
                if (ErrorCode == ErrCode.Successfull)
                {
                    LoggedUser = user;
                }
            }
            catch (Exception error)
            {
                Logger.Write("Ошибка регистрации: ", error);
                ErrorCode = ErrCode.ERR_NETWORK;
            }
        }

        

        /// <summary>
        /// Runs only when a product is current, its IsNeedDeleteOldLicense param is "true" and
        /// other registered products exist. Deletion happens on a new thread, so the caller does
        /// not wait; each product and each file fails on its own, with the error logged and the
        /// loop continuing.
        /// </summary>
        public void DeleteOldLicense()
        {
            if (CurrentProduct == null) return;
            if (CurrentProduct.GetCustomParam("IsNeedDeleteOldLicense") != "true") return;
            if (InstructionLoader.GetInstance().OtherProducts.Count == 0) return;
            Logger.Write("Need to delete old licenses files");
            new System.Threading.Thread(() =>
            {
                try
                {
                    foreach (ProductDescription prod in InstructionLoader.GetInstance().OtherProducts)
                    {
                        // The install dir is lower-cased before the search, and any *.license file
                        // in any subfolder of it is removed.
                        string ProductInstallDir = prod.InstallDir.ToLower();
                        try
                        {
                            string[] licenses = Directory.GetFiles(ProductInstallDir, "*.license", SearchOption.AllDirectories);
                            foreach (string license in licenses)
                            {
                                try
                                {
                                    File.Delete(license);
                                }
                                catch (Exception e)
                                {
                                    Logger.Write(string.Format("Error in DeleteOldLicense: File deletion problem {1} - {0}", e, license), e);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.Write(string.Format("Error in DeleteOldLicense: Files deletion problem for product {1} ({2}) - {0}", e, prod, ProductInstallDir), e);
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Write(string.Format("Error in DeleteOldLicense: {0}", e), e);
                }
                Logger.Write("Deletion of old licenses files is end");
            }).Start();
        }

        /// <summary>
        /// Stores the sale Id under a per-user key built from the product's locale, name and
        /// version, opening it writable or creating it, and copies the Id onto the current product;
        /// any registry error is only logged.
        /// </summary>
        private void WriteSaleIdToRegistry(SaleDescription saleDescription)
        {
            try
            {
                var saleIdRegistryPath = string.Format(@"SOFTWARE\CyneRex\{0}\{1}\{2}",
                        CurrentProductDescription.Locale,
                        CurrentProductDescription.Name,
                        CurrentProductDescription.Version);
                using (var subKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(saleIdRegistryPath, true) ??
                                    Microsoft.Win32.Registry.CurrentUser.CreateSubKey(saleIdRegistryPath))
                {
                    subKey?.SetValue("SaleId", saleDescription.Id);
                }
                if (product != null) product.SaleId = saleDescription.Id;
            }
            catch (Exception e)
            {
                Logger.Write("Ошибка записи в реестер SaleId" + e, e);
            }
        }
    }
}
