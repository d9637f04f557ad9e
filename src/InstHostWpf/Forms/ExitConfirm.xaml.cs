/*
 * Modal confirmation asking whether to abort installation, or removal in uninstall mode.
 * Button_Click sets DialogResult to true, which closes the window and makes ShowDialog return
 * true.
 */
using System.Windows;

namespace InstHostWpf.Forms
{
    /// <summary>
    /// Логика взаимодействия для ExitConfirm.xaml
    /// </summary>
    public partial class ExitConfirm : Window
    {
        public ExitConfirm()
        {
            InitializeComponent();
            Question.Text = "Вы действительно хотите прервать установку?";
            YesButton.Content = "Да";
            NoButton.Content = "Нет";
            Title = "Установщик CyneRex";
        }

        /// <summary>
        /// A call to new ExitConfirm() resolves to the parameterless constructor, because C#
        /// prefers an overload with no omitted optional arguments.
        /// </summary>
        public ExitConfirm(bool isUninstallMode = false):this()
        {
            if (isUninstallMode)
            {
                Question.Text = "Вы действительно хотите прервать удаление?";
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
