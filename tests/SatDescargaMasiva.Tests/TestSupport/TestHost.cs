/*
 * Builds the program's service container over a new temporary folder, using the application's
 * single registration method plus the session service the WPF start adds. CreateSqliteAsync first
 * saves a SQLite configuration and creates the master schema, then builds the container.
 * FromConfig instead builds over a configuration the caller already saved. AddCompanyAsync
 * registers a company, selects it in the session and creates its database, and ImportXmlsAsync
 * relies on that selected company. Dispose releases the container and deletes the folder.
 */
using Microsoft.Extensions.DependencyInjection;
using SatDescargaMasiva.Application.Services;
using SatDescargaMasiva.Domain.Entities;
using SatDescargaMasiva.Domain.Interfaces;
using SatDescargaMasiva.Domain.Models;
using SatDescargaMasiva.Infrastructure;
using SatDescargaMasiva.Infrastructure.Persistence;
using SatDescargaMasiva.Infrastructure.Security;
using SatDescargaMasiva.WPF.Services;

namespace SatDescargaMasiva.Tests.TestSupport;

/// <summary>
/// The program's services on a fresh SQLite data folder, joined through the one registration
/// method and the session registration the WPF start makes.
/// </summary>
public sealed class TestHost : IDisposable
{
    /// <summary>
    /// FielPassword opens Data/Fiel/test.key, and Rfc and Nombre are the defaults AddCompanyAsync
    /// uses.
    /// </summary>
    public const string FielPassword = "12345678a";
    public const string Rfc = "EPR800101AB1";
    public const string Nombre = "EMPRESA DE PRUEBA SA DE CV";

    /// <summary>
    /// Each host gets its own new temporary folder, and DataFolder is only a path inside it.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("satdm-").FullName;
    public string DataFolder => Path.Combine(Folder, "data");
    public DbConfigStore ConfigStore { get; }
    public ServiceProvider Services { get; private set; } = null!;

    /// <summary>
    /// Resolves files copied beside the test assembly, e.g. DataPath("Fiel", "test.key") gives the
    /// base directory plus Data/Fiel/test.key.
    /// </summary>
    public static string DataPath(params string[] parts) =>
        Path.Combine([AppContext.BaseDirectory, "Data", .. parts]);

    private TestHost(DbConfigStore? configStore)
    {
        // Without a supplied store, the configuration file lives in the host's own folder and is
        // deleted with it.
        ConfigStore = configStore ?? new DbConfigStore(Path.Combine(Folder, "dbconfig.json"));
    }

    public static async Task<TestHost> CreateSqliteAsync()
    {
        var host = new TestHost(null);
        // The configuration is saved and the master schema created before Build, because the
        // registration receives this same config store.
        var connectionString = SqliteInitializer.GetMasterConnectionString(host.DataFolder);
        host.ConfigStore.SaveConfig(connectionString, DbProviderType.Sqlite, host.DataFolder);
        await new SqliteInitializer().EnsureMasterSchemaAsync(connectionString);
        host.Build();
        return host;
    }

    /// <summary>
    /// For a configuration saved by the test itself (e.g. PostgreSQL).
    /// </summary>
    public static TestHost FromConfig(DbConfigStore configStore)
    {
        var host = new TestHost(configStore);
        host.Build();
        return host;
    }

    private void Build()
    {
        var services = new ServiceCollection();
        services.AddSatDescargaMasiva(ConfigStore);
        // IRfcSessionService and IContribuyenteSession both resolve to the one RfcSessionService
        // singleton, so a company selected through one is seen through the other.
        services.AddSingleton<RfcSessionService>();
        services.AddSingleton<IRfcSessionService>(sp => sp.GetRequiredService<RfcSessionService>());
        services.AddSingleton<IContribuyenteSession>(sp => sp.GetRequiredService<RfcSessionService>());
        Services = services.BuildServiceProvider();
    }

