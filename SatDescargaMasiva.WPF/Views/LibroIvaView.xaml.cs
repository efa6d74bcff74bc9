/*
 * Only loads the XAML; MainWindow assigns the DataContext.
 */
using System.Windows.Controls;

namespace SatDescargaMasiva.WPF.Views
{
    public partial class LibroIvaView : UserControl
    {
        public LibroIvaView()
        {
            InitializeComponent();
        }
    }
}
