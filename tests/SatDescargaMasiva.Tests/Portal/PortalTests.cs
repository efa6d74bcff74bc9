/*
 * Runs the portal jobs against the SAT server that SatServerFixture starts, with a new SQLite host
 * and one company for each test. A CIEC login takes three calls in order: GetCiecLoginInfoAsync
 * opens a session token, CaptchaAsync asks the server's test endpoint for that token's captcha
 * answer, and the session from CompleteCiecLoginAsync is handed to the session manager. The
 * download tests then request issued and received CFDIs for January and February 2026. They work
 * on the stored rows by saving the acuse of a cancelled CFDI and downloading a missing XML again.
 * The FIEL test logs in with the company alone and relies on the manager logging in again after
 * invalidation.
 */
using Microsoft.Extensions.DependencyInjection;
using SatDescargaMasiva.Application.Services;
using SatDescargaMasiva.Domain.Entities;
using SatDescargaMasiva.Domain.Exceptions;
using SatDescargaMasiva.Domain.Interfaces;
using SatDescargaMasiva.Domain.Models;
using SatDescargaMasiva.Tests.TestSupport;

namespace SatDescargaMasiva.Tests.Portal;

/// <summary>
/// The portal jobs against the test run's stand-in SAT server (SatServerFixture; its taxpayers'
/// CIEC passwords are in Data/SatServer/contribuyentes.txt), following the view models' calls.
/// </summary>
public sealed class PortalTests : IAsyncLifetime
{
    /// <summary>
    /// The CIEC password the server accepts for the company's RFC; the theory passes a different
    /// one to get InvalidPassword.
    /// </summary>
    private const string Ciec = "Ciec-2026";
    private const string Cancelado = "A1B2C3D4-0004-4A5B-8C9D-0E1F2A3B4C5D";  // issued, cancelled
    private const string Pago = "A1B2C3D4-0002-4A5B-8C9D-0E1F2A3B4C5D";       // received
    private const string Nomina = "A1B2C3D4-0003-4A5B-8C9D-0E1F2A3B4C5D";     // issued

    /// <summary>
    /// These are set in InitializeAsync, which xUnit runs on a new instance before each test, so no
    /// state passes between tests.
    /// </summary>
    private string _baseUrl = null!;
    private TestHost _host = null!;
    private Contribuyente _company = null!;

    /// <summary>
    /// Gets the server's base URL from EnsureStartedAsync, then builds a new SQLite host and adds
    /// the company whose RFC the logins use.
    /// </summary>
    public async Task InitializeAsync()
    {
        _baseUrl = await SatServerFixture.EnsureStartedAsync();
        _host = await TestHost.CreateSqliteAsync();
        _company = await _host.AddCompanyAsync();
    }

    public Task DisposeAsync()
    {
        _host.Dispose();
        return Task.CompletedTask;
    }

    private ISatPortalScraper Scraper => _host.Get<ISatPortalScraper>();
    private ISatPortalSessionManager Sessions => _host.Get<ISatPortalSessionManager>();

    /// <summary>
    /// Reads the captcha text from the server by this attempt's session token, so it must get the
    /// info from the same GetCiecLoginInfoAsync call that CompleteCiecLoginAsync follows.
    /// </summary>
    private async Task<string> CaptchaAsync(CiecLoginInfo info)
    {
        using var http = new HttpClient();
        return await http.GetStringAsync($"{_baseUrl}/portal/prueba/captcha?wcid={info.SessionToken}");
    }

    /// <summary>ConfiguracionViewModel.LoginCiec with the captcha typed right.</summary>
    private async Task LoginCiecAsync()
    {
        var info = await Scraper.GetCiecLoginInfoAsync();
        // The session is stored only if the login succeeds; a failed login throws before
        // SetSession is reached.
        Sessions.SetSession(await Scraper.CompleteCiecLoginAsync(_company, Ciec, await CaptchaAsync(info)));
    }

    /// <summary>SolicitudesViewModel.SolicitarCiec, "Emitidas / Recibidas".</summary>
    private async Task<SolicitudDescarga[]> DescargarPorPortalAsync()
    {
        // Makes two portal requests over the same period, issued first and received second, and
        // returns them in that order.
        var service = _host.Get<IDescargaMasivaService>();
        var result = new List<SolicitudDescarga>();
        foreach (var tipo in new[] { "emitidas", "recibidas" })
            result.Add(await service.DescargarPorPortalAsync(_company.Id, new DateFilter
            {
                FechaInicio = new DateTime(2026, 1, 1), FechaFin = new DateTime(2026, 2, 28), Tipo = tipo, TipoSolicitudSat = "CFDI"
            }));
        return [.. result];
    }

