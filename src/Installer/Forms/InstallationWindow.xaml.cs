/*
 * Hosts the installer pages. On construction it gets the instruction loader and creates the page
 * controller, and closes itself if either step fails. Closing from any page other than success or
 * error asks for confirmation, with the current page paused while the dialog is open. A silent run
 * with a hidden window keeps itself out of sight.
 */
using InstHostWpf.Forms;
using InstHostWpf.Services;
using InstInterface;
using InstGlobal;
using SupportLib;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;

namespace InstHostWpf.Forms
{
    public partial class InstallationWindow : Window
    {
        PageControl control;
        InstructionLoader instructionLoader;

        public AuthorizationService authorizationService;
        public bool IsSuccessInstall { get; set; }

        public InstallationWindow()
        {
            InitializeComponent();

            try
            {
                Logger.Write("Инициализация загрузчика инструкций");
                this.instructionLoader = InstructionLoader.GetInstance();
            }
            catch (Exception e)
            {
                Logger.Write("Ошибка инициализации загрузчика инструкций: ", e);
                Close();
            }
            
            try
            {
                Logger.Write("Инициализация контроллера страниц");
                this.control = new PageControl(this, Dispatcher);
            }
            catch (Exception e)
            {
                Logger.Write("Ошибка инициализации контроллера страниц: ", e);
                Close();
            }
        }

        private void InstallationWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // From the success or error page the window closes without a prompt.
            if (control.CurrentPageName != PageName.PageSuccess && control.CurrentPageName != PageName.PageError)
            {
                bool isUninstallMode = false;
                // The confirmation dialog's wording depends on whether the product is being
                // removed.
                if (InstructionLoader.GetInstance().product.Status ==
                    ProductInstructionStatusEnum.Delete)
                {
                    isUninstallMode = true;
                }

                ExitConfirm dialog = new ExitConfirm(isUninstallMode);
                dialog.Owner = this;

                // On the installation page this suspends the install thread until the dialog
                // closes. Continue runs whatever the answer.
                control.CurrentPage.Pause();
                bool? result = dialog.ShowDialog();
                if (result == true)
                {
                    // Confirming during an install or update does not close the window. It cancels
                    // the close and marks the page as aborted by the user, so the failed run
                    // reports a repeatable error. During removal, or on any other page, confirming
                    // lets the window close.
                    if (control.CurrentPage is InstallationPage page)
                    {
                        if (InstructionLoader.GetInstance().product.Status !=
                            ProductInstructionStatusEnum.Delete)
                        {
                            Logger.Write("Переход установки в режим отката");
                            page.IsAbortedByUser = true;
                            e.Cancel = true;
                        }
                    }
                }
                else
                {
                    // Declining keeps the window open.
                    e.Cancel = true;
                }
                control.CurrentPage.Continue();
            }
        }

        private void OnStateChanged(object sender, EventArgs args)
        {
            if (SilentInstallerService.IsSilentMode && SilentInstallerService.IsHiddenWindow)
            {
                //Сжатие окна и скрытие иконки на панели задач
                Hide();
            }
        }

        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs args)
        {
            // Minimising and dropping the taskbar icon whenever the window becomes visible keeps a
            // silent, hidden run out of view.
            if (SilentInstallerService.IsSilentMode && SilentInstallerService.IsHiddenWindow)
            {
                //Сжатие окна и скрытие иконки на панели задач
                WindowState = WindowState.Minimized;
                ShowInTaskbar = false;
            }
        }
    }
}
