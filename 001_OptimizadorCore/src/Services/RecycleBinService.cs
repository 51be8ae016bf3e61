using System.Runtime.InteropServices;

namespace Optimizador.Core.Services;

/// <summary>Papelera de reciclaje de todas las unidades, a través de shell32.</summary>
public static class RecycleBinService
{
    private const uint SHERB_NOCONFIRMATION = 0x1;
    private const uint SHERB_NOPROGRESSUI = 0x2;
    private const uint SHERB_NOSOUND = 0x4;
    private const int S_FALSE = 1;
    private const int E_UNEXPECTED = unchecked((int)0x8000FFFF);

    public static (long Bytes, long Items) Query()
    {
        var info = new SHQUERYRBINFO { cbSize = Marshal.SizeOf<SHQUERYRBINFO>() };
        Marshal.ThrowExceptionForHR(SHQueryRecycleBinW(null, ref info));
        return (info.i64Size, info.i64NumItems);
    }

    /// <summary>Vacía la papelera sin preguntar; una papelera ya vacía cuenta como vaciada.</summary>
    public static bool Empty(out int hresult)
    {
        hresult = SHEmptyRecycleBinW(IntPtr.Zero, null, SHERB_NOCONFIRMATION | SHERB_NOPROGRESSUI | SHERB_NOSOUND);
        // Some Windows builds answer E_UNEXPECTED, others S_FALSE, when there was nothing to empty.
        return hresult is 0 or S_FALSE or E_UNEXPECTED;
    }

    /// <summary>Natural alignment matches shellapi.h on x64, where it is not packed.</summary>
    private struct SHQUERYRBINFO
    {
        public int cbSize;
        public long i64Size;
        public long i64NumItems;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBinW(string? pszRootPath, ref SHQUERYRBINFO pSHQueryRBInfo);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBinW(IntPtr hwnd, string? pszRootPath, uint dwFlags);
}
