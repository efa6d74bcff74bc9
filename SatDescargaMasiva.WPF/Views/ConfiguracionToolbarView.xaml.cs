/*
 * Gives the ConfiguracionViewModel a callback that shows CiecLoginDialog. The view model can then
 * ask for CIEC credentials through a plain delegate, without handling windows itself.
 */
using System.Windows.Controls;
using SatDescargaMasiva.Domain.Models;
using SatDescargaMasiva.WPF.ViewModels;

namespace SatDescargaMasiva.WPF.Views
{
    public partial class ConfiguracionToolbarView : UserControl
    {
        public ConfiguracionToolbarView()
        {
            InitializeComponent();

            DataContextChanged += (_, __) => WireCiecDialog();
            // Wiring happens now and again on every DataContext change, so the callback is set
            // whether the view model arrives before or after construction.
            WireCiecDialog();
        }

        private void WireCiecDialog()
        {
            if (DataContext is ConfiguracionViewModel vm)
            {
                vm.ShowCiecLoginDialog = ShowCiecLoginDialog;
            }
        }

        private (string Rfc, string Password, string CaptchaText)? ShowCiecLoginDialog(CiecLoginInfo ciecInfo, string rfc)
        {
            var dialog = new CiecLoginDialog(ciecInfo.CaptchaBase64, rfc);
            // Returns the RFC, password and captcha tuple when the dialog is accepted, and null
            // when it is canceled or closed.
            if (dialog.ShowDialog() == true)
            {
                return (dialog.Rfc, dialog.Password, dialog.CaptchaText);
            }
            return null;
        }
    }
}
