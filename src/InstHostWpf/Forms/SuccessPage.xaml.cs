/*
 * Final wizard page. Prepare reads the current product from PageControl and shows whether it was
 * installed or removed. The finish button, or DoWork in silent mode, closes the hosting window.
 */
using System.Windows;
using System.Windows.Controls;
using InstHostWpf.Services;
using InstInterface;

namespace InstHostWpf.Forms
{
    /// <summary>
    /// Логика взаимодействия для SuccessPage.xaml
    /// </summary>
    public partial class SuccessPage : Page, IPage
    {
        private PageControl control;
        private bool isRemoved;

        public SuccessPage()
        {
            InitializeComponent();
            finishButton.Content = "Готово";
        }

        public SuccessPage(PageControl control) : this()
        {
            this.control = control;
        }

        public bool IsWorkNeeded()
        {
            return SilentInstallerService.IsSilentMode;
        }

        public void DoWork()
        {
            // DoWork runs in the background, so closing the window is passed to the UI thread
            // through the Dispatcher.
            Dispatcher.Invoke(() => Window.GetWindow(this)?.Close());
        }

        private void FinishButton_Click(object sender, RoutedEventArgs e)
        {
            // isRemoved is set by Prepare, so the metric page is opened only after a finished
            // installation, not after a removal.
            if (!isRemoved)
            {
                MetricService.OpenPage();
            }
            Window.GetWindow(this)?.Close();
        }

        public void Pause()
        {
        }

        public void Continue()
        {
        }

        public void Prepare(object param = null)
        {
            // Needs the PageControl constructor, because the parameterless one leaves control
            // null.
            var description = control.CurrentProduct.ProductDescription;
            isRemoved = control.CurrentProduct.Status == ProductInstructionStatusEnum.Delete;
            title.Text = string.Format(isRemoved ? "{0} {1} удалён" : "{0} {1} успешно установлен", description.Name, description.Version);
            Logger.Write(title.Text);
        }
    }
}
