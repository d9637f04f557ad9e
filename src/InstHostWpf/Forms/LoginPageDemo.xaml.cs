/*
 * Login page for the demo variant of the installer: it collects an e-mail and password, authorizes
 * through the shared AuthorizationService off the UI thread, then fetches a license and moves to
 * the install page or the error page. PageControl calls Prepare when the page is shown, which
 * resets the attempt counter and may prefill the fields from stored credentials. dirtyFlag records
 * that the fields hold prefilled data, so a click sends the stored User instead of one built from
 * the text boxes. ChangeState and Block keep the error banner, layout shift and busy indicator in
 * step with each attempt.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using InstInterface;
using InstGlobal;
using InstGlobal.UserAuth;
using SupportLib;
using InstHostWpf.Services;

namespace InstHostWpf.Forms
{
    /// <summary>
    /// Interaction logic for LoginPageDemo.xaml
    /// </summary>
    public partial class LoginPageDemo : Page, IPage
    {
        /// <summary>
        /// Name this page reports as the sender when it opens the error page.
        /// </summary>
        private PageName id;
        public AuthorizationService authorizationService;
        private bool isErrorState;
        private PageControl control;
        private IProductInstallInstruction product;
        /// <summary>
        /// True while the fields show prefilled data; cleared by Prepare and by the first focus on
        /// the e-mail box.
        /// </summary>
        private bool dirtyFlag;
        private User user;
        /// <summary>
        /// Login attempts since the last Prepare or edit; clicks are ignored once it reaches 3.
        /// </summary>
        private int tries;

        public bool IsWorkNeeded()
        {
            return false;
        }

        public LoginPageDemo()
        {
            InitializeComponent();

            title.Text = "Авторизация в CyneRex";
            email.Text = "E-mail:";
            password.Text = "Пароль: ";
            errorMessage.Text = "E-mail или пароль указаны неверно.";
            buttonText.Content = "Войти и продолжить";

            RemindLink.Inlines.Clear();
            RemindLink.Inlines.Add("Напомнить пароль");
            RegisterLink.Inlines.Clear();
            RegisterLink.Inlines.Add("Создать новый");

            // Starts dirty so the first focus on the e-mail box clears both input fields.
            dirtyFlag = true;
        }

        /// <summary>
        /// A failure to get the service or the loaded instruction ends the whole process through
        /// control.ExitWithError; otherwise the page starts without the error banner.
        /// </summary>
        public LoginPageDemo(PageControl control) : this()
        {
            this.control = control;
            try
            {
                Logger.Write("Инициализация сервиса авторизации");
                if (this.authorizationService == null)
                {
                    authorizationService = AuthorizationService.GetInstance();
                }
                product = InstructionLoader.GetInstance().product;
                authorizationService.CurrentProduct = product;
            }
            catch (Exception e)
            {
                Logger.Write("Ошибка инициализации сервиса авторизации: ", e);
                control.ExitWithError();
            }
            id = PageName.PageLogin;
            ChangeState(false);
        }
        public void DoWork()
        {
        }

        /// <summary>
        /// Up to three attempts are accepted; after that a click does nothing until an edit or
        /// Prepare resets tries. Inputs stay blocked on the paths that leave the page and are
        /// unblocked on each failure path that stays here.
        /// </summary>
        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            if (tries < 3)
            {
                tries++;
                Block(true);
                string login = emailLabel.Text;
                string password = passwordLabel.Password;
                // Left at the enum's default when no service exists, so the checks below then
                // compare that value.
                ErrCode error = default;
                if (authorizationService != null)
                {
                    Logger.Write("Попытка авторизации");
                    // Authorize blocks, so it runs on the thread pool; the text box values were
                    // read above on the UI thread. When dirtyFlag is set, the User loaded in
                    // Prepare is sent unchanged, carrying its stored password hash.
                    await Task.Run(delegate
                    {
                        if (!dirtyFlag)
                        {
                            user = new User
                            {
                                Login = login,
                                Password = password
                            };
                        }
                        authorizationService.Authorize(user);
                        error = authorizationService.ErrorCode;
                    });
                }
                if (error == ErrCode.Successfull)
                {
                    ChangeState(false);
                    // The license is requested only after a successful login, and its outcome is
                    // read from the same ErrorCode property.
                    await Task.Run(() => authorizationService.GetLicense());
                    try
                    {
                        if (authorizationService.ErrorCode != ErrCode.Successfull)
                        {
                            control.ErrorPage(id, new ErrorPageInfo
                            {
                                IsManyMessages = false,
                                IsRepeatable = true,
                                Title = "Ошибка получения лицензии",
                                Message = authorizationService.ErrorCode.GetEnumDescription()
                            });
                            return;
                        }
                        control.NextPage(PageName.PageInstall);
                        return;
                    }
                    catch (Exception ex)
                    {
                        Logger.Write("Ошибка получения лицензии: ", ex);
                        control.ErrorPage(id, new ErrorPageInfo
                        {
                            IsRepeatable = true,
                            Message = "Не удалось получить лицензию",
                            Title = "Ошибка получения лицензии"
                        });
                        return;
                    }
                }
                // Rate limiting and network loss get their own banner texts; every other code
                // shows the default bad-credentials message from ChangeState.
                if (error == ErrCode.ERR_USER_AUTH_TOO_MANY_USER_REQUESTS)
                {
                    Logger.Write("Превышено кол-во попыток входа");
                    ChangeState(true, "Превышено количество попыток входа. IP заблокирован");
                    Block(false);
                    return;
                }
                if (error == ErrCode.ERR_NETWORK)
                {
                    Logger.Write("Нет соединения с сервером авторизации");
                    ChangeState(true, "Нет соединения с сервером авторизации");
                    Block(false);
                    return;
                }
                Logger.Write("Ошибка авторизации: " + error.ToString());
                ChangeState(true, null);
                Block(false);
            }
        }
        private void RegisterLink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                control.NextPage(PageName.PageRegistration);
            }
            catch (Exception ex)
            {
                Logger.Write("Ошибка перехода: ", ex);
            }
        }   

        private void RemindLink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Write("Переход по внешней ссылке");
                System.Diagnostics.Process.Start("https://userarea.cynerex.example/lk/ForgetPassword.aspx");
            }
            catch (Exception ex)
            {
                Logger.Write("Ошибка перехода: ", ex);
            }

        }

        /// <summary>
        /// Disables every input and swaps the button caption for the loading indicator while busy;
        /// false restores both.
        /// </summary>
        private void Block(bool isBlocked)
        {
            loginButton.IsEnabled = !isBlocked;
            emailLabel.IsEnabled = !isBlocked;
            passwordLabel.IsEnabled = !isBlocked;
            remindLabel.IsEnabled = !isBlocked;
            registerLabel.IsEnabled = !isBlocked;
            if (isBlocked)
            {
                buttonText.Visibility = Visibility.Hidden;
                loading.Visibility = Visibility.Visible;
                return;
            }
            buttonText.Visibility = Visibility.Visible;
            loading.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// The error state moves the button, links and separator down by 41 units (top 222 to 263,
        /// bottom 108 to 67, top 277 to 318, top 282 to 323) to make room for the icon and message.
        /// A null message means bad credentials and shows the fixed text.
        /// </summary>
        private void ChangeState(bool isErrorState, string message=null)
        {
            this.isErrorState = isErrorState;
            if (!isErrorState)
            {
                errorIcon.Visibility = Visibility.Hidden;
                errorMessage.Visibility=Visibility.Hidden;
                loginButton.Margin= new Thickness(180, 222, 180, 0);
                remindLabel.Margin= new Thickness(184, 0, 345, 108);
                registerLabel.Margin= new Thickness(353, 277, 186, 0);
                separator.Margin= new Thickness(321, 282, 329, 0);
                return;
            }
            errorIcon.Visibility = Visibility.Visible;
            errorMessage.Visibility=  Visibility.Visible;
            loginButton.Margin = new Thickness(180, 263, 180, 0);
            remindLabel.Margin= new Thickness(184, 0, 345, 67);
            registerLabel.Margin = new Thickness(353, 318, 186, 0);
            separator.Margin = new Thickness(321, 323, 329, 0);
            if (message != null)
            {
                errorMessage.Text = message;
                return;
            }
            Logger.Write("E - mail / пароль указан неверно.");
            errorMessage.Text = "Вход не выполнен. E - mail / пароль указан неверно.";
        }

        /// <summary>
        /// The first focus on the e-mail box after a prefill wipes both fields, and from then on
        /// clicks build a new User from what is typed.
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

        /// <summary>
        /// Clears the inputs and hides any error banner without touching tries or dirtyFlag.
        /// </summary>
        public void ResetState()
        {
            emailLabel.Text = "";
            passwordLabel.Password = "";
            if (isErrorState)
            {
                ChangeState(false);
            }
        }

        /// <summary>
        /// A string param prefills only the e-mail and leaves dirtyFlag false. Otherwise stored
        /// credentials for the product's manufacturer, locale and name are read; when both login
        /// and hash exist, the resolved login and the hash fill the fields and dirtyFlag turns
        /// true. A stored user with an empty login or hash leaves the fields as they were.
        /// </summary>
        public void Prepare(object param = null)
        {
            tries = 0;
            dirtyFlag = false;
            // Field access is marshalled to this page's dispatcher.
            Dispatcher.Invoke(delegate
            {
                if (param != null)
                {
                    emailLabel.Text = (string)param;
                    return;
                }
                
                user = UserAuthInfo.GetAuthInfoFromRegistry(this.product.ProductDescription.Manufacturer, this.product.ProductDescription.Locale, this.product.ProductDescription.Name);
                ErrCode errCode = default(ErrCode);
                if (user != null)
                {
                    if (!string.IsNullOrEmpty(user.Login) && !string.IsNullOrEmpty(user.PasswordHash))
                    {
                        this.emailLabel.Text = UserAreaFunctions.Instance.ResolveUserLogin(user.Login, ref errCode);
                        this.passwordLabel.Password = user.PasswordHash;
                        this.dirtyFlag = true;
                        return;
                    }
                }
                else
                {
                    this.emailLabel.Text = "";
                    this.passwordLabel.Password = "";
                }
            });
            Block(false);
            if (isErrorState)
            {
                ChangeState(false);
            }
        }
        
        public void Pause()
        {
        }

        public void Continue()
        {
        }

        /// <summary>
        /// Any edit to the e-mail text restores three fresh attempts and hides the error banner.
        /// </summary>
        private void TextChanged(object sender, TextChangedEventArgs e)
        {
            tries = 0;
            if (isErrorState)
            {
                ChangeState(false);
            }
        }

        /// <summary>
        /// Same reset as TextChanged, for the password box.
        /// </summary>
        private void PasswordChanged(object sender, RoutedEventArgs e)
        {
            tries = 0;
            if (isErrorState)
            {
                ChangeState(false);
            }
        }
    }
}
