/*
 * Drives IDescargaMasivaService end to end against the SAT server started by SatServerFixture,
 * using a fresh SQLite TestHost with one company per test. The tests cover the immediate flow
 * (SolicitarDescargaAsync, then ProcesarSolicitudAsync), the deferred flow
 * (SolicitarDiferidoAsync, VerificarEstadoAsync, DescargarPaquetesAsync), and resuming, cancelling
 * and deleting. Results are checked by reading rows back through repositories in new DI scopes.
 * The helpers are internal static so SatSoapClientTests can reuse StartAsync. Background Metadata
 * requests, which start without being awaited, are found by polling.
 */
using Microsoft.Extensions.DependencyInjection;
using SatDescargaMasiva.Application.Services;
using SatDescargaMasiva.Domain.Entities;
using SatDescargaMasiva.Domain.Interfaces;
using SatDescargaMasiva.Tests.TestSupport;

namespace SatDescargaMasiva.Tests.Download;

/// <summary>
/// The bulk-download jobs of SolicitudesViewModel through IDescargaMasivaService against the
/// stand-in SAT server. Each test asks for its own period: like the SAT, the stand-in refuses a
/// third identical request for the whole run.
/// </summary>
public class DescargaMasivaTests
{
    /// <summary>
    /// These UUIDs are the ones the server returns for the filters used below; Ingreso is internal
    /// so other test classes can share it.
    /// </summary>
    internal const string Ingreso = "A1B2C3D4-0001-4A5B-8C9D-0E1F2A3B4C5D";   // GOMJ750315AB2 -> EPR800101AB1, 2026-01-15
    private const string Emitida = "A1B2C3D4-0004-4A5B-8C9D-0E1F2A3B4C5D";   // EPR800101AB1 -> CLI010203XY4, 2026-01-20, cancelled

    /// <summary>
    /// Only the start day varies, from 1 to 5 across the tests, while the end stays at the 31st;
    /// tipoSat defaults to CFDI so only Metadata requests pass it.
    /// </summary>
    internal static DateFilter Periodo(int primerDia, string tipo, string tipoSat = "CFDI") => new()
    {
        FechaInicio = new DateTime(2026, 1, primerDia),
        FechaFin = new DateTime(2026, 1, 31),
        Tipo = tipo,
        TipoSolicitudSat = tipoSat
    };

    [Fact]
    public async Task SolicitarFiel_Recibidas_StoresEncryptedXmlAndRow_AndStartsAutomaticMetadata()
    {
        // The tuple is deconstructed first so the host can be disposed through a discard using at
        // method end.
        var (host, company) = await StartAsync();
        using var _ = host;
        var service = host.Get<IDescargaMasivaService>();

        var solicitud = await service.SolicitarDescargaAsync(company.Id, Periodo(1, "recibidas"));
        // Requesting only records the row as pending; the SAT round trip happens in
        // ProcesarSolicitudAsync.
        Assert.Equal("pendiente", solicitud.Estado);
        await service.ProcesarSolicitudAsync(solicitud.Id);

        var stored = await Solicitud(host, solicitud.Id);
        Assert.Equal("completada", stored.Estado);
        // The success summary is stored in MensajeError, the same field used for errors.
        Assert.Equal("Completada. 1 nuevos, 0 duplicados.", stored.MensajeError);
        // Bandeja "R" is the received tray; the helper returns the row so its SolicitudId can be
        // checked.
        var cfdi = await AssertXmlSavedAsync(host, company, Ingreso, "R");
        Assert.Equal(solicitud.Id, cfdi.SolicitudId);

        // The automatic Metadata request of the same period runs on its own and marks the CFDI.
        var metadata = await WaitForAsync(host, company, s => s.TipoSolicitudSat == "Metadata" && s.Estado == "completada");
        Assert.Equal(solicitud.FechaInicio, metadata.FechaInicio);
        // The Metadata request sets EstadoSat on the row already stored by the download.
        Assert.Equal("Vigente", (await Cfdi(host, company, Ingreso))!.EstadoSat);
    }

