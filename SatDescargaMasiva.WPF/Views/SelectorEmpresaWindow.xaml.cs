/*
 * Startup window for choosing which company (Contribuyente) to work with. When the window loads,
 * it reads every company from the repository into a cached list. The search box filters that
 * cached list in memory and does not query the repository again. Opening a company first creates
 * or checks that company's per-RFC database, then stores the company in the IRfcSessionService
 * resolved from the container, and finally closes the window with a true DialogResult. Adding or
 * deleting a company reloads the whole cached list from the repository.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using SatDescargaMasiva.Domain.Entities;
using SatDescargaMasiva.Domain.Interfaces;
using SatDescargaMasiva.WPF.Services;
using SatDescargaMasiva.WPF.ViewModels;

namespace SatDescargaMasiva.WPF.Views;

public partial class SelectorEmpresaWindow : Window
{
    private readonly IContribuyenteRepository _contribuyenteRepo;
    private readonly IServiceProvider _serviceProvider;
    private readonly IDbConnectionFactory _connectionFactory;
    /// <summary>
    /// Full result of the last repository load; AplicarFiltro always filters this list, so a search
    /// never loses rows that an earlier search hid.
    /// </summary>
    private List<Contribuyente> _allContribuyentes = [];

    public SelectorEmpresaWindow(
        IContribuyenteRepository contribuyenteRepo,
        IServiceProvider serviceProvider,
        IDbConnectionFactory connectionFactory)
    {
        InitializeComponent();
        _contribuyenteRepo = contribuyenteRepo;
        _serviceProvider = serviceProvider;
        _connectionFactory = connectionFactory;

        // Companies are loaded on Loaded rather than in the constructor, so the async repository
        // call runs after StatusText and the grid exist on screen.
        Loaded += async (_, _) => await CargarEmpresasAsync();

        try
        {
            // The icon is read from Resources/logo.ico under the application base directory; if
            // the file is missing or loading throws, the window keeps its default icon.
            var iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "logo.ico");
            if (File.Exists(iconPath))
                Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri(iconPath));
        }
        catch { }
    }

    private async Task CargarEmpresasAsync()
    {
        try
        {
            _allContribuyentes = await _contribuyenteRepo.GetAllAsync();
            AplicarFiltro();
            StatusText.Text = $"{_allContribuyentes.Count} empresa(s) registrada(s)";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Error al cargar empresas: " + ex.Message;
        }
    }

    private void AplicarFiltro()
    {
        // The filter is a case-insensitive substring match on RFC or name. For example, "abc"
        // matches an RFC beginning "ABC". An empty or whitespace-only box shows the unfiltered
        // cached list itself.
        var filtro = SearchBox.Text?.Trim().ToLowerInvariant() ?? "";
        EmpresasDataGrid.ItemsSource = string.IsNullOrEmpty(filtro)
            ? _allContribuyentes
            : _allContribuyentes.Where(c =>
                c.Rfc.ToLowerInvariant().Contains(filtro) ||
                c.Nombre.ToLowerInvariant().Contains(filtro)).ToList();

        // Replacing ItemsSource can drop the current selection, so the Open and Delete buttons are
        // re-evaluated here as well as on SelectionChanged.
        AbrirButton.IsEnabled = EmpresasDataGrid.SelectedItem is Contribuyente;
        EliminarEmpresaButton.IsEnabled = EmpresasDataGrid.SelectedItem is Contribuyente;
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => AplicarFiltro();

    private void EmpresasDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        AbrirButton.IsEnabled = EmpresasDataGrid.SelectedItem is Contribuyente;
        EliminarEmpresaButton.IsEnabled = EmpresasDataGrid.SelectedItem is Contribuyente;
    }

    /// <summary>
    /// The task is discarded, which is acceptable because AbrirYListoAsync catches its own
    /// exceptions and reports them in StatusText and a message box.
    /// </summary>
    private void EmpresasDataGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (EmpresasDataGrid.SelectedItem is Contribuyente)
            _ = AbrirYListoAsync();
    }

    private async void Abrir_Click(object sender, RoutedEventArgs e) => await AbrirYListoAsync();

    private async Task AbrirYListoAsync()
    {
        if (EmpresasDataGrid.SelectedItem is not Contribuyente contribuyente)
        {
            StatusText.Text = "Seleccione una empresa de la lista.";
            return;
        }

        try
        {
            StatusText.Text = $"Inicializando base de datos para {contribuyente.Rfc}...";
            // The database is prepared before the session is set, so if initialization throws, no
            // company is stored in the session and the window stays open.
            await _connectionFactory.EnsureRfcDatabaseAsync(contribuyente.Rfc);

            _serviceProvider.GetRequiredService<IRfcSessionService>().SetContribuyente(contribuyente);
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            StatusText.Text = "Error al inicializar: " + ex.Message;
            MessageBox.Show(
                $"Error al inicializar:\n{ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}",
                "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void AgregarEmpresa_Click(object sender, RoutedEventArgs e)
    {
        // NuevoCommand runs before the view is shown so that the configuration form opens ready
        // for a new entry rather than showing an existing one.
        var configVm = _serviceProvider.GetRequiredService<ConfiguracionViewModel>();
        configVm.NuevoCommand.Execute(null);

        var view = new ConfiguracionView { DataContext = configVm };
        var dialog = new Window
        {
            Title = "Agregar Empresa",
            Content = view,
            Width = 700,
            Height = 540,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Owner = this,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
        };

        // The dialog closes on its own once the view model's Mensaje contains "correctamente"
        // (case-insensitive), which is how a successful save is detected here.
        configVm.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(ConfiguracionViewModel.Mensaje) &&
                configVm.Mensaje.Contains("correctamente", StringComparison.OrdinalIgnoreCase))
            {
                dialog.DialogResult = true;
            }
        };

        // The list is reloaded after the dialog closes, whether or not a company was saved.
        dialog.ShowDialog();
        _ = CargarEmpresasAsync();
    }

    private async void EliminarEmpresa_Click(object sender, RoutedEventArgs e)
    {
        if (EmpresasDataGrid.SelectedItem is not Contribuyente contribuyente) return;

        var result = MessageBox.Show(
            $"¿Está seguro de eliminar la empresa {contribuyente.Nombre} ({contribuyente.Rfc})?",
            "Confirmar eliminación", MessageBoxButton.YesNo, MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes) return;

        try
        {
            StatusText.Text = $"Eliminando {contribuyente.Rfc}...";
            // Deletion uses the company's Id. After it succeeds, the list reload replaces this
            // status message with the new company count.
            await _contribuyenteRepo.DeleteAsync(contribuyente.Id);
            StatusText.Text = $"Empresa {contribuyente.Rfc} eliminada correctamente.";
            _ = CargarEmpresasAsync();
        }
        catch (Exception ex)
        {
            StatusText.Text = "Error al eliminar: " + ex.Message;
            MessageBox.Show("Error al eliminar:\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Salir_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
