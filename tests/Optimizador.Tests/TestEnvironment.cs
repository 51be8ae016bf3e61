using System.Runtime.CompilerServices;

[assembly: Xunit.v3.Parallelization(Mode = Xunit.Sdk.ParallelMode.None)]

namespace Optimizador.Tests;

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
        Directory.CreateDirectory(Data);
        Directory.CreateDirectory(Temp);
        Environment.SetEnvironmentVariable("OPTIMIZADOR_DATA", Data);
        Environment.SetEnvironmentVariable("TEMP", Temp);
        Environment.SetEnvironmentVariable("TMP", Temp);
    }
}
