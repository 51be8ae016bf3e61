using Optimizador.Core.Rules;

namespace Optimizador.Core.Services;

/// <summary>
/// Recorre carpetas para medir y contar lo que la limpieza tocaría. Every counter skips what
/// PathRules.IsExcluded excludes (an excluded folder is not descended) and, with a cutoff, counts
/// only files written before it, the same walk CleanDirectoryContentsByAge makes.
/// </summary>
public static class FileScanner
{
    public static long CountDirectory(string directory, IReadOnlyCollection<string> exclusions, CancellationToken cancellationToken, DateTime? cutoffUtc)
    {
        MeasureDirectory(directory, exclusions, out var files, cancellationToken, null, cutoffUtc);
        return files;
    }

    /// <summary>Top level of <paramref name="directory"/> only, like EnumerateMatchingFiles.</summary>
    public static long CountMatchingFiles(string directory, string pattern, IReadOnlyCollection<string> exclusions, CancellationToken cancellationToken, DateTime? cutoffUtc)
        => EnumerateMatchingFiles(directory, pattern).LongCount(file =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            return !PathRules.IsExcluded(file, exclusions) && (cutoffUtc is null || File.GetLastWriteTimeUtc(file) < cutoffUtc.Value);
        });

    public static IEnumerable<string> EnumerateMatchingFiles(string directory, string pattern)
        => Directory.EnumerateFiles(directory, pattern);

    /// <summary>Tamaño del archivo, o 0 si no se puede leer.</summary>
    public static long MeasureFile(string path)
    {
        try { return new FileInfo(path).Length; }
        catch { return 0; }
    }

    /// <summary>
    /// Recursive. <paramref name="onProgress"/> gets the running bytes and file count within this
    /// folder and the file just counted. A subfolder that cannot be listed is skipped; only a
    /// failure on <paramref name="directory"/> itself reaches the caller.
    /// </summary>
    public static long MeasureDirectory(string directory, IReadOnlyCollection<string> exclusions, out int files, CancellationToken cancellationToken, Action<long, int, string>? onProgress = null, DateTime? cutoffUtc = null)
    {
        long bytes = 0;
        files = 0;
        var root = new DirectoryInfo(directory);
        var pending = new Stack<DirectoryInfo>([root]);
        while (pending.TryPop(out var current))
        {
            cancellationToken.ThrowIfCancellationRequested();
            FileInfo[] found;
            DirectoryInfo[] subdirectories;
            try
            {
                found = current.GetFiles();
                subdirectories = current.GetDirectories();
            }
            catch when (current != root) { continue; }

            foreach (var file in found)
            {
                if (PathRules.IsExcluded(file.FullName, exclusions)) continue;
                if (cutoffUtc is not null && file.LastWriteTimeUtc >= cutoffUtc.Value) continue;
                bytes += file.Length;
                files++;
                onProgress?.Invoke(bytes, files, file.FullName);
            }

            foreach (var subdirectory in subdirectories)
            {
                if (!PathRules.IsExcluded(subdirectory.FullName, exclusions)) pending.Push(subdirectory);
            }
        }

        return bytes;
    }

    /// <summary>Quita el atributo de solo lectura de un archivo, o de una carpeta y todo lo que contiene.</summary>
    public static void ClearReadOnly(string path)
    {
        var entries = Directory.Exists(path)
            ? Directory.EnumerateFileSystemEntries(path, "*", SearchOption.AllDirectories).Prepend(path)
            : [path];
        foreach (var entry in entries)
        {
            var attributes = File.GetAttributes(entry);
            if (attributes.HasFlag(FileAttributes.ReadOnly)) File.SetAttributes(entry, attributes & ~FileAttributes.ReadOnly);
        }
    }
}
