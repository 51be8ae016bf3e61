namespace Optimizador.Core.Services;

// STUB: to be written (issue 3).
public static class FileScanner
{
    public static long CountDirectory(string directory, IReadOnlyCollection<string> exclusions, CancellationToken cancellationToken, DateTime? cutoffUtc) => throw new NotImplementedException();
    public static long CountMatchingFiles(string directory, string pattern, IReadOnlyCollection<string> exclusions, CancellationToken cancellationToken, DateTime? cutoffUtc) => throw new NotImplementedException();
    public static IEnumerable<string> EnumerateMatchingFiles(string directory, string pattern) => throw new NotImplementedException();
    public static long MeasureFile(string path) => throw new NotImplementedException();
    public static long MeasureDirectory(string directory, IReadOnlyCollection<string> exclusions, out int files, CancellationToken cancellationToken, Action<long, int, string>? onProgress = null, DateTime? cutoffUtc = null) => throw new NotImplementedException();
    public static void ClearReadOnly(string path) => throw new NotImplementedException();
}
