/*
 * Page where the user picks the license (sale) to obtain and whether to activate it on this
 * computer. Prepare fills the list from AuthorizationService's Accessibilities and preselects the
 * cheapest entry. Button_Click sets NeedActivate, calls GetLicenses, and then goes to the install
 * page, or to a repeatable error page with PageLicense as its sender. In silent mode, DoWork takes
 * the activation flag and an optional SaleID from SilentInstallerService and reproduces the button
 * press.
 */
using InstHostWpf.Services;
using InstInterface;
using SupportLib;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace InstHostWpf.Forms
{
    /// <summary>
    /// Логика взаимодействия для LicensePage.xaml
    /// </summary>
    public partial class LicensePage : Page, IPage
    {
        PageControl control;
        /// <summary>
        /// Страница установки.
        /// </summary>
        public LicensePage()
        {
            InitializeComponent();
            title.Text = "Выбор лицензии";
            continueButton.Content = "Продолжить";
            messageLabel.Text = "Выберите лицензию, для которой хотите активировать оборудование";
        }
        public LicensePage(PageControl control):this()
        {
            this.control = control;
        }

        public void Continue()
        {

        }

        public void DoWork()
        {
            this.Dispatcher.Invoke(
              new System.Action(
                     delegate
                     {
                         // IsChecked is a nullable bool, so the service's flag can be assigned
                         // directly.
                         activateHardware.IsChecked = SilentInstallerService.ActivateHardware;
                         // An empty SaleID keeps the cheapest license that Prepare preselected.
                         if (!string.IsNullOrEmpty(SilentInstallerService.SaleID))
                         {
                             object licenseItem = null;
                             foreach (var item in Licenses.Items)
                             {
                                 if (item is ListItemsContainer container 
                                     && container.License.Sale.Id == SilentInstallerService.SaleID)
                                 {
                                     licenseItem = item;
                                     break;
                                 }
                             }

                             if (licenseItem != null)
                             {
                                 Licenses.SelectedItem = licenseItem;
                             }
                             else
                             {
                                 // An unknown SaleID ends the silent run with an error, and the
                                 // button press is skipped.
                                 SilentInstallerService.ExitWithError("Лицензия с SaleId \"" + SilentInstallerService.SaleID + "\" не найдена.");
                                 return;
                             }
                         }


                         Button_Click(this, new RoutedEventArgs());
                     }
              )
          );
         
        }

        public bool IsWorkNeeded()
        {
            return SilentInstallerService.IsSilentMode; // данную страницу нужно показывать в "обычном" режиме установки, но в silent - нужно воспроизвести нажатие кнопки "Продолжить"
        }

        public void Pause()
        {
            
        }
        public void Prepare(object param = null)
        {
            Licenses.Items.Clear();

            // Sorting happens in this separate list, so the list box keeps insertion order while
            // the cheapest entry can still be found.
            List<ListItemsContainer> containers = new List<ListItemsContainer>();

            foreach (SaleHardwareAccessibility license in AuthorizationService.GetInstance().Accessibilities)
            {             
                ListItemsContainer container = new ListItemsContainer(license);
                containers.Add(container);
                Licenses.Items.Add(container);

            }


            containers.Sort((item1, item2) =>
            {
                // Ascending by Cost. For example, costs 300 and 100 give a negative result for
                // (100, 300), so 100 comes first.
                return item1.License.Cost - item2.License.Cost;
            });

            // An empty Accessibilities list makes containers[0] throw ArgumentOutOfRangeException.
            Licenses.SelectedItem = containers[0];
            Licenses.Focus();
            // Only the helper list is cleared. The containers stay in Licenses.Items.
            containers.Clear();

            activateHardware.Content = "Активировать лицензию на этот компьютер (" + System.Environment.MachineName + ")";            
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            SaleHardwareAccessibility license = (Licenses.SelectedItem as ListItemsContainer).License;
            // An indeterminate (null) checkbox counts as "activate".
            license.Sale.NeedActivate = activateHardware.IsChecked ?? true; //применяется для silent (считывается в AuthorizationService в методе Activate)            
            AuthorizationService.GetInstance().GetLicenses(license);
            if(AuthorizationService.GetInstance().ErrorCode == ErrCode.Successfull)
            {
                control.NextPage(PageName.PageInstall);
            }
            else
            {
                // IsRepeatable makes the error page show its retry button, which by default
                // navigates back to the sender page given here.
                control.ErrorPage(PageName.PageLicense, new ErrorPageInfo()
                {
                    IsRepeatable = true,
                    Message = "Не удалось получить лицензию",
                    Title = "Ошибка получения лицензии"
                });
            }
        }

        /// <summary>
        /// The selected entry gets white with the flag true, and the deselected entry gets black
        /// with the flag false.
        /// </summary>
        private void Licenses_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            for (int i = 0; i < e.AddedItems.Count; i++)
            {
                var added = e.AddedItems[i] as ListItemsContainer;
                added?.SetColor(Brushes.White, true);
            }

            for (int i = 0; i < e.RemovedItems.Count; i++)
            {
                var removed = e.RemovedItems[i] as ListItemsContainer;
                removed?.SetColor(Brushes.Black, false);
            }
        }
    }
}
