/*
 * Code-behind for a user control that only loads its XAML.
 */
using System.Windows.Controls;

namespace SatDescargaMasiva.WPF.Views;

public partial class ReportesView : UserControl
{
    public ReportesView()
    {
        InitializeComponent();
    }
}
