/*
 * Runs the database configuration wizard window, which closes itself in response to its view
 * model. SaveCompleted closes it with true, and CancelRequested closes it with false.
 */
using System;
using System.Windows;
using SatDescargaMasiva.WPF.ViewModels;

namespace SatDescargaMasiva.WPF.Views
{
    public partial class DbConfigWizard : Window
    {
        private readonly DbConfigWizardViewModel _viewModel;

        public DbConfigWizard(DbConfigWizardViewModel viewModel)
        {
            InitializeComponent();

            _viewModel = viewModel;
            DataContext = viewModel;

            _viewModel.SaveCompleted += OnSaveCompleted;
            _viewModel.CancelRequested += OnCancelRequested;

            // PasswordBox doesn't support direct binding → sync on change
            PasswordBox.PasswordChanged += (_, __) => _viewModel.SetPassword(PasswordBox.Password);
        }

        private void OnSaveCompleted(object? sender, EventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void OnCancelRequested(object? sender, EventArgs e)
        {
            DialogResult = false;
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Unsubscribing on close removes the view model's references to this window's
            // handlers.
            _viewModel.SaveCompleted -= OnSaveCompleted;
            _viewModel.CancelRequested -= OnCancelRequested;
        }
    }
}
