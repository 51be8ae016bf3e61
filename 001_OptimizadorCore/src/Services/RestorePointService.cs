using System.Management;
using System.Runtime.CompilerServices;

namespace Optimizador.Core.Services;

public static class RestorePointService
{
    /// <summary>Crea un punto de restauración por WMI; nunca lanza y siempre devuelve un mensaje.</summary>
    public static (bool Created, string Message) TryCreate(string description)
    {
        try
        {
            var code = CreateRestorePoint(description);
            return code == 0
                ? (true, "Punto de restauración creado.")
                : (false, $"Windows no creó el punto de restauración (código {code}).");
        }
        catch (Exception ex)
        {
            // Also catches System.Management failing in its type initializer where WMI is missing.
            return (false, "No se pudo crear el punto de restauración: " + ex.Message);
        }
    }

    /// <summary>Kept apart so that loading System.Management fails inside TryCreate's try.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static uint CreateRestorePoint(string description)
    {
        using var restore = new ManagementClass(@"\\.\root\default", "SystemRestore", null);
        using var input = restore.GetMethodParameters("CreateRestorePoint");
        input["Description"] = description;
        input["RestorePointType"] = 12; // MODIFY_SETTINGS
        input["EventType"] = 100; // BEGIN_SYSTEM_CHANGE
        using var output = restore.InvokeMethod("CreateRestorePoint", input, null);
        return Convert.ToUInt32(output["ReturnValue"]);
    }
}
