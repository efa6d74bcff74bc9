using Microsoft.AspNetCore.Builder;
using SatDescargaMasiva.Infrastructure;
using SatServer;

namespace SatDescargaMasiva.Tests.TestSupport;

/// <summary>
/// The one stand-in SAT server of the test run (SATDM_SAT_URL is process-wide, so every test that
/// talks to the SAT uses this same server): started on first use on a free loopback port, serving
/// the sample CFDIs of Data/Cfdi and Data/SatServer with the cancelled list Data/SatServer/cancelados.txt
/// (and Data/SatServer/contribuyentes.txt for the portal, when present), one CFDI per package.
/// Call before building a TestHost.
/// </summary>
public static class SatServerFixture
{
    private static readonly Lazy<Task<string>> Server = new(StartAsync);

    /// <summary>Starts the server once and points SATDM_SAT_URL at it; returns its base address.</summary>
    public static Task<string> EnsureStartedAsync() => Server.Value;

    private static async Task<string> StartAsync()
    {
        var folder = Directory.CreateTempSubdirectory("satdm-satserver-").FullName;
        foreach (var file in Directory.GetFiles(TestHost.DataPath("Cfdi"), "*.xml")
                     .Concat(Directory.GetFiles(TestHost.DataPath("SatServer"), "*.xml")))
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(folder, true);

        var app = SatServerHost.Create(new SatServerOptions
        {
            Port = 0,
            CfdiFolder = folder,
            CanceladosFile = TestHost.DataPath("SatServer", "cancelados.txt"),
            ContribuyentesFile = TestHost.DataPath("SatServer", "contribuyentes.txt"),
            CfdisPorPaquete = 1
        });
        await app.StartAsync();
        var baseAddress = SatServerHost.BaseAddress(app);
        Environment.SetEnvironmentVariable(DependencyInjection.SatUrlVariable, baseAddress);
        return baseAddress;
    }
}
