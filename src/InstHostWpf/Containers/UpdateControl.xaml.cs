/*
 * Code-behind for an update control; its label text is set right after InitializeComponent has
 * created the named element.
 */
using System.Windows.Controls;

namespace InstHostWpf.Containers
{
    /// <summary>
    /// Логика взаимодействия для UpdateControl.xaml
    /// </summary>
    public partial class UpdateControl : UserControl
    {
        public UpdateControl()
        {
            InitializeComponent();
            UpdateLabel.Content = "Обновление";
        }
    }
}
