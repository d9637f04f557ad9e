/*
 * Shows a login dialog that re-authorizes the user for a given product. It preloads the login and
 * the stored password hash saved in the registry for that product, lets the user keep or replace
 * them, and calls the shared authorization service's Authorize off the UI thread. Two flags record
 * whether the login or password box was edited, and only edited values are copied into the User
 * before the call. On success the dialog result becomes true. Otherwise an error state shows a
 * message and the controls are unlocked, with at most three attempts between edits.
 */
using InstGlobal;
using InstGlobal.UserAuth;
using InstInterface;
using InstHostWpf.Services;
using System;
using SupportLib;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;

namespace InstHostWpf.Forms
{
    /// <summary>Определяет окно входа в аккаунт</summary>
    public partial class ReloadLicenseWindow : Window
    {
        /// <summary>
        /// Login attempts since the last edit or Prepare; once it reaches three, clicks have no
        /// effect.
        /// </summary>
        private int tries;
        /// <summary>
        /// Credentials passed to Authorize: loaded from the registry or created empty in Prepare,
        /// then patched with edited box values on each click.
        /// </summary>
        private User user;
        private ProductDescription product;
        private bool isErrorState;
        private AuthorizationService authorizationService;
        /// <summary>
        /// Set once the user focuses or edits the login box; while it is false, the box text is not
        /// copied, so the User keeps the login loaded in Prepare.
        /// </summary>
        private bool loginChanged;
        private bool passwordChanged;

        #region Методы

        /// <summary>Создаёт окно авторизации</summary>
        public ReloadLicenseWindow()
        {
            InitializeComponent();
            title.Text = "Авторизация в CyneRex";
            email.Text = "E-mail:";
            password.Text = "Пароль: ";
            errorMessage.Text = "E-mail или пароль указаны неверно.";
            buttonText.Content = "Войти и продолжить";
            RemindLink.Inlines.Clear();
            RemindLink.Inlines.Add("Напомнить пароль");
            tries = 0;
        }

        /// <summary>Создаёт окно авторизации из продукта для установки</summary>
        public ReloadLicenseWindow(ProductDescription product) : this()
        {
            this.product = product;
            // Runs before the service is assigned, because ChangeState only touches controls.
            ChangeState(false, null); //Снимаем ошибку
            //Переопределяем сервис авторизации
            authorizationService = AuthorizationService.GetInstance();
            // Prepare needs both the product and the service, so it comes last.
            Prepare();
        }

        /// <summary>Создаёт окно авторизации и закрывает заставку</summary>
        public ReloadLicenseWindow(ProductDescription product, SplashScreen splash) : this(product)
        {
            // A zero TimeSpan closes the splash screen with no fade.
            if (splash != null)
                splash.Close(new TimeSpan(0, 0, 0));
        }

        private void Prepare(object param = null)
        {
            tries = 0;

            // Invoke runs the block synchronously on the window's dispatcher, so the boxes are
            // filled before Block and before the flag resets below.
            Dispatcher.Invoke(() => 
            {
                authorizationService.CurrentProductDescription = product;
                // Stored credentials are looked up by the product's manufacturer, locale and name.
                user = UserAuthInfo.GetAuthInfoFromRegistry(product.Manufacturer, product.Locale, product.Name);
                ErrCode errCode = default(ErrCode);
                //Если смогли получить информацию из реестра
                if (user != null)
                {
                    // The boxes are filled only when both a login and a hash exist. The login is
                    // shown in the form returned by ResolveUserLogin, while user.Login keeps the
                    // stored value.
                    if (!string.IsNullOrEmpty(user.Login) && !string.IsNullOrEmpty(user.PasswordHash))
                    {
                        emailLabel.Text = SupportLib.UserAreaFunctions.Instance.ResolveUserLogin(user.Login, ref errCode);
                        // The stored hash itself is placed in the password box as a placeholder;
                        // it is copied back into the User only if the box is later marked as
                        // changed.
                        passwordLabel.Password = user.PasswordHash;
                    }
                }
                else
                {
                    user = new User();
                    emailLabel.Text = "";
                    passwordLabel.Password = "";
                }
            });

            Block(false);
            if (isErrorState) ChangeState(false);
            // The flags are cleared after the boxes are filled, so the prefilled values count as
            // untouched even if filling them raised change events.
            loginChanged = false;
            passwordChanged = false;
        }

