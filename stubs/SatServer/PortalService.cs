// Stand-in for the SAT servers: the SAT web portal under /portal. CIEC login with a random captcha
// drawn per login page, FIEL login by signing a challenge, sessions kept by cookie, search of the
// CFDIs issued or received by the session's RFC, XML download and a cancellation receipt (acuse)
// PDF for cancelled CFDIs. Answers are a plain HTML login page and small XML documents.
using System.Collections.Concurrent;
using System.Globalization;
using System.Xml.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using SkiaSharp;

namespace SatServer;

public static class PortalService
{
    public const string SessionCookie = "SATPORTAL_SESION";
    private const string CaptchaChars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    public static void Map(WebApplication app, SatServerState state)
    {
        var contribuyentes = SatServerState.ReadPairs(state.Options.ContribuyentesFile);
        var captchas = new ConcurrentDictionary<string, string>();   // login page id (WCID) -> captcha text
        var retos = new ConcurrentDictionary<string, bool>();        // pending FIEL challenges
        // Entries are never removed, so a session lasts as long as the server runs. The SAT
        // portal, by contrast, ends its sessions after a time.
        var sesiones = new ConcurrentDictionary<string, string>();   // session cookie -> RFC

        app.MapGet("/portal/login", () =>
        {
            var wcid = Guid.NewGuid().ToString("N");
            var texto = RandomNumberGenerator.GetString(CaptchaChars, 6);
            captchas[wcid] = texto;
            var html = $"""
                <html><body><form method="post" action="/portal/login">
                <input type="hidden" name="WCID" value="{wcid}"/>
                <img id="captcha" src="data:image/png;base64,{Convert.ToBase64String(DrawCaptcha(texto))}"/>
                <input name="Ux"/><input name="Pw" type="password"/><input name="Captcha"/>
                </form></body></html>
                """;
            return Results.Content(html, "text/html; charset=utf-8");
        });

        // Test-only: the captcha text of a login page, for tests that play the user. The program
        // never calls it.
        app.MapGet("/portal/prueba/captcha", (string wcid) =>
            captchas.TryGetValue(wcid, out var texto) ? Results.Text(texto) : Results.NotFound());

        app.MapPost("/portal/login", async (HttpContext ctx) =>
        {
            var form = await ctx.Request.ReadFormAsync();
            // A captcha serves for one attempt only, right or wrong.
            if (!captchas.TryRemove(form["WCID"].ToString(), out var texto)
                || !string.Equals(texto, form["Captcha"].ToString().Trim(), StringComparison.OrdinalIgnoreCase))
                return Error("Captcha", "El texto de la imagen no es correcto.");
            var rfc = form["Ux"].ToString().Trim();
            if (!contribuyentes.TryGetValue(rfc, out var password))
                return Error("Rfc", "El RFC no está registrado.");
            if (password != form["Pw"].ToString())
                return Error("Contrasena", "La contraseña es incorrecta.");
            return StartSession(ctx, sesiones, rfc.ToUpperInvariant());
        });

        app.MapGet("/portal/fiel", () =>
        {
            var reto = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            retos[reto] = true;
            return Xml(new XElement("Reto", reto).ToString());
        });

        app.MapPost("/portal/fiel", async (HttpContext ctx) =>
        {
            var form = await ctx.Request.ReadFormAsync();
            var reto = form["Reto"].ToString();
            if (!retos.TryRemove(reto, out _))
                return Error("Reto", "El reto no es válido o ya fue usado.");
            X509Certificate2 cert;
            try { cert = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(form["Certificado"].ToString())); }
            catch (Exception) { return Error("Certificado", "El certificado no es válido."); }
            using (cert)
            {
                if (DateTime.Now < cert.NotBefore || DateTime.Now > cert.NotAfter)
                    return Error("Certificado", "El certificado no está vigente.");
                using var rsa = cert.GetRSAPublicKey();
                byte[] firma;
                try { firma = Convert.FromBase64String(form["Firma"].ToString()); }
                catch (FormatException) { return Error("Firma", "La firma no es válida."); }
                if (rsa == null || !rsa.VerifyData(Encoding.UTF8.GetBytes(reto), firma, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    return Error("Firma", "La firma no corresponde al certificado.");
                var rfc = RfcDelCertificado(cert);
                if (rfc == null || !string.Equals(rfc, form["Rfc"].ToString().Trim(), StringComparison.OrdinalIgnoreCase))
                    return Error("Rfc", "El RFC no corresponde al certificado.");
                return StartSession(ctx, sesiones, rfc.ToUpperInvariant());
            }
        });

        // tipo = emitidas | recibidas; desde/hasta are days, both included; tipoComprobante optional.
        app.MapGet("/portal/consulta", (HttpContext ctx, string tipo, string desde, string hasta, string? tipoComprobante) =>
        {
            if (SessionRfc(ctx, sesiones) is not { } rfc) return NoSession();
            var inicio = DateTime.ParseExact(desde, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            var fin = DateTime.ParseExact(hasta, "yyyy-MM-dd", CultureInfo.InvariantCulture).AddDays(1).AddTicks(-1);
            var emitidos = string.Equals(tipo, "emitidas", StringComparison.OrdinalIgnoreCase);
            var resultados = new XElement("Resultados",
                state.Find(rfc, emitidos, inicio, fin)
                    .Where(c => string.IsNullOrEmpty(tipoComprobante) || c.TipoDeComprobante == tipoComprobante)
                    .Select(c => new XElement("Cfdi",
                        new XAttribute("Uuid", c.Uuid),
                        new XAttribute("Tipo", c.TipoDeComprobante),
                        new XAttribute("Descarga", $"xml?uuid={c.Uuid}"),
                        c.FechaCancelacion is { } fc ? new XAttribute("FechaCancelacion", fc.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)) : null)));
            return Xml(resultados.ToString());
        });

        app.MapGet("/portal/xml", (HttpContext ctx, string uuid) =>
        {
            if (SessionRfc(ctx, sesiones) is not { } rfc) return NoSession();
            return OwnCfdi(state, rfc, uuid) is { } cfdi ? Results.Bytes(cfdi.ReadBytes(), "application/xml") : Results.NotFound();
        });

        app.MapGet("/portal/acuse", (HttpContext ctx, string uuid) =>
        {
            if (SessionRfc(ctx, sesiones) is not { } rfc) return NoSession();
            return OwnCfdi(state, rfc, uuid) is { FechaCancelacion: not null } cfdi
                ? Results.Bytes(AcusePdf(cfdi), "application/pdf")
                : Results.NotFound();
        });
    }

    private static CfdiFile? OwnCfdi(SatServerState state, string rfc, string uuid) =>
        state.Cfdis.FirstOrDefault(c => string.Equals(c.Uuid, uuid, StringComparison.OrdinalIgnoreCase)
            && (string.Equals(c.RfcEmisor, rfc, StringComparison.OrdinalIgnoreCase) || string.Equals(c.RfcReceptor, rfc, StringComparison.OrdinalIgnoreCase)));

    private static IResult StartSession(HttpContext ctx, ConcurrentDictionary<string, string> sesiones, string rfc)
    {
        var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        sesiones[id] = rfc;
        ctx.Response.Cookies.Append(SessionCookie, id, new CookieOptions { HttpOnly = true });
        return Xml(new XElement("Sesion", new XAttribute("Rfc", rfc)).ToString());
    }

    private static string? SessionRfc(HttpContext ctx, ConcurrentDictionary<string, string> sesiones) =>
        ctx.Request.Cookies.TryGetValue(SessionCookie, out var id) && id != null && sesiones.TryGetValue(id, out var rfc) ? rfc : null;

    private static IResult NoSession() => Error("Sesion", "La sesión no existe o expiró.");

    private static IResult Error(string codigo, string mensaje) =>
        Results.Content(new XElement("Error", new XAttribute("Codigo", codigo), mensaje).ToString(), "application/xml; charset=utf-8", statusCode: 401);

    private static IResult Xml(string xml) => Results.Content(xml, "application/xml; charset=utf-8");

    /// <summary>
    /// The RFC in a SAT certificate's subject: x500UniqueIdentifier (first part, before "/"),
    /// else an OU of 12 or 13 characters.
    /// </summary>
    private static string? RfcDelCertificado(X509Certificate2 cert)
    {
        string? ou = null;
        foreach (var rdn in cert.SubjectName.EnumerateRelativeDistinguishedNames())
        {
            var valor = rdn.GetSingleElementValue()?.Trim();
            if (string.IsNullOrEmpty(valor)) continue;
            switch (rdn.GetSingleElementType().Value)
            {
                case "2.5.4.45": return valor.Split('/')[0].Trim();
                case "2.5.4.11" when valor.Length is 12 or 13: ou = valor; break;
            }
        }
        return ou;
    }

    private static byte[] DrawCaptcha(string texto)
    {
        using var bitmap = new SKBitmap(180, 60);
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(SKColors.WhiteSmoke);
        using var ruido = new SKPaint { Color = SKColors.Gray, StrokeWidth = 1, IsAntialias = true };
        for (var i = 0; i < 8; i++)
            canvas.DrawLine(Random.Shared.Next(180), Random.Shared.Next(60), Random.Shared.Next(180), Random.Shared.Next(60), ruido);
        using var letra = new SKPaint { Color = SKColors.DarkBlue, TextSize = 34, IsAntialias = true, Typeface = SKTypeface.FromFamilyName("DejaVu Sans Mono") };
        for (var i = 0; i < texto.Length; i++)
            canvas.DrawText(texto[i].ToString(), 12 + i * 27, 42 + Random.Shared.Next(-6, 7), letra);
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>
    /// A one-page PDF (Helvetica, WinAnsi) with the cancellation data of the CFDI.
    /// </summary>
    private static byte[] AcusePdf(CfdiFile cfdi)
    {
        var lineas = new[]
        {
            "Acuse de cancelación de CFDI",
            $"Folio fiscal (UUID): {cfdi.Uuid}",
            $"RFC emisor: {cfdi.RfcEmisor}",
            $"RFC receptor: {cfdi.RfcReceptor}",
            $"Total: {cfdi.Total.ToString("0.00", CultureInfo.InvariantCulture)}",
            $"Fecha de cancelación: {cfdi.FechaCancelacion:yyyy-MM-dd}"
        };
        var contenido = new StringBuilder("BT /F1 12 Tf 72 720 Td 16 TL\n");
        foreach (var linea in lineas)
            contenido.Append('(').Append(linea.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") Tj T*\n");
        contenido.Append("ET");
        var objetos = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
            $"<< /Length {Encoding.Latin1.GetByteCount(contenido.ToString())} >>\nstream\n{contenido}\nendstream"
        };
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objetos.Length; i++)
        {
            offsets.Add(Encoding.Latin1.GetByteCount(pdf.ToString()));
            pdf.Append($"{i + 1} 0 obj\n{objetos[i]}\nendobj\n");
        }
        var xref = Encoding.Latin1.GetByteCount(pdf.ToString());
        pdf.Append($"xref\n0 {objetos.Length + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets)
            pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objetos.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(pdf.ToString());
    }
}
