/*
 * Runs a setup wizard that chooses where the application keeps its data: a local folder for
 * SQLite, or a PostgreSQL or SQL Server server. The user picks a provider, fills in the connection
 * fields and runs the test command. The test's outcome is kept in DbStatusMessage, DbExists and
 * UserConfirmedCreation. The save command reads those fields and refuses to run until a test has
 * left a status message. Saving creates the database and schema as needed, stores the
 * configuration by casting the injected service to DbConfigStore, and then raises SaveCompleted.
 * Cancel only raises CancelRequested for the hosting view.
 */
using System.IO;
using System.Windows;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SatDescargaMasiva.Application.Services;
using SatDescargaMasiva.Domain.Interfaces;
using SatDescargaMasiva.Domain.Models;
using SatDescargaMasiva.Infrastructure.Persistence;
using SatDescargaMasiva.Infrastructure.Security;

namespace SatDescargaMasiva.WPF.ViewModels;

public partial class DbConfigWizardViewModel : ObservableObject
{
    /// <summary>
    /// Both save paths cast this service to DbConfigStore. Any other implementation therefore
    /// throws InvalidCastException inside the try block, and the exception message is shown in
    /// Mensaje.
    /// </summary>
    private readonly IDbConfigService _configService;
    /// <summary>
    /// Kept outside the bindable properties and set only through SetPassword. It stays null until
    /// the view calls that method, so the test and save commands reject the input until then.
    /// </summary>
    private string? _password;
    /// <summary>
    /// Selects the PostgreSQL connection-string format and initializer. OnSelectedProviderChanged
    /// keeps it in step with SelectedProvider; it starts false, matching the initial Sqlite
    /// provider.
    /// </summary>
    private bool _isPostgreSql;

    [ObservableProperty]
    private DbProviderType _selectedProvider = DbProviderType.Sqlite;

    /// <summary>
    /// These computed flags have no change notification of their own, so OnSelectedProviderChanged
    /// raises it for them.
    /// </summary>
    public bool IsNetworkMode => SelectedProvider != DbProviderType.Sqlite;
    public bool IsSqliteMode => SelectedProvider == DbProviderType.Sqlite;

    [ObservableProperty]
    private string _server = string.Empty;

    [ObservableProperty]
    private int _port = 5432;

    [ObservableProperty]
    private string _user = "sa";

    [ObservableProperty]
    private string _databaseName = "wellevio_xmls_descargados";

    /// <summary>
    /// Set only in the constructor, from the stored license.
    /// </summary>
    [ObservableProperty]
    private bool _showNetworkOptions;

