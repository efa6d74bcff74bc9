/*
 * Runs the license dialog bound to LicenseDialogViewModel. It initializes the view model once the
 * window has loaded, and closes with whatever result the view model raises through RequestClose.
 * Hyperlinks open in the system's default handler.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;
using SatDescargaMasiva.WPF.ViewModels;

namespace SatDescargaMasiva.WPF.Views
{
    public partial class LicenseDialog : Window
    {
        private readonly LicenseDialogViewModel _viewModel;

        public LicenseDialog(LicenseDialogViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = viewModel;
            _viewModel.RequestClose += OnRequestClose;

            Loaded += LicenseDialog_Loaded;
        }

        private async void LicenseDialog_Loaded(object sender, RoutedEventArgs e)
        {
            // InitializeAsync runs on a thread-pool thread, away from the UI thread. Awaiting it
            // brings any exception back into this handler.
            await System.Threading.Tasks.Task.Run(() => _viewModel.InitializeAsync());
        }

        private void OnRequestClose(object? sender, bool? dialogResult)
        {
            DialogResult = dialogResult;
            Close();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // UseShellExecute is required for a URL to open in the default browser. Marking the
            // event handled stops the dialog from trying to navigate itself.
            Process.Start(new ProcessStartInfo(e.Uri.ToString()) { UseShellExecute = true });
            e.Handled = true;
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Detaching on close removes the view model's reference to this window.
            _viewModel.RequestClose -= OnRequestClose;
        }
    }
}
