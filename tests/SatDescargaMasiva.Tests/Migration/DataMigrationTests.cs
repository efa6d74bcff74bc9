using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SatDescargaMasiva.Application.Services;
using SatDescargaMasiva.Domain.Entities;
using SatDescargaMasiva.Domain.Interfaces;
using SatDescargaMasiva.Infrastructure.Persistence;
using SatDescargaMasiva.Tests.TestSupport;
using SatDescargaMasiva.WPF.Services;

namespace SatDescargaMasiva.Tests.Migration;

public class DataMigrationTests
{
    private const string OtherRfc = "GOMJ750315AB2";
    private const string IngresoUuid = "A1B2C3D4-0001-4A5B-8C9D-0E1F2A3B4C5D";

    /// <summary>
    /// The company without an old data.db either has one already in the data folder (added through
    /// the program) or has none, so the migration creates it.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Migrate_CopiesOldFolder_RewritesPaths_RebuildsMissingDatabase_AndSetsFlag(bool targetHasDatabase)
    {
        using var host = await TestHost.CreateSqliteAsync();
        var other = await host.AddCompanyAsync(OtherRfc, "JAVIER GOMEZ MARTINEZ");
        var company = await host.AddCompanyAsync();

        // Old layout: <root>/<RFC>/yyyy/MM/*.xml, <RFC>/Acuses/*.pdf, and data.db for one RFC only.
        var oldRoot = Path.Combine(host.Folder, "SatCFDI");
        string Old(params string[] parts) => Path.Combine([oldRoot, .. parts]);
        void Put(string sample, params string[] parts)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Old(parts))!);
            File.Copy(TestHost.DataPath("Cfdi", sample), Old(parts));
        }
        Put("ingreso.xml", OtherRfc, "2026", "01", $"{IngresoUuid}.xml");
        Directory.CreateDirectory(Old(OtherRfc, "Acuses"));
        File.WriteAllText(Old(OtherRfc, "Acuses", $"Acuse_{IngresoUuid}.pdf"), "%PDF-1.4");
        Put("ingreso.xml", TestHost.Rfc, "2026", "01", "ingreso.xml");
        Put("nomina.xml", TestHost.Rfc, "2026", "01", "nomina.xml");
        Put("pago.xml", TestHost.Rfc, "2026", "02", "pago.xml");
        Put("malformado.xml", TestHost.Rfc, "2026", "01", "malformado.xml");

        // The old data.db is the program's own RFC schema, with the old install's company id.
        await new SqliteInitializer().EnsureRfcDatabaseAsync(OtherRfc, $"Data Source={Old("Master.db")}");
        await using (var oldDb = new SatDbContext(new DbContextOptionsBuilder<SatDbContext>()
            .UseSqlite($"Data Source={Old(OtherRfc, "data.db")}").Options))
        {
            oldDb.CfdIsDescargados.Add(new CfdiDescargado
            {
                Uuid = IngresoUuid, ContribuyenteId = 99, Fecha = new DateTime(2026, 1, 15),
                RutaXml = Old(OtherRfc, "2026", "01", $"{IngresoUuid}.xml"),
                RutaAcuse = Old(OtherRfc, "Acuses", $"Acuse_{IngresoUuid}.pdf")
            });
            await oldDb.SaveChangesAsync();
        }
        // Closing the pooled connections folds SQLite's WAL into the files, as closing the old program did.
        SqliteConnection.ClearAllPools();
        // The copy branch only runs when the target has no data.db for that RFC yet.
        File.Delete(Path.Combine(host.DataFolder, OtherRfc, "data.db"));
        if (!targetHasDatabase)
            File.Delete(Path.Combine(host.DataFolder, TestHost.Rfc, "data.db"));

        var migration = new DataMigrationService(host.Get<IDbConfigService>()) { OldPath = oldRoot };
        var status = await migration.DetectAsync();
        Assert.True(status.OldPathExists);
        Assert.True(status.HasDuplicates);
        Assert.Equal(5, status.TotalXmlsOld);
        Assert.Equal([(TestHost.Rfc, 4, false, 0), (OtherRfc, 1, true, 1)],
            status.RfcsEnOldPath.OrderBy(r => r.Rfc).Select(r => (r.Rfc, r.XmlCount, r.HasDatabase, r.AcuseCount)));

        var result = await migration.MigrateAsync(status.OldPath, status.CurrentDataFolder);
        Assert.Empty(result.Errors);
        Assert.True(result.Success);
        Assert.Equal((5, 1, 1, 1), (result.XmlsMigrated, result.AcusesMigrated, result.DatabasesMigrated, result.DatabasesCreated));
        Assert.True(File.Exists(Path.Combine(host.DataFolder, TestHost.Rfc, "2026", "02", "pago.xml")));

        // The copied data.db: paths point into the data folder, and its rows carry Master.db's id.
        var session = host.Get<IRfcSessionService>();
        session.SetContribuyente(other);
        using (var scope = host.Services.CreateScope())
        {
            var copied = await scope.ServiceProvider.GetRequiredService<ICfdiRepository>()
                .GetByUuidAsync(IngresoUuid, other.Id);
            Assert.Equal(Path.Combine(host.DataFolder, OtherRfc, "2026", "01", $"{IngresoUuid}.xml"), copied!.RutaXml);
            Assert.Equal(Path.Combine(host.DataFolder, OtherRfc, "Acuses", $"Acuse_{IngresoUuid}.pdf"), copied.RutaAcuse);
            Assert.True(File.Exists(copied.RutaXml) && File.Exists(copied.RutaAcuse));
        }

        // The rebuilt data.db: the company's CFDIs are found and can be updated by the program.
        session.SetContribuyente(company);
        await session.EnsureRfcDatabaseAsync();
        using (var scope = host.Services.CreateScope())
        {
            var repo = scope.ServiceProvider.GetRequiredService<ICfdiRepository>();
            var found = await repo.SearchAsync(new CfdiSearchFilter { ContribuyenteId = company.Id, FechaDesde = new DateTime(2026, 1, 1), FechaHasta = new DateTime(2026, 1, 31) });
            Assert.Equal(2, found.TotalCount);
            Assert.All(found.Items, c => Assert.True(File.Exists(c.RutaXml)));
            await repo.UpdateRutaAcuseAsync(IngresoUuid, "acuse.pdf");
            Assert.Equal("acuse.pdf", (await repo.SearchAsync(new CfdiSearchFilter { Uuid = IngresoUuid })).Items.Single().RutaAcuse);
        }

        // The flag lives under the user's app-data folder: leave it as it was found.
        var flag = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "SatDescargaMasiva", ".migrated_from_old_path");
        var hadFlag = File.Exists(flag);
        try
        {
            await migration.SaveMigrationFlagAsync();
            Assert.True(await migration.HasMigrationFlagAsync());
        }
        finally
        {
            if (!hadFlag) File.Delete(flag);
        }
    }
}
