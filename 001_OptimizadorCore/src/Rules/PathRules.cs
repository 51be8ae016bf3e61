using System.IO.Enumeration;

namespace Optimizador.Core.Rules;

/// <summary>Rutas de las reglas: expansión, carpetas protegidas y exclusiones.</summary>
public static class PathRules
{
    private static readonly char[] Separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };

    private static readonly string[] ProtectedFolders = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            Environment.GetFolderPath(Environment.SpecialFolder.System),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)) ?? ""
        }
        .Where(p => p.Length > 0)
        .Select(Normalize)
        .ToArray();

    /// <summary>
    /// Expands %VARIABLES% and "*" folder segments and returns the folders that exist. A path that
    /// is not absolute after expansion (an undefined variable) gives nothing rather than a folder
    /// relative to the working directory.
    /// </summary>
    public static IEnumerable<string> ExpandDirectories(string path)
    {
        var expanded = Environment.ExpandEnvironmentVariables(path);
        if (!Path.IsPathFullyQualified(expanded)) return [];
        var root = Path.GetPathRoot(expanded)!;
        IEnumerable<string> found = [root];
        foreach (var segment in expanded[root.Length..].Split(Separators, StringSplitOptions.RemoveEmptyEntries))
        {
            found = found.SelectMany(directory => Children(directory, segment)).ToList();
        }

        return found.Where(Directory.Exists).Select(Path.GetFullPath).ToList();
    }

    /// <summary>Drive roots, the Windows, System32, Program Files and Users folders and the user profile.</summary>
    public static bool IsProtected(string path)
    {
        var full = Normalize(path);
        return string.Equals(full, Path.GetPathRoot(full), StringComparison.OrdinalIgnoreCase)
            || ProtectedFolders.Contains(full, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// An exclusion (with * and ?) is matched against the entry's name, or against its full path
    /// when it holds a separator. Case is ignored.
    /// </summary>
    public static bool IsExcluded(string path, IReadOnlyCollection<string> exclusions)
        => exclusions.Any(exclusion => FileSystemName.MatchesSimpleExpression(
            exclusion,
            exclusion.IndexOfAny(Separators) >= 0 ? path : Path.GetFileName(path),
            ignoreCase: true));

    private static IEnumerable<string> Children(string directory, string segment)
    {
        if (!segment.Contains('*')) return [Path.Combine(directory, segment)];
        try { return Directory.GetDirectories(directory, segment); }
        catch { return []; }
    }

    private static string Normalize(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
}
