namespace Optimizador.Core.Services;

// STUB: to be written (issue 3).
public static class RecycleBinService
{
    public static (long Bytes, long Items) Query() => throw new NotImplementedException();
    public static bool Empty(out int hresult) => throw new NotImplementedException();
}
