/*
 * Runs the main window, which hosts four tabs whose views and view models arrive through
 * constructor injection and are paired up in the constructor. The current taxpayer lives in the
 * session service, and the header shows its name and RFC. Choosing a taxpayer always goes through
 * a modal selector resolved from the service provider. After a successful choice the header is
 * rebuilt and the request list, CFDI search and IVA book commands run again. Other handlers open
 * the license dialog or the local HTML manuals, or delete the database configuration and restart
 * the process.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using SatDescargaMasiva.WPF.Services;
using SatDescargaMasiva.WPF.Views;
using SatDescargaMasiva.WPF.ViewModels;

namespace SatDescargaMasiva.WPF
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// The session and the service provider are kept for later dialogs. The four view models
        /// are kept so that a new taxpayer selection can re-run their commands.
        /// </summary>
        private readonly IRfcSessionService _session;
        private readonly IServiceProvider   _serviceProvider;
        private readonly SolicitudesViewModel _solicitudesVm;
        private readonly CfdiListViewModel    _cfdiListVm;
        private readonly ReportesViewModel   _reportesVm;
        private readonly LibroIvaViewModel   _libroIvaVm;

        public event PropertyChangedEventHandler? PropertyChanged;

        // ── Propiedades para binding del header ───────────────────────────────
        public string ContribuyenteEmpresa => _session.Contribuyente?.Nombre ?? "";
        /// <summary>
        /// Both header properties fall back to an empty string when the session has no taxpayer.
        /// </summary>
        public string ContribuyenteRfc     => _session.Contribuyente?.Rfc    ?? "";
        /// <summary>
        /// Reads the informational version attribute of the running assembly, and falls back to
        /// "1.0.0" when the attribute is absent; the window title uses it.
        /// </summary>
        public string AppVersion => System.Reflection.Assembly.GetExecutingAssembly()
                                              .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion
                                          ?? "1.0.0";

        // ── Constructor (DI) ──────────────────────────────────────────────────
        public MainWindow(
            Views.SolicitudesView   solicitudesView,
            Views.CfdiListView      cfdiListView,
            Views.ReportesView      reportesView,
            Views.LibroIvaView      libroIvaView,
            SolicitudesViewModel    solicitudesVm,
            CfdiListViewModel       cfdiListVm,
            ReportesViewModel       reportesVm,
            LibroIvaViewModel       libroIvaVm,
            IRfcSessionService      session,
            IServiceProvider        serviceProvider)
        {
            InitializeComponent();
            // The window is its own DataContext, so header bindings in the XAML resolve to the
            // properties above.
            DataContext      = this;

            // Icono de la ventana
            try
            {
                // The icon is looked up under Resources next to the executable; if the file is
                // missing or fails to load, the default window icon stays.
                var iconPath = Path.Combine(AppContext.BaseDirectory, "Resources", "logo.ico");
                if (File.Exists(iconPath))
                    Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri(iconPath));
            }
            catch { /* sin icono si falla */ }

            _session        = session;
            _serviceProvider = serviceProvider;
            _solicitudesVm  = solicitudesVm;
            _cfdiListVm     = cfdiListVm;
            _reportesVm     = reportesVm;
            _libroIvaVm     = libroIvaVm;

            // Asignar DataContext a las vistas
            solicitudesView.DataContext = solicitudesVm;
            // Each view gets the same injected view-model instance that AbrirSelector later
            // drives, so re-running a command updates what the view shows.
            cfdiListView.DataContext    = cfdiListVm;
            reportesView.DataContext    = reportesVm;
            libroIvaView.DataContext    = libroIvaVm;

            // Montar las vistas en los ContentControl
            SolicitudesContent.Content = solicitudesView;
            CfdiListContent.Content    = cfdiListView;
            ReportesContent.Content    = reportesView;
            LibroIvaContent.Content    = libroIvaView;
            // The header reads as "name  |  rfc"; with no taxpayer it becomes "Sin empresa  |  "
            // with an empty RFC. AbrirSelector repeats the same composition.
            var nombre = session.Contribuyente?.Nombre ?? "Sin empresa";
            var rfc    = session.Contribuyente?.Rfc    ?? "";
            EmpresaHeaderText.Text = nombre + "  |  " + rfc;
            Title = $"Descarga Masiva de CFDIs - SAT | v{AppVersion}";

            // The automatic selector waits for Loaded, so the modal dialog opens over a window
            // that is already shown and can be its Owner.
            Loaded += MainWindow_Loaded;
        }

        /// <summary>
        /// Resolves the path against the application folder and opens it with the shell's default
        /// handler. UseShellExecute is what lets a non-executable file such as .html open. A
        /// missing file gives a warning instead.
        /// </summary>
        private static void OpenManual(string relativePath)
        {
            var fullPath = Path.Combine(AppContext.BaseDirectory, relativePath);
            if (File.Exists(fullPath))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(fullPath) { UseShellExecute = true });
            }
            else
            {
                MessageBox.Show($"No se encontró el archivo: {fullPath}", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void NotificarCambio([CallerMemberName] string prop = null!)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));

        /// <summary>
        /// On a first start with no taxpayer, the selector opens at once. If it is canceled the
        /// window stays open with an empty session.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Si no hay contribuyente seleccionado al arrancar, abrir el selector automáticamente
            if (_session.Contribuyente == null)
                AbrirSelector();
        }

        // ── Handlers ──────────────────────────────────────────────────────────
        private void SeleccionarEmpresa_Click(object sender, RoutedEventArgs e)
            => AbrirSelector();

        /// <summary>
        /// Abre el SelectorEmpresaWindow como diálogo modal.
        /// Devuelve true si el usuario seleccionó una empresa, false si canceló.
        /// </summary>
        private bool AbrirSelector()
        {
            // The selector is resolved from the container on every call. Setting Owner keeps the
            // modal dialog tied to, and above, the main window.
            var selectorWindow = _serviceProvider.GetRequiredService<SelectorEmpresaWindow>();
            selectorWindow.Owner = this;
            var resultado = selectorWindow.ShowDialog();

            // ShowDialog returns bool?, and only an explicit true counts as a selection. On false
            // or null the header and the tabs are left untouched.
            if (resultado == true)
            {
                var nombre = _session.Contribuyente?.Nombre ?? "Sin empresa";
                var rfc    = _session.Contribuyente?.Rfc    ?? "";
                EmpresaHeaderText.Text = nombre + "  |  " + rfc;
                Title = $"Descarga Masiva de CFDIs - SAT | v{AppVersion}";
                
                // The three commands are started without being awaited, so they run concurrently
                // and the method returns true before they finish. The reports view model is not
                // refreshed here.
                _solicitudesVm.CargarSolicitudesCommand.ExecuteAsync(null);
                _cfdiListVm.BuscarCommand.ExecuteAsync(null);
                _libroIvaVm.GenerarCommand.ExecuteAsync(null);
                return true;
            }

            return false;
        }

        private void CambiarEmpresa_Click(object sender, RoutedEventArgs e)
        {
            // Guardar el contribuyente actual antes de cambiar
            var currentContribuyente = _session.Contribuyente;

            // The session is cleared before the selector opens, so it is empty while the dialog is
            // up. If the user cancels, the previous taxpayer is put back. If there was none, the
            // session stays empty.
            _session.Clear();

            var selected = AbrirSelector();

            // Si el usuario canceló el selector, restaurar el contribuyente anterior
            if (!selected && currentContribuyente != null)
                _session.SetContribuyente(currentContribuyente);
        }

        private void ConfigurarBaseDatos_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show(
                "Al cambiar la configuración de base de datos, la aplicación se reiniciará.\n\n¿Desea continuar?",
                "Configurar base de datos",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                var dbConfigService = _serviceProvider.GetRequiredService<Domain.Interfaces.IDbConfigService>();
                // The saved configuration is deleted before a new instance of the same executable
                // starts, so that instance starts without it. This instance then shuts down.
                dbConfigService.DeleteConfig();
                System.Diagnostics.Process.Start(Environment.ProcessPath!);
                System.Windows.Application.Current.Shutdown();
            }
        }

        private void AbrirLicencia_Click(object sender, RoutedEventArgs e)
        {
            // Only the view model comes from the container; the dialog itself is built directly
            // around it.
            var viewModel = _serviceProvider.GetRequiredService<LicenseDialogViewModel>();
            var dialog = new LicenseDialog(viewModel);
            dialog.Owner = this;
            dialog.ShowDialog();
        }

        private void MainTabControl_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Solo auto-buscar CFDI si la selección viene del usuario (AddedItems tiene elementos)
            // y no es la inicialización de la ventana; SelectionChanged also bubbles up from the
            // grids and lists inside the tabs, which must not start a search.
            if (e.Source == MainTabControl && MainTabControl.SelectedIndex == 1 && e.AddedItems.Count > 0 && e.RemovedItems.Count > 0)
            {
                // Index 1 is the CFDI list tab. Requiring a removed item skips the first
                // selection, where no tab was selected before. Switching from tab 0 to tab 1 gives
                // one added and one removed item, so a search starts.
                _cfdiListVm.BuscarCommand.ExecuteAsync(null);
            }
        }

        private void OpenUserManual(object sender, RoutedEventArgs e)
        {
            // Both manual handlers pass a path relative to the application folder into OpenManual.
            OpenManual(Path.Combine("Resources", "manual-usuario.html"));
        }

        private void OpenTechnicalManual(object sender, RoutedEventArgs e)
        {
            OpenManual(Path.Combine("Resources", "manual-tecnico.html"));
        }
    }
}
