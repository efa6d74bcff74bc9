// Stand-in for the licence server, which cannot be had here. It ALWAYS REFUSES: demo activation,
// serial activation, demo recovery and licence checks alike, answering in the JSON shape
// LicenseService reads. Run: LicenseServer <port> (listens on 127.0.0.1 only; 0 picks a free port).

RefusingLicenseServer.Create(int.Parse(args[0])).Run();

public static class RefusingLicenseServer
{
    private const string Refusal = "Servidor de licencias de prueba: solicitud rechazada.";

    public static WebApplication Create(int port)
    {
        var app = WebApplication.Create();
        app.Urls.Add($"http://127.0.0.1:{port}");
        app.MapPost("/demo", () => new { valido = false, mensaje = Refusal });
        app.MapPost("/activate", () => new { exito = false, mensaje = Refusal });
        app.MapPost("/demo/recover", () => new { tiene_licencia = false, activo = false });
        app.MapPost("/check", () => new { valido = false, mensaje = Refusal });
        app.MapGet("/health", () => new { status = "ok", version = "stand-in" });
        return app;
    }
}
