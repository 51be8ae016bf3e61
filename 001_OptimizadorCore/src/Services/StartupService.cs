using Optimizador.Core.Models;

namespace Optimizador.Core.Services;

// STUB: to be written (issue 4).
public sealed class StartupService
{
    private readonly JournalService _journal;
    private readonly string _quarantineDirectory;

    public StartupService(JournalService? journal = null, string? quarantineDirectory = null)
    {
        _journal = journal ?? new JournalService();
        _quarantineDirectory = quarantineDirectory ?? AppPaths.StartupQuarantineDirectory;
    }

    public IReadOnlyList<StartupItem> GetItems() => throw new NotImplementedException();

    public StartupItem SetEnabled(StartupItem item, bool enabled) => throw new NotImplementedException();
}
