using Optimizador.Core.Services;

namespace Optimizador.App.Services;

/// <summary>Punto único de acceso a los servicios y al cliente del broker para la interfaz.</summary>
public static class AppServices
{
    /// <summary>
    /// Single shared instances for the app's lifetime; every page sees the same broker connection
    /// and status.
    /// </summary>
    public static BrokerClient Broker { get; } = new();
    public static JournalService Journal { get; } = new();

    /// <summary>Servicio de inicio local, para los elementos que no requieren elevación.</summary>
    public static StartupService LocalStartup { get; } = new(null, null);

    /// <summary>Métricas del sistema.</summary>
    public static SystemMetricsService Metrics { get; } = new();

    /// <summary>Informe del equipo.</summary>
    public static SystemReportService Reports { get; } = new();
    public static CleanerService LocalCleaner { get; } = new(null, null);
}