        /// <summary>Блокирует/Разблокирует область управления</summary>
        private void Block(bool isBlocked)
        {
            // Locks every input and swaps the button label for the spinner while a request runs;
            // false restores both.
            loginButton.IsEnabled = !isBlocked;
            emailLabel.IsEnabled = !isBlocked;
            passwordLabel.IsEnabled = !isBlocked;
            remindLabel.IsEnabled = !isBlocked;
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

        /// <summary>Переводит страницу в состояние ошибки</summary>
        private void ChangeState(bool isErrorState, string message = null)
        {
            this.isErrorState = isErrorState;
            if (!isErrorState) //Возвращаемся в состояние авторизации
            {
                errorIcon.Visibility = Visibility.Collapsed;
                errorMessage.Visibility = Visibility.Collapsed;
                // Example: the error state moves the button's top margin from 222 to 263 and
                // lowers the remind link's bottom margin from 108 to 67; both shift by 41 units to
                // make room for the icon and message.
                loginButton.Margin = new Thickness(180d, 222d, 180d, 0d);
                remindLabel.Margin = new Thickness(0d, 0d, 0d, 108d);
            }
            else //переходим в состояние ошибки
            {
                errorIcon.Visibility = Visibility.Visible;
                errorMessage.Visibility = Visibility.Visible;
                loginButton.Margin = new Thickness(180d, 263d, 180d, 0d);
                remindLabel.Margin = new Thickness(0d, 0d, 0d, 67d);
                // Without a message, the default wrong e-mail or password text is shown and
                // logged.
                if (message != null) errorMessage.Text = message;
                else
                {
                    Logger.Write("E - mail / пароль указан неверно.");
                    errorMessage.Text = "E-mail или пароль указаны неверно.";
                }
            }
        }

        /// <summary>Нажата кнопка "Вход"</summary>
        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            if (tries < 3)
            {
                tries++;
                Block(true);
               
                // Only edited boxes overwrite the User; an untouched password box leaves Password
                // unset and the registry hash in place.
                if (passwordChanged)
                {
                    user.Password = passwordLabel.Password;
                }
                if (loginChanged)
                {
                    user.Login = emailLabel.Text;
                }



                ErrCode error = ErrCode.Successfull;
                if (authorizationService != null)
                {
                    Logger.Write("Попытка авторизации");
                    // Authorize runs on the thread pool; its ErrorCode is copied inside the lambda
                    // and compared after the await on the UI thread.
                    await Task.Run(() =>
                    {
                        authorizationService.Authorize(user);
                        error = authorizationService.ErrorCode;
                    });
                }

                if (error == ErrCode.Successfull)
                {
                    Logger.Write("Успешная авторизация");
                    ChangeState(false);
                    // Setting DialogResult on a window shown with ShowDialog closes it and returns
                    // true to the caller.
                    this.DialogResult = true;
                }
                else if (error == ErrCode.ERR_USER_AUTH_TOO_MANY_USER_REQUESTS)
                {
                    Logger.Write("Превышено кол-во попыток входа");
                    ChangeState(true, "Превышено количество попыток входа");
                    Block(false);
                    return;
                }
                else
                {
                    Logger.Write("Ошибка авторизации: " + error.ToString());
                    ChangeState(true);
                    Block(false);
                }
            }
        }

        #endregion

        #region Обработчики событий

        /// <summary>Нажата ли кнопка "Восстановить пароль"</summary>
        private void RemindLink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Logger.Write("Переход по внешней ссылке");
                // Opens the password-recovery page through the shell; a failure is only logged,
                // and the window stays as it is.
                Process.Start("https://userarea.cynerex.example/lk/ForgetPassword.aspx");
            }
            catch (Exception ex)
            {
                Logger.Write("Ошибка перехода: ", ex);
            }
        }

        /// <summary>Нажато поле и оно выделилось</summary>
        private void emailLabel_GotFocus(object sender, RoutedEventArgs e)
        {
            // One handler serves both the login TextBox and the PasswordBox, which are told apart
            // by the sender's type.
            TextBox txt = sender as TextBox;
            if (txt != null)
            {
                // Only the first focus clears the prefilled value, since the flag is set right
                // after; later focuses keep what the user typed.
                if (!loginChanged) txt.Text = "";
                loginChanged = true;
            }

            PasswordBox pass = sender as PasswordBox;
            if (pass != null)
            {
                if (!passwordChanged) pass.Password = "";
                passwordChanged = true;
            }
        }

        /// <summary>Поле ввода логина изменено</summary>
        private void TextChanged(object sender, TextChangedEventArgs e)
        {
            // Editing the login restores three attempts, marks the login as changed and hides any
            // error.
            tries = 0;
            loginChanged = true;
            if (isErrorState) ChangeState(false);
        }

        /// <summary>Поле ввода пароля изменено</summary>
        private void PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Editing the password gets the same reset and marks the password so the typed value
            // is sent instead of the stored hash.
            tries = 0;
            passwordChanged = true;
            if (isErrorState) ChangeState(false);
        }

        #endregion
    }
}
