/*
 * Runs the demo sign-up step of the installer page flow. The user enters an e-mail; the shared
 * authorization service registers it with an empty password and then requests a license; the page
 * then tells the page controller where to go next. Both service calls run on the thread pool, and
 * each outcome is read afterward from the service's ErrorCode, so every call must be followed by
 * its own read. A counter caps clicks at three until the address is edited or the page is prepared
 * again. One state method switches the error area and the button layout.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using InstInterface;
using InstGlobal.UserAuth;
using SupportLib;
using InstHostWpf.Services;

namespace InstHostWpf.Forms
{
    /// <summary>
    ///     Логика взаимодействия для RegistrationPageDemo.xaml
    /// </summary>
    public partial class RegistrationPageDemo : Page, IPage
    {
        /// <summary>
        /// Page controller that receives navigation and error-page requests; only the controller
        /// constructor sets it, so the parameterless constructor leaves it null.
        /// </summary>
        private PageControl control;
        private PageName id;

        public AuthorizationService authorizationService;
        /// <summary>
        /// Mirrors whether the error icon and message are shown, so handlers reset the layout only
        /// when they need to.
        /// </summary>
        private bool isErrorState;
        /// <summary>
        /// Counts Continue clicks since the last edit or Prepare; once it reaches three, further
        /// clicks are ignored.
        /// </summary>
        private int tries;

        public bool IsWorkNeeded()
        {
            return false;
        }

        public RegistrationPageDemo()
        {
            InitializeComponent();

            title.Text = "Для установки необходимо создать аккаунт";
            message.Text =
                "Введите свой действительный E-mail и аккаунт будет создан автоматически";
            errorMessage.Text = "На указанный E-mail ранее уже была выписана демо-версия программы";
            buttonText.Content = "Продолжить";
            AccountLink.Inlines.Clear();
            AccountLink.Inlines.Add("У меня уже есть аккаунт CyneRex");
            tries = 0;
        }

        public RegistrationPageDemo(PageControl control) : this()
        {
            this.control = control;
            try
            {
                Logger.Write("Инициализация сервиса авторизации");
                // If the shared service cannot be obtained, the failure is logged and reported to
                // the controller through ExitWithError.
                if (authorizationService == null)
                    authorizationService = AuthorizationService.GetInstance();
            }
            catch (Exception e)
            {
                Logger.Write("Ошибка инициализации сервиса авторизации: ", e);
                control.ExitWithError();
            }

            id = PageName.PageRegistration;
            ChangeState(false); //Снимаем состояние ошибки
        }

        public void DoWork()
        {
        }

        private async void NextButtonClick(object sender, RoutedEventArgs e)
        {
            // Example: three clicks without editing leave tries at 3, so a fourth click does
            // nothing until TextChanged or Prepare sets it back to 0.
            if (tries < 3)
            {
                tries++;
                // Any earlier error is hidden and the inputs are locked with the spinner shown
                // while the request runs; only the invalid-address path unlocks them again on this
                // page.
                ChangeState(false);
                Block(true);
                var login = emailTextBox.Text;

                var isCorrectEmail = authorizationService.IsCorrectEmail(login);
                var error = ErrCode.Successfull;

                if (isCorrectEmail)
                {
                    Logger.Write("Попытка регистрации");
                    // Registration runs off the UI thread; error is captured inside the lambda and
                    // read after the await, back on the page's thread.
                    await System.Threading.Tasks.Task.Run(() =>
                    {
                        authorizationService.Registration(new User
                        {
                            Login = login,
                            Password = ""
                        });
                        error = authorizationService.ErrorCode;
                    });
                    try
                    {
                        // An address that already received a demo goes to the login page, with the
                        // entered e-mail as the page parameter, instead of requesting a license.
                        if (error == ErrCode.ERR_USER_AUTH_DEMO_EXISTS)
                        {
                            control.NextPage(PageName.PageLogin, login);
                            return;
                        }

                        // The license request also runs on the thread pool; its result is read
                        // from the same ErrorCode property, so this check must follow the await.
                        await System.Threading.Tasks.Task.Run(() => authorizationService.GetLicense());
                        if (authorizationService.ErrorCode != ErrCode.Successfull)
                        {
                            // A failed license request shows a repeatable error page whose text is
                            // the description attribute of the error code.
                            control.ErrorPage(id, new ErrorPageInfo
                            {
                                IsManyMessages = false, IsRepeatable = true, Title = "Ошибка получения лицензии", Message =
                                    EnumSupport.GetEnumDescription(authorizationService.ErrorCode)
                            });
                            return;
                        }

                        control.NextPage(PageName.PageInstall, null);

                    }
                    catch (Exception ex)
                    {
                        Logger.Write("Ошибка получения лицензии: ", ex);
                        control.ErrorPage(id, new ErrorPageInfo
                        {
                            IsRepeatable = true, Message = "Не удалось получить лицензию", Title = "Ошибка получения лицензии"
                        });
                    }
                }
                else
                {
                    // An address in a bad format never reaches the service: the given message
                    // replaces the default text, and the inputs are unlocked for correction.
                    ChangeState(true, "Некорректный E-mail адрес");
                    Block(false);
                }
            }
        }

        private void AccountLink_Click(object sender, RoutedEventArgs e)
        {
            control.NextPage(PageName.PageLogin);
        }

        /// <summary>Переводит страницу в состояние ошибки</summary>
        private void ChangeState(bool isErrorState, string message = null)
        {
            // Example: entering the error state pushes the button down from 217 to 256 and the
            // link from 272 to 311, so both move by 39 units to make room for the icon and
            // message.
            this.isErrorState = isErrorState;
            if (!isErrorState) //Возвращаемся в состояние авторизации
            {
                errorIcon.Visibility = Visibility.Collapsed;
                errorMessage.Visibility = Visibility.Collapsed;
                nextButton.Margin = new Thickness(180d, 217d, 180d, 0d);
                linkLabel.Margin = new Thickness(185d, 272d, 185d, 0d);
            }
            else
            {
                errorIcon.Visibility = Visibility.Visible;
                errorMessage.Visibility = Visibility.Visible;
                nextButton.Margin = new Thickness(180d, 256d, 180d, 0d);
                linkLabel.Margin = new Thickness(185d, 311d, 185d, 0d);

                // Without a message, the demo-already-issued text is shown and logged.
                if (message != null)
                {
                    Logger.Write("Ошибка регистрации: " + message);
                    errorMessage.Text = message;
                }
                else
                {
                    Logger.Write("Ошибка регистрации: На указанный E-mail ранее уже была выписана демо - версия программы");
                    errorMessage.Text = "На указанный E-mail ранее уже была выписана демо - версия программы";
                }
            }
        }

        private void Block(bool isBlocked)
        {
            nextButton.IsEnabled = !isBlocked;
            linkLabel.IsEnabled = !isBlocked;
            emailTextBox.IsEnabled = !isBlocked;
            if (isBlocked)
            {
                buttonText.Visibility = Visibility.Collapsed;
                loading.Visibility = Visibility.Visible;
            }
            else
            {
                buttonText.Visibility = Visibility.Visible;
                loading.Visibility = Visibility.Collapsed;
            }
        }

        public void Prepare(object param = null)
        {
            // Resets the page for reuse: the counter goes to zero, the inputs are unlocked, any
            // error is hidden and the address is cleared.
            tries = 0;
            Block(false);
            if (isErrorState) ChangeState(false);
            emailTextBox.Text = "";
        }

        public void Pause()
        {
        }

        public void Continue()
        {
        }
        #region Private

        private void EmailTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Any edit restores the full three attempts and hides an error that is showing.
            tries = 0;
            if (isErrorState) ChangeState(false);
        }

        #endregion
    }
}
