/*
 * Loads the action journal on a worker thread and turns each entry into a display row made only of
 * preformatted strings. Each load replaces the collection contents and reports how many rows there
 * are. JournalRow.From is the single place that turns a stored entry into what the history list
 * shows.
 */
using System.Linq;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Optimizador.App.Services;
using Optimizador.Core.Models;

namespace Optimizador.App.ViewModels;

public partial class HistoryViewModel : ObservableObject
{
    public ObservableCollection<JournalRow> Entries { get; } = new();

    [ObservableProperty] private string _statusText = "";

    public async Task LoadAsync()
    {
        StatusText = "Leyendo historial...";

        // Task.Run keeps the journal read off the calling thread. The rows are built only after
        // the read has finished.
        var entries = await Task.Run(() => AppServices.Journal.Read(500));

        // Clearing first means repeated loads replace the list rather than append to it.
        Entries.Clear();
        foreach (var entry in entries)
        {
            Entries.Add(JournalRow.From(entry));
        }

        StatusText = Entries.Count == 0
            ? "Todavía no hay acciones registradas."
            : $"{Entries.Count} acciones registradas.";
    }
}

public sealed class JournalRow
{
    public string TimeText { get; init; } = "";
    public string ActionText { get; init; } = "";
    public string Summary { get; init; } = "";
    public string Details { get; init; } = "";
    public string FreedText { get; init; } = "";

    public static JournalRow From(JournalEntry entry)
    {
        return new JournalRow
        {
            TimeText = Format.DateTime(entry.Timestamp),
            ActionText = Format.JournalAction(entry.Action),
            Summary = entry.Summary,
            Details = string.Join(" · ", entry.Details.Take(3)),
            FreedText = entry.FreedBytes > 0 ? Format.Bytes(entry.FreedBytes) : "",
        };
    }
}
