using System.Text.Json;
using System.Text.Json.Serialization;

namespace Optimizador.Core.Serialization;

/// <summary>
/// The program's only JSON options, shared and read-only: camelCase names, enums as strings and
/// case-insensitive reading.
/// </summary>
public static class JsonDefaults
{
    public static JsonSerializerOptions Compact { get; } = Create(indented: false);

    /// <summary>Same as Compact, indented, for files people may read (settings.json).</summary>
    public static JsonSerializerOptions Pretty { get; } = Create(indented: true);

    private static JsonSerializerOptions Create(bool indented)
    {
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            WriteIndented = indented,
            Converters = { new JsonStringEnumConverter() }
        };
        options.MakeReadOnly(populateMissingResolver: true);
        return options;
    }
}
