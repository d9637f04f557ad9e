/*
 * Signs the user in through the authorization service, then requests a license and moves to the
 * install or license page. Prepare fills the fields from silent-mode input, or else from
 * credentials stored in the registry. Stored credentials carry a password hash, and dirtyFlag
 * marks them so the login reuses the stored user object instead of building one from the fields.
 * Each click runs authorization and the license request off the UI thread, shows a loading
 * indicator while the controls are blocked, and maps error codes to inline messages or the
 * controller's error page. Three clicks are accepted until a field is edited or the page is
 * prepared again.
 */
using InstHostWpf.Services;
using SupportLib;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using static InstHostWpf.Services.RegistryActions;
using InstInterface;
using InstGlobal;
using UserAuth = InstGlobal.UserAuth;
using System.Threading.Tasks;

namespace InstHostWpf.Forms
{
    public partial class LoginPage : Page, IPage
    {
        //Id страницы
        private PageName id;
        // Сервис авторизации 
        public AuthorizationService authorizationService;

        /// <summary>
        /// Set while the inline error is showing. A silent run logs in automatically only while
        /// this is false.
        /// </summary>
        private bool isErrorState = false;

        //Контроллер страниц
        PageControl control;
        IProductInstallInstruction product;

        /// <summary>
        /// True while the fields show stored registry credentials. The click then sends the stored
        /// user, with its hash, instead of the field text.
        /// </summary>
        bool dirtyFlag;

        /// <summary>
        /// Rebuilt from the fields on each click unless dirtyFlag is set, in which case it is the
        /// registry record loaded by Prepare.
        /// </summary>
        UserAuth.User user;
        /// <summary>
        /// Counts login clicks since the last edit or Prepare.
        /// </summary>
        int tries;

        public bool IsWorkNeeded()
        {
            return SilentInstallerService.IsSilentMode;
        }

        public LoginPage()
        {
            InitializeComponent();

            title.Text = "Авторизация в CyneRex";
            email.Text = "E-mail:";
            password.Text = "Пароль: ";
            errorMessage.Text = "E-mail или пароль указаны неверно.";
            buttonText.Content = "Войти и продолжить";
            RemindLink.Inlines.Clear();
            RemindLink.Inlines.Add("Напомнить пароль");

            dirtyFlag = false;
            tries = 0;
        }

        public LoginPage(PageControl control) : this()
        {
            this.control = control;

            try
            {
                Logger.Write("Инициализация сервиса авторизации");
                if (authorizationService == null)
                {
                    authorizationService = AuthorizationService.GetInstance();
                }

                product = InstructionLoader.GetInstance().product;

                authorizationService.CurrentProduct = product;
            }
            catch (Exception e)
            {
                Logger.Write("Ошибка инициализации сервиса авторизации: ", e);
                // A failure to set up authorization aborts the installer.
                control.ExitWithError();
            }

            this.id = PageName.PageLogin;

            // The page starts with the error indicators hidden and the normal layout.
            ChangeState(false);        
        }

        public void DoWork()
        {
            if (SilentInstallerService.IsSilentMode && !isErrorState)
            {
                Dispatcher.Invoke(() =>
                {
                    LoginButton_Click(this, new RoutedEventArgs());
                });
            }
        }

        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            // For example, three failed clicks raise tries to 3, and a fourth click does nothing
            // until TextChanged, PasswordChanged or Prepare sets it back to zero.
            if (tries < 3)
            {
                tries++;

                Block(true);
                string login = emailLabel.Text;
                string password = passwordLabel.Password;
                ErrCode error = ErrCode.Successfull;

                if (authorizationService != null)
                {
                    Logger.Write("Попытка авторизации");
                    // The network call runs off the UI thread. Login and password were read from
                    // the controls beforehand because the worker thread cannot touch them.
                    await Task.Run(() =>
                    {
                        if (!dirtyFlag)
                        {
                            user = new UserAuth.User
                            {
                                Login = login,
                                Password = password
                            };
                        }

                        authorizationService.Authorize(user);
                        // ErrorCode is read after each call because it reflects the latest
                        // operation, and the license step reads it again below.
                        error = authorizationService.ErrorCode;
                    });

                 

                }

                // логин проходит без ошибок
                if (error == ErrCode.Successfull)
                {
                        // On success the controls stay blocked. Prepare unblocks them when the
                        // page is shown again.
                        ChangeState(false);

                        await Task.Run(() =>
                        {
                            authorizationService.GetLicense();
                        });

                    try
                    {
                        // A failed license request opens a repeatable error page with the code's
                        // description. A license found leads straight to installation, and
                        // otherwise any available accessibilities lead to the license selection
                        // page.
                        if (authorizationService.ErrorCode != ErrCode.Successfull)
                        {
                            control.ErrorPage(id, new ErrorPageInfo()
                            {
                                IsManyMessages = false,
                                IsRepeatable = true,
                                Title = "Ошибка получения лицензии",
                                Message = authorizationService.ErrorCode.GetEnumDescription()
                            });
                        }
                        else if (authorizationService.ProductLicense != null)
                        {
                            control.NextPage(PageName.PageInstall);
                        }
                        else if (authorizationService.Accessibilities.Count > 0)
                        {
                            control.NextPage(PageName.PageLicense);
                        }
                    }
                    catch (Exception exc)
                    {
                        Logger.Write("Ошибка получения лицензии: ", exc);
                        control.ErrorPage(id, new ErrorPageInfo()
                        {
                            IsRepeatable = true,
                            Message = "Не удалось получить лицензию",
                            Title = "Ошибка получения лицензии"
                        });
                    }
                }
                else if (error == ErrCode.ERR_USER_AUTH_TOO_MANY_USER_REQUESTS)
                {
                    // логин заблокирован
                    Logger.Write("Превышено кол-во попыток входа");
                    // Rate limiting, network loss and any other code each show an inline message
                    // and unblock the controls. The last case uses the default wrong-credentials
                    // text.
                    ChangeState(true, "Превышено количество попыток входа");
                    Block(false);
                }
                else if (error == ErrCode.ERR_NETWORK) 
                {
                    // нет связи
                    Logger.Write("Нет соединения с сервером авторизации");
                    ChangeState(true, "Нет соединения с сервером авторизации");
                    Block(false);
                }
                else
                {
                    Logger.Write("Ошибка авторизации: " + error.ToString());
                    ChangeState(true);
                    Block(false);
                }

            }
        }

