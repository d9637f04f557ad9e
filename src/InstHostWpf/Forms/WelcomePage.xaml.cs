/*
 * First wizard page. Prepare shows the product name, locale and version of the product PageControl
 * currently holds, and continuing moves to the inspection page.
 */
using System.Windows;
using System.Windows.Controls;
using InstInterface;

namespace InstHostWpf.Forms
{
    /// <summary>
    /// Логика взаимодействия для WelcomePage.xaml
    /// </summary>
    public partial class WelcomePage : Page, IPage
    {
        private PageControl control;

        public WelcomePage()
        {
            InitializeComponent();
            title.Text = "Вас приветствует установщик CyneRex";
            continueButton.Content = "Продолжить";
        }

        public WelcomePage(PageControl control) : this()
        {
            this.control = control;
        }

        public bool IsWorkNeeded()
        {
            return SilentInstallerService.IsSilentMode;
        }

        public void DoWork()
        {
            // In silent mode the page clicks its own continue button on the UI thread, so an
            // unattended run passes straight through to the inspection page.
            Dispatcher.Invoke(() => ContinueButton_Click(this, new RoutedEventArgs()));
        }

        private void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            control.NextPage(PageName.PageInspect);
        }

        public void Pause()
        {
        }

        public void Continue()
        {
        }

        public void Prepare(object param = null)
        {
            var description = control.CurrentProduct.ProductDescription;
            // For example, Name "App", Locale "EN" and Version "1.0" give "App (EN), версия 1.0".
            productLabel.Text = string.Format("{0} ({1}), версия {2}", description.Name, description.Locale, description.Version);
        }
    }
}
