/*
 * Builds the service container from the saved database settings. The provider chosen in
 * DbConfigStore picks the connection factory, the initializer and the EF Core driver, and both
 * DbContexts get their connection strings from that factory each time one is created. The SAT
 * clients receive their endpoint addresses from SatUrl, so one environment variable can point all
 * of them at another host. Singletons that need scoped services, such as the portal scraper, get
 * an IServiceScopeFactory and open scopes themselves. The caller must register
 * IContribuyenteSession before SatDbContext is resolved.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SatDescargaMasiva.Application.Services;
using SatDescargaMasiva.Domain.Interfaces;
using SatDescargaMasiva.Domain.Models;
using SatDescargaMasiva.Infrastructure.Exports;
using SatDescargaMasiva.Infrastructure.Persistence;
using SatDescargaMasiva.Infrastructure.Sat;
using SatDescargaMasiva.Infrastructure.Security;
using SatDescargaMasiva.Infrastructure.Services;

namespace SatDescargaMasiva.Infrastructure;

/// <summary>
/// The one place that registers the program's services; the WPF start and the tests both call it.
/// IContribuyenteSession is registered by the caller (the WPF RfcSessionService).
/// </summary>
public static class DependencyInjection
{
    /// <summary>
    /// Base address of the SAT services; unset means the addresses written in the clients.
    /// </summary>
    public const string SatUrlVariable = "SATDM_SAT_URL";

    /// <summary>
    /// Joins the environment base with a service path, trimming trailing slashes from the base so
    /// the path's own slash is not doubled: a base ending in '/' plus "/portal" gives the base
    /// followed by a single "/portal". An unset or blank variable yields null, which the clients
    /// take as their built-in address.
    /// </summary>
    public static string? SatUrl(string path)
    {
        var baseUrl = Environment.GetEnvironmentVariable(SatUrlVariable);
        return string.IsNullOrWhiteSpace(baseUrl) ? null : baseUrl.TrimEnd('/') + path;
    }

    /// <summary>
    /// Registers everything except IContribuyenteSession. The provider is read once here and
    /// captured by the lambdas below, so a provider change in the settings file only takes effect
    /// after the container is rebuilt.
    /// </summary>
    public static IServiceCollection AddSatDescargaMasiva(this IServiceCollection services, DbConfigStore? configStore = null)
    {
        // Without a given store the default settings path is used; with no settings file there,
        // the provider is SQLite.
        configStore ??= new DbConfigStore();
        var provider = configStore.GetProvider();

        services.AddLogging();
        // The same store instance is registered both as itself and as IDbConfigService, so both
        // resolve to one object.
        services.AddSingleton(configStore);
        services.AddSingleton<IDbConfigService>(configStore);

        switch (provider)
        {
            case DbProviderType.Sqlite:
                services.AddSingleton<IDbConnectionFactory, SqliteConnectionFactory>();
                services.AddSingleton<IDbInitializer, SqliteInitializer>();
                break;
            case DbProviderType.PostgreSql:
                services.AddSingleton<IDbConnectionFactory, PostgreSqlConnectionFactory>();
                services.AddSingleton<IDbInitializer, PostgreSqlInitializer>();
                break;
            // SqlServer and any other provider value end up here.
            default:
                services.AddSingleton<IDbConnectionFactory, SqlServerConnectionFactory>();
                services.AddSingleton<IDbInitializer, SqlServerInitializer>();
                break;
        }
        services.AddSingleton<DbInitializer>();

        // The master context always uses the master connection string, whatever RFC is selected.
        services.AddDbContext<MasterDbContext>((sp, options) =>
            UseProvider(options, provider, sp.GetRequiredService<IDbConnectionFactory>().GetMasterConnectionString()));
        services.AddDbContext<SatDbContext>((sp, options) =>
        {
            var factory = sp.GetRequiredService<IDbConnectionFactory>();
            // Read each time a context is created: with no selected RFC the taxpayer context falls
            // back to the master database, otherwise it opens that RFC's own database.
            // GetRequiredService throws here if the caller never registered IContribuyenteSession.
            var rfc = sp.GetRequiredService<IContribuyenteSession>().CurrentRfc;
            UseProvider(options, provider, rfc is null ? factory.GetMasterConnectionString() : factory.GetRfcConnectionString(rfc));
        });

        // Scoped, so each scope gets its own repositories; the singletons below reach them through
        // scopes instead of holding them.
        services.AddScoped<IContribuyenteRepository, ContribuyenteRepository>();
        services.AddScoped<IFielRepository, FielRepository>();
        services.AddScoped<ICfdiRepository, CfdiRepository>();
        services.AddScoped<ISolicitudRepository, SolicitudRepository>();

        services.AddSingleton<IXmlFileStore, XmlFileStore>();
        services.AddSingleton<FielStore>();
        services.AddSingleton<FielEncryptionService>(_ => new FielEncryptionService());
        services.AddScoped<IFielLoader, FielLoader>();
        services.AddSingleton<LicenseStore>();

        // One HttpClient is shared by the SAT authentication and download clients; the portal
        // scraper builds its own client for each login instead.
        services.AddSingleton<HttpClient>();
        services.AddSingleton<ISatAvailabilityPolicy>(_ => new SatAvailabilityPolicy());
        services.AddSingleton<ISatAvailabilityClassifier, SatAvailabilityClassifier>();
        services.AddSingleton<ISatAuthService>(sp => new SatAuthClient(
            sp.GetRequiredService<HttpClient>(),
            sp.GetRequiredService<IFielRepository>(),
            sp.GetRequiredService<FielEncryptionService>(),
            sp.GetRequiredService<FielStore>(),
            SatUrl("/Autenticacion/Autenticacion.svc"),
            sp.GetRequiredService<ISatAvailabilityPolicy>()));
        services.AddScoped<ISatDownloadService>(sp => new SatSoapClient(
            sp.GetRequiredService<HttpClient>(),
            sp.GetRequiredService<ILogger<SatSoapClient>>(),
            SatUrl("/SolicitaDescargaService.svc"),
            SatUrl("/VerificaSolicitudDescargaService.svc"),
            SatUrl("/DescargaMasivaService.svc"),
            sp.GetRequiredService<ISatAvailabilityPolicy>()));
        // The scraper is a singleton but loads FIELs through scoped services, so it receives the
        // scope factory; a null SatUrl makes it use the public portal address.
        services.AddSingleton<ISatPortalScraper>(sp => new SatPortalScraper(
            sp.GetRequiredService<IServiceScopeFactory>(), sp.GetRequiredService<FielStore>(), SatUrl("/portal")));
        services.AddSingleton<ISatPortalSessionManager, SatPortalSessionManager>();
        services.AddSingleton<ILicenseService, LicenseService>();

        services.AddSingleton<ICfdiParserService, CfdiParserService>();
        services.AddSingleton<IMetadataParserService, MetadataParserService>();
        services.AddScoped<IReporteService, ReporteService>();
        services.AddScoped<ILibroIvaService, LibroIvaService>();
        services.AddSingleton<IExcelExportService, ExcelExportService>();
        services.AddSingleton<ICsvExportService, CsvExportService>();
        services.AddSingleton<IPdfRepresentacionService, PdfRepresentacionService>();
        services.AddSingleton<IDescargaMasivaService, DescargaMasivaService>();

        return services;
    }

    /// <summary>
    /// Maps the provider to the EF Core driver with the same fallback as the registration switch:
    /// anything other than SQLite or PostgreSQL uses SQL Server.
    /// </summary>
    private static void UseProvider(DbContextOptionsBuilder options, DbProviderType provider, string connectionString)
    {
        switch (provider)
        {
            case DbProviderType.Sqlite:
                options.UseSqlite(connectionString);
                break;
            case DbProviderType.PostgreSql:
                options.UseNpgsql(connectionString);
                break;
            default:
                options.UseSqlServer(connectionString);
                break;
        }
    }
}
