/*
 * Drives a dialog that attaches FIEL certificate and private key files, plus the key's password,
 * to a taxpayer record. When a certificate is picked, its subject is read and checked against the
 * taxpayer's RFC and name, but a mismatch only produces a warning. GuardarAsync runs its checks in
 * order: the files and password are present, the password opens the key, the certificate matches
 * the taxpayer, and neither file belongs to another active taxpayer. It then creates or updates
 * the Contribuyente and calls GuardarFielCentralAsync, which either stores encrypted copies
 * centrally or deletes any central copy. SetKeyPassword must be called before saving.
 */
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Org.BouncyCastle.X509;
using SatDescargaMasiva.Domain.Entities;
using SatDescargaMasiva.Domain.Interfaces;
using SatDescargaMasiva.Infrastructure.Security;
using SatDescargaMasiva.Application.Logging;

namespace SatDescargaMasiva.WPF.ViewModels;

public partial class FielCertificadoViewModel : ObservableObject
{
    /// <summary>
    /// Not readonly because saving a new taxpayer replaces this value with the id assigned by
    /// AddAsync. A value of zero or less means no database row exists yet.
    /// </summary>
    private int _contribuyenteId;
    private readonly string _rfc;
    private readonly string _nombre;
    private readonly FielStore _fielStore;
    private readonly IFielRepository _fielRepository;
    private readonly FielEncryptionService _fielEncryptionService;
    private readonly IContribuyenteRepository _contribuyenteRepo;
    /// <summary>
    /// Stays in memory as plain text. GuardarAsync protects it with _fielStore for the taxpayer
    /// row, and GuardarFielCentralAsync encrypts it separately for central storage.
    /// </summary>
    private string? _keyPassword;

    [ObservableProperty]
    private string _certificadoPath = string.Empty;

    [ObservableProperty]
    private string _keyPath = string.Empty;

    [ObservableProperty]
    private bool _almacenarCentral;

    [ObservableProperty]
    private string _mensaje = string.Empty;

    [ObservableProperty]
    private string _mensajeColor = "Black";

    /// <summary>
    /// Set by the view. GuardarAsync invokes it with true only after a save succeeds, so the dialog
    /// stays open on every validation failure or error.
    /// </summary>
    public Action<bool?>? CloseDialog { get; set; }

    public FielCertificadoViewModel(int contribuyenteId, string rfc, string nombre,
        FielStore fielStore, IFielRepository fielRepository,
        FielEncryptionService fielEncryptionService, IContribuyenteRepository contribuyenteRepo)
    {
        _contribuyenteId = contribuyenteId;
        _rfc = rfc;
        _nombre = nombre;
        _fielStore = fielStore;
        _fielRepository = fielRepository;
        _fielEncryptionService = fielEncryptionService;
        _contribuyenteRepo = contribuyenteRepo;
    }

    public string RfcHeader => $"Certificados FIEL para {_rfc}";

    /// <summary>
    /// If this is never called, GuardarAsync stops at the missing-password message.
    /// </summary>
    public void SetKeyPassword(string password)
    {
        _keyPassword = password;
    }

    [RelayCommand]
    private void SeleccionarCertificado()
    {
        var openFileDialog = new OpenFileDialog
        {
            Filter = "Archivos de certificado (*.cer)|*.cer|Todos los archivos (*.*)|*.*",
            Title = "Seleccionar certificado FIEL (.cer)"
        };

        if (openFileDialog.ShowDialog() == true)
        {
            CertificadoPath = openFileDialog.FileName;
            // Returns (null, null) if the file can't be parsed, and each check below is skipped
            // for a null value.
            var (cerRfc, cerNombre) = LeerDatosDelCertificado(CertificadoPath);

            // An orange warning that does not block saving. If the name also mismatches, the name
            // message below replaces this one.
            if (cerRfc != null && !string.Equals(_rfc?.Trim(), cerRfc, StringComparison.OrdinalIgnoreCase))
            {
                Mensaje = $"El RFC del certificado es '{cerRfc}'. No coincide con el RFC del contribuyente: '{_rfc}'.";
                MensajeColor = "Orange";
            }

            if (cerNombre != null && !string.Equals(_nombre?.Trim(), cerNombre, StringComparison.OrdinalIgnoreCase))
            {
                Mensaje = $"El Nombre del certificado es '{cerNombre}'. No coincide con el nombre del contribuyente: '{_nombre}'.";
                MensajeColor = "Orange";
            }
        }
    }

