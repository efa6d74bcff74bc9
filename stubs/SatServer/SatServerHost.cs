// Stand-in for the SAT servers: builds the web host on 127.0.0.1 and maps each service.
namespace SatServer;

public sealed class SatServerOptions
{
    public int Port { get; set; }
    public string CfdiFolder { get; set; } = ".";
    public string? CanceladosFile { get; set; }
    public string? ContribuyentesFile { get; set; }
    /// <summary>CFDIs (or metadata lines) per package; a larger request is split into packages _01, _02...</summary>
    public int CfdisPorPaquete { get; set; } = 200000;

    public static SatServerOptions Parse(string[] args)
    {
        var options = new SatServerOptions();
        for (var i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--port": options.Port = int.Parse(args[i + 1]); break;
                case "--cfdis": options.CfdiFolder = args[i + 1]; break;
                case "--cancelados": options.CanceladosFile = args[i + 1]; break;
                case "--contribuyentes": options.ContribuyentesFile = args[i + 1]; break;
                case "--por-paquete": options.CfdisPorPaquete = int.Parse(args[i + 1]); break;
            }
        }
        return options;
    }
}

public static class SatServerHost
{
    /// <summary>
    /// Builds the server; a port of 0 takes a free one (read it back from BaseAddress after Start).
    /// </summary>
    public static WebApplication Create(SatServerOptions options)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{options.Port}");
        var app = builder.Build();
        var state = new SatServerState(options);
        SoapServices.Map(app, state);
        StatusService.Map(app, state);
        PortalService.Map(app, state);
        return app;
    }

    public static string BaseAddress(WebApplication app) => app.Urls.First();
}
