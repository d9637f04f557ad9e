/*
 * Lets the user choose what an uninstall also removes and stores the two choices as flags on the
 * product held by the shared instruction loader. It then sends the installer to the install page.
 * Prepare unchecks both boxes each time the page is prepared, so no choice carries over.
 */
using System.Windows;
using System.Windows.Controls;
using InstHostWpf.Services;
using InstInterface;

namespace InstHostWpf.Forms
{
    /// <summary>
    /// Логика взаимодействия для UninstallOptions.xaml
    /// </summary>
    public partial class UninstallOptions : Page, IPage
    {
        private PageControl control;

        /// <summary>
        /// Leaves the titles and labels unset; the controller overload fills them.
        /// </summary>
        public UninstallOptions()
        {
            InitializeComponent();
        }

        public UninstallOptions(PageControl control) : this()
        {
            this.control = control;
            title.Text = "Параметры удаления";
            deleteAllCheck.Content = "Удалить директорию с программой полностью";
            deleteAllMessage.Text =
                "В директории программы могли остаться логи и некоторые настройки. Выберите этот пункт, если Вам не нужны эти данные.";
            deleteFromAppCheck.Content = "Удалить пользовательские данные в AppData";
            deleteFromAppDataMessage.Text =
                "Большинство настроек программы сохранены в AppData. Выберите этот пункт, если они не понадобятся Вам в будущем.";
            continueButton.Content = "Продолжить";
         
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
            // Starting unchecked means nothing beyond the program itself is removed unless the
            // user opts in.
            deleteAllCheck.IsChecked = false;
            deleteFromAppCheck.IsChecked = false;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Both flags are reset first, so an earlier choice does not survive unchecking.
            // IsChecked is nullable, and comparing it with true treats an indeterminate box as
            // unchecked.
            InstructionLoader.GetInstance().product.UninstallIsDeleteFromAppData = false;
            InstructionLoader.GetInstance().product.UninstallIsDeleteFromProgramFiles = false;
            if (deleteFromAppCheck.IsChecked == true)
            {
                InstructionLoader.GetInstance().product.UninstallIsDeleteFromAppData = true;
            }
            if (deleteAllCheck.IsChecked == true)
            {
                InstructionLoader.GetInstance().product.UninstallIsDeleteFromProgramFiles = true;
            }
            // The flags are written before navigating, so they are in place on the product when
            // the next page is shown.
            control.NextPage(PageName.PageInstall);
        }
    }
}
