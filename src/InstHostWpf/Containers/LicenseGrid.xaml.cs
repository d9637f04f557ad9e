using System.Windows.Controls;

namespace InstHostWpf.Containers
{
    /// <summary>
    /// Логика взаимодействия для LicenseGrid.xaml
    /// </summary>
    public partial class LicenseGrid : UserControl
    {
        public LicenseGrid()
        {
            InitializeComponent();
        }
    }
}