    [Fact]
    public async Task CiecLogin_RightCaptchaGivesSession_WrongCaptchaIsTheCaptchaError()
    {
        var info = await Scraper.GetCiecLoginInfoAsync();
        // A PNG file starts with the byte 0x89 followed by the ASCII letters PNG, so bytes 1 to 3
        // of the decoded captcha must be those letters.
        Assert.Equal("PNG"u8.ToArray(), Convert.FromBase64String(info.CaptchaBase64)[1..4]);
        // A wrong captcha raises SatAuthenticationException with InvalidCaptcha, the availability
        // classifier maps it to Captcha, and no session is stored.
        var wrong = await Assert.ThrowsAsync<SatAuthenticationException>(
            () => Scraper.CompleteCiecLoginAsync(_company, Ciec, "NOESESTE"));
        Assert.Equal(SatAuthenticationFailureReason.InvalidCaptcha, wrong.Reason);
        Assert.Equal(SatAvailabilityClassification.Captcha, _host.Get<ISatAvailabilityClassifier>().Classify(wrong).Classification);
        Assert.False(Sessions.IsAuthenticated);

        // The same company then logs in with the right captcha, which sets the session and its
        // RFC.
        await LoginCiecAsync();

        Assert.True(Sessions.IsAuthenticated);
        Assert.Equal(TestHost.Rfc, Sessions.CurrentRfc);
    }

    [Theory]
    [InlineData(TestHost.Rfc, "otra", SatAuthenticationFailureReason.InvalidPassword)]
    [InlineData("XAXX010101000", Ciec, SatAuthenticationFailureReason.InvalidRfc)]
    public async Task CiecLogin_WrongPasswordOrUnknownRfc_GivesItsReason(string rfc, string password, SatAuthenticationFailureReason reason)
    {
        var info = await Scraper.GetCiecLoginInfoAsync();
        var captcha = await CaptchaAsync(info);
        // The Contribuyente is built with only an RFC, so these failures need no stored company.
        var ex = await Assert.ThrowsAsync<SatAuthenticationException>(
            () => Scraper.CompleteCiecLoginAsync(new Contribuyente { Rfc = rfc }, password, captcha));
        Assert.Equal(reason, ex.Reason);
    }

    [Fact]
    public async Task DescargarPorPortal_StoresRowsAndXmls_MarksCancelled()
    {
        await LoginCiecAsync();

        var solicitudes = await DescargarPorPortalAsync();

        // Each returned request must already be completed when the call returns.
        Assert.All(solicitudes, s => Assert.Equal("completada", s.Estado));
        using var scope = _host.Services.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<ICfdiRepository>();
        var xmlStore = _host.Get<IXmlFileStore>();
        // Each sample UUID comes with its expected bandeja (E for issued, R for received) and
        // whether its SAT status is Cancelado.
        foreach (var (uuid, bandeja, cancelado) in new[] { (Cancelado, "E", true), (Pago, "R", false), (Nomina, "E", false) })
        {
            var row = await repo.GetByUuidAsync(uuid, _company.Id);
            Assert.NotNull(row);
            Assert.Equal(bandeja, row.Bandeja);
            // The stored file is read through the XML store and must contain the UUID, compared
            // without regard to case.
            Assert.Contains(uuid, xmlStore.LoadDecrypted(row.RutaXml!), StringComparison.OrdinalIgnoreCase);
            Assert.Equal(cancelado, row.EstadoSat == "Cancelado");
        }
    }

    [Fact]
    public async Task ObtenerAcuse_SavesPdfBesideXml_AndSetsRutaAcuse()
    {
        await LoginCiecAsync();
        await DescargarPorPortalAsync();
        using var scope = _host.Services.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<ICfdiRepository>();
        var selected = (await repo.GetByUuidAsync(Cancelado, _company.Id))!;

        var session = await Sessions.GetSessionAsync();
        var acuseBytes = await Scraper.DownloadAcuseAsync(session, selected.Uuid);
        // The acuse goes into an Acuses folder next to the XML, falling back to the current folder
        // when RutaXml is null.
        var acuseDir = Path.Combine(Path.GetDirectoryName(selected.RutaXml ?? ".") ?? ".", "Acuses");
        Directory.CreateDirectory(acuseDir);
        var acusePath = Path.Combine(acuseDir, $"Acuse_{selected.Uuid}.pdf");
        await File.WriteAllBytesAsync(acusePath, acuseBytes);
        await repo.UpdateRutaAcuseAsync(selected.Uuid, acusePath);

        Assert.Equal("%PDF"u8.ToArray(), File.ReadAllBytes(acusePath)[..4]);
        // A new scope gives a new repository, so RutaAcuse is read back from the database and not
        // from the row updated above.
        using var check = _host.Services.CreateScope();
        Assert.Equal(acusePath, (await check.ServiceProvider.GetRequiredService<ICfdiRepository>().GetByUuidAsync(Cancelado, _company.Id))!.RutaAcuse);
        Assert.Empty(await Scraper.DownloadAcuseAsync(session, Pago));  // not cancelled: no acuse
    }

