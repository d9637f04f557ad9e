/*
 * Runs the chosen install, reinstall, update or removal on a background thread and shows its
 * progress. Prepare takes the current product from the instruction loader, shares it with the
 * authorization service, picks the install path and captions by product status, and shrinks the
 * header font until the text fits. DoWork attaches any license already obtained and starts
 * product.Install on a background thread. Progress, errors and completion come back through the
 * IProductInstallInstructionProcessor callbacks, which send their UI work to the dispatcher. A
 * failed run opens the controller's error page and resets the page for another attempt.
 */
using InstHostWpf.Services;
using Microsoft.Win32;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Forms = System.Windows.Forms;
using InstInterface;
using System.Threading;
using static InstHostWpf.Services.RegistryActions;
using InstGlobal;

namespace InstHostWpf.Forms
{
    public partial class InstallationPage : Page, IPage, IProductInstallInstructionProcessor
    {
        //Контроллер страниц
        private PageControl control;
        //Id страницы
        private PageName id;
        /// <summary>
        /// The first InstallProcessError of a run sets this flag so later errors are ignored.
        /// Prepare clears it.
        /// </summary>
        private bool abortPending = false;
        //Переменная для хранения текущего продукта
        private IProductInstallInstruction product;

        public AuthorizationService authorizationService;

        public string InstallPath { get; set; }
        public string ChosenPath { get; set; }

        public bool IsAbortedByUser { get; set; }

        public bool IsWorkNeeded()
        {
            return true;
        }

        private bool isSuccess;
        private string lastErrorMessage;
        private string errorType;
        private string reverseType;
        private bool uninstallMode = false;
        private Thread installThread = null;

        public InstallationPage()
        {
            InitializeComponent();
            messageLabel.Text = "Подождите несколько минут — скоро всё будет готово!";
            errorType = "Ошибка установки";
            reverseType = "Откат установки";
        }

        public InstallationPage(PageControl control) : this()
        {
            this.control = control;
            this.id = PageName.PageInstall;
        }


