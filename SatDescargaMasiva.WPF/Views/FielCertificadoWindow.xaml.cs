/*
 * Runs the FIEL certificate dialog. The view model closes it through the CloseDialog delegate with
 * a result of its choice, and the Cancel button closes it with false.
 */
using System.Windows;
using SatDescargaMasiva.WPF.ViewModels;

namespace SatDescargaMasiva.WPF.Views
{
    public partial class FielCertificadoWindow : Window
    {
        private readonly FielCertificadoViewModel _viewModel;

        public FielCertificadoWindow(FielCertificadoViewModel viewModel)
        {
            InitializeComponent();

            _viewModel = viewModel;
            DataContext = viewModel;

            // The key password cannot be bound, so each change is copied into the view model.
            KeyPasswordBox.PasswordChanged +=
                (_, __) => _viewModel.SetKeyPassword(KeyPasswordBox.Password);

            _viewModel.CloseDialog = result =>
            {
                DialogResult = result;
                Close();
            };
        }

        private void Cancelar_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