    [Fact]
    public async Task DescargarFaltantes_GivesRowsWithoutXmlTheirFileAndRutaXml()
    {
        await LoginCiecAsync();
        await DescargarPorPortalAsync();
        var configService = _host.Get<IDbConfigService>();
        using var scope = _host.Services.CreateScope();
        var repo = scope.ServiceProvider.GetRequiredService<ICfdiRepository>();
        // Deleting Pago's file leaves its row with a RutaXml that no longer exists, which is the
        // case the pending filter looks for.
        File.Delete((await repo.GetByUuidAsync(Pago, _company.Id))!.RutaXml!);

        // This selects rows that have a UUID and whose path is empty or missing on disk; the large
        // PageSize brings every row in one page.
        var pendientes = (await repo.SearchAsync(new CfdiSearchFilter { ContribuyenteId = _company.Id, PageSize = 100000 })).Items
            .Where(c => !string.IsNullOrEmpty(c.Uuid) && (string.IsNullOrEmpty(c.RutaXml) || !File.Exists(c.RutaXml)))
            .ToList();
        var session = await Sessions.GetSessionAsync();
        foreach (var cfdi in pendientes)
        {
            var xmlBytes = await Scraper.DownloadXmlAsync(session, cfdi.Uuid);
            // The new path is built from the configured data folder, the RFC, the date and the
            // UUID, not from the row's old RutaXml.
            var fullPath = CfdiPathHelper.BuildXmlPath(configService, _company.Rfc, cfdi.Fecha, cfdi.Uuid);
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
            // Decodes the downloaded bytes as UTF-8 and drops a leading byte-order mark before
            // writing the text.
            await File.WriteAllTextAsync(fullPath, System.Text.Encoding.UTF8.GetString(xmlBytes).TrimStart('\uFEFF'), System.Text.Encoding.UTF8);
            await repo.UpdateRutaXmlAsync(cfdi.Uuid, fullPath);
        }

        // Only Pago was missing, so it is the single pending row.
        Assert.Equal(Pago, Assert.Single(pendientes).Uuid, ignoreCase: true);
        using var check = _host.Services.CreateScope();
        var row = (await check.ServiceProvider.GetRequiredService<ICfdiRepository>().GetByUuidAsync(Pago, _company.Id))!;
        // The rewritten file is plain text, and LoadDecrypted still returns it, as the visor test
        // shows for unencrypted files.
        Assert.Contains(Pago, _host.Get<IXmlFileStore>().LoadDecrypted(row.RutaXml!), StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public async Task FielPortalLogin_WithTestEFirma_GivesSession_AndLogsInAgainOnDemand()
    {
        // Logs in with the company's test e.firma alone, with no password or captcha.
        await Sessions.AuthenticateAsync(_company);

        Assert.True(Sessions.IsAuthenticated);
        Assert.Equal(TestHost.Rfc, Sessions.CurrentRfc);
        // With the FIEL session, a search of January's issued type-I CFDIs finds only the
        // cancelled one, with its download URL on the server and its cancellation time.
        var found = await Scraper.BuscarUuidsPorPeriodoAsync(await Sessions.GetSessionAsync(),
            new DateTime(2026, 1, 1), new DateTime(2026, 1, 31), "emitidas", "I");
        Assert.Equal(Cancelado, Assert.Single(found).Uuid);
        Assert.Equal($"{_baseUrl}/portal/xml?uuid={Cancelado}", found[0].DownloadUrl);
        Assert.Equal(new DateTime(2026, 2, 3, 9, 15, 0), found[0].FechaCancelacion);

        // CfdiListViewModel.ObtenerAcuse for a FIEL company asks for a session without a login.
        Sessions.InvalidateSession();
        // The manager logs in again by itself, so the session is authenticated without the test
        // logging in.
        Assert.True((await Sessions.GetSessionAsync()).IsAuthenticated);
    }
}
