/*
 * Passes the DataGrid's selection to CfdiListViewModel: the current item as SelectedCfdi and the
 * whole selection through SetSelectedItems.
 */
using System.Windows.Controls;
using SatDescargaMasiva.Domain.Entities;
using SatDescargaMasiva.WPF.ViewModels;

namespace SatDescargaMasiva.WPF.Views
{
    public partial class CfdiListView : UserControl
    {
        public CfdiListView()
        {
            InitializeComponent();
        }

        private void DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is DataGrid dg && DataContext is CfdiListViewModel vm)
            {
                // SelectedCfdi becomes null when nothing is selected or the current item is not a
                // CfdiDescargado.
                vm.SelectedCfdi = dg.SelectedItem as CfdiDescargado;
                // Pasar TODOS los items seleccionados al ViewModel
                vm.SetSelectedItems(dg.SelectedItems);
            }
        }
    }
}
