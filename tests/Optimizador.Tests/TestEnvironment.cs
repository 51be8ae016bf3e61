using System.Management;
using System.Runtime.CompilerServices;

[assembly: Xunit.v3.Parallelization(Mode = Xunit.Sdk.ParallelMode.None)]

namespace Optimizador.Tests
{
    /// <summary>
    /// Isolates the run: AppPaths resolves OPTIMIZADOR_DATA once per process and the broker inherits
    /// the environment, so both are set before any test touches AppPaths or AppServices.
    /// </summary>
    internal static class TestEnvironment
    {
        public static string Root { get; } = Path.Combine(Path.GetTempPath(), "optimizador-tests-" + Guid.NewGuid().ToString("N"));
        public static string Data => Path.Combine(Root, "data");
        public static string Temp => Path.Combine(Root, "temp");

        [ModuleInitializer]
        internal static void Initialize()
        {
            // In a broker the tests started, this assembly is only its startup hook.
            if (Environment.GetEnvironmentVariable("DOTNET_STARTUP_HOOKS") == typeof(StartupHook).Assembly.Location) return;
            Directory.CreateDirectory(Data);
            Directory.CreateDirectory(Temp);
            Environment.SetEnvironmentVariable("OPTIMIZADOR_DATA", Data);
            Environment.SetEnvironmentVariable("TEMP", Temp);
            Environment.SetEnvironmentVariable("TMP", Temp);
            // The brokers the tests start run the same hook before their Main.
            Environment.SetEnvironmentVariable("DOTNET_STARTUP_HOOKS", typeof(StartupHook).Assembly.Location);
            StartupHook.Initialize();
        }
    }
}

/// <summary>
/// Works around a Wine 8 fault, for the tests and the brokers they start. Without the .NET
/// Framework's WMI helper, System.Management's ManagementPath fails its type initializer when first
/// used on an MTA thread, and Wine loses a thread on which that TypeInitializationException is
/// thrown a second time: the report's next WMI section then never returns. First used on an STA
/// thread, ManagementPath initializes, and every WMI call fails with a plain
/// PlatformNotSupportedException, which the report shows as its "Error" fact. On Windows, WMI
/// works either way.
/// </summary>
internal static class StartupHook
{
    public static void Initialize()
    {
        if (!OperatingSystem.IsWindows()) return;
        var thread = new Thread(() => { try { _ = ManagementPath.DefaultPath; } catch { } });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
    }
}
