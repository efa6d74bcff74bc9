/*
 * Connects the Solicitudes view model to real WPF dialogs by assigning delegate properties on the
 * view model. Each delegate opens a modal dialog and returns its values as a tuple, or null when
 * the user cancels.
 */
using System.Windows.Controls;
using SatDescargaMasiva.Domain.Models;
using SatDescargaMasiva.WPF.ViewModels;

namespace SatDescargaMasiva.WPF.Views;

public partial class SolicitudesView : UserControl
{
    public SolicitudesView()
    {
        InitializeComponent();
        // Wiring happens both now and whenever DataContext changes, because the view model may be
        // assigned after construction or replaced later.
        DataContextChanged += (_, _) => WireDialogs();
        WireDialogs();
    }

    private void WireDialogs()
    {
        if (DataContext is not SolicitudesViewModel vm) return;
        vm.ShowSolicitarDescargaDialog = ShowSolicitarDescargaDialog;
        vm.ShowCiecLoginDialog         = ShowCiecLoginDialog;
    }

    /// <summary>
    /// The tuple carries the dialog's dates, download type, CFDI filter and deferred flag, in that
    /// order.
    /// </summary>
    private (DateTime, DateTime, string tipo, string? tipoCfdi, bool esDiferido)? ShowSolicitarDescargaDialog(MetodoAutenticacion metodo)
    {
        var dialog = new SolicitarDescargaDialog(metodo);
        return dialog.ShowDialog() == true
            ? (dialog.FechaInicio, dialog.FechaFin, dialog.Tipo, dialog.TipoCfdi, dialog.EsDiferido)
            : null;
    }

    private (string rfc, string password, string captcha)? ShowCiecLoginDialog(CiecLoginInfo ciecInfo, string rfc)
    {
        var dialog = new CiecLoginDialog(ciecInfo.CaptchaBase64, rfc);
        return dialog.ShowDialog() == true
            ? (dialog.Rfc, dialog.Password, dialog.CaptchaText)
            : null;
    }
}