        private void RemindLink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Write("Переход по внешней ссылке");
                Process.Start(@"https://account.example/lk/ForgetPassword.aspx");
            }
            catch (Exception exc)
            {
                Logger.Write("Ошибка перехода: ", exc);
            }
        }

        /// <summary>
        /// Switches between two layouts. Error mode shows the icon and message and moves the login
        /// button down by 41 units (222 to 263) while raising the remind link's bottom margin by
        /// the same 41 (108 to 67).
        /// </summary>
        private void ChangeState(bool isErrorState, string message = null)
        {
            this.isErrorState = isErrorState;

            if (!isErrorState)
            {
                errorIcon.Visibility = Visibility.Hidden;
                errorMessage.Visibility = Visibility.Hidden;
                loginButton.Margin = new Thickness(180, 222, 180, 0);
                remindLabel.Margin = new Thickness(0, 0, 0, 108);
            }
            else
            {
                errorIcon.Visibility = Visibility.Visible;
                errorMessage.Visibility = Visibility.Visible;
                loginButton.Margin = new Thickness(180, 263, 180, 0);
                remindLabel.Margin = new Thickness(0, 0, 0, 67);

                if (message != null)
                {
                    errorMessage.Text = message;
                }
                else
                {
                    Logger.Write("E - mail / пароль указан неверно.");
                    errorMessage.Text = "E-mail или пароль указаны неверно.";
                }
            }
        }

        /// <summary>
        /// Blocking disables the inputs and swaps the button text for the loading indicator, and
        /// unblocking reverses both.
        /// </summary>
        private void Block(bool isBlocked)
        {
            loginButton.IsEnabled = !isBlocked;
            emailLabel.IsEnabled = !isBlocked;
            passwordLabel.IsEnabled = !isBlocked;
            remindLabel.IsEnabled = !isBlocked;

            if (isBlocked)
            {
                buttonText.Visibility = Visibility.Hidden;
                loading.Visibility = Visibility.Visible;
            }
            else
            {
                buttonText.Visibility = Visibility.Visible;
                loading.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// When stored credentials are shown, focusing the e-mail box clears both fields for new
        /// input. It also drops the flag so the next click builds the user from the fields.
        /// </summary>
        private void emailLabel_GotFocus(object sender, RoutedEventArgs e)
        {
            if (dirtyFlag)
            {
                dirtyFlag = false;
                emailLabel.Text = "";
                passwordLabel.Password = "";
            }
        }

        public void Pause()
        {
        }

        public void Continue()
        {
        }

        public void Prepare(object param = null)
        {
            tries = 0;
            dirtyFlag = false;
            Dispatcher.Invoke(() =>
            {
                // Silent-mode credentials take priority over stored ones and are sent as typed, so
                // dirtyFlag stays false.
                if (!String.IsNullOrEmpty(SilentInstallerService.InputLogin))
                {
                    emailLabel.Text = SilentInstallerService.InputLogin;
                    passwordLabel.Password = SilentInstallerService.InputPassword;
                    dirtyFlag = false;
                }
                else
                {
                    // Looks up stored credentials by manufacturer, locale and product name. A
                    // record missing either the login or the hash leaves the fields as they were.
                    user = UserAuthInfo.GetAuthInfoFromRegistry(product.ProductDescription.Manufacturer, product.ProductDescription.Locale, product.ProductDescription.Name);
                
                    if (user != null)
                    {
                        if (!(string.IsNullOrEmpty(user.Login) || string.IsNullOrEmpty(user.PasswordHash)))
                        {
                            emailLabel.Text = user.Login;
                            passwordLabel.Password = user.PasswordHash;
                            dirtyFlag = true;
                        }
                    }
                    else
                    {
                        emailLabel.Text = "";
                        passwordLabel.Password = "";
                    }                    
                }
            });

            // Unblocks controls left blocked by an earlier successful login and clears any error
            // state.
            Block(false);
            if (isErrorState)
                ChangeState(false);
        }

        private void TextChanged(object sender, TextChangedEventArgs e)
        {
            // Any edit, including the fields Prepare fills in, restores all three attempts and
            // hides the inline error.
            tries = 0;
            if (isErrorState)
                ChangeState(false);
        }

        private void PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Password edits reset the attempts and the error state the same way.
            tries = 0;
            if (isErrorState)
                ChangeState(false);
        }
    }
}
