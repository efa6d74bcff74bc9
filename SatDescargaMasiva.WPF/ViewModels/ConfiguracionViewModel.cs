/*
 * Backs a settings screen for taxpayer records (Contribuyente): it loads the list, fills the form
 * from the selected record, saves new, edited or reactivated records, deactivates them, and
 * attaches or removes their FIEL certificate files. Optionally the .cer, the .key and the key
 * password are copied into a central repository, with the key and password encrypted, and the
 * record's paths are replaced by a "FIEL_CENTRAL:{id}" marker. The view passes the key password in
 * through SetKeyPassword. The view also supplies the CIEC dialog delegate and the
 * ClearPasswordRequested callback. The _guardando flag tells the selection handler whether a save
 * is in progress. Every command reports its outcome through Mensaje and MensajeColor.
 * Authentication tests, CIEC login and data migration run through the injected services.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SatDescargaMasiva.Application.Logging;
using SatDescargaMasiva.Application.Services;
using SatDescargaMasiva.Domain.Entities;
using SatDescargaMasiva.Domain.Interfaces;
using SatDescargaMasiva.Domain.Models;
using SatDescargaMasiva.Infrastructure.Security;
using SatDescargaMasiva.WPF.Views;

namespace SatDescargaMasiva.WPF.ViewModels;

public partial class ConfiguracionViewModel : ObservableObject
{
    private readonly IContribuyenteRepository _contribuyenteRepo;
    private readonly FielStore _fielStore;
    /// <summary>
    /// Optional central FIEL store. When null, CargarEstadoCentralAsync always reports false and
    /// GuardarFielCentralAsync does nothing.
    /// </summary>
    private readonly IFielRepository? _fielRepository;
    /// <summary>
    /// GuardarFielCentralAsync needs this and _fielRepository together; if either is null, nothing
    /// is stored centrally.
    /// </summary>
    private readonly FielEncryptionService? _fielEncryptionService;
    private readonly ISatAuthService _authService;
    private readonly ISatPortalSessionManager _portalSessionManager;
    private readonly ISatPortalScraper _satPortalScraper;
    /// <summary>
    /// Optional session. Saves and migration push the chosen record into it, and it alone supplies
    /// the record for LoginCiecAsync.
    /// </summary>
    private readonly SatDescargaMasiva.WPF.Services.IRfcSessionService? _session;
    /// <summary>
    /// Used only when a new record is created, to create that RFC's database.
    /// </summary>
    private readonly IDbConnectionFactory? _connectionFactory;
    /// <summary>
    /// MigrarDatosAsync needs this; without it that command only shows an error box.
    /// </summary>
    private readonly IDbConfigService? _configService;

    /// <summary>
    /// Set once in the constructor. When true, every list reload reselects the session's record.
    /// </summary>
    [ObservableProperty] private bool _isLocked;
    [ObservableProperty] private ObservableCollection<Contribuyente> _contribuyentes = new();
    [ObservableProperty]
    private Contribuyente? _selectedContribuyente;
    [ObservableProperty] private string _rfc = string.Empty;
    [ObservableProperty] private string _nombre = string.Empty;
    [ObservableProperty] private string? _certificadoPath;
    [ObservableProperty] private string? _keyPath;
    [ObservableProperty] private bool _activo = true;
    [ObservableProperty] private MetodoAutenticacion _metodoAutenticacion = MetodoAutenticacion.Fiel;
    /// <summary>
    /// Shows whether a central FIEL row exists for the selection. On save, true copies the files
    /// into central storage and false deletes that row.
    /// </summary>
    [ObservableProperty] private bool _almacenarCentral;
    /// <summary>
    /// Plain-text key password from the view. It is never bound, and it is encrypted with
    /// _fielStore only when written onto an entity. It is discarded by Nuevo, by QuitarFielAsync
    /// and by any selection change made outside a save.
    /// </summary>
    private string? _keyPassword;
    // Set while GuardarAsync points the selection at the record it saves, so the selection
    // handler keeps the typed password, the central-storage choice and the save's message.
    private bool _guardando;
    [ObservableProperty] private string _mensaje = string.Empty;
    /// <summary>
    /// Colour name for the message; the code uses Black, Green, Red, Orange and Gray.
    /// </summary>
    [ObservableProperty] private string _mensajeColor = "Black";
    public static Array MetodosAutenticacion => Enum.GetValues<MetodoAutenticacion>();
    /// <summary>
    /// Invoked whenever _keyPassword is discarded, so the view can empty its password box as well.
    /// </summary>
    public Action? ClearPasswordRequested;
    /// <summary>
    /// Supplied by the view. It gets the login page data and the session RFC, and returns the
    /// entered RFC, CIEC and captcha, or null on cancel.
    /// </summary>
    public Func<CiecLoginInfo, string, (string Rfc, string Ciec, string Captcha)?>? ShowCiecLoginDialog;

    /// <summary>
    /// Builds the view model without central FIEL storage and without a session.
    /// </summary>
    public ConfiguracionViewModel(
        IContribuyenteRepository contribuyenteRepo,
        FielStore fielStore,
        ISatAuthService authService,
        ISatPortalSessionManager portalSessionManager,
        ISatPortalScraper satPortalScraper)
        : this(contribuyenteRepo, fielStore, null, null, authService, portalSessionManager, satPortalScraper, null)
    {
    }

    /// <summary>
    /// Builds the view model with central FIEL storage but without a session.
    /// </summary>
    public ConfiguracionViewModel(
        IContribuyenteRepository contribuyenteRepo,
        FielStore fielStore,
        IFielRepository fielRepository,
        FielEncryptionService fielEncryptionService,
        ISatAuthService authService,
        ISatPortalSessionManager portalSessionManager,
        ISatPortalScraper satPortalScraper)
        : this(contribuyenteRepo, fielStore, fielRepository, fielEncryptionService, authService, portalSessionManager, satPortalScraper, null)
    {
    }

    public ConfiguracionViewModel(
        IContribuyenteRepository contribuyenteRepo,
        FielStore fielStore,
        IFielRepository? fielRepository,
        FielEncryptionService? fielEncryptionService,
        ISatAuthService authService,
        ISatPortalSessionManager portalSessionManager,
        ISatPortalScraper satPortalScraper,
        SatDescargaMasiva.WPF.Services.IRfcSessionService? session,
        IDbConnectionFactory? connectionFactory = null,
        IDbConfigService? configService = null)
    {
        _contribuyenteRepo = contribuyenteRepo;
        _fielStore = fielStore;
        _fielRepository = fielRepository;
        _fielEncryptionService = fielEncryptionService;
        _authService = authService;
        _portalSessionManager = portalSessionManager;
        _satPortalScraper = satPortalScraper;
        _session = session;
        _connectionFactory = connectionFactory;
        _configService = configService;

        // Computed only here, so a session record chosen later does not lock the view.
        IsLocked = _session?.Contribuyente != null;
    }

    /// <summary>
    /// Sets AlmacenarCentral to true only when the repository returns a row for the id. A missing
    /// repository or any exception gives false. The selection handler calls this without awaiting
    /// it, so the checkbox can change after the other fields are filled.
    /// </summary>
    private async Task CargarEstadoCentralAsync(int contribuyenteId)
    {
        if (_fielRepository == null)
        {
            AlmacenarCentral = false;
            return;
        }
        try
        {
            var central = await _fielRepository.GetByContribuyenteIdAsync(contribuyenteId);
            AlmacenarCentral = central != null;
        }
        catch (Exception)
        {
            AlmacenarCentral = false;
        }
    }

    /// <summary>
    /// Null or empty means no new password. The save paths then keep the encrypted password already
    /// on the entity.
    /// </summary>
    public void SetKeyPassword(string? password) => _keyPassword = password;

    [RelayCommand]
    private async Task CargarContribuyentesAsync()
    {
        try
        {
            var lista = await _contribuyenteRepo.GetAllAsync();
            // The collection is replaced, not refilled. A previously selected object may therefore
            // not be in the new list, which is why callers look their record up again by Id.
            Contribuyentes = new ObservableCollection<Contribuyente>(lista);
            AppLogger.Info($"Contribuyentes cargados: {lista.Count} registros");
            if (IsLocked)
            {
                if (_session?.Contribuyente != null)
                {
                    // Reselecting by Id fires the selection handler, which refills the form from
                    // the fresh instance.
                    var selected = Contribuyentes.FirstOrDefault(c => c.Id == _session.ContribuyenteId);
                    if (selected != null)
                    {
                        SelectedContribuyente = selected;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // The error is shown and logged but not rethrown, so callers such as GuardarAsync
            // carry on after a failed reload.
            AppLogger.Error($"Error al cargar contribuyentes: {ex.Message}");
            Mensaje = "Error al cargar contribuyentes: " + ex.Message;
            MensajeColor = "Red";
        }
    }

    [RelayCommand]
    private void Nuevo()
    {
        AppLogger.Info("Nuevo contribuyente — campos limpiados");
        SelectedContribuyente = null;
        Rfc = string.Empty;
        Nombre = string.Empty;
        MetodoAutenticacion = MetodoAutenticacion.Fiel;
        CertificadoPath = null;
        KeyPath = null;
        _keyPassword = null;
        ClearPasswordRequested?.Invoke();
        Activo = true;
        AlmacenarCentral = false;
        Mensaje = string.Empty;
    }

    [RelayCommand]
    private async Task GuardarAsync()
    {
        Mensaje = "";
        MensajeColor = "Black";

        AppLogger.Info($"=== GuardarAsync START: RFC={Rfc}, Nombre={Nombre}, KeyPath={KeyPath}");
        AppLogger.Debug($"Password present: {!string.IsNullOrEmpty(_keyPassword)}, length={_keyPassword?.Length ?? 0}");

        // Checks run in order and stop at the first failure. The 13-character limit counts the
        // untrimmed text, so surrounding spaces count too.
        if (string.IsNullOrWhiteSpace(Rfc))
        {
            Mensaje = "El RFC es obligatorio.";
            MensajeColor = "Red";
            return;
        }

        if (Rfc.Length > 13)
        {
            Mensaje = "El RFC no puede tener más de 13 caracteres.";
            MensajeColor = "Red";
            return;
        }

        if (string.IsNullOrWhiteSpace(Nombre))
        {
            Mensaje = "El nombre es obligatorio.";
            MensajeColor = "Red";
            return;
        }

        // 0 marks a record that has not been saved yet, so any stored row with the same RFC counts
        // as another record.
        var currentId = SelectedContribuyente?.Id ?? 0;
        AppLogger.Debug($"Duplicate RFC check: SelectedContribuyente?.Id={SelectedContribuyente?.Id}");

        var existing = await _contribuyenteRepo.GetByRfcAsync(Rfc);
        if (existing != null && existing.Id != currentId)
        {
            // An inactive record with the same RFC is reused rather than inserted. The form is
            // copied onto it and Activo is forced to true. An active match is refused below.
            if (!existing.Activo)
            {
                AppLogger.Info($"Reactivating inactive contribuyente Id={existing.Id}, RFC={existing.Rfc}");
                existing.Rfc = Rfc;
                existing.Nombre = Nombre;
                existing.MetodoAutenticacion = MetodoAutenticacion;
                existing.CertificadoPath = CertificadoPath;
                existing.KeyPath = KeyPath;
                existing.Activo = true;
                // The stored encrypted password is replaced only when one was typed.
                if (!string.IsNullOrEmpty(_keyPassword))
                    existing.KeyPasswordEncrypted = _fielStore.Protect(_keyPassword);

                await _contribuyenteRepo.UpdateAsync(existing);
                // Set before the selection changes, so the handler keeps the typed password for
                // GuardarFielCentralAsync and does not clear the message.
                _guardando = true;
                SelectedContribuyente = existing;

                // Any error from central storage is dropped in this path, and the success message
                // below stands.
                try
                {
                    await GuardarFielCentralAsync(existing.Id);
                }
                catch (Exception) { }

                // Assigned after the central step, so it replaces any warning that step appended
                // to Mensaje.
                Mensaje = "Registro inactivo reactivado y actualizado correctamente.";
                MensajeColor = "Green";
                // The reload replaces the collection, and re-finding by Id points the selection at
                // the new instance. _guardando is still set, so the message survives.
                await CargarContribuyentesAsync();
                var found = Contribuyentes.FirstOrDefault(c => c.Id == existing.Id);
                if (found != null) SelectedContribuyente = found;
                _guardando = false;
                return;
            }

            Mensaje = $"Ya existe un contribuyente activo con el RFC {Rfc}.";
            MensajeColor = "Red";
            return;
        }

        AppLogger.Info($"Saving contribuyente: IsNew={SelectedContribuyente == null}, RFC={Rfc}");
        int contribuyenteId;
        try
        {
            // Held for the whole save; the finally resets it even on an exception or early return.
            _guardando = true;
            // Editing: the form is copied onto the selected instance in place. Activo comes from
            // the form, unlike reactivation, which forces it to true.
            if (SelectedContribuyente != null)
            {
                SelectedContribuyente.Rfc = Rfc;
                SelectedContribuyente.Nombre = Nombre;
                SelectedContribuyente.MetodoAutenticacion = MetodoAutenticacion;
                SelectedContribuyente.CertificadoPath = CertificadoPath;
                SelectedContribuyente.KeyPath = KeyPath;
                SelectedContribuyente.Activo = Activo;

                if (!string.IsNullOrEmpty(_keyPassword))
                    SelectedContribuyente.KeyPasswordEncrypted = _fielStore.Protect(_keyPassword);

                await _contribuyenteRepo.UpdateAsync(SelectedContribuyente);
                contribuyenteId = SelectedContribuyente.Id;
                // The session now points at the saved record.
                _session?.SetContribuyente(SelectedContribuyente);
                Mensaje = "Contribuyente actualizado correctamente.";
            }
            else
            {
                var contribuyente = new Contribuyente
                {
                    Rfc = Rfc,
                    Nombre = Nombre,
                    MetodoAutenticacion = MetodoAutenticacion,
                    CertificadoPath = CertificadoPath,
                    KeyPath = KeyPath,
                    Activo = Activo
                };

                if (!string.IsNullOrEmpty(_keyPassword))
                    contribuyente.KeyPasswordEncrypted = _fielStore.Protect(_keyPassword);

                await _contribuyenteRepo.AddAsync(contribuyente);
                // Selecting the new entity refills the form with the same values; _guardando keeps
                // the password and the message intact.
                SelectedContribuyente = contribuyente;
                contribuyenteId = contribuyente.Id;
                try
                {
                    // The per-RFC database is created only for new records and only when a factory
                    // was given. A failure is logged and does not undo the save.
                    if (_connectionFactory != null)
                        await _connectionFactory.EnsureRfcDatabaseAsync(Rfc);
                }
                catch (Exception dbEx)
                {
                    AppLogger.Error($"Error al crear base de datos para RFC {Rfc}: {dbEx}");
                }
                _session?.SetContribuyente(contribuyente);
                Mensaje = "Contribuyente creado correctamente.";
            }

            MensajeColor = "Green";
            await CargarContribuyentesAsync();

            if (SelectedContribuyente != null)
            {
                // Re-finds by Id because the reload replaced every instance. Selecting the fresh
                // copy fires the handler again under _guardando.
                var found = Contribuyentes.FirstOrDefault(c => c.Id == SelectedContribuyente.Id);
                if (found != null)
                    SelectedContribuyente = found;
            }
        }
        catch (Exception ex)
        {
            // Any failure above reports the log path and returns before central storage is
            // attempted.
            AppLogger.Error($"Guardar exception: {ex}");
            Mensaje = "Ocurrió un error inesperado. Revise el log: " + AppLogger.GetLogFilePath();
            MensajeColor = "Red";
            return;
        }
        finally
        {
            _guardando = false;
        }

        try
        {
            // Runs after the record is stored and _guardando is reset. A failure leaves the record
            // saved, appends the inner or outer error message and turns the message orange.
            await GuardarFielCentralAsync(contribuyenteId);
        }
        catch (Exception fielEx)
        {
            var innerMsg = fielEx.InnerException?.Message ?? fielEx.Message;
            Mensaje += $" (FIEL central: {innerMsg})";
            MensajeColor = "Orange";
        }
    }

    [RelayCommand]
    private async Task ProbarAutenticacionAsync()
    {
        // Uses the selection, or the session record when nothing is selected. Non-blank form paths
        // and a typed password are written onto that entity in memory only, without persisting
        // them.
        var contribuyente = SelectedContribuyente ?? _session?.Contribuyente;
        if (contribuyente == null)
        {
            Mensaje = "Primero seleccione una empresa desde el menú Empresas → Seleccionar empresa.";
            MensajeColor = "Red";
            return;
        }

        // CIEC records are refused here; they are tested through LoginCiecAsync.
        if (contribuyente.MetodoAutenticacion == MetodoAutenticacion.Ciec)
        {
            Mensaje = "Este contribuyente usa CIEC. Use el botón \"Login CIEC\" para probar la autenticación.";
            MensajeColor = "Red";
            return;
        }

        if (!string.IsNullOrWhiteSpace(CertificadoPath))
            contribuyente.CertificadoPath = CertificadoPath;
        if (!string.IsNullOrWhiteSpace(KeyPath))
            contribuyente.KeyPath = KeyPath;

        if (string.IsNullOrWhiteSpace(contribuyente.CertificadoPath))
        {
            Mensaje = "El contribuyente no tiene un certificado .cer configurado.";
            MensajeColor = "Red";
            return;
        }

        if (string.IsNullOrWhiteSpace(contribuyente.KeyPath))
        {
            Mensaje = "El contribuyente no tiene una llave .key configurada.";
            MensajeColor = "Red";
            return;
        }

        if (!string.IsNullOrEmpty(_keyPassword))
        {
            contribuyente.KeyPasswordEncrypted = _fielStore.Protect(_keyPassword);
        }

        // Checked after the typed password was applied, so either a new or a stored encrypted
        // password passes.
        if (contribuyente.KeyPasswordEncrypted == null || contribuyente.KeyPasswordEncrypted.Length == 0)
        {
            Mensaje = "El contribuyente no tiene contraseña de llave configurada. Escríbala en el campo de contraseña e intente de nuevo.";
            MensajeColor = "Red";
            return;
        }

        try
        {
            Mensaje = "Autenticando contra el SAT...";
            MensajeColor = "Gray";

            // First step: get a token. An empty token stops the test before the portal is tried.
            var token = await _authService.ObtenerTokenAsync(contribuyente);

            if (string.IsNullOrEmpty(token))
            {
                Mensaje = "Autenticación fallida: el SAT no devolvió un token. Verifique que la FIEL esté vigente y los datos sean correctos.";
                MensajeColor = "Red";
                return;
            }

            var soapMsg = $"✅ Autenticación SOAP exitosa. Token obtenido ({token.Length} caracteres).";

            // Second step: the portal login. A failure here keeps the token result in the message
            // and shows orange instead of red.
            try
            {
                Mensaje = soapMsg + "\nProbando portal SAT...";
                MensajeColor = "Gray";
                await _portalSessionManager.AuthenticateAsync(contribuyente);
                Mensaje = soapMsg + " | Portal SAT: OK";
                MensajeColor = "Green";
            }
            catch (Exception portalEx)
            {
                var portalMsg = portalEx.InnerException?.Message ?? portalEx.Message;
                AppLogger.Error("Error de autenticación portal SAT: " + portalMsg);
                Mensaje = soapMsg + " | Portal SAT: ❌ " + portalMsg;
                MensajeColor = "Orange";
            }
        }
        catch (Exception ex)
        {
            // Shows the inner exception's message when there is one, otherwise the outer one.
            var msg = ex.InnerException?.Message ?? ex.Message;
            AppLogger.Error("Error de autenticación SAT: " + msg);
            Mensaje = "❌ Error de autenticación: " + msg;
            MensajeColor = "Red";
        }
    }

    [RelayCommand]
    private async Task LoginCiecAsync()
    {
        // Only the session record is used here, never the form selection.
        var contribuyente = _session?.Contribuyente;
        if (contribuyente == null)
        {
            Mensaje = "Primero seleccione una empresa desde el menú Empresas → Seleccionar empresa.";
            MensajeColor = "Red";
            return;
        }

        try
        {
            Mensaje = "Obteniendo página de login CIEC...";
            MensajeColor = "Gray";

            // The login page data is fetched before the dialog exists. If no dialog delegate is
            // set, that fetch has already happened when the error is shown.
            var loginInfo = await _satPortalScraper.GetCiecLoginInfoAsync();

            if (ShowCiecLoginDialog == null)
            {
                Mensaje = "Error interno: no se puede mostrar el diálogo CIEC.";
                MensajeColor = "Red";
                return;
            }

            var result = ShowCiecLoginDialog(loginInfo, contribuyente.Rfc);
            if (result == null)
            {
                Mensaje = "Inicio de sesión CIEC cancelado.";
                MensajeColor = "Gray";
                return;
            }

            var (rfc, ciec, captcha) = result.Value;

            Mensaje = "Autenticando CIEC contra el SAT...";
            MensajeColor = "Gray";

            // Only the CIEC and captcha from the dialog are sent. The resulting session is stored
            // in the session manager for later portal use.
            var ciecSession = await _satPortalScraper.CompleteCiecLoginAsync(contribuyente, ciec, captcha);
            _portalSessionManager.SetSession(ciecSession);

            Mensaje = "✅ Autenticación CIEC exitosa. Sesión establecida.";
            MensajeColor = "Green";
        }
        catch (InvalidOperationException ex)
        {
            AppLogger.Error("Error de autenticación CIEC: " + ex.Message);
            Mensaje = "❌ " + ex.Message;
            MensajeColor = "Red";
        }
        catch (HttpRequestException ex)
        {
            AppLogger.Error("Error de conexión CIEC: " + ex.Message);
            Mensaje = "❌ Error de conexión al SAT: " + ex.Message;
            MensajeColor = "Red";
        }
        catch (Exception ex)
        {
            var msg = ex.InnerException?.Message ?? ex.Message;
            AppLogger.Error("Error inesperado CIEC: " + msg);
            Mensaje = "❌ Error inesperado: " + msg;
            MensajeColor = "Red";
        }
    }

    [RelayCommand]
    private async Task AgregarFielAsync()
    {
        // A record that is not yet saved but has an RFC is allowed; it is passed to the dialog
        // with id 0.
        if (SelectedContribuyente == null && string.IsNullOrWhiteSpace(Rfc))
        {
            Mensaje = "Primero guarde el contribuyente con RFC y Nombre, luego agregue los certificados FIEL.";
            MensajeColor = "Red";
            return;
        }

        var contribuyenteId = SelectedContribuyente?.Id ?? 0;
        var vm = new FielCertificadoViewModel(contribuyenteId, Rfc, Nombre, _fielStore, _fielRepository, _fielEncryptionService, _contribuyenteRepo);
        // Opened modally and owned by whichever window is active, or by none if no window is
        // active.
        var window = new FielCertificadoWindow(vm)
        {
            Owner = System.Windows.Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
        };

        if (window.ShowDialog() == true)
        {
            // Only an existing record is reloaded after the dialog. The central flag is inferred
            // from the same "FIEL_CENTRAL:" prefix that GuardarFielCentralAsync writes.
            if (SelectedContribuyente != null)
            {
                var actualizado = await _contribuyenteRepo.GetByIdAsync(contribuyenteId);
                if (actualizado != null)
                {
                    CertificadoPath = actualizado.CertificadoPath;
                    KeyPath = actualizado.KeyPath;
                    AlmacenarCentral = actualizado.CertificadoPath?.StartsWith("FIEL_CENTRAL:") == true;
                }
            }
            Mensaje = "Certificados FIEL guardados correctamente.";
            MensajeColor = "Green";
        }
    }

    [RelayCommand]
    private async Task EliminarAsync()
    {
        if (SelectedContribuyente == null)
        {
            Mensaje = "Seleccione un contribuyente para eliminar.";
            MensajeColor = "Red";
            return;
        }

        try
        {
            await _contribuyenteRepo.DeleteAsync(SelectedContribuyente.Id);
            await CargarContribuyentesAsync();
            // Clears the form after the reload; the list shown may no longer include the
            // deactivated record. The message is set after it, since Nuevo empties it.
            Nuevo();
            Mensaje = "Contribuyente eliminado (desactivado).";
            MensajeColor = "Green";
        }
        catch (Exception ex)
        {
            var msg = ex.InnerException?.Message ?? ex.Message;
            Mensaje = "Error: " + msg;
            MensajeColor = "Red";
        }
    }

    [RelayCommand]
    private async Task QuitarFielAsync()
    {
        if (SelectedContribuyente == null)
        {
            Mensaje = "Seleccione un contribuyente de la lista primero.";
            MensajeColor = "Red";
            return;
        }

        // Nothing changes unless the user answers Yes.
        var result = MessageBox.Show(
            "¿Está seguro de quitar la FIEL de este contribuyente? Los archivos .cer y .key se eliminarán de la configuración.",
            "Quitar FIEL",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes) return;

        try
        {
            // The paths and encrypted password are cleared on the entity and persisted before the
            // central row is removed.
            SelectedContribuyente.CertificadoPath = null;
            SelectedContribuyente.KeyPath = null;
            SelectedContribuyente.KeyPasswordEncrypted = null;

            await _contribuyenteRepo.UpdateAsync(SelectedContribuyente);

            if (_fielRepository != null)
            {
                // A failure to delete the central row is ignored once the record itself has been
                // updated.
                try { await _fielRepository.DeleteAsync(SelectedContribuyente.Id); }
                catch (Exception) { }
            }

            // The form and the typed password are cleared to match the stored record, and the view
            // is told to empty its password box.
            CertificadoPath = null;
            KeyPath = null;
            _keyPassword = null;
            ClearPasswordRequested?.Invoke();
            AlmacenarCentral = false;
            await CargarContribuyentesAsync();

            Mensaje = "FIEL eliminada correctamente del contribuyente.";
            MensajeColor = "Green";
        }
        catch (Exception ex)
        {
            var msg = ex.InnerException?.Message ?? ex.Message;
            Mensaje = "Error al quitar FIEL: " + msg;
            MensajeColor = "Red";
        }
    }

    /// <summary>
    /// Stores or deletes the central FIEL copy for the given record, following AlmacenarCentral. It
    /// reads the form's paths and the typed password, not the stored entity.
    /// </summary>
    private async Task GuardarFielCentralAsync(int contribuyenteId)
    {
        if (_fielRepository == null || _fielEncryptionService == null) return;

        if (AlmacenarCentral)
        {
            // No real file paths are available. For example, after a first central save for id 7,
            // both paths read "FIEL_CENTRAL:7"; a second save finds the existing row and returns
            // without reading any files.
            if (string.IsNullOrWhiteSpace(CertificadoPath) ||
                string.IsNullOrWhiteSpace(KeyPath) ||
                CertificadoPath.StartsWith("FIEL_CENTRAL:") ||
                KeyPath.StartsWith("FIEL_CENTRAL:"))
            {
                var existingCentral = await _fielRepository.GetByContribuyenteIdAsync(contribuyenteId);
                if (existingCentral != null)
                {
                    return;
                }

                // Appended to the message when central storage was requested but no row exists and
                // there are no files to copy.
                Mensaje += $" (Advertencia: no se pudo almacenar la FIEL centralmente — faltan archivos .cer o .key)";
                MensajeColor = "Orange";
                return;
            }

            // Called before any Encrypt call below.
            _fielEncryptionService.EnsureMasterKey();

            var cerData = await File.ReadAllBytesAsync(CertificadoPath);
            var keyData = await File.ReadAllBytesAsync(KeyPath);

            // If no password was typed since the last clear, an empty array is stored rather than
            // the earlier saved password.
            var passwordBytes = string.IsNullOrEmpty(_keyPassword)
                ? Array.Empty<byte>()
                : System.Text.Encoding.UTF8.GetBytes(_keyPassword);

            var entity = new FielCentral
            {
                ContribuyenteId = contribuyenteId,
                CertificadoData = cerData,
                KeyEncrypted = keyData.Length > 0 ? _fielEncryptionService.Encrypt(keyData) : Array.Empty<byte>(),
                PasswordEncrypted = passwordBytes.Length > 0 ? _fielEncryptionService.Encrypt(passwordBytes) : Array.Empty<byte>(),
            };

            await _fielRepository.SaveAsync(entity);

            // The form and the stored record both switch to the marker, so later saves take the
            // early-return branch above.
            var centralMarker = $"FIEL_CENTRAL:{contribuyenteId}";
            CertificadoPath = centralMarker;
            KeyPath = centralMarker;

            if (SelectedContribuyente != null)
            {
                SelectedContribuyente.CertificadoPath = centralMarker;
                SelectedContribuyente.KeyPath = centralMarker;
                await _contribuyenteRepo.UpdateAsync(SelectedContribuyente);
            }
            else
            {
                // Without a selection, the record is fetched by id so the marker is still
                // persisted.
                var contribuyente = await _contribuyenteRepo.GetByIdAsync(contribuyenteId);
                if (contribuyente != null)
                {
                    contribuyente.CertificadoPath = centralMarker;
                    contribuyente.KeyPath = centralMarker;
                    await _contribuyenteRepo.UpdateAsync(contribuyente);
                }
            }
        }
        else
        {
            // With the box unchecked, every save deletes any central row for this id.
            await _fielRepository.DeleteAsync(contribuyenteId);
        }
    }

    [RelayCommand]
    private void AbrirLogs()
    {
        var logPath = AppLogger.GetLogFilePath();
        if (File.Exists(logPath))
        {
            // The log file is opened with the program the shell associates with it.
            Process.Start(new ProcessStartInfo(logPath) { UseShellExecute = true });
        }
        else
        {
            Mensaje = $"No se encontró el archivo de logs: {logPath}";
            MensajeColor = "Red";
        }
    }

    [RelayCommand]
    private async Task MigrarDatosAsync()
    {
        // Needs the configuration service to locate both folders.
        if (_configService == null)
        {
            MessageBox.Show("No se pudo acceder al servicio de configuración.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        var migration = new DataMigrationService(_configService);
        var status = await migration.DetectAsync();

        if (!status.OldPathExists)
        {
            MessageBox.Show("No se encontraron datos en la ubicación anterior (C:\\SatCFDI).", "Migración", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Offers a plain migration only when the old folder has XMLs and there are no duplicates.
        // Any other case reaching the next prompt, including an old folder with 0 XMLs and no
        // duplicates, gets the two-location prompt.
        if (!status.HasDuplicates && status.TotalXmlsOld > 0)
        {
            var result = MessageBox.Show(
                $"Se encontraron {status.TotalXmlsOld} XMLs en C:\\SatCFDI.\n\n" +
                $"¿Desea migrarlos a {status.CurrentDataFolder}?",
                "Migración de datos", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
                await RunMigration(migration, status.OldPath, status.CurrentDataFolder);
            return;
        }

        var dupResult = MessageBox.Show(
            $"Se detectaron CFDI en dos ubicaciones:\n\n" +
            $"1) {status.OldPath} — {status.TotalXmlsOld} XMLs\n" +
            $"2) {status.CurrentDataFolder} — {status.TotalXmlsDataFolder} XMLs\n\n" +
            $"¿Migrar datos de C:\\SatCFDI a la carpeta configurada?",
            "Migración de datos", MessageBoxButton.YesNo, MessageBoxImage.Question);

        if (dupResult == MessageBoxResult.Yes)
            await RunMigration(migration, status.OldPath, status.CurrentDataFolder);
    }

    /// <summary>
    /// Copies the data, then saves the migration flag. The flag is saved even when some items
    /// failed, and only the first error is shown.
    /// </summary>
    private async Task RunMigration(DataMigrationService migration, string source, string target)
    {
        var result = await migration.MigrateAsync(source, target);
        await migration.SaveMigrationFlagAsync();

        var msg = $"Migración completada:\n" +
                  $"• {result.XmlsMigrated} XMLs migrados\n" +
                  $"• {result.AcusesMigrated} acuses migrados\n" +
                  $"• {result.DatabasesMigrated} bases de datos\n\n" +
                  $"Errores: {result.Errors.Count}";

        if (result.Errors.Count > 0)
            msg += $"\n\nPrimer error: {result.Errors[0]}";

        MessageBox.Show(msg, "Resultado de migración", MessageBoxButton.OK,
            result.Errors.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);

        // The reload picks up the migrated records, and the session then points at the first one
        // in the list, if any exist.
        await CargarContribuyentesAsync();

        if (Contribuyentes.Count > 0)
            _session?.SetContribuyente(Contribuyentes[0]);
    }

    /// <summary>
    /// Hook generated for SelectedContribuyente; it runs only when the value actually changes, and
    /// a null value changes nothing. Outside a save it discards the typed password, clears the
    /// message and reloads the central state. During a save it only copies the fields.
    /// </summary>
    partial void OnSelectedContribuyenteChanged(Contribuyente? value)
    {
        if (value != null)
        {
            AppLogger.Info($"Contribuyente seleccionado: Id={value.Id}, RFC={value.Rfc}");
            if (!_guardando)
            {
                _keyPassword = null;
                ClearPasswordRequested?.Invoke();
            }
            // The fields are copied before the _guardando check, so saves also refresh the form
            // from the stored entity.
            Rfc = value.Rfc;
            Nombre = value.Nombre;
            MetodoAutenticacion = value.MetodoAutenticacion;
            CertificadoPath = value.CertificadoPath;
            KeyPath = value.KeyPath;
            Activo = value.Activo;
            if (_guardando) return;
            Mensaje = string.Empty;
            // Not awaited; CargarEstadoCentralAsync catches its own repository errors.
            _ = CargarEstadoCentralAsync(value.Id);
        }
    }
}
