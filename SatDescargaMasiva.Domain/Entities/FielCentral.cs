namespace SatDescargaMasiva.Domain.Entities;

/// <summary>
/// Credencial FIEL almacenada centralizadamente para un contribuyente.
/// Compartida entre todos los clientes con acceso al contribuyente.
/// </summary>
public class FielCentral
{
    public int Id { get; set; }
    public int ContribuyenteId { get; set; }
    /// <summary>
    /// The byte arrays start empty rather than null. The key and password are stored only in
    /// encrypted form.
    /// </summary>
    public byte[] CertificadoData { get; set; } = [];
    public byte[] KeyEncrypted { get; set; } = [];
    public byte[] PasswordEncrypted { get; set; } = [];
    public DateTime Creado { get; set; } = DateTime.UtcNow;
    public DateTime? Actualizado { get; set; }
    /// <summary>
    /// null! marks this navigation property as always loaded when the entity is used; it is not set
    /// on construction.
    /// </summary>
    public Contribuyente Contribuyente { get; set; } = null!;
}
