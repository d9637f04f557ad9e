/*
 * User control that loads its XAML layout and sets its label's text to "Установка".
 */
using System.Windows.Controls;

namespace InstHostWpf.Forms
{
    /// <summary>
    /// Логика взаимодействия для InstallGrid.xaml
    /// </summary>
    public partial class InstallGrid : UserControl
    {
        public InstallGrid()
        {
            InitializeComponent();
            InstallLabel.Content = "Установка";
        }
    }
}
