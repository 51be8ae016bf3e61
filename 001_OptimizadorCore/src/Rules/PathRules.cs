namespace Optimizador.Core.Rules;

// STUB: to be written (issue 3).
public static class PathRules
{
    public static IEnumerable<string> ExpandDirectories(string path) => throw new NotImplementedException();
    public static bool IsProtected(string path) => throw new NotImplementedException();
    public static bool IsExcluded(string path, IReadOnlyCollection<string> exclusions) => throw new NotImplementedException();
}
