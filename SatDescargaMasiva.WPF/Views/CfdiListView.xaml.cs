/*
 * Links the CFDI grid to its view model from code-behind. On every selection change it sets the
 * current CFDI and the whole multi-selection, then points the XML viewer at the current row's
 * file.
 */
using System.Windows.Controls;
using SatDescargaMasiva.Domain.Entities;
using SatDescargaMasiva.WPF.ViewModels;

namespace SatDescargaMasiva.WPF.Views
{
    public partial class CfdiListView : UserControl
    {
        private readonly VisorXmlViewModel _visorXml;

        public CfdiListView(VisorXmlViewModel visorXml)
        {
            InitializeComponent();
            _visorXml = visorXml;
            // The embedded viewer gets its own injected view model, so it does not inherit the
            // list's DataContext.
            VisorXml.DataContext = visorXml;
        }

        private void DataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is DataGrid dg && DataContext is CfdiListViewModel vm)
            {
                // When no row is current, or the row is not a CfdiDescargado, this becomes null,
                // and the viewer then receives an empty path and UUID.
                vm.SelectedCfdi = dg.SelectedItem as CfdiDescargado;
                // Pasar TODOS los items seleccionados al ViewModel
                vm.SetSelectedItems(dg.SelectedItems);
                // The XML viewer under the grid follows the current row.
                _visorXml.SetRutaXml(vm.SelectedCfdi?.RutaXml ?? string.Empty, vm.SelectedCfdi?.Uuid ?? string.Empty);
            }
        }
    }
}
