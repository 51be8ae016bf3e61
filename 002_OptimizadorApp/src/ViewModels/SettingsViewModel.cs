/*
 * Backs the settings page: it maps the stored theme and cleaner age preferences to list indexes
 * and writes them back on every change, shows read-only paths and runtime details, and reports the
 * broker's connection state. Each index change saves the shared settings at once through
 * AppSettings, which then raises its Changed event. Connecting refreshes the status text and fills
 * the error text on failure.
 */
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.ComponentModel;
using Optimizador.App.Services;
using Optimizador.Core.Services;

namespace Optimizador.App.ViewModels;

/// <summary>Página "Ajustes": preferencias, estado del broker y acceso a los archivos de datos.</summary>
public partial class SettingsViewModel : ObservableObject
{
    // 0 = Sistema, 1 = Claro, 2 = Oscuro
    [ObservableProperty] private int _themeIndex;

    // 0 = Todo, 1 = Último día, 2 = Última semana, 3 = Último mes
    [ObservableProperty] private int _ageIndex;

    [ObservableProperty] private string _brokerStatusText;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))] private string _errorText;

    public bool HasError => !string.IsNullOrWhiteSpace(ErrorText);

    public string ProductName => "Optimizador";
    public string VersionText => "Versión 1.0.0-phase0";
    public string OsText => RuntimeInformation.OSDescription;
    public string FrameworkText => ".NET " + Environment.Version;

    public string DataPath => AppPaths.Root;

    public string ModeText => AppPaths.IsPortable
        ? "Portable · los datos se guardan junto a la aplicación"
        : "Estándar · los datos se guardan en %LOCALAPPDATA%";

    public string JournalPath => AppPaths.JournalFile;
    public string BackupPath => AppPaths.VisualEffectsBackupFile;
    public string SettingsPath => AppSettings.SettingsPath;

    public SettingsViewModel()
    {
        // Fields are set directly so the generated change handlers do not run and nothing is saved
        // while loading; any theme other than "light" or "dark", including "system", maps to 0.
        _themeIndex = AppSettings.Current.Theme switch { "light" => 1, "dark" => 2, _ => 0 };
        // Any stored age other than 0, 1 or 30 falls to index 2; for example 14 days shows as the
        // weekly option, and 7 is written only once the user changes the selection.
        _ageIndex = AppSettings.Current.DefaultMinAgeDays switch { 0 => 0, 1 => 1, 30 => 3, _ => 2 };
        _brokerStatusText = string.Empty;
        RefreshBroker();
    }

    partial void OnThemeIndexChanged(int value)
    {
        // Index 0 and any out-of-range index store "system".
        AppSettings.Current.Theme = value switch { 1 => "light", 2 => "dark", _ => "system" };
        AppSettings.Save();
    }

    partial void OnAgeIndexChanged(int value)
    {
        AppSettings.Current.DefaultMinAgeDays = value switch { 1 => 1, 2 => 7, 3 => 30, _ => 0 };
        AppSettings.Save();
    }

    // --- broker -------------------------------------------------------------

    public void RefreshBroker()
    {
        var broker = AppServices.Broker;
        var status = broker.Status;
        // A cached status alone is not enough: the client must also report being connected,
        // otherwise the hint about connecting on demand is shown.
        if (status == null || !broker.IsConnected)
        {
            BrokerStatusText = "No conectado. Se conecta al ejecutar una acción que requiere permisos.";
        }
        else
        {
            var elevation = status.Elevated ? "elevado" : "sin elevación";
            BrokerStatusText = $"Conectado · {status.User} @ {status.Machine} · v{status.Version} · PID {status.ProcessId} · {elevation}";
        }
    }

    public async Task ConnectBrokerAsync()
    {
        ErrorText = null;
        try
        {
            BrokerStatusText = "Conectando... Acepta el aviso de UAC si aparece.";
            var connected = await AppServices.Broker.ConnectAsync();
            RefreshBroker();
            if (!connected)
            {
                // A false result with no reported error still gets a fixed message, so HasError
                // becomes true.
                ErrorText = AppServices.Broker.LastError ?? "No se pudo conectar con el broker.";
            }
        }
        catch (Exception ex)
        {
            BrokerStatusText = "No conectado.";
            ErrorText = ex.Message;
        }
    }
}
