using System.Text;
using System.Text.Json;
using Optimizador.Core.Models;
using Optimizador.Core.Serialization;

namespace Optimizador.Core.Services;

/// <summary>
/// Diario de acciones: una línea JSON por entrada en journal.jsonl. The window and the broker both
/// write it, so the file is opened with FileShare.ReadWrite and each entry is one whole line.
/// </summary>
public sealed class JournalService
{
    private static readonly object Gate = new();

    public string FilePath => AppPaths.JournalFile;

    public void Append(JournalEntry entry)
    {
        var line = JsonSerializer.Serialize(entry, JsonDefaults.Compact) + Environment.NewLine;
        lock (Gate)
        {
            AppPaths.EnsureCreated();
            using var stream = new FileStream(FilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            var bytes = Encoding.UTF8.GetBytes(line);
            stream.Write(bytes, 0, bytes.Length);
        }
    }

    /// <summary>Las <paramref name="maxEntries"/> más recientes, la más nueva primero; las líneas ilegibles se omiten.</summary>
    public IReadOnlyList<JournalEntry> Read(int maxEntries)
    {
        if (!File.Exists(FilePath)) return new List<JournalEntry>();
        var lines = new List<string>();
        using (var stream = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (var reader = new StreamReader(stream, Encoding.UTF8))
        {
            while (reader.ReadLine() is { } line) lines.Add(line);
        }

        var entries = new List<JournalEntry>();
        for (var i = lines.Count - 1; i >= 0 && entries.Count < maxEntries; i--)
        {
            if (string.IsNullOrWhiteSpace(lines[i])) continue;
            try
            {
                if (JsonSerializer.Deserialize<JournalEntry>(lines[i], JsonDefaults.Compact) is { } entry) entries.Add(entry);
            }
            catch (JsonException) { }
        }

        return entries;
    }
}
