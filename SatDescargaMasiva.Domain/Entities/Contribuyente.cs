/*
 * Entity for a taxpayer identified by Rfc, with an authentication method, certificate and key
 * paths, an encrypted key password and an optional central FIEL. The two NotMapped byte arrays are
 * not stored and only carry bytes in memory.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using SatDescargaMasiva.Domain.Models;

namespace SatDescargaMasiva.Domain.Entities;

public class Contribuyente
{
    public int Id { get; set; }
    public string Rfc { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public MetodoAutenticacion MetodoAutenticacion { get; set; }
    public string? CertificadoPath { get; set; }
    public string? KeyPath { get; set; }
    public byte[]? KeyPasswordEncrypted { get; set; }
    [NotMapped] public byte[]? CertificadoData { get; set; }
    [NotMapped] public byte[]? KeyRawBytes { get; set; }
    public bool Activo { get; set; } = true;
    public DateTime Creado { get; set; } = DateTime.UtcNow;
    public string? RutaXml { get; set; }

    [DisplayName("Ruta XMLs")]
    public string RutaXmlDisplay => RutaXml ?? $@"C:\SatCFDI\{Rfc}\";

    public FielCentral? FielCentral { get; set; }
}
