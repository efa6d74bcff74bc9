using System.Net.Http;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using SatDescargaMasiva.Application.Logging;
using SatDescargaMasiva.Domain.Interfaces;
using SatDescargaMasiva.Infrastructure;
using SatDescargaMasiva.Infrastructure.Persistence;
using SatDescargaMasiva.Infrastructure.Security;
using SatDescargaMasiva.Infrastructure.Services;
using SatDescargaMasiva.WPF.Services;
using SatDescargaMasiva.WPF.ViewModels;
using SatDescargaMasiva.WPF.Views;

namespace SatDescargaMasiva.WPF;

/// <summary>
/// The program's start: licence, database setup, the service container, schema upkeep on the
/// master database, then the main window (which opens the company selector itself).
/// </summary>
public partial class App : System.Windows.Application
{
    private ServiceProvider? _services;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The start's dialogs close before the main window exists, so the program ends only when
        // told to (ShutdownMode is OnExplicitShutdown in App.xaml) until the main window is shown.
        var licenseStore = new LicenseStore();
        if (!LicenciaVigente(licenseStore.LoadLicense()))
        {
            var licenseVm = new LicenseDialogViewModel(new LicenseService(new HttpClient(), licenseStore), licenseStore);
            // Closing false (Exit) ends the program, and so does any close that left no licence in
            // force in the store.
            if (new LicenseDialog(licenseVm).ShowDialog() != true || !LicenciaVigente(licenseStore.LoadLicense()))
            {
                Shutdown();
                return;
            }
        }

        var configStore = new DbConfigStore();
        if (!configStore.ConfigExists())
        {
            var wizard = new DbConfigWizard(new DbConfigWizardViewModel(configStore));
            if (wizard.ShowDialog() != true)
            {
                Shutdown();
                return;
            }
        }

        // Built after the wizard, because the registrations pick the provider from the saved
        // configuration.
        var services = new ServiceCollection();
        services.AddSatDescargaMasiva(configStore);
        services.AddSingleton<RfcSessionService>();
        services.AddSingleton<IRfcSessionService>(sp => sp.GetRequiredService<RfcSessionService>());
        services.AddSingleton<IContribuyenteSession>(sp => sp.GetRequiredService<RfcSessionService>());

        services.AddSingleton<SolicitudesViewModel>();
        services.AddSingleton<CfdiListViewModel>();
        services.AddSingleton<ReportesViewModel>();
        services.AddSingleton<LibroIvaViewModel>();
        services.AddSingleton<SolicitudesView>();
        services.AddSingleton<CfdiListView>();
        services.AddSingleton<ReportesView>();
        services.AddSingleton<LibroIvaView>();
        services.AddSingleton<MainWindow>();

        // Resolved anew each time they are opened.
        services.AddTransient<SelectorEmpresaWindow>();
        services.AddTransient<ConfiguracionViewModel>();
        services.AddTransient<LicenseDialogViewModel>();
        services.AddTransient<VisorXmlViewModel>();
        _services = services.BuildServiceProvider();

        // Nothing else keeps the master schema current or moves data out of the old shared store.
        var masterConnectionString = _services.GetRequiredService<IDbConnectionFactory>().GetMasterConnectionString();
        var dbInitializer = _services.GetRequiredService<DbInitializer>();
        dbInitializer.EnsureMasterSchemaUpToDate(masterConnectionString);
        await dbInitializer.MigrateLegacySharedDbAsync(masterConnectionString);
        AppLogger.Info("Inicio: base de datos maestra al día.");

        var mainWindow = _services.GetRequiredService<MainWindow>();
        MainWindow = mainWindow;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        mainWindow.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _services?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// The same expiry rule the licence dialog applies: a stored licence counts unless its type is
    /// "expired" or its expiry date has passed.
    /// </summary>
    private static bool LicenciaVigente(LicenseData? license) =>
        license is not null &&
        license.LicenseType != "expired" &&
        !(license.Expires.HasValue && license.Expires.Value < DateTime.UtcNow);
}
