/*
 * Lets the user choose between a fresh install of the loaded product and an update of one of the
 * installed products listed by InstructionLoader. Prepare rebuilds the list each time the page is
 * shown. The continue button records the choice in the loaded instruction's Status and
 * UpdatedProduct, then sends install choices to the install path page and update choices to the
 * login page. In silent mode, SilentInstallerService makes the choice without the list.
 */
using System.Windows;
using System.Windows.Controls;
using InstHostWpf.Services;
using InstInterface;
using SupportLib;
using System;
using System.Windows.Media;

namespace InstHostWpf.Forms
{
    /// <summary>
    /// Interaction logic for ProductsPage.xaml
    /// </summary>
    public partial class ProductsPage : Page, IPage
    {
        private PageControl control;

        public ProductsPage()
        {
            InitializeComponent();

            title.Text = "Выберите вариант установки";
            continueButton.Content = "Продолжить";

        }

        public ProductsPage(PageControl control) : this()
        {
            this.control = control;
        }

        /// <summary>
        /// Runs only in silent mode, per IsWorkNeeded, and PageControl runs it on the thread pool.
        /// The product to update and the next page come from the installed products and the parsed
        /// version of the loaded product; nothing happens when the service reports an error.
        /// </summary>
        public void DoWork()
        {
            if (SilentInstallerService.IsSilentMode)
            {
                IProductInstallInstruction currentProduct = InstructionLoader.GetInstance().product;
                ProductInstructionStatusEnum status;
                PageName nextPage;
                ProductDescription productToUpdate = SilentInstallerService.GetUpdatedProduct(InstructionLoader.GetInstance().OtherProducts, SilentInstallerService.ParseVersion(currentProduct.ProductDescription.Version), out status, out nextPage);
                if (!SilentInstallerService.HasError)
                {
                    currentProduct.UpdatedProduct = productToUpdate;
                    currentProduct.Status = status;
                    control.NextPage(nextPage);
                }
            }
        }
        public bool IsWorkNeeded()
        {
            return SilentInstallerService.IsSilentMode;
        }

        /// <summary>
        /// version is shown only by update rows; install rows ignore it.
        /// </summary>
        public void CreateSingleProduct(ItemType action, ProductDescription product, string version = "1.0.0.0")
        {
            ListItemsContainer container = new ListItemsContainer(action, product, version);
            Products.Items.Add(container);
        }

        /// <summary>
        /// Nothing happens without a selection; any row that is not an install row counts as an
        /// update of that row's product.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (Products.SelectedItem is ListItemsContainer container)
            {
                if (container.Type == ItemType.Install)
                {
                    InstructionLoader.GetInstance().product.Status = ProductInstructionStatusEnum.Install;
                    control.NextPage(PageName.PageInstallPath);
                    return;
                }
                InstructionLoader.GetInstance().product.Status = ProductInstructionStatusEnum.Update;
                InstructionLoader.GetInstance().product.UpdatedProduct = container.Product;
                control.NextPage(PageName.PageLogin);
            }
        }

        public void Pause()
        {
        }

        public void Continue()
        {
        }

        /// <summary>
        /// The install row comes first unless the instruction allows only updating old versions,
        /// followed by one update row per installed product, each showing the loaded version as its
        /// target.
        /// </summary>
        public void Prepare(object param = null)
        {
            Products.Items.Clear();
            var instr = InstructionLoader.GetInstance().product;
            if (!instr.OnlyUpdateOldVersion)
            {
                this.CreateSingleProduct(ItemType.Install, instr.ProductDescription);
            }
            var list = InstructionLoader.GetInstance().OtherProducts;
            string newVersion = InstructionLoader.GetInstance().product.ProductDescription.Version;
            foreach (var inst in list)
            {
                CreateSingleProduct(ItemType.Update, inst, newVersion);
            }
            if (list.Count > 0)
            {
                // Selects the first update row: with an install row and 2 updates, 3 - 2 = 1;
                // without an install row it is 0.
                Products.SelectedIndex = Products.Items.Count - list.Count;
            }
            Products.Focus();
        }

        /// <summary>
        /// Newly selected rows turn white and deselected ones black, except each row's path label,
        /// which uses its own selected and normal brushes.
        /// </summary>
        private void Products_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            for (int i = 0; i < e.AddedItems.Count; i++)
            {
                if (e.AddedItems[i] is ListItemsContainer listItemsContainer)
                {
                    listItemsContainer.SetColor(Brushes.White, true);
                }
            }

            for (int i = 0; i < e.RemovedItems.Count; i++)
            {
                if (e.RemovedItems[i] is ListItemsContainer listItemsContainer)
                {
                    listItemsContainer.SetColor(Brushes.Black, false);
                }
            }
        }
    }
}
