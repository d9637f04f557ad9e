/*
 * Page where the user picks the ExternalAssemblies folder of an already installed version, to be
 * copied into the version being installed. Prepare lists "Не копировать" first, then each
 * non-empty Progs\ExternalAssemblies folder found through the InstallDir values under
 * HKCU\Software\CyneRex, nested three key levels deep. Button_Click stores the chosen path in the
 * product's OldExternalAssembliesPath and moves to the registration page when the
 * IsDemoWithLicense custom parameter is "true", otherwise to the login page. In silent mode and
 * after any error in Prepare, the page moves on the same way without any user choice.
 */
using InstHostWpf.Services;
using InstInterface;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace InstHostWpf.Forms
{
    /// <summary>
    /// Логика взаимодействия для ExternalAssembliesPage.xaml
    /// </summary>
    public partial class ExternalAssembliesPage : Page, IPage
    {
        PageControl control;
        /// <summary>
        /// This sentinel entry is recognised in Button_Click by string comparison, and it means
        /// OldExternalAssembliesPath is left unset.
        /// </summary>
        const string DO_NOT_COPY_ITEM = "Не копировать";
        /// <summary>
        /// Страница установки.
        /// </summary>
        public ExternalAssembliesPage()
        {
            InitializeComponent();
            title.Text = "Выбор папки внешних сборок";
            continueButton.Content = "Продолжить";
            messageLabel.Text = "Выберите папку, которая скопируется для использования в устанавливаемой версии";                
        }
        public ExternalAssembliesPage(PageControl control) : this()
        {
            this.control = control;
        }

        public void Continue()
        {

        }

        public void DoWork()
        {          
            
        }

        public bool IsWorkNeeded()
        {
            return false;
        }

        public void Pause()
        {
            
        }
        public void Prepare(object param = null)
        {
            try
            {
                Folders.Items.Clear();
                Folders.Items.Add(DO_NOT_COPY_ITEM);
                // Preselecting the sentinel guarantees that Button_Click always finds a
                // SelectedItem.
                Folders.SelectedItem = Folders.Items[0];

                // Silent mode continues before the registry scan, with only the sentinel listed,
                // so no old folder is copied.
                if (SilentInstallerService.IsSilentMode)
                {
                    Button_Click(this, new RoutedEventArgs());
                    return;
                }

                RegistryKey companyKey = Registry.CurrentUser.OpenSubKey(@"Software\CyneRex");

                foreach (RegistryKey localeKey in RegistryActions.GetSubKeys(companyKey))
                {
                    foreach (RegistryKey productKey in RegistryActions.GetSubKeys(localeKey))
                    {
                        foreach (RegistryKey versionKey in RegistryActions.GetSubKeys(productKey))
                        {
                            // Each version key has its own try, so one unreadable folder is logged
                            // and the scan goes on.
                            try
                            {
                                // The null-conditional operators turn a missing key or InstallDir
                                // value into an empty prefix. For example, InstallDir "C:\App"
                                // gives "C:\App\Progs\ExternalAssemblies\".
                                string path = versionKey?.GetValue("InstallDir")?.ToString() + "\\Progs\\ExternalAssemblies\\";
                                if (Directory.Exists(path))
                                {
                                    // Counts every file at any depth plus the top-level
                                    // subfolders. A folder holding only one empty subfolder gives
                                    // 1 and is still listed.
                                    int count = Directory.GetFiles(path, "*.*", SearchOption.AllDirectories).Length + Directory.GetDirectories(path).Length;
                                    if ( count == 0) continue;
                                    Folders.Items.Add(path);
                                }
                            }
                            catch (Exception exception)
                            {
                                Logger.Write($"Не удалось получить информацию о содержимом папки внешних сборок для версии {versionKey}", exception);
                            }
                        }
                    }
                }

                Folders.Focus();
            }
            catch (Exception e)
            {
                Logger.WriteE("Ошибка подготовки страницы выбора ExternalAssemblies. Msg: " + e.Message + " StackTrace: " + e.StackTrace);
                // On failure the page is skipped, using the same routing rule as Button_Click.
                if (InstructionLoader.GetInstance().product.GetCustomParam("IsDemoWithLicense") == "true")
                {
                    control.NextPage(PageName.PageRegistration);
                }
                else
                {
                    control.NextPage(PageName.PageLogin);
                }

                return;
            }


        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            IProductInstallInstruction product = InstructionLoader.GetInstance().product;
            // Entries added in Prepare are strings, so ToString yields either the sentinel or the
            // folder path.
            string folder = Folders.SelectedItem.ToString();
            if (folder != DO_NOT_COPY_ITEM)
            {
                product.OldExternalAssembliesPath = folder;
            }

            if (product.GetCustomParam("IsDemoWithLicense") == "true")
            {
                control.NextPage(PageName.PageRegistration);
                return;
            }

            control.NextPage(PageName.PageLogin);
        }

        /// <summary>
        /// Only ListItemsContainer entries are recoloured: white for the selected entry, black for
        /// the deselected one. The string entries this page adds are left as they are.
        /// </summary>
        private void Folders_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            for (int i = 0; i < e.AddedItems.Count; i++)
            {
                if (e.AddedItems[i] is ListItemsContainer added)
                {
                    added.SetColor(Brushes.White, true);
                }
            }

            for (int i = 0; i < e.RemovedItems.Count; i++)
            {
                if (e.RemovedItems[i] is ListItemsContainer removed)
                {
                    removed.SetColor(Brushes.Black, false);
                }
            }
        }
    }
}
