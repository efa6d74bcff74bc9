/*
 * Drives a WPF license dialog: the constructor reads the stored license once, picks one of four
 * states (expired, demo, code license, none), fills the status panel through PopulateStatus and
 * sets any expiry warning. InitializeAsync, called after construction, asks the server to restore
 * an earlier demo while demo activation is still offered. The demo and serial commands call the
 * license service, report through the bound status properties, and raise RequestClose with true on
 * success. Continue and Exit raise it with true and false. IsWorking marks a command in progress,
 * and derived visibility flags follow the properties that notify them.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SatDescargaMasiva.Application.Logging;
using SatDescargaMasiva.Application.Services;
using SatDescargaMasiva.Infrastructure.Security;

namespace SatDescargaMasiva.WPF.ViewModels;

public partial class LicenseDialogViewModel : ObservableObject
{
    /// <summary>
    /// Performs the server-side work: demo activation, demo recovery and serial activation.
    /// </summary>
    private readonly ILicenseService _licenseService;
    /// <summary>
    /// Supplies the stored license record and the machine id sent with every activation request.
    /// </summary>
    private readonly LicenseStore _licenseStore;

    [ObservableProperty]
    private string _serial = string.Empty;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private bool _statusVisible;

    [ObservableProperty]
    private Brush _statusBackground = Brushes.Transparent;

    [ObservableProperty]
    private string _demoMessage = string.Empty;

    [ObservableProperty]
    private bool _demoMessageVisible;

    [ObservableProperty]
    private string _serialMessage = string.Empty;

    /// <summary>
    /// Holds the color as a string, either a name such as "Gray" or a hex value such as "#F44336".
    /// </summary>
    [ObservableProperty]
    private string _serialMessageColor = "Gray";

    [ObservableProperty]
    private bool _serialMessageVisible;

    [ObservableProperty]
    private bool _canActivateDemo;

    [ObservableProperty]
    private bool _isWorking;

    /// <summary>
    /// Starts true; only the constructor's expired branch clears it, and every successful
    /// activation or recovery sets it again.
    /// </summary>
    [ObservableProperty]
    private bool _canContinue = true;

    /// <summary>
    /// ShowLicenseStatus is computed, so it needs this extra change notification to refresh in the
    /// view.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowLicenseStatus))]
    private bool _expiredVisible;

    [ObservableProperty]
    private string _title = "Activación de Licencia";

    /// <summary>
    /// Feeds both derived visibility flags; setting it through the generated property also runs
    /// OnShowStatusOnlyChanged.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowActivationSections))]
    [NotifyPropertyChangedFor(nameof(ShowLicenseStatus))]
    private bool _showStatusOnly;

    // License status
    [ObservableProperty]
    private string _serialDisplay = string.Empty;

    [ObservableProperty]
    private string _licenseTypeDisplay = string.Empty;

    [ObservableProperty]
    private string _activatedDisplay = string.Empty;

    [ObservableProperty]
    private string _expiresDisplay = string.Empty;

    [ObservableProperty]
    private string _daysRemainingDisplay = string.Empty;

    /// <summary>
    /// Also feeds ShowLicenseStatus, so an expired license still shows the status panel through
    /// ExpiredVisible.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowLicenseStatus))]
    private bool _hasActiveLicense;

    [ObservableProperty]
    private string _statusText = string.Empty;

    [ObservableProperty]
    private Brush _statusIndicatorColor = Brushes.Gray;

    [ObservableProperty]
    private string _footerExitText = "Salir";

    [ObservableProperty]
    private string _expirationWarning = string.Empty;

    [ObservableProperty]
    private string _expirationWarningColor = "#FFA000";

    [ObservableProperty]
    private bool _hasExpirationWarning;

    /// <summary>
    /// The argument is true when the dialog ends with a usable license or Continue, and false for
    /// Exit.
    /// </summary>
    public event EventHandler<bool?>? RequestClose;

    public LicenseDialogViewModel(ILicenseService licenseService, LicenseStore licenseStore)
    {
        _licenseService = licenseService;
        _licenseStore = licenseStore;
       // Everything the constructor sets comes from this one snapshot; the record is not read
       // again later.
       var stored = _licenseStore.LoadLicense();

        // Expiry is tested first, so an expired demo shows the expired state rather than the demo
        // one. Backing fields are written directly here, so no change notifications fire during
        // construction.
        if (stored?.LicenseType == "expired" || (stored?.Expires.HasValue == true && stored.Expires.Value < DateTime.UtcNow))
        {
            _expiredVisible = true;
            _canContinue = false;
            _canActivateDemo = false;
            _statusMessage = "Licencia expirada. Ingrese un código de licencia para reactivar.";
            _statusVisible = true;
            _showStatusOnly = false;
        }
        else if (stored?.LicenseType == "demo")
        {
            _demoMessage = "Ya has activado la demo en este equipo.";
            _canActivateDemo = false;
            // The start date is appended only when ActivatedAt is set. It is converted to local
            // time and shown as dd/MM/yyyy.
            _statusMessage = $"Demo activada. {(stored.ActivatedAt.HasValue ? $"Inicio: {stored.ActivatedAt.Value.ToLocalTime():dd/MM/yyyy}" : "")}";
            _statusVisible = true;
        }
        else if (stored is not null && !string.IsNullOrEmpty(stored.Serial))
        {
            _demoMessage = "Ya tienes una licencia activada con código.";
            _canActivateDemo = false;
            _showStatusOnly = true;
        }
        else
        {
            // Reached when nothing is stored, or when the record is neither expired nor a demo and
            // has an empty serial.
            _canActivateDemo = true;
            _statusMessage = "No hay licencia activada. Active una demo de 20 días o ingrese un código de licencia.";
            _statusVisible = true;
        }

        // PopulateStatus assigns through the generated properties, unlike the branches above.
        PopulateStatus(stored);

        if (stored is not null)
        {
            if (stored.Expires.HasValue)
            {
                // TimeSpan.Days truncates toward zero. A demo with 2 days 23 hours left gives 2,
                // which is at or below 3, so it warns "expira en 2 días". An expiry passed five
                // hours ago gives 0 and takes the red expired branch.
                var daysRemaining = (stored.Expires.Value - DateTime.UtcNow).Days;
                var isDemo = stored.LicenseType == "demo";
                // Any non-demo type gets the 30-day threshold and is labeled "anual" below.
                var warningDays = isDemo ? 3 : 30;

                if (daysRemaining <= 0)
                {
                    ExpirationWarning = "⚠️ Licencia expirada. Contacte a soporte para renovar.";
                    ExpirationWarningColor = "#D32F2F";
                    HasExpirationWarning = true;
                }
                else if (daysRemaining <= warningDays)
                {
                    var type = isDemo ? "demo" : "anual";
                    ExpirationWarning = $"⚠️ Su licencia {type} expira en {daysRemaining} día{(daysRemaining == 1 ? "" : "s")}. Contacte a soporte para renovar.";
                    ExpirationWarningColor = "#FFA000";
                    HasExpirationWarning = true;
                }
            }
        }
    }

    /// <summary>
    /// Fills the read-only status panel. Without a serial, only the flag, the text and the gray
    /// indicator change, and the display fields keep their earlier values.
    /// </summary>
    private void PopulateStatus(LicenseData? stored)
    {
        // Uses the same expiry test as the constructor, so both agree on which records count as
        // expired.
        var isExpired = stored?.LicenseType == "expired" ||
                       (stored?.Expires.HasValue == true && stored.Expires.Value < DateTime.UtcNow);

        if (stored is null || string.IsNullOrEmpty(stored.Serial))
        {
            HasActiveLicense = false;
            StatusText = "Sin licencia activa";
            StatusIndicatorColor = Brushes.Gray;
            return;
        }

        SerialDisplay = stored.Serial;
        var licTypeRaw = stored.LicenseType ?? "";
        // Known type codes become readable labels and unknown codes are shown as stored. A null
        // type gives "Desconocido", while an empty string is shown empty.
        LicenseTypeDisplay = licTypeRaw switch
        {
            "demo" => "Demo",
            "single" or "single-user" => "Individual",
            "multi" or "multi-user" => "Multiusuario",
            _ => stored.LicenseType ?? "Desconocido"
        };
        ActivatedDisplay = stored.ActivatedAt.HasValue
            ? stored.ActivatedAt.Value.ToLocalTime().ToString("dd/MM/yyyy")
            : "N/A";
        ExpiresDisplay = stored.Expires.HasValue
            ? stored.Expires.Value.ToLocalTime().ToString("dd/MM/yyyy")
            : "N/A";

        // Expired records still fill the serial, type and date fields above before this early
        // exit.
        HasActiveLicense = !isExpired;
        if (isExpired)
        {
            StatusText = "Expirada";
            StatusIndicatorColor = Brushes.Gray;
            DaysRemainingDisplay = "0 días";
            return;
        }

        if (stored.Expires.HasValue)
        {
            // Casting TotalDays also truncates. With 0.6 days left, this gives 0 and the red
            // "Expirada" state, even though isExpired was false.
            var daysRemaining = (int)(stored.Expires.Value - DateTime.UtcNow).TotalDays;
            DaysRemainingDisplay = $"{daysRemaining} días";
            if (daysRemaining <= 0)
            {
                StatusText = "Expirada";
                // Red marks a zero day count, while the isExpired branch above uses gray.
                StatusIndicatorColor = new SolidColorBrush(Color.FromRgb(244, 67, 54));
            }
            else
            {
                StatusText = "Activa";
                StatusIndicatorColor = new SolidColorBrush(Color.FromRgb(76, 175, 80));
            }
        }
        else
        {
            // Sin expiración = activa permanentemente
            DaysRemainingDisplay = "N/A";
            StatusText = "Activa (sin expiración)";
            StatusIndicatorColor = new SolidColorBrush(Color.FromRgb(76, 175, 80));
        }
    }

    /// <summary>
    /// Asks the store on every read instead of caching the value.
    /// </summary>
    public string MachineId => _licenseStore.GetMachineId();
    public bool ShowActivationSections => !ShowStatusOnly;
    /// <summary>
    /// True for a code license, an expired record or any unexpired license with a serial.
    /// </summary>
    public bool ShowLicenseStatus => ShowStatusOnly || ExpiredVisible || HasActiveLicense;

    /// <summary>
    /// Returns a completed task when demo activation is not offered, so callers can always await
    /// it.
    /// </summary>
    public Task InitializeAsync()
    {
        if (CanActivateDemo)
        {
            // The recovery runs only when no demo, expired or code license was found, which avoids
            // server calls for configured machines.
            return TryAutoRecoverAsync();
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Any failure is swallowed, so the dialog stays in its normal no-license state and the user
    /// can still activate by hand.
    /// </summary>
    private async Task TryAutoRecoverAsync()
    {
        try
        {
            var machineId = _licenseStore.GetMachineId();
            var recovery = await _licenseService.TryRecoverDemoAsync(machineId);
            if (recovery is not null && recovery.HasLicense)
            {
                // Demo ya existe en el server, recuperar automáticamente
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // The null-forgiving operator means a recovery with HasLicense set is expected
                    // to carry Expires.
                    StatusMessage = $"Demo recuperada. Expira: {recovery.Expires!.Value.ToLocalTime():dd/MM/yyyy}";
                    StatusBackground = new SolidColorBrush(Color.FromRgb(76, 175, 80));
                    StatusVisible = true;
                    CanActivateDemo = false;
                    CanContinue = true;
                    DemoMessage = "Demo recuperada.";
                    DemoMessageVisible = true;
                    // Unlike the command paths, this closes at once, without the half-second
                    // pause.
                    RequestClose?.Invoke(this, true);
                });
            }
        }
        catch { }
    }

    /// <summary>
    /// The generated command is named ActivateDemoCommand. It is an async relay command, which by
    /// default refuses a second run while one is still in progress.
    /// </summary>
    [RelayCommand]
    private async Task ActivateDemoAsync()
    {
        // The finally block resets this flag on every path, including exceptions.
        IsWorking = true;
        SerialMessageVisible = false;
        try
        {
            var machineId = _licenseStore.GetMachineId();
            AppLogger.Debug($"LicenseDialog: MachineID={machineId}");
            // Shows the machine id while the request runs, and leaves it visible if the call
            // fails.
            StatusMessage = $"MachineID: {machineId}";
            StatusVisible = true;
            var result = await _licenseService.ActivateDemoAsync(machineId);
            if (result.Success)
            {
                StatusMessage = "Demo activada correctamente por 20 días.";
                StatusBackground = new SolidColorBrush(Color.FromRgb(76, 175, 80));
                StatusVisible = true;
                CanActivateDemo = false;
                CanContinue = true;
                DemoMessage = "Demo activada.";
                DemoMessageVisible = true;
                // The short pause lets the success message render before the dialog closes.
                await Task.Delay(500);
                RequestClose?.Invoke(this, true);
            }
            else if (result.Message?.Contains("ya usó el período demo") == true)
            {
                StatusMessage = "Recuperando demo anterior...";
                StatusBackground = new SolidColorBrush(Color.FromRgb(255, 160, 0));
                StatusVisible = true;
                // Asks the server for the existing demo tied to this machine id instead of
                // creating a new one.
                var recovery = await _licenseService.TryRecoverDemoAsync(machineId);
                AppLogger.Debug($"Recovery result: {(recovery is null ? "null" : $"HasLicense={recovery.HasLicense}, HasSerial={!string.IsNullOrEmpty(recovery.Serial)}, Expires={recovery.Expires}")}");
                if (recovery is not null && recovery.HasLicense)
                {
                    StatusMessage = $"Demo recuperada. Expira: {recovery.Expires!.Value.ToLocalTime():dd/MM/yyyy}";
                    StatusBackground = new SolidColorBrush(Color.FromRgb(76, 175, 80));
                    CanActivateDemo = false;
                    CanContinue = true;
                    await Task.Delay(500);
                    RequestClose?.Invoke(this, true);
                }
                else
                {
                    // The machine id is included in the message so the user can give it to
                    // support.
                    StatusMessage = $"No se pudo recuperar la demo (mid:{machineId}). Contacta a soporte.";
                    StatusBackground = new SolidColorBrush(Color.FromRgb(244, 67, 54));
                }
            }
            else
            {
                StatusMessage = result.Message ?? "Error al activar demo.";
                StatusBackground = new SolidColorBrush(Color.FromRgb(244, 67, 54));
                StatusVisible = true;
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error: {ex.Message}";
            StatusBackground = new SolidColorBrush(Color.FromRgb(244, 67, 54));
            StatusVisible = true;
        }
        finally
        {
            IsWorking = false;
        }
    }

    [RelayCommand]
    private async Task ActivateSerialAsync()
    {
        // Blank or whitespace input stops here with an inline message. No service call is made and
        // IsWorking is untouched.
        if (string.IsNullOrWhiteSpace(Serial))
        {
            SerialMessage = "Ingresa el código de licencia.";
            SerialMessageColor = "#F44336";
            SerialMessageVisible = true;
            return;
        }

        IsWorking = true;
        StatusVisible = false;
        SerialMessageVisible = false;
        try
        {
            var machineId = _licenseStore.GetMachineId();
            // The code is normalized before sending; for example, " ab12-cd " becomes "AB12-CD".
            // The second argument is always an empty string.
            var result = await _licenseService.ActivateSerialAsync(Serial.Trim().ToUpper(), "", machineId);
            if (result.Success)
            {
                StatusMessage = "Licencia activada correctamente.";
                StatusBackground = new SolidColorBrush(Color.FromRgb(76, 175, 80));
                StatusVisible = true;
                CanActivateDemo = false;
                CanContinue = true;
                // Same pause as the demo path, so the success text is seen before closing.
                await Task.Delay(500);
                RequestClose?.Invoke(this, true);
            }
            else
            {
                StatusMessage = result.Message ?? "Error al activar licencia.";
                StatusBackground = new SolidColorBrush(Color.FromRgb(244, 67, 54));
                StatusVisible = true;
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error: {ex.Message}";
            StatusBackground = new SolidColorBrush(Color.FromRgb(244, 67, 54));
            StatusVisible = true;
        }
        finally
        {
            IsWorking = false;
        }
    }

    [RelayCommand]
    private void Continue()
    {
        // Closes with true without checking CanContinue itself.
        RequestClose?.Invoke(this, true);
    }

    [RelayCommand]
    private void Exit()
    {
        // Closes with false, whatever the current license state.
        RequestClose?.Invoke(this, false);
    }

    /// <summary>
    /// Only a change to true acts. Setting it back to false does not restore the title or the exit
    /// text, and the constructor's direct field write never reaches this hook.
    /// </summary>
    partial void OnShowStatusOnlyChanged(bool value)
    {
        if (value)
        {
            Title = "";
            FooterExitText = "Cerrar";
        }
    }
}