    [RelayCommand]
    private void SeleccionarKey()
    {
        var openFileDialog = new OpenFileDialog
        {
            Filter = "Archivos de llave (*.key)|*.key|Todos los archivos (*.*)|*.*",
            Title = "Seleccionar llave privada FIEL (.key)"
        };

        if (openFileDialog.ShowDialog() == true)
        {
            KeyPath = openFileDialog.FileName;
        }
    }

    [RelayCommand]
    private async Task GuardarAsync()
    {
        // Clears any message left from an earlier attempt, so only this run's outcome is shown.
        Mensaje = "";
        MensajeColor = "Black";

        AppLogger.Info($"=== FIEL GuardarAsync START: ContribuyenteId={_contribuyenteId}, RFC={_rfc}");

        // Validate certificates
        if (string.IsNullOrWhiteSpace(CertificadoPath))
        {
            Mensaje = "Debe seleccionar un archivo de certificado (.cer).";
            MensajeColor = "Red";
            return;
        }

        if (string.IsNullOrWhiteSpace(KeyPath))
        {
            Mensaje = "Debe seleccionar un archivo de llave privada (.key).";
            MensajeColor = "Red";
            return;
        }

        // Uses IsNullOrEmpty, so a password made only of spaces passes here and is left for the
        // key check below.
        if (string.IsNullOrEmpty(_keyPassword))
        {
            Mensaje = "Debe ingresar la contraseña de la llave privada.";
            MensajeColor = "Red";
            return;
        }

        // Tries to open the .key with the password and returns a tuple. When the check fails, its
        // errorMessage is shown as given.
        var keyPasswordCheck = FielValidator.ValidateKeyPassword(KeyPath, _keyPassword);
        if (!keyPasswordCheck.isValid)
        {
            Mensaje = keyPasswordCheck.errorMessage;
            MensajeColor = "Red";
            return;
        }

        // Verify RFC and Name match the certificate
        if (!string.IsNullOrWhiteSpace(CertificadoPath))
        {
            // The certificate is read again at save time, and here a mismatch blocks saving in
            // red, unlike the warning shown at selection. An unreadable certificate yields nulls
            // and blocks nothing.
            var (cerRfc, cerNombre) = LeerDatosDelCertificado(CertificadoPath);

            if (cerRfc != null && !string.Equals(_rfc?.Trim(), cerRfc.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                Mensaje = $"El RFC '{_rfc}' no coincide con el RFC del certificado: '{cerRfc}'.";
                MensajeColor = "Red";
                return;
            }

            if (cerNombre != null && !string.Equals(_nombre?.Trim(), cerNombre.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                Mensaje = $"El Nombre '{_nombre}' no coincide con el nombre del certificado: '{cerNombre}'.";
                MensajeColor = "Red";
                return;
            }
        }

        // Check for duplicate certificate in other contributors (only for local paths, not central trick)
        if (!CertificadoPath.StartsWith("FIEL_CENTRAL:"))
        {
            // Only an active taxpayer with a different id blocks the save. Central markers are
            // skipped because each one embeds its own taxpayer id, for example "FIEL_CENTRAL:7".
            var existing = await _contribuyenteRepo.GetByCertificadoPathAsync(CertificadoPath);
            if (existing != null && existing.Id != _contribuyenteId && existing.Activo)
            {
                Mensaje = $"El certificado .cer ya está registrado para el RFC {existing.Rfc}.";
                MensajeColor = "Red";
                return;
            }
        }

        // Check for duplicate key in other contributors (only for local paths)
        if (!KeyPath.StartsWith("FIEL_CENTRAL:"))
        {
            // Same rule as the certificate check, applied to the key path.
            var existing = await _contribuyenteRepo.GetByKeyPathAsync(KeyPath);
            if (existing != null && existing.Id != _contribuyenteId && existing.Activo)
            {
                Mensaje = $"La llave .key ya está registrada para el RFC {existing.Rfc}.";
                MensajeColor = "Red";
                return;
            }
        }

        try
        {
            Contribuyente contribuyente;
            // A positive id means the row is reloaded so that its other fields are kept. Otherwise
            // a new entity is built from the RFC and name passed to the constructor.
            if (_contribuyenteId > 0)
            {
                contribuyente = await _contribuyenteRepo.GetByIdAsync(_contribuyenteId);
                if (contribuyente == null)
                {
                    Mensaje = "El contribuyente ya no existe en la base de datos.";
                    MensajeColor = "Red";
                    return;
                }
            }
            else
            {
                contribuyente = new Contribuyente { Rfc = _rfc, Nombre = _nombre };
            }

            contribuyente.CertificadoPath = CertificadoPath;
            contribuyente.KeyPath = KeyPath;
            // The stored password is the output of _fielStore.Protect, not the plain text.
            contribuyente.KeyPasswordEncrypted = _fielStore.Protect(_keyPassword);

            if (_contribuyenteId > 0)
            {
                await _contribuyenteRepo.UpdateAsync(contribuyente);
            }
            else
            {
                // Central storage runs after this write and gets contribuyente.Id. If it throws,
                // the catch reports the error, but the paths and password saved here stay in
                // place, and the new id is kept so a retry updates this row.
                await _contribuyenteRepo.AddAsync(contribuyente);
                _contribuyenteId = contribuyente.Id;
            }

            // Central FIEL storage
            await GuardarFielCentralAsync(contribuyente.Id);

            Mensaje = "Certificados FIEL guardados correctamente.";
            MensajeColor = "Green";
            AppLogger.Info("FIEL certificates saved successfully.");
            // Runs only when every step above completed without throwing.
            CloseDialog?.Invoke(true);
        }
        catch (Exception ex)
        {
            // Exceptions from the repositories, file reads, encryption or central storage all land
            // here. The message is shown and the dialog stays open.
            AppLogger.Error("Error al guardar FIEL: " + ex.Message);
            Mensaje = "Error al guardar: " + ex.Message;
            MensajeColor = "Red";
        }
    }

    /// <summary>
    /// Does nothing if either central dependency is null. With AlmacenarCentral off, it deletes the
    /// central record for this id instead of saving.
    /// </summary>
    private async Task GuardarFielCentralAsync(int contribuyenteId)
    {
        if (_fielRepository == null || _fielEncryptionService == null)
            return;

        if (AlmacenarCentral)
        {
            // If the current paths are already central trick paths, they are already saved
            if (string.IsNullOrWhiteSpace(CertificadoPath) || string.IsNullOrWhiteSpace(KeyPath) ||
                CertificadoPath.StartsWith("FIEL_CENTRAL:") || KeyPath.StartsWith("FIEL_CENTRAL:"))
            {
                // Paths are markers when a previous save already stored the FIEL centrally. If a
                // central record exists, nothing is rewritten. If none exists, an orange warning
                // is appended.
                var existing = await _fielRepository.GetByContribuyenteIdAsync(contribuyenteId);
                if (existing != null) return; // Already saved centrally
                Mensaje += " (Advertencia: no se pudo almacenar la FIEL centralmente — faltan archivos .cer o .key)";
                MensajeColor = "Orange";
                return;
            }

            // The master key is ensured before any Encrypt call below uses it.
            _fielEncryptionService.EnsureMasterKey();
            // The certificate is stored as raw bytes, while the key and password are encrypted. An
            // empty key file or password is stored as an empty array without encryption.
            var cerData = await File.ReadAllBytesAsync(CertificadoPath);
            var keyData = await File.ReadAllBytesAsync(KeyPath);
            var passwordData = string.IsNullOrEmpty(_keyPassword)
                ? Array.Empty<byte>()
                : System.Text.Encoding.UTF8.GetBytes(_keyPassword);

            var fielCentral = new FielCentral
            {
                ContribuyenteId = contribuyenteId,
                CertificadoData = cerData,
                KeyEncrypted = keyData.Length > 0 ? _fielEncryptionService.Encrypt(keyData) : Array.Empty<byte>(),
                PasswordEncrypted = passwordData.Length > 0 ? _fielEncryptionService.Encrypt(passwordData) : Array.Empty<byte>()
            };
            await _fielRepository.SaveAsync(fielCentral);

            // For id 42 the marker is "FIEL_CENTRAL:42". Putting it in both path properties makes
            // later saves take the marker branches above rather than re-reading files.
            var centralMarker = $"FIEL_CENTRAL:{contribuyenteId}";
            CertificadoPath = centralMarker;
            KeyPath = centralMarker;
            // GuardarAsync already wrote the original file paths to the row, so the row is
            // reloaded and overwritten with the marker.
            var contribuyente = await _contribuyenteRepo.GetByIdAsync(contribuyenteId);
            if (contribuyente != null)
            {
                contribuyente.CertificadoPath = centralMarker;
                contribuyente.KeyPath = centralMarker;
                await _contribuyenteRepo.UpdateAsync(contribuyente);
            }
        }
        else
        {
            // Force delete previous central credentials if we are in local mode
            await _fielRepository.DeleteAsync(contribuyenteId);
        }
    }

    /// <summary>
    /// Returns the RFC (uppercased) and the CN from the certificate subject, or nulls for anything
    /// it can't find. Any exception also yields (null, null).
    /// </summary>
    private (string? rfc, string? cerNombre) LeerDatosDelCertificado(string certPath)
    {
        try
        {
            var certBytes = File.ReadAllBytes(certPath);
            var parser = new X509CertificateParser();
            var cert = parser.ReadCertificate(certBytes);

            // The subject is split on commas into key=value pairs, and parts without '=' are
            // dropped. A value containing a comma is cut at that comma. A repeated attribute name,
            // compared case-insensitively, makes ToDictionary throw, and the catch below turns
            // that into (null, null).
            var subjectNames = cert.SubjectDN.ToString();
            AppLogger.Debug($"[FielCertificado] Subject raw: \"{subjectNames}\"");

            // Parse subject into key=value pairs
            var subjectParts = subjectNames
                .Split(',')
                .Select(p => p.Trim())
                .Select(p => p.Split('=', 2))
                .Where(p => p.Length == 2)
                .ToDictionary(p => p[0].Trim(), p => p[1].Trim(), StringComparer.OrdinalIgnoreCase);

            // Look up each field
            string? rfc = null;
            string? cn = null;

            // OU: try to find a 12- or 13-char alphanumeric RFC
            var ouItems = subjectParts.Where(x => x.Key.StartsWith("OU", StringComparison.OrdinalIgnoreCase));
            // OU is the only source that accepts 12 characters as well as 13. The first
            // OU-prefixed entry made entirely of letters or digits wins.
            foreach (var ou in ouItems)
            {
                var ouValue = ou.Value.Trim();
                if (ouValue.Length is 12 or 13 && ouValue.All(char.IsLetterOrDigit))
                {
                    rfc = ouValue.ToUpperInvariant();
                    break;
                }
            }

            // serialNumber
            if (rfc == null && subjectParts.TryGetValue("serialNumber", out var serial))
            {
                // Keeps the text before the first '/' and then before the first space. For
                // example, "AAAA000000AA0 / BBBB000000CCCCCC00" gives "AAAA000000AA0", which has
                // 13 characters and is accepted.
                var part = serial.Split('/')[0].Trim().Split(' ')[0].Trim();
                if (part.Length == 13 && part.All(char.IsLetterOrDigit))
                    rfc = part.ToUpperInvariant();
            }

            // UniqueIdentifier
            if (rfc == null && subjectParts.TryGetValue("UniqueIdentifier", out var uid))
            {
                var part = uid.Split('/')[0].Trim().Split(' ')[0].Trim();
                if (part.Length == 13 && part.All(char.IsLetterOrDigit))
                    rfc = part.ToUpperInvariant();
            }

            // Fallback: any value that looks like an RFC
            if (rfc == null)
            {
                // The last resort applies the same 13-character rule to every value in dictionary
                // order, and the first match wins.
                foreach (var p in subjectParts)
                {
                    var part = p.Value.Split('/')[0].Trim().Split(' ')[0].Trim();
                    if (part.Length == 13 && part.All(char.IsLetterOrDigit))
                    {
                        rfc = part.ToUpperInvariant();
                        break;
                    }
                }
            }

            // CN
            if (subjectParts.TryGetValue("CN", out var cnValue))
                cn = cnValue.Trim();

            // cn stays null when the subject has no CN, and callers then skip the name comparison.
            return (rfc, cn);
        }
        catch (Exception ex)
        {
            // Only the exception message is logged. Both callers treat the nulls as "nothing to
            // compare".
            AppLogger.Error($"[FielCertificado] Error leyendo certificado .cer: {ex.Message}");
            return (null, null);
        }
    }
}
