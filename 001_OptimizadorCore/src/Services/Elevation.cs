using System.Security.Principal;

namespace Optimizador.Core.Services;

public static class Elevation
{
    /// <summary>Si el proceso actual tiene permisos de administrador.</summary>
    public static bool IsElevated
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