        /// <summary>
        /// Обработчик прогресса установки
        /// </summary>
        /// <param name="operationName">Название текущей операции</param>
        /// <param name="progressState">Прогресс операции</param>
        /// <param name="writeToLog"></param>
        public void ReportProgress(string operationName, int progressState, bool writeToLog = true)
        {
            // BeginInvoke queues the update without making the install thread wait for the UI
            // thread.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                ProgressBar.Value = progressState;
            }));
        }

        /// <summary>
        /// Обработка событий при ошибке
        /// </summary>
        /// <param name="errorTitle">Тип ошибки</param>
        /// <param name="errorMessage">Расширенное описание</param>
        public void InstallProcessError(string errorTitle, string errorMessage)
        {
            if (abortPending)
            {
                return;
            }
            abortPending = true;

            //Основное сообщение об ошибке
            string completeMessage = errorTitle + (string.IsNullOrEmpty(errorMessage) ? "" : ": \n" + errorMessage);
            // Kept so that InstallProcessDone(false) can show the same text. For example, the
            // title "Copy failed" with the message "disk full" gives "Copy failed: ", a line break
            // and "disk full", while an empty message leaves only the title.
            lastErrorMessage = completeMessage;

            try
            {
                Logger.Write("Откат установки");

                // This callback can arrive from the install thread, so the error page is opened
                // through the dispatcher. errorType in the title is switched to the removal
                // wording by Prepare in delete mode.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    control.ErrorPage(id, new ErrorPageInfo
                    {
                        Title = String.Format("{0} {1}", errorType, product.ProductDescription.Name),
                        Message = completeMessage,
                        IsRepeatable = false
                    });
                }));
            }
            catch(Exception ex)
            {
                // Only a failure while queueing is caught. SendErrorMessage then opens the error
                // page directly, without the dispatcher.
                SendErrorMessage("Ошибка отката", ex.Message, false, ex);
            }
        }

        /// <summary>
        /// Вызов после окончании установки
        /// </summary>
        public void InstallProcessDone(bool isSuccess)
        {
            this.isSuccess = isSuccess;
            if (isSuccess)
            {
                control.NextPage(PageName.PageSuccess);
            }
            else
            {
                // The window's closing handler sets IsAbortedByUser when the user confirms exit
                // mid-run. That case gets a repeatable error page, while other failures show the
                // stored error text and allow no retry.
                if (!IsAbortedByUser)
                {
                    SendErrorMessage("Ошибка установки", lastErrorMessage, false);
                }
                else
                {
                    SendErrorMessage("Ошибка установки", "Прервано пользователем", true);
                }
                // Resetting lets a retry from the error page start from a clean page.
                ResetState();
            }
        }

        /// <summary>
        /// Logs the message with any exception, then opens the error page titled from errorType and
        /// the product name.
        /// </summary>
        private void SendErrorMessage(string loggerMessage, string errorMessage, bool isRepeatable, Exception exception = null)
        {
            Logger.Write(loggerMessage, exception);
            control.ErrorPage(id, new ErrorPageInfo
            {
                Title = String.Format("{0} {1}", errorType, product.ProductDescription.Name),
                Message = errorMessage,
                IsRepeatable = isRepeatable
            });
        }

        public void ResetState()
        {
            IsAbortedByUser = false;
            // Clearing the license list keeps the next DoWork from adding the same license twice.
            product.Licenses.Clear();
            var description = product.ProductDescription;

            // Invoke blocks the caller until the bar's colour, value and caption are restored on
            // the UI thread.
            Dispatcher.Invoke(() =>
            {
                ProgressBar.Foreground = new SolidColorBrush(Color.FromArgb(255, 70, 140, 210));
                ProgressBar.Value = 0;
                productInfoLabel.Text = String.Format("Процесс установки {0}: {1}, v. {2}", description.Name, description.Locale, description.Version);
            });
        }

        public void DoWork()
        {
            // A license is added only when the authorization service holds one, so a route that
            // skipped login installs without it.
            if (authorizationService.ProductLicense != null)
            {
                product.Licenses.Add(authorizationService.ProductLicense);
            }
            // As a background thread, it does not keep the process alive once the window closes.
            installThread = new Thread(product.Install) { IsBackground = true };
            installThread.Start();
        }

        public void Pause()
        {
            // The window calls Pause and Continue around its exit confirmation dialog, which halts
            // the install while the user decides. The null check covers a dialog opened before
            // DoWork started the thread.
            installThread?.Suspend();
        }

        public void Continue()
        {
            installThread?.Resume();
        }

        public void Prepare(object param = null)
        {
            abortPending = false;
            IsAbortedByUser = false;

            #region Подготовка страницы
            try
            {
                //Получение экземпляра сервиса авторизации
                authorizationService = AuthorizationService.GetInstance();

                product = InstructionLoader.GetInstance().product;
                authorizationService.CurrentProduct = product;

                var description = product.ProductDescription;
                productInfoLabel.Text = String.Format("Процесс установки {0}: {1}, v. {2}", description.Name, description.Locale, description.Version);

                // Install takes the path from the validation service, and reinstall takes the path
                // the path page stored on the loader. Delete only switches captions and error
                // titles, and update overrides the path only when silent mode supplied one. In
                // every other case InstallPath keeps its earlier value.
                if(product.Status == ProductInstructionStatusEnum.Install)
                {
                    InstallPath = PathValidationService.GetInstance().Path;
                    uninstallMode = false;
                }
                if (product.Status == ProductInstructionStatusEnum.Reinstall)
                {
                    InstallPath = InstructionLoader.GetInstance().ChosenPath;
                    uninstallMode = false;
                }
                if (product.Status == ProductInstructionStatusEnum.Delete)
                {
                    productInfoLabel.Text = String.Format("Процесс удаления {0}: {1}, v. {2}", description.Name, description.Locale, description.Version);
                    errorType = "Ошибка удаления";
                    reverseType = "Откат удаления";
                    uninstallMode = true;
                }

                if (product.Status == ProductInstructionStatusEnum.Update && !String.IsNullOrEmpty(SilentInstallerService.InputInstallPath))
                {
                    InstallPath = InstructionLoader.GetInstance().ChosenPath;
                }

                //Уменьшение шрифта, пока текст не поместится
                while (IsTextTrimmed())
                {
                    productInfoLabel.FontSize--;
                }
            }
            catch (Exception ex)
            {
                // Any failure while preparing aborts the installer.
                Logger.Write(ex.Message, ex);
                control.ExitWithError();
            }
            #endregion
        }

        /// <summary>
        /// Measures the caption at its current font and compares the width with the label's Width.
        /// For example, text 420 units wide in a 400-unit label counts as trimmed, so Prepare
        /// lowers the size by one and measures again.
        /// </summary>
        private bool IsTextTrimmed()
        {
            Typeface typeface = new Typeface(productInfoLabel.FontFamily, productInfoLabel.FontStyle, productInfoLabel.FontWeight, productInfoLabel.FontStretch);
            FormattedText formattedText = new FormattedText(productInfoLabel.Text, Thread.CurrentThread.CurrentCulture, productInfoLabel.FlowDirection, typeface, productInfoLabel.FontSize, productInfoLabel.Foreground);
            return formattedText.Width > productInfoLabel.Width;
        }
    }

    public struct UninstallMessageInfo
    {
        public bool IsUninstallMode { get; set; }
    }
}