    /// <summary>
    /// Resolves from the root provider; the helpers below take repositories from a created scope
    /// instead.
    /// </summary>
    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>
    /// Adds the test company with the test e.firma as files (as ConfiguracionViewModel saves it),
    /// creates its database and selects it in the session.
    /// </summary>
    public async Task<Contribuyente> AddCompanyAsync(string rfc = Rfc, string nombre = Nombre)
    {
        // The certificate and key stay as file paths, and the key password is kept only in
        // FielStore-protected form.
        var contribuyente = new Contribuyente
        {
            Rfc = rfc,
            Nombre = nombre,
            MetodoAutenticacion = MetodoAutenticacion.Fiel,
            CertificadoPath = DataPath("Fiel", "test.cer"),
            KeyPath = DataPath("Fiel", "test.key"),
            KeyPasswordEncrypted = Get<FielStore>().Protect(FielPassword)
        };
        // The scope, with the repository taken from it, is disposed as soon as the insert
        // completes.
        using (var scope = Services.CreateScope())
            await scope.ServiceProvider.GetRequiredService<IContribuyenteRepository>().AddAsync(contribuyente);
        var session = Get<IRfcSessionService>();
        // EnsureRfcDatabaseAsync takes no company argument, so the company is selected first.
        session.SetContribuyente(contribuyente);
        await session.EnsureRfcDatabaseAsync();
        return contribuyente;
    }

    /// <summary>
    /// What CfdiListViewModel.ImportarXmlsAsync does with a folder of XML files for the selected
    /// company: parse, skip other RFCs and duplicates, copy where CfdiPathHelper says, add.
    /// </summary>
    public async Task<int> ImportXmlsAsync(string folder)
    {
        // A company must already be selected, as AddCompanyAsync does. The ! only suppresses the
        // compiler's null warning and adds no check.
        var contribuyente = Get<IRfcSessionService>().Contribuyente!;
        var parser = Get<ICfdiParserService>();
        var configService = Get<IDbConfigService>();
        using var scope = Services.CreateScope();
        var cfdiRepo = scope.ServiceProvider.GetRequiredService<ICfdiRepository>();
        var imported = 0;
        foreach (var filePath in Directory.GetFiles(folder, "*.xml", SearchOption.AllDirectories))
        {
            CfdiDescargado parsed;
            // A file that fails to parse is skipped and not counted.
            try { parsed = parser.Parsear(await File.ReadAllTextAsync(filePath)); }
            catch (Exception) { continue; }

            var emisorMatch = string.Equals(parsed.RfcEmisor, contribuyente.Rfc, StringComparison.OrdinalIgnoreCase);
            var receptorMatch = string.Equals(parsed.RfcReceptor, contribuyente.Rfc, StringComparison.OrdinalIgnoreCase);
            // A CFDI is kept only if the company is its emisor or receptor, compared ignoring
            // case, and its UUID is not yet stored for this company.
            if ((!emisorMatch && !receptorMatch) || await cfdiRepo.ExistsByUuidAsync(parsed.Uuid, contribuyente.Id))
                continue;

            parsed.ContribuyenteId = contribuyente.Id;
            // Bandeja is E when the company issued the CFDI and R otherwise, so one where the
            // company is both is filed as E.
            parsed.Bandeja = emisorMatch ? "E" : "R";
            parsed.FechaDescarga = DateTime.UtcNow;
            // The copy goes to the path CfdiPathHelper builds from the config service, RFC, CFDI
            // date and UUID. The overwrite flag replaces any file already there.
            var fullPath = CfdiPathHelper.BuildXmlPath(configService, contribuyente.Rfc, parsed.Fecha, parsed.Uuid);
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
            File.Copy(filePath, fullPath, overwrite: true);
            parsed.RutaXml = fullPath;
            await cfdiRepo.AddAsync(parsed);
            imported++;
        }
        // Counts only new rows. For example, a folder of three files, one from another company and
        // one already stored, returns 1.
        return imported;
    }

    public void Dispose()
    {
        // Services is null only if Build never ran. An IOException while deleting the folder is
        // ignored, so disposal itself does not throw it.
        Services?.Dispose();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