    [Fact]
    public async Task SolicitarFiel_EmitidasTwiceThenBlocked_AndMetadataStoresStates()
    {
        var (host, company) = await StartAsync();
        using var _ = host;
        var service = host.Get<IDescargaMasivaService>();

        var primera = await service.SolicitarDescargaAsync(company.Id, Periodo(2, "emitidas"));
        await service.ProcesarSolicitudAsync(primera.Id);
        Assert.Equal("Completada. 1 nuevos, 0 duplicados.", (await Solicitud(host, primera.Id)).MensajeError);
        await AssertXmlSavedAsync(host, company, Emitida, "E");

        // The same period a second time brings back the same CFDI, so it counts as a duplicate
        // instead of new.
        var segunda = await service.SolicitarDescargaAsync(company.Id, Periodo(2, "emitidas"));
        await service.ProcesarSolicitudAsync(segunda.Id);
        Assert.Equal("Completada. 0 nuevos, 1 duplicados.", (await Solicitud(host, segunda.Id)).MensajeError);

        // The third identical request is refused when it is made, not when it is processed, with a
        // message starting with BLOQUEADO.
        var bloqueada = await Assert.ThrowsAsync<InvalidOperationException>(
            () => service.SolicitarDescargaAsync(company.Id, Periodo(2, "emitidas")));
        Assert.StartsWith("BLOQUEADO", bloqueada.Message);

        // Metadata (received, as SolicitarFiel sends it): rows without XML, with the SAT state.
        var metadata = await service.SolicitarDescargaAsync(company.Id, Periodo(2, "metadata", "Metadata"));
        await service.ProcesarSolicitudAsync(metadata.Id);
        Assert.Equal("completada", (await Solicitud(host, metadata.Id)).Estado);
        var row = await Cfdi(host, company, Ingreso);
        // A metadata-only row has no XML path (RutaXml null) but keeps the SAT state, tray and
        // Total 8580.00.
        Assert.Equal(("Vigente", "R", null, 8580.00m), (row!.EstadoSat, row.Bandeja, row.RutaXml, row.Total));

        // Two CFDIs come in two packages (one per package at the stand-in): both are read, the one
        // already stored is updated and the other is new.
        var dosPaquetes = await service.SolicitarDescargaAsync(company.Id, new DateFilter
        {
            FechaInicio = new DateTime(2026, 1, 6), FechaFin = new DateTime(2026, 2, 28), Tipo = "metadata", TipoSolicitudSat = "Metadata"
        });
        await service.ProcesarSolicitudAsync(dosPaquetes.Id);
        // The Ingreso row already exists and is updated, while the 0002 CFDI is new; both come
        // from separate packages.
        Assert.Equal("Verificación completada: 1 registros actualizados, 1 nuevos encontrados.", (await Solicitud(host, dosPaquetes.Id)).MensajeError);
        Assert.Equal("Vigente", (await Cfdi(host, company, "A1B2C3D4-0002-4A5B-8C9D-0E1F2A3B4C5D"))?.EstadoSat);
    }

    [Fact]
    public async Task Diferido_VerifyStoresStateAndPackages_ThenDownload()
    {
        var (host, company) = await StartAsync();
        using var _ = host;
        var service = host.Get<IDescargaMasivaService>();

        // The deferred call sends the request at once, so the row comes back in progress with a
        // SAT request id.
        var solicitud = await service.SolicitarDiferidoAsync(company.Id, Periodo(3, "emitidas"));
        Assert.Equal(("en_progreso", true), (solicitud.Estado, solicitud.EsDiferido));
        Assert.False(string.IsNullOrEmpty(solicitud.IdSolicitudSat));
        // Downloading before any verification is rejected.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.DescargarPaquetesAsync(solicitud.Id));

        var verificado = await service.VerificarEstadoAsync(solicitud.Id);
        Assert.True(verificado!.IsReady);
        var stored = await Solicitud(host, solicitud.Id);
        // Verification stores the state, code 5000 and the package ids, which here are the request
        // id with the suffix _01.
        Assert.Equal(("Terminado", "5000", $"{solicitud.IdSolicitudSat}_01"), (stored.EstadoSat, stored.CodigoEstadoSat, stored.PaquetesIds));

        Assert.True(await service.DescargarPaquetesAsync(solicitud.Id));
        Assert.Equal("completada", (await Solicitud(host, solicitud.Id)).Estado);
        await AssertXmlSavedAsync(host, company, Emitida, "E");
    }

