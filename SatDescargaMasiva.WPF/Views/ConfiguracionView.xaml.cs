/*
 * Loads the taxpayer list into ConfiguracionViewModel once. It tries from a dispatcher callback,
 * from Loaded and from DataContext changes, because the view model may not be attached yet on the
 * first attempt.
 */
using System.Windows.Controls;
using SatDescargaMasiva.WPF.ViewModels;

namespace SatDescargaMasiva.WPF.Views
{
    public partial class ConfiguracionView : UserControl
    {
        /// <summary>
        /// Set only after the load command finishes without throwing, so a failed attempt is
        /// retried by the next trigger.
        /// </summary>
        private bool _dataLoaded;

        public ConfiguracionView()
        {
            InitializeComponent();

            // Load data as soon as possible — try at Dispatcher priority first
            Dispatcher.BeginInvoke(() => TryLoadContribuyentes());
            Loaded += (_, __) => TryLoadContribuyentes();
            DataContextChanged += (_, __) => TryLoadContribuyentes();
        }

        private async void TryLoadContribuyentes()
        {
            // Once a load has succeeded, later triggers return at once.
            if (_dataLoaded) return;

            if (DataContext is ConfiguracionViewModel vm)
            {
                try
                {
                    await vm.CargarContribuyentesCommand.ExecuteAsync(null);
                    _dataLoaded = true;
                }
                catch { /* will retry on Loaded / DataContextChanged */ }
            }
        }
    }
}
