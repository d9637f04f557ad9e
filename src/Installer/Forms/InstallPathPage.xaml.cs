/*
 * Lets the user pick an install folder, checks it through the shared path validation service and
 * routes on to the next installer page. Prepare fills in a default folder, fetches the service and
 * validates once. After that, every text change revalidates and toggles the continue button and
 * the error label. Confirming stores the validated path on the instruction loader and picks the
 * next page from the product name, its status and its custom parameters. In silent mode, DoWork
 * applies the supplied path and confirms automatically, or exits with the error label's text if
 * the path is rejected.
 */
using InstHostWpf.Services;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using InstInterface;

namespace InstHostWpf.Forms
{
    public partial class InstallPathPage : Page, IPage
    {
        //Контроллер страниц
        private PageControl control;
        //Id страницы
        private PageName id;
        /// <summary>
        /// Null until the first Prepare assigns it. Until then PathValidation returns at once, so
        /// Prepare must call PathValidation itself after assigning the service.
        /// </summary>
        private PathValidationService service;

        /// <summary>
        /// Only a silent run needs automatic work here, where DoWork confirms the page without
        /// input.
        /// </summary>
        public bool IsWorkNeeded()
        {
            return SilentInstallerService.IsSilentMode;
        }

        public InstallPathPage()
        {
            InitializeComponent();
            title.Text = "Выбор пути установки";
            messageLabel.Text = "*Путь должен содержать буквы только латинского алфавита.";
            ChooseButton.Content = "Выбрать...";
            continueButton.Content = "Продолжить";
        }

        public InstallPathPage(PageControl control) : this()
        {
            this.control = control;
            this.id = PageName.PageInstallPath;
            errorLabel.Visibility = Visibility.Hidden;
        }

        public void DoWork()
        {
            if (SilentInstallerService.IsSilentMode)
            {
                Dispatcher.Invoke(() =>
                {
                    if (!String.IsNullOrEmpty(SilentInstallerService.InputInstallPath))
                    {
                        PathLabel.Text = SilentInstallerService.InputInstallPath;
                    }
                    // The button's enabled state holds the latest validation result, so it doubles
                    // as the validity check. A rejected path ends the silent run instead of
                    // waiting for the user.
                    if (continueButton.IsEnabled)
                    {
                        ConfirmButton_Click(this, new RoutedEventArgs());
                    }
                    else
                    {
                        SilentInstallerService.ExitWithError("Путь установки не подходит: " + errorLabel.Content, false);
                    }
                });
            }
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            // service.Path is the text last checked by PathValidation, which every edit of
            // PathLabel rewrites.
            InstructionLoader.GetInstance().ChosenPath = service.Path;

            var product = InstructionLoader.GetInstance().product;

            var productName = product.ProductDescription.Name;
            var productStatus = InstructionLoader.GetInstance().product.Status;

            // A fresh install of a product whose name contains one of four fixed substrings goes
            // to the external assemblies page if an earlier install left such files, and to login
            // otherwise.
            if ((productName.Contains("ZenvalorPoster") || productName.Contains("ZenvalorDroid") || productName.Contains("ZenvalorBox") || productName.Contains("ProjectMaker")) && productStatus == ProductInstructionStatusEnum.Install)
            {
                if (NeedShowEaPage())
                    control.NextPage(PageName.PageExternalAssemblies);
                else
                    control.NextPage(PageName.PageLogin);
            }
            else
            {
                // Custom parameters are compared with the literal string "true". A free demo goes
                // straight to installation with no login, a demo with a license goes to
                // registration, and anything else needs login.
                if(InstructionLoader.GetInstance().product.GetCustomParam("IsFreeDemo") == "true")
                    control.NextPage(PageName.PageInstall);
                else if (product.GetCustomParam("IsDemoWithLicense") == "true")
                    control.NextPage(PageName.PageRegistration);
                else
                    control.NextPage(PageName.PageLogin);
            }
        }

        /// <summary>
        /// Walks three levels of subkeys (locale, product, version) under a fixed key in the
        /// current user hive. It returns true at the first version whose InstallDir holds a
        /// Progs\ExternalAssemblies folder with at least one file, searched recursively. Any
        /// exception is logged and counts as false.
        /// </summary>
        private bool NeedShowEaPage()
        {
            try
            {
                foreach (RegistryKey localeKey in RegistryActions.GetSubKeys(Registry.CurrentUser.OpenSubKey(@"Software\CyneRex")))
                {
                    foreach (RegistryKey productKey in RegistryActions.GetSubKeys(localeKey))
                    {
                        foreach (RegistryKey versionKey in RegistryActions.GetSubKeys(productKey))
                        {
                            string assembliesPath = versionKey?.GetValue("InstallDir")?.ToString() + @"\Progs\ExternalAssemblies\";
                            if (Directory.Exists(assembliesPath) && Directory.GetFiles(assembliesPath, "*.*", SearchOption.AllDirectories).Length != 0)
                            {
                                return true;
                            }
                        }
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                Logger.WriteE("Ошибка подготовки страницы выбора ExternalAssemblies. Msg: " + ex.Message + " StackTrace: " + ex.StackTrace);
                return false;
            }
        }

        private void ChooseButton_Click(object sender, RoutedEventArgs e)
        {
            Logger.Write("Инициализация диалога дерикторий");
            try
            {
                // Only an OK result replaces the text, which then revalidates through
                // PathLabel_TextChanged.
                var folderDialog = new System.Windows.Forms.FolderBrowserDialog();
                folderDialog.Description = "Выберите директорию установки";

                if (folderDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    PathLabel.Text = folderDialog.SelectedPath;
                }
            }
            catch (System.Exception ex)
            {
                // A failure to show the dialog aborts the whole installer rather than staying on
                // the page.
                Logger.Write("Ошибка инициализации: ", ex);
                control.ExitWithError();
            }
        }

        private void PathLabel_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            PathValidation();
        }

        private void PathValidation()
        {
            if (service == null)
            {
                return;
            }
            service.Path = PathLabel.Text;
            // FolderNotFound is accepted just like Correct, so a folder that does not exist yet
            // can be chosen. Only Incorrect and NotEnoughMemory block continuing, and any other
            // state leaves the label and button untouched.
            switch (service.CurrentPathState)
            {
                case PathState.FolderNotFound:
                    errorLabel.Visibility = Visibility.Hidden;
                    continueButton.IsEnabled = true;
                    break;
                case PathState.Correct:
                    errorLabel.Visibility = Visibility.Hidden;
                    continueButton.IsEnabled = true;
                    break;
                case PathState.Incorrect:
                    errorLabel.Content = "Некорректный путь";
                    errorLabel.Visibility = Visibility.Visible;
                    continueButton.IsEnabled = false;
                    break;
                case PathState.NotEnoughMemory:
                    errorLabel.Content = "Недостаточно памяти на диске";
                    errorLabel.Visibility = Visibility.Visible;
                    continueButton.IsEnabled = false;
                    break;
                default: break;
            }
        }

        /// <summary>
        /// Nothing runs in the background on this page, so pausing and resuming have nothing to do.
        /// </summary>
        public void Pause()
        {
        }

        public void Continue()
        {
        }

        public void Prepare(object param = null)
        {
            errorLabel.Visibility = Visibility.Hidden;
            // Each showing of the page resets the field to the default folder and drops any
            // earlier choice.
            PathLabel.Text = @"C:\Program Files\CyneRex";
            service = PathValidationService.GetInstance();
            // The button starts disabled, so a state the switch does not list keeps it locked.
            continueButton.IsEnabled = false;
            PathValidation();

        }
    }
}