    [Fact]
    public async Task Reanudar_FinishesARequestInProgress_Cancelar_AndDelete()
    {
        var (host, company) = await StartAsync();
        using var _ = host;
        var service = host.Get<IDescargaMasivaService>();

        var enCurso = await service.SolicitarDiferidoAsync(company.Id, Periodo(4, "emitidas"));
        // One resume call carries the request through verification and download.
        await service.ReanudarSolicitudAsync(enCurso.Id);
        Assert.Equal("completada", (await Solicitud(host, enCurso.Id)).Estado);
        await AssertXmlSavedAsync(host, company, Emitida, "E");
        // Only requests in progress resume.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.ReanudarSolicitudAsync(enCurso.Id));

        var otra = await service.SolicitarDiferidoAsync(company.Id, Periodo(5, "emitidas"));
        // Cancelling sets the state and a fixed message, both checked below.
        await service.CancelarSolicitudAsync(otra.Id);
        var cancelada = await Solicitud(host, otra.Id);
        Assert.Equal(("cancelada", "Cancelada por el usuario."), (cancelada.Estado, cancelada.MensajeError));
        // Processing it again sends no new request to the SAT.
        await service.ProcesarSolicitudAsync(otra.Id);
        Assert.Equal("cancelada", (await Solicitud(host, otra.Id)).Estado);

        // The repository is used directly in its own scope; DeleteAsync returns true once and
        // false when the row is already gone.
        using var scope = host.Services.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<ISolicitudRepository>();
        Assert.True(await repo.DeleteAsync(otra.Id));
        Assert.Null(await repo.GetByIdAsync(otra.Id));
        Assert.False(await repo.DeleteAsync(otra.Id));
    }

    internal static async Task<(TestHost Host, Contribuyente Company)> StartAsync()
    {
        await SatServerFixture.EnsureStartedAsync();
        var host = await TestHost.CreateSqliteAsync();
        return (host, await host.AddCompanyAsync());
    }

    /// <summary>
    /// Each read uses a new scope, separate from the scopes the service used; the null-forgiving
    /// operator assumes the request exists.
    /// </summary>
    internal static async Task<SolicitudDescarga> Solicitud(TestHost host, Guid id)
    {
        using var scope = host.Services.CreateScope();
        return (await scope.ServiceProvider.GetRequiredService<ISolicitudRepository>().GetByIdAsync(id))!;
    }

    /// <summary>
    /// Returns null when the company has no CFDI with that UUID.
    /// </summary>
    internal static async Task<CfdiDescargado?> Cfdi(TestHost host, Contribuyente company, string uuid)
    {
        using var scope = host.Services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<ICfdiRepository>().GetByUuidAsync(uuid, company.Id);
    }

    /// <summary>The row is in the company database and its XML is saved encrypted where CfdiPathHelper says.</summary>
    internal static async Task<CfdiDescargado> AssertXmlSavedAsync(TestHost host, Contribuyente company, string uuid, string bandeja)
    {
        var cfdi = await Cfdi(host, company, uuid);
        Assert.NotNull(cfdi);
        Assert.Equal(bandeja, cfdi.Bandeja);
        var path = CfdiPathHelper.BuildXmlPath(host.Get<IDbConfigService>(), company.Rfc, cfdi.Fecha, uuid);
        Assert.Equal(path, cfdi.RutaXml);
        // Decodes the whole file as UTF-8 and compares only its first 7 characters with the
        // marker.
        Assert.StartsWith("SDMXML1", System.Text.Encoding.UTF8.GetString(await File.ReadAllBytesAsync(path))[..7]);
        Assert.Contains(uuid, host.Get<IXmlFileStore>().LoadDecrypted(path));
        return cfdi;
    }

    /// <summary>
    /// Tries up to 100 times with 100 ms between attempts, about 10 seconds, then throws
    /// TimeoutException; each attempt uses a new scope.
    /// </summary>
    internal static async Task<SolicitudDescarga> WaitForAsync(TestHost host, Contribuyente company, Func<SolicitudDescarga, bool> match)
    {
        for (var i = 0; i < 100; i++)
        {
            using var scope = host.Services.CreateScope();
            var found = (await scope.ServiceProvider.GetRequiredService<ISolicitudRepository>().GetByContribuyenteIdAsync(company.Id))
                .FirstOrDefault(match);
            if (found != null) return found;
            await Task.Delay(100);
        }
        throw new TimeoutException("La solicitud esperada no llegó.");
    }
}
