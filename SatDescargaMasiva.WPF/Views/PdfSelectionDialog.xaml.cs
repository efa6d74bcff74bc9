/*
 * Modal dialog with three buttons; each one stores its choice in Result and sets DialogResult,
 * which closes the window. Result starts as Cancelar, so closing the window without pressing a
 * button also reports Cancelar, and only Cancelar gives a false DialogResult.
 */
using System.Windows;

namespace SatDescargaMasiva.WPF.Views;

public partial class PdfSelectionDialog : Window
{
    public enum PdfSelection
    {
        Todos,
        Seleccionado,
        Cancelar
    }

    public PdfSelection Result { get; private set; } = PdfSelection.Cancelar;

    public PdfSelectionDialog()
    {
        InitializeComponent();
    }

    private void OnTodos_Click(object sender, RoutedEventArgs e)
    {
        Result = PdfSelection.Todos;
        DialogResult = true;
    }

    private void OnSeleccionado_Click(object sender, RoutedEventArgs e)
    {
        Result = PdfSelection.Seleccionado;
        DialogResult = true;
    }

    private void OnCancelar_Click(object sender, RoutedEventArgs e)
    {
        Result = PdfSelection.Cancelar;
        DialogResult = false;
    }
}
