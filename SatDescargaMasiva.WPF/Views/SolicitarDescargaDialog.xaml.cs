/*
 * Modal dialog that collects the parameters for a download request and hands them back through
 * read-only properties. Those properties are meaningful only when ShowDialog returns true, and
 * they are filled in only after every validation step has passed. The date range defaults to the
 * last month. A start date older than six years produces a warning that the user may override.
 */
using System.Windows;
using System.Windows.Controls;
using SatDescargaMasiva.Domain.Models;

namespace SatDescargaMasiva.WPF.Views;

public partial class SolicitarDescargaDialog : Window
{
    /// <summary>
    /// Type defaults to "Recibidas" when no item in the combo box is selected, and TipoCfdi stays
    /// null when none is chosen.
    /// </summary>
    public DateTime FechaInicio { get; private set; }
    public DateTime FechaFin { get; private set; }
    public string Tipo { get; private set; } = "Recibidas";
    public string? TipoCfdi { get; private set; }
    public bool EsDiferido { get; private set; }
    public MetodoAutenticacion Metodo { get; }

    public SolicitarDescargaDialog(MetodoAutenticacion metodo)
    {
        InitializeComponent();
        // The deferred-mode option is offered only for the e.firma (Fiel) authentication method.
        ModoDiferidoCheckBox.Visibility = metodo == MetodoAutenticacion.Fiel
            ? Visibility.Visible
            : Visibility.Collapsed;
        Owner = System.Windows.Application.Current.MainWindow;

        Metodo = metodo;
        // Default range: from one month before today up to today.
        FechaInicioPicker.SelectedDate = DateTime.Today.AddMonths(-1);
        FechaFinPicker.SelectedDate = DateTime.Today;
    }

    private void SolicitarButton_Click(object sender, RoutedEventArgs e)
    {
        if (FechaInicioPicker.SelectedDate is null || FechaFinPicker.SelectedDate is null)
        {
            MessageBox.Show(this, "Ambas fechas son obligatorias.",
                "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        FechaInicio = FechaInicioPicker.SelectedDate.Value;
        FechaFin    = FechaFinPicker.SelectedDate.Value;

        // Equal dates are rejected too; choosing the same day for start and end counts as an
        // invalid range.
        if (FechaInicio >= FechaFin)
        {
            MessageBox.Show(this, "La fecha de inicio debe ser anterior a la fecha fin.",
                "Validación", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // SAT limit: 6 years.
        var limiteSat = DateTime.Today.AddYears(-6);
        // For example, a start date seven years before today triggers this warning; answering No
        // leaves the dialog open with nothing returned.
        if (FechaInicio < limiteSat)
        {
            var seguir = MessageBox.Show(this,
                $"La fecha de inicio ({FechaInicio:yyyy-MM-dd}) supera el límite de 6 años que permite el SAT.{Environment.NewLine}{Environment.NewLine}" +
                $"El SAT rechazará solicitudes con CFDIs anteriores a {limiteSat:yyyy-MM-dd}.{Environment.NewLine}{Environment.NewLine}" +
                "¿Desea continuar de todas formas?",
                "Límite de 6 años", MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (seguir != MessageBoxResult.Yes)
                return;
        }

        // Leer tipo de descarga
        if (TipoComboBox.SelectedItem is ComboBoxItem tipoItem)
            Tipo = tipoItem.Content?.ToString() ?? "Recibidas";

        if (TipoCfdiComboBox.SelectedItem is ComboBoxItem tipoCfdiItem)
        {
            var tipoCfdiText = tipoCfdiItem.Content?.ToString();
            TipoCfdi = tipoCfdiText switch
            {
                "Todos"        => null,
                "Ingreso (I)"  => "I",
                "Egreso (E)"   => "E",
                "Pago (P)"     => "P",
                "Nómina (N)"   => "N",
                "Traslado (T)" => "T",
                _              => null
            };
        }

        // IsChecked is nullable; only an explicit true counts, so an indeterminate state is
        // treated as not deferred.
        EsDiferido = ModoDiferidoCheckBox.IsChecked == true;

        DialogResult = true;
        Close();
    }

    private void CancelarButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
