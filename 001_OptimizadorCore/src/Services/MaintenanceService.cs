using Optimizador.Core.Models;

namespace Optimizador.Core.Services;

// STUB: to be written (issue 5).
public sealed class MaintenanceService
{
    private readonly JournalService _journal;

    public MaintenanceService(JournalService journal) => _journal = journal;

    public IReadOnlyList<MaintenanceActionInfo> GetActions() => throw new NotImplementedException();

    public Task<MaintenanceResult> RunAsync(MaintenanceRequest request, IProgress<MaintenanceProgress>? progress, CancellationToken cancellationToken) => throw new NotImplementedException();
}