    [ObservableProperty]
    private string _dataFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "SatCFDI");

    [ObservableProperty]
    private string _mensaje = string.Empty;

    [ObservableProperty]
    private string _mensajeColor = "Black";

    [ObservableProperty]
    private bool _isTesting;

    [ObservableProperty]
    private bool _isSaving;

    /// <summary>
    /// Also serves as the "tested" marker: an empty value means no test has run since the last
    /// reset, and SaveAsync blocks on it.
    /// </summary>
    [ObservableProperty]
    private string _dbStatusMessage = string.Empty;

    [ObservableProperty]
    private string _dbStatusColor = "Gray";

    /// <summary>
    /// True after a writable folder check or a successful existence check. SaveAsync uses it to
    /// skip database creation.
    /// </summary>
    [ObservableProperty]
    private bool _dbExists;

    /// <summary>
    /// Written only by the prompt in HandleDbCheckResult and never reset on a provider change.
    /// </summary>
    [ObservableProperty]
    private bool _userConfirmedCreation;

    public event EventHandler? SaveCompleted;
    public event EventHandler? CancelRequested;

    public DbConfigWizardViewModel(IDbConfigService configService)
    {
        _configService = configService;
        // If loading the license fails in any way, the network options stay hidden, with no error
        // shown.
        try
        {
            var store = new SatDescargaMasiva.Infrastructure.Security.LicenseStore();
            var license = store.LoadLicense();
            if (license != null && (license.LicenseType == "multi" || license.LicenseType == "multi-user"))
            {
                // Both conditions must hold: a "multi" license whose Expires is later than now
                // enables the network options, while a missing Expires leaves them hidden.
                if (license.Expires.HasValue && license.Expires.Value >= DateTime.UtcNow)
                    ShowNetworkOptions = true;
            }
        }
        catch { }
    }

    /// <summary>
    /// Every provider change resets User to the provider's default login, discarding whatever the
    /// user typed, and clears the test status, so Save asks for a test of the new provider.
    /// </summary>
    partial void OnSelectedProviderChanged(DbProviderType value)
    {
        OnPropertyChanged(nameof(IsNetworkMode));
        OnPropertyChanged(nameof(IsSqliteMode));
        DbStatusMessage = string.Empty;
        if (value == DbProviderType.PostgreSql)
        {
            _isPostgreSql = true;
            User = "postgres";
        }
        else
        {
            _isPostgreSql = false;
            User = "sa";
        }
    }

    /// <summary>
    /// Stores the password that both the test and save commands read; nothing in this class clears
    /// it.
    /// </summary>
    public void SetPassword(string password)
    {
        _password = password;
    }

    [RelayCommand]
    private void ExaminarCarpeta()
    {
        // Starts the picker at the current folder. Cancelling the dialog changes nothing.
        var dialog = new OpenFolderDialog
        {
            DefaultDirectory = DataFolder,
            Title = "Seleccione la carpeta donde se guardarán los datos"
        };
        if (dialog.ShowDialog() == true)
        {
            DataFolder = dialog.FolderName;
            // The status is cleared and the new folder is re-checked at once, so DbStatusMessage
            // always reflects the folder just chosen.
            DbStatusMessage = "";
            TestSqliteConnection();
        }
    }

    [RelayCommand]
    private async Task TestConnectionAsync()
    {
        // For SQLite the test is only the synchronous folder-write check, with no server involved.
        if (SelectedProvider == DbProviderType.Sqlite)
        {
            TestSqliteConnection();
            return;
        }

        // These checks return before IsTesting is set, so validation failures never show a busy
        // state.
        if (string.IsNullOrWhiteSpace(Server))
        {
            Mensaje = "El servidor es obligatorio.";
            MensajeColor = "Red";
            return;
        }

        if (string.IsNullOrWhiteSpace(_password))
        {
            Mensaje = "La contraseña es obligatoria.";
            MensajeColor = "Red";
            return;
        }

        IsTesting = true;
        Mensaje = "Probando conexión...";
        MensajeColor = "Gray";
        DbStatusMessage = string.Empty;
        DbStatusColor = "Gray";

        try
        {
            // For PostgreSQL, the DbConfigStore helper builds the string with the port, or it is
            // formatted inline when the service is another type. SQL Server goes through the
            // interface builder with no port.
            var connectionString = _isPostgreSql
                ? _configService is DbConfigStore configStore 
                    ? configStore.BuildPostgreSqlConnectionString(Server, Port, User, _password, DatabaseName)
                    : $"Host={Server};Port={Port};Database={DatabaseName};Username={User};Password={_password};"
                : _configService.BuildConnectionString(Server, User, _password, DatabaseName);

            if (_isPostgreSql)
            {
                var pgInitializer = new PostgreSqlInitializer();
                // Server reachability is checked before the database. If the server fails, the
                // method returns early, so DbExists and UserConfirmedCreation keep their previous
                // values.
                var (serverOk, serverError) = await pgInitializer.TestServerConnectionAsync(connectionString);
                if (!serverOk)
                {
                    Mensaje = $"Error de conexión al servidor: {serverError}";
                    MensajeColor = "Red";
                    DbStatusMessage = "Error de conexión";
                    DbStatusColor = "Red";
                    return;
                }

                var (exists, dbError) = await pgInitializer.CheckDatabaseExistsAsync(connectionString);
                HandleDbCheckResult(exists, dbError);
            }
            else
            {
                var ssInitializer = new SqlServerInitializer();
                var (serverOk, serverError) = await ssInitializer.TestServerConnectionAsync(connectionString);
                if (!serverOk)
                {
                    Mensaje = $"Error de conexión al servidor: {serverError}";
                    MensajeColor = "Red";
                    DbStatusMessage = "Error de conexión";
                    DbStatusColor = "Red";
                    return;
                }

                var (exists, dbError) = await ssInitializer.CheckDatabaseExistsAsync(connectionString);
                HandleDbCheckResult(exists, dbError);
            }
        }
        catch (Exception ex)
        {
            Mensaje = $"Error: {ex.Message}";
            MensajeColor = "Red";
            DbStatusMessage = "Error";
            DbStatusColor = "Red";
        }
        finally
        {
            IsTesting = false;
        }
    }

    /// <summary>
    /// Proves the folder is usable by creating it, then writing and deleting an empty marker file.
    /// Here DbExists means "folder writable", not that a database file exists. Permission or IO
    /// failures fall into the catch block and set it false.
    /// </summary>
    private void TestSqliteConnection()
    {
        try
        {
            Directory.CreateDirectory(DataFolder);
            var testFile = Path.Combine(DataFolder, ".test_write");
            File.WriteAllText(testFile, "");
            File.Delete(testFile);
            DbExists = true;
            DbStatusMessage = "✅ Carpeta válida";
            DbStatusColor = "Green";
            Mensaje = $"Los datos se guardarán en: {DataFolder}";
            MensajeColor = "Green";
        }
        catch (Exception ex)
        {
            DbExists = false;
            DbStatusMessage = "❌ Error";
            DbStatusColor = "Red";
            Mensaje = $"Error al acceder a la carpeta: {ex.Message}";
            MensajeColor = "Red";
        }
    }

    /// <summary>
    /// A non-null dbError takes precedence over exists and leaves DbExists and
    /// UserConfirmedCreation untouched. For a missing database, a modal Yes/No prompt records the
    /// answer in UserConfirmedCreation, which SaveAsync later reads to decide whether to create the
    /// database or refuse to save.
    /// </summary>
    private void HandleDbCheckResult(bool exists, string? dbError)
    {
        if (dbError != null)
        {
            Mensaje = $"Error al verificar base de datos: {dbError}";
            MensajeColor = "Red";
            DbStatusMessage = "Error de verificación";
            DbStatusColor = "Red";
            return;
        }

        if (exists)
        {
            DbExists = true;
            DbStatusMessage = "✅ Existe";
            DbStatusColor = "Green";
            Mensaje = $"La base de datos '{DatabaseName}' existe y será utilizada.";
            MensajeColor = "Green";
        }
        else
        {
            DbExists = false;
            DbStatusMessage = "❌ No existe";
            DbStatusColor = "Red";

            var result = MessageBox.Show(
                $"La base de datos '{DatabaseName}' no existe. ¿Desea crearla?",
                "Base de datos no encontrada",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            UserConfirmedCreation = result == MessageBoxResult.Yes;

            if (result == MessageBoxResult.Yes)
            {
                Mensaje = "Se creará la base de datos al guardar la configuración.";
                MensajeColor = "Blue";
            }
            else
            {
                Mensaje = "Configure un nombre de base de datos existente o confirme la creación.";
                MensajeColor = "Orange";
            }
        }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (SelectedProvider == DbProviderType.Sqlite)
        {
            if (string.IsNullOrWhiteSpace(DataFolder))
            {
                Mensaje = "La carpeta de datos es obligatoria.";
                MensajeColor = "Red";
                return;
            }

            // Any non-empty status, whether success or error from the last folder check, lets the
            // save proceed.
            if (string.IsNullOrEmpty(DbStatusMessage))
            {
                Mensaje = "Primero pruebe la carpeta antes de guardar.";
                MensajeColor = "Orange";
                return;
            }

            IsSaving = true;
            Mensaje = "Guardando configuración...";
            MensajeColor = "Gray";

            try
            {
                // The configuration is saved before the schema is ensured, so a schema failure
                // still leaves the new SQLite settings stored.
                var connectionString = SqliteInitializer.GetMasterConnectionString(DataFolder);
                Directory.CreateDirectory(DataFolder);
                ((DbConfigStore)_configService).SaveConfig(connectionString, DbProviderType.Sqlite, DataFolder);

                var sqliteInit = new SqliteInitializer();
                await sqliteInit.EnsureMasterSchemaAsync(connectionString);

                Mensaje = "Configuración guardada correctamente.";
                MensajeColor = "Green";

                // Verificar si hay CFDI en C:\SatCFDI para migrar
                var migrationService = new Application.Services.DataMigrationService(_configService);
                // The migration prompt appears only when no migration flag exists, the old
                // location exists and the detection reports duplicates. All three conditions must
                // hold.
                var migStatus = await migrationService.DetectAsync();
                if (!await migrationService.HasMigrationFlagAsync() && migStatus.OldPathExists && migStatus.HasDuplicates)
                {
                    var migrateResult = MessageBox.Show(
                        $"Se detectaron CFDI en C:\\SatCFDI que pueden migrarse a {DataFolder}.\n\n" +
                        $"{migStatus.TotalXmlsOld} XMLs encontrados en la ubicación anterior.\n\n" +
                        "¿Desea migrarlos ahora?",
                        "Migración de datos",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);

                    if (migrateResult == MessageBoxResult.Yes)
                    {
                        var result = await migrationService.MigrateAsync(
                            migStatus.OldPath,
                            DataFolder);

                        // The flag is written only after a completed migration. Answering No
                        // leaves it unset, so the prompt returns on the next SQLite save.
                        await migrationService.SaveMigrationFlagAsync();
                        Mensaje = $"Migración completada: {result.XmlsMigrated} XMLs, {result.AcusesMigrated} acuses.";
                    }
                }

                // Raised whether or not the user migrated. An exception during detection or
                // migration skips this event, even though the configuration was already saved.
                SaveCompleted?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Mensaje = $"Error: {ex.Message}";
                MensajeColor = "Red";
            }
            finally
            {
                IsSaving = false;
            }
            return;
        }

        if (string.IsNullOrWhiteSpace(Server))
        {
            Mensaje = "El servidor es obligatorio.";
            MensajeColor = "Red";
            return;
        }

        if (string.IsNullOrWhiteSpace(_password))
        {
            Mensaje = "La contraseña es obligatoria.";
            MensajeColor = "Red";
            return;
        }

        if (string.IsNullOrEmpty(DbStatusMessage))
        {
            Mensaje = "Primero pruebe la conexión antes de guardar.";
            MensajeColor = "Orange";
            return;
        }

        IsSaving = true;
        Mensaje = "Guardando configuración...";
        MensajeColor = "Gray";

        try
        {
            var connectionString = _isPostgreSql
                ? _configService is DbConfigStore configStore 
                    ? configStore.BuildPostgreSqlConnectionString(Server, Port, User, _password, DatabaseName)
                    : $"Host={Server};Port={Port};Database={DatabaseName};Username={User};Password={_password};"
                : _configService.BuildConnectionString(Server, User, _password, DatabaseName);

            // There are three cases. If the database exists, creation is skipped. If it is missing
            // and creation was confirmed, it is created. If it is missing without confirmation,
            // the save aborts with no changes made.
            if (!DbExists && UserConfirmedCreation)
            {
                Mensaje = "Creando base de datos...";
                MensajeColor = "Gray";
                if (_isPostgreSql)
                {
                    var pgInit = new PostgreSqlInitializer();
                    await pgInit.EnsureMasterDatabaseAsync(connectionString);
                }
                else
                {
                    var ssInit = new SqlServerInitializer();
                    await ssInit.EnsureMasterDatabaseAsync(connectionString);
                }
            }
            else if (!DbExists && !UserConfirmedCreation)
            {
                Mensaje = "No se puede guardar: la base de datos no existe y no se confirmó la creación.";
                MensajeColor = "Red";
                return;
            }

            // The schema is ensured in every case that reaches this point, including existing
            // databases.
            Mensaje = "Creando esquema de base de datos...";
            MensajeColor = "Gray";
            if (_isPostgreSql)
            {
                var pgInit = new PostgreSqlInitializer();
                await pgInit.EnsureMasterSchemaAsync(connectionString);
            }
            else
            {
                var ssInit = new SqlServerInitializer();
                await ssInit.EnsureMasterSchemaAsync(connectionString);
            }

            ((DbConfigStore)_configService).SaveConfig(connectionString, SelectedProvider);

            Mensaje = "Configuración guardada correctamente.";
            MensajeColor = "Green";

            SaveCompleted?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            Mensaje = $"Error: {ex.Message}";
            MensajeColor = "Red";
        }
        finally
        {
            IsSaving = false;
        }
    }

    /// <summary>
    /// Changes no state; closing or discarding the wizard is left to the event's subscribers.
    /// </summary>
    [RelayCommand]
    private void Cancel()
    {
        CancelRequested?.Invoke(this, EventArgs.Empty);
    }
}
