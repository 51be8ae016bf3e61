namespace Optimizador.Core.Services;

// STUB: to be written (issue 3).
public static class RestorePointService
{
    public static (bool Created, string Message) TryCreate(string description) => throw new NotImplementedException();
}
