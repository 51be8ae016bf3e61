/*
 * Scans and cleans categories of temporary files taken from a rule set. Each public async method
 * runs a synchronous worker on the thread pool. Each worker first makes a counting pass to get a
 * total for the progress percentage, then walks each selected category and its targets,
 * dispatching on the target kind: recycle bin, directory contents or file glob. A positive minimum
 * age turns into a UTC cutoff that keeps files written at or after it and leaves the recycle bin
 * out. Cleaning can create a restore point first and writes journal entries, while two nested
 * reporter classes throttle progress reports to about 150 ms.
 */
using System.Diagnostics;
using Optimizador.Core.Models;
using Optimizador.Core.Rules;

namespace Optimizador.Core.Services;

/// <summary>Servicio de limpieza de archivos temporales.</summary>
public sealed class CleanerService
{
    /// <summary>
    /// Journal that receives the restore-point entry and the cleaning summary; its FilePath is
    /// copied into CleanResult.JournalPath after each clean.
    /// </summary>
    private readonly JournalService _journal;
    /// <summary>
    /// Rule set whose categories feed GetCategories and both passes of Scan and Clean.
    /// </summary>
    private readonly CleanRuleSet _ruleSet;

    /// <summary>
    /// Both dependencies are optional: null falls back to a new JournalService and to
    /// RuleLoader.Load(), so the rules are loaded once, here at construction, not on each scan.
    /// </summary>
    public CleanerService(JournalService? journal = null, CleanRuleSet? ruleSet = null)
    {
        _journal = journal ?? new JournalService();
        _ruleSet = ruleSet ?? RuleLoader.Load();
    }

    /// <summary>Categorías disponibles (sin medir tamaños).</summary>
    public IReadOnlyList<CleanCategoryInfo> GetCategories()
        => _ruleSet.Categories
            .Select(c => new CleanCategoryInfo
            {
                Id = c.Id,
                Name = c.Name,
                Description = c.Description,
                Risk = c.Risk,
                RequiresElevation = c.RequiresElevation
            })
            .ToList();

    /// <summary>Escanea las categorías indicadas y devuelve lo que se liberaría.</summary>
    public Task<ScanResult> ScanAsync(IReadOnlyList<string>? categoryIds = null, IProgress<ScanProgress>? progress = null, CancellationToken cancellationToken = default, int minAgeDays = 0)
        => Task.Run(() => Scan(categoryIds, progress, minAgeDays, cancellationToken), cancellationToken);

    /// <summary>Limpia las categorías indicadas del escaneo.</summary>
    public Task<CleanResult> CleanAsync(CleanRequest request, IProgress<CleanProgress>? progress = null, CancellationToken cancellationToken = default)
        => Task.Run(() => Clean(request, progress, cancellationToken), cancellationToken);

    /// <summary>
    /// Works in two passes over the same categories: a counting pass that only sets the progress
    /// total, then a measuring pass that builds one CategoryScan per category. Cancellation is
    /// rethrown everywhere, while other failures only add text to result.Errors.
    /// </summary>
    private ScanResult Scan(IReadOnlyList<string>? categoryIds, IProgress<ScanProgress>? progress, int minAgeDays, CancellationToken cancellationToken)
    {
        // With requireSelection false, a null or empty id list scans every category in the rule
        // set, and ids that match nothing give an empty result instead of an exception.
        var categories = SelectCategories(categoryIds, requireSelection: false);
        var result = new ScanResult();
        var reporter = new ScanReporter(progress, categories.Count);
        // For example, minAgeDays 0 or a negative value gives a null cutoff (no age filter), while
        // 7 gives the current UTC time minus seven days.
        var cutoff = GetCutoff(minAgeDays);
        // Fase 0: contar el total de archivos afectados para una barra de progreso con porcentaje real.
        reporter.BeginCounting();
        // This total only drives the percentage; the measuring pass recomputes sizes and counts on
        // its own.
        long totalFiles = 0;
        foreach (var category in categories)
        {
            cancellationToken.ThrowIfCancellationRequested();
            reporter.Counting(category);
            foreach (var target in category.Targets)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Counting errors other than cancellation are swallowed, so the total may be
                // approximate and the percentage only a guide.
                try
                {
                    switch (target.Kind)
                    {
                        case CleanTargetKind.RecycleBin:
                            // With an age cutoff the recycle bin adds nothing, both here and in
                            // the measuring pass, so the two passes stay in step.
                            if (cutoff is null)
                            {
                                var (_, recycleFiles) = RecycleBinService.Query();
                                totalFiles += recycleFiles;
                            }
                            break;
                        case CleanTargetKind.DirectoryContents:
                            totalFiles += CountDirectoryContents(target, cutoff, cancellationToken);
                            break;
                        case CleanTargetKind.FileGlob:
                            totalFiles += CountFileGlob(target, cutoff, cancellationToken);
                            break;
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch { /* conteo aproximado */ }
            }
        }

        // From here the reporter computes its percentage from files against this total, not from
        // completed categories, unless the total is zero.
        reporter.StartScanning(totalFiles);
        var categoryIndex = 0;
        foreach (var category in categories)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The index passed is the number of categories already finished, so the reported
            // Completed value lags the category being worked on by one.
            reporter.BeginCategory(category, categoryIndex);
            var categoryScan = new CategoryScan
            {
                CategoryId = category.Id,
                Name = category.Name,
                Description = category.Description,
                Risk = category.Risk,
                RequiresElevation = category.RequiresElevation
            };

            foreach (var target in category.Targets)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A target that throws adds "category name: message" to result.Errors and the loop
                // goes on with the next target of the same category.
                try
                {
                    switch (target.Kind)
                    {
                        case CleanTargetKind.RecycleBin:
                            if (cutoff is null) AddRecycleBin(categoryScan, reporter);
                            break;
                        case CleanTargetKind.DirectoryContents:
                            AddDirectoryContents(categoryScan, target, cutoff, result.Errors, reporter, cancellationToken);
                            break;
                        case CleanTargetKind.FileGlob:
                            AddFileGlob(categoryScan, target, cutoff, result.Errors, reporter, cancellationToken);
                            break;
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    result.Errors.Add($"{category.Name}: {ex.Message}");
                }
            }

            // The category is added even when it found nothing, so the result lists every selected
            // category in rule-set order.
            result.Categories.Add(categoryScan);
            result.TotalBytes += categoryScan.SizeBytes;
            result.TotalFiles += categoryScan.FileCount;
            reporter.CategoryCompleted();
            categoryIndex++;
        }

        // Finish forces the stage to done and the percentage to 100, even if the counting total
        // was lower than what was measured.
        reporter.Finish();
        return result;
    }

    /// <summary>
    /// Cuenta los archivos dentro de los directorios expandidos de <paramref name="target"/>. Se usa solo
    /// para que la barra de progreso del escaneo tenga un total y un porcentaje reales; los errores se ignoran.
    /// </summary>
    private static long CountDirectoryContents(CleanTarget target, DateTime? cutoffUtc, CancellationToken cancellationToken)
    {
        // Protected directories are skipped silently here, while the measuring pass records them
        // as errors. Any failure in one directory leaves that directory out of the total.
        long total = 0;
        if (string.IsNullOrWhiteSpace(target.Path)) return total;
        foreach (var directory in PathRules.ExpandDirectories(target.Path))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (PathRules.IsProtected(directory)) continue;
            try
            {
                total += FileScanner.CountDirectory(directory, target.Exclude, cancellationToken, cutoffUtc);
            }
            catch (OperationCanceledException) { throw; }
            catch { }
        }

        return total;
    }

    /// <summary>
    /// Cuenta los archivos de <paramref name="target"/> que encajan en su patrón dentro de los
    /// directorios expandidos. Se usa para la barra de progreso.
    /// </summary>
    private static long CountFileGlob(CleanTarget target, DateTime? cutoffUtc, CancellationToken cancellationToken)
    {
        // Both Path and Pattern must be non-blank, or the count is zero. Clean reuses this count
        // because CleanFileGlob reports one unit for each matched file that passes the filters.
        long total = 0;
        if (string.IsNullOrWhiteSpace(target.Path) || string.IsNullOrWhiteSpace(target.Pattern)) return total;
        foreach (var directory in PathRules.ExpandDirectories(target.Path))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (PathRules.IsProtected(directory)) continue;
            try
            {
                total += FileScanner.CountMatchingFiles(directory, target.Pattern, target.Exclude, cancellationToken, cutoffUtc);
            }
            catch (OperationCanceledException) { throw; }
            catch { }
        }

        return total;
    }

    /// <summary>
    /// Selects the categories, optionally creates a restore point, counts the expected progress
    /// units, then cleans each target. Last, it writes a journal entry and gathers the errors of
    /// each category into result.Errors.
    /// </summary>
    private CleanResult Clean(CleanRequest request, IProgress<CleanProgress>? progress, CancellationToken cancellationToken)
    {
        // With requireSelection true, an empty request or ids that match no rule-set category
        // throw InvalidOperationException before anything is touched.
        var categories = SelectCategories(request.CategoryIds, requireSelection: true);
        var result = new CleanResult { DryRun = request.DryRun };
        var reporter = new CleanReporter(progress, categories.Count);
        var cutoff = GetCutoff(request.MinAgeDays);

        // The restore point is only attempted for real runs. Its outcome is stored in the result
        // and written to the journal whether it succeeded or not.
        if (request.CreateRestorePoint && !request.DryRun)
        {
            reporter.RestorePoint();
            var (created, message) = RestorePointService.TryCreate("Optimizador");
            result.RestorePointCreated = created;
            result.RestorePointMessage = message;
            _journal.Append(new JournalEntry
            {
                Action = JournalAction.RestorePoint,
                Summary = created ? "Punto de restauración creado" : "No se pudo crear el punto de restauración",
                Elevated = Elevation.IsElevated,
                User = Environment.UserName,
                Machine = Environment.MachineName,
                Details = new List<string> { message }
            });
        }

        // Fase 0: contar la cantidad de entradas a procesar; el resultado se usa solo para el
        // porcentaje, por lo que los errores se ignoran.
        reporter.BeginCounting();
        // A unit is one call to reporter.Add in the cleaning pass, so each target kind is counted
        // at the granularity its clean method reports.
        long totalUnits = 0;
        foreach (var category in categories)
        {
            reporter.Counting(category);
            foreach (var target in category.Targets)
            {
                try
                {
                    switch (target.Kind)
                    {
                        case CleanTargetKind.RecycleBin:
                            // CleanRecycleBin calls reporter.Add once, however many items the bin holds.
                            if (cutoff is null) totalUnits++;
                            break;
                        case CleanTargetKind.DirectoryContents:
                            // Without a cutoff this counts top-level entries, matching
                            // CleanDirectoryContents. With a cutoff it counts qualifying files
                            // recursively, matching CleanDirectoryContentsByAge.
                            totalUnits += CountCleanEntries(target, cutoff, cancellationToken);
                            break;
                        case CleanTargetKind.FileGlob:
                            totalUnits += CountFileGlob(target, cutoff, cancellationToken);
                            break;
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch { /* conteo aproximado */ }
            }
        }

        reporter.StartCleaning(totalUnits);
        var index = 0;
        foreach (var category in categories)
        {
            cancellationToken.ThrowIfCancellationRequested();
            reporter.BeginCategory(category, index);
            var categoryResult = new CleanCategoryResult { CategoryId = category.Id, Name = category.Name };
            foreach (var target in category.Targets)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    switch (target.Kind)
                    {
                        case CleanTargetKind.RecycleBin:
                            if (cutoff is null) CleanRecycleBin(categoryResult, request.DryRun, reporter);
                            break;
                        case CleanTargetKind.DirectoryContents:
                            // Without an age filter, each top-level entry is deleted whole. With
                            // one, the tree is walked file by file and only old files and emptied
                            // subfolders are removed.
                            if (cutoff is null) CleanDirectoryContents(categoryResult, target, request.DryRun, reporter, cancellationToken);
                            else CleanDirectoryContentsByAge(categoryResult, target, request.DryRun, cutoff.Value, reporter, cancellationToken);
                            break;
                        case CleanTargetKind.FileGlob:
                            CleanFileGlob(categoryResult, target, request.DryRun, cutoff, reporter, cancellationToken);
                            break;
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // Target-level failures go to the category's own error list, which is merged
                    // into result.Errors at the end.
                    categoryResult.Errors.Add(ex.Message);
                }
            }

            result.Categories.Add(categoryResult);
            // The run totals are plain sums of the category totals. In a dry run, FreedBytes and
            // DeletedFiles hold what would have been freed.
            result.FreedBytes += categoryResult.FreedBytes;
            result.DeletedFiles += categoryResult.DeletedFiles;
            result.FailedFiles += categoryResult.FailedFiles;
            reporter.CategoryCompleted();
            index++;
        }

        reporter.Finish();
        // The summary text depends on the mode. For example, a dry run freeing 1536 bytes reads
        // "Simulación de limpieza: 1.5 KB", and a real run with MinAgeDays 7 reads "Limpieza: 1.5
        // KB liberados (solo > 7 días)". The decimal separator follows the current culture.
        var journalEntry = new JournalEntry
        {
            Action = JournalAction.Clean,
            Summary = (request.DryRun ? "Simulación de limpieza: " : "Limpieza: ") + FormatBytes(result.FreedBytes) + (request.DryRun ? string.Empty : " liberados") + (cutoff is null ? string.Empty : $" (solo > {request.MinAgeDays} días)"),
            FreedBytes = result.FreedBytes,
            DeletedFiles = result.DeletedFiles,
            FailedFiles = result.FailedFiles,
            Elevated = Elevation.IsElevated,
            User = Environment.UserName,
            Machine = Environment.MachineName,
            Details = result.Categories.Select(c => $"{c.Name}: {FormatBytes(c.FreedBytes)} ({c.DeletedFiles} archivos, {c.FailedFiles} fallidos)").ToList()
        };
        // The journal entry is written for dry runs too, after the reporter has finished.
        _journal.Append(journalEntry);
        result.JournalPath = _journal.FilePath;

        foreach (var c in result.Categories)
        {
            // Category errors are copied in category order. Each category's list of per-entry
            // failures was already capped at 20 entries.
            result.Errors.AddRange(c.Errors);
        }

        return result;
    }

    /// <summary>
    /// Ids are matched case-insensitively through a HashSet, so duplicates collapse and ["TEMP"]
    /// selects a category with id "temp". The order of the result follows the rule set, not the
    /// request.
    /// </summary>
    private List<CleanCategory> SelectCategories(IReadOnlyList<string>? categoryIds, bool requireSelection)
    {
        if (categoryIds is null || categoryIds.Count == 0)
        {
            if (requireSelection)
            {
                throw new InvalidOperationException("No se seleccionó ninguna categoría para limpiar.");
            }

            // A copy of the list is returned, so callers can hold it while the rule set's list
            // stays untouched.
            return _ruleSet.Categories.ToList();
        }

        var requested = new HashSet<string>(categoryIds, StringComparer.OrdinalIgnoreCase);
        var selected = _ruleSet.Categories.Where(c => requested.Contains(c.Id)).ToList();
        // Without requireSelection, unknown ids only lead to an empty list.
        if (requireSelection && selected.Count == 0)
        {
            throw new InvalidOperationException("Las categorías seleccionadas no existen en el archivo de reglas.");
        }

        return selected;
    }

    private static void AddRecycleBin(CategoryScan scan, ScanReporter reporter)
    {
        // The whole bin becomes a single ScanItem with the path label "Papelera de reciclaje"
        // instead of one item per file.
        var (bytes, items) = RecycleBinService.Query();
        // An empty bin adds no item and leaves the reporter untouched.
        if (bytes == 0 && items == 0)
        {
            return;
        }

        // The item count is clamped so it fits in int; anything above int.MaxValue is reported as
        // int.MaxValue.
        var fileCount = (int)Math.Min(items, int.MaxValue);
        scan.Items.Add(new ScanItem { CategoryId = scan.CategoryId, Path = "Papelera de reciclaje", SizeBytes = bytes, FileCount = fileCount, IsDirectory = false });
        scan.SizeBytes += bytes;
        scan.FileCount += fileCount;
        reporter.Add(bytes, fileCount);
    }

    /// <summary>
    /// Produces one ScanItem for each expanded directory that holds something. Protected
    /// directories and per-directory failures go to errors, and the loop continues.
    /// </summary>
    private static void AddDirectoryContents(CategoryScan scan, CleanTarget target, DateTime? cutoffUtc, List<string> errors, ScanReporter reporter, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(target.Path))
        {
            return;
        }

        foreach (var directory in PathRules.ExpandDirectories(target.Path))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (PathRules.IsProtected(directory))
            {
                errors.Add($"Ruta protegida omitida: {directory}");
                continue;
            }

            try
            {
                // Progreso en vivo: cada archivo aporta su ruta y sus bytes a la barra (con throttling),
                // sumados a lo que el reporter ya llevaba contado. Al terminar se fija base + carpeta, sin sumarla otra vez.
                var baseBytes = reporter.Bytes;
                var baseFiles = reporter.Files;
                // MeasureDirectory returns the byte total and gives the file count through out.
                // The callback's counts are relative to this directory, so with baseFiles 100 and
                // 25 files seen so far the reporter shows 125.
                long bytes = FileScanner.MeasureDirectory(directory, target.Exclude, out var files, cancellationToken,
                    (b, count, path) => reporter.Tick(baseFiles + count, baseBytes + b, path), cutoffUtc);
                reporter.Tick(baseFiles + files, baseBytes + bytes, directory);
                // A directory with nothing left after exclusions and the cutoff still moves the
                // reporter but adds no item.
                if (bytes == 0 && files == 0)
                {
                    continue;
                }

                scan.Items.Add(new ScanItem
                {
                    CategoryId = scan.CategoryId,
                    Path = directory,
                    SizeBytes = bytes,
                    FileCount = files,
                    IsDirectory = true
                });
                scan.SizeBytes += bytes;
                scan.FileCount += files;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                errors.Add($"{directory}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Enumerates files matching the pattern in each expanded directory, then drops exclusions and,
    /// with a cutoff, files that are too new. The remaining files form one ScanItem per directory.
    /// </summary>
    private static void AddFileGlob(CategoryScan scan, CleanTarget target, DateTime? cutoffUtc, List<string> errors, ScanReporter reporter, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(target.Path) || string.IsNullOrWhiteSpace(target.Pattern))
        {
            return;
        }

        foreach (var directory in PathRules.ExpandDirectories(target.Path))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (PathRules.IsProtected(directory))
            {
                errors.Add($"Ruta protegida omitida: {directory}");
                continue;
            }

            try
            {
                long bytes = 0;
                var count = 0;
                foreach (var file in FileScanner.EnumerateMatchingFiles(directory, target.Pattern))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (PathRules.IsExcluded(file, target.Exclude)) continue;
                    if (cutoffUtc is not null)
                    {
                        // A file written exactly at the cutoff counts as too new. A file whose
                        // timestamp cannot be read is skipped rather than measured.
                        try { if (File.GetLastWriteTimeUtc(file) >= cutoffUtc.Value) continue; }
                        catch { continue; }
                    }
                    var size = FileScanner.MeasureFile(file);
                    bytes += size;
                    count++;
                    // Unlike AddDirectoryContents, this reports through Add, adding each file's
                    // size to the reporter's running totals.
                    reporter.Add(size, 1);
                }

                if (count == 0) continue;
                // The item's path is the directory joined with the pattern, for example "C:\Temp"
                // with "*.log" giving "C:\Temp\*.log", so it names a set of files, not one file.
                scan.Items.Add(new ScanItem { CategoryId = scan.CategoryId, Path = Path.Combine(directory, target.Pattern), SizeBytes = bytes, FileCount = count, IsDirectory = false });
                scan.SizeBytes += bytes;
                scan.FileCount += count;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                errors.Add($"{directory}: {ex.Message}");
            }
        }
    }

    /// <summary>Cuenta las entradas a limpiar de un destino: las de primer nivel o, con filtro por antigüedad, los archivos que lo cumplen.</summary>
    private static long CountCleanEntries(CleanTarget target, DateTime? cutoffUtc, CancellationToken cancellationToken)
    {
        // Gives the expected number of reporter.Add calls for a DirectoryContents target.
        // Protected directories and directories that fail are left out.
        long total = 0;
        if (string.IsNullOrWhiteSpace(target.Path)) return total;
        foreach (var directory in PathRules.ExpandDirectories(target.Path))
        {
            if (PathRules.IsProtected(directory)) continue;
            try
            {
                if (cutoffUtc is null)
                {
                    // One unit for each top-level file or folder, since CleanDirectoryContents
                    // reports once per top-level entry however many files a folder holds.
                    total += Directory.EnumerateFileSystemEntries(directory).LongCount();
                    continue;
                }

                // With a cutoff, units are files that pass the exclusion and age filters, as
                // CleanDirectoryContentsByAge reports per file.
                total += FileScanner.CountDirectory(directory, target.Exclude, cancellationToken, cutoffUtc);
            }
            catch (OperationCanceledException) { throw; }
            catch { }
        }

        return total;
    }

    /// <summary>
    /// A dry run reports the bin's current size and item count as freed. A real run empties the bin
    /// and reports the drop between two queries.
    /// </summary>
    private static void CleanRecycleBin(CleanCategoryResult result, bool dryRun, CleanReporter reporter)
    {
        var (bytes, items) = RecycleBinService.Query();
        if (dryRun)
        {
            var count = (int)Math.Min(items, int.MaxValue);
            result.FreedBytes += bytes;
            result.DeletedFiles += count;
            reporter.Add(bytes, count);
            return;
        }

        // A failed empty counts as one failure with the HRESULT as eight hex digits. Add(0, 0)
        // still uses up the single unit the counting pass reserved for the bin.
        if (!RecycleBinService.Empty(out var hr))
        {
            result.FailedFiles++;
            result.Errors.Add($"No se pudo vaciar la papelera (HRESULT 0x{hr:X8}).");
            reporter.Add(0, 0);
        }
        else
        {
            var (afterBytes, afterItems) = RecycleBinService.Query();
            // Freed values are the difference between before and after, floored at zero. For
            // example, 500 MB and 10 items before and 0 after gives 500 MB and 10, while a bin
            // that grew between the queries gives 0 instead of a negative number.
            var freedBytes = Math.Max(0, bytes - afterBytes);
            var deleted = (int)Math.Max(0, items - afterItems);
            result.FreedBytes += freedBytes;
            result.DeletedFiles += deleted;
            reporter.Add(freedBytes, deleted);
        }
    }

    /// <summary>
    /// Deletes each top-level entry of each expanded directory, measuring it first so the freed
    /// bytes can be reported. Excluded entries are passed over without a progress unit.
    /// </summary>
    private static void CleanDirectoryContents(CleanCategoryResult result, CleanTarget target, bool dryRun, CleanReporter reporter, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(target.Path))
        {
            return;
        }

        foreach (var directory in PathRules.ExpandDirectories(target.Path))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (PathRules.IsProtected(directory))
            {
                result.Errors.Add($"Ruta protegida omitida: {directory}");
                continue;
            }

            List<string> entries;
            try
            {
                // The listing is built in full before any deletion, so the loop never enumerates a
                // directory it is changing. A listing failure skips only this directory.
                entries = Directory.EnumerateFileSystemEntries(directory).ToList();
            }
            catch (Exception ex)
            {
                result.Errors.Add($"{directory}: {ex.Message}");
                continue;
            }

            foreach (var entry in entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (PathRules.IsExcluded(entry, target.Exclude)) continue;
                reporter.Tick(entry);
                // Measuring happens before deletion, because nothing is left to measure
                // afterwards. A measuring failure yields (0, 0), but the deletion is still
                // attempted.
                var (bytes, files) = MeasureEntry(entry, target.Exclude, cancellationToken);
                if (dryRun)
                {
                    result.FreedBytes += bytes;
                    result.DeletedFiles += files;
                    reporter.Add(bytes, files);
                    continue;
                }

                try
                {
                    // The read-only attribute is cleared first, since File.Delete refuses
                    // read-only files.
                    FileScanner.ClearReadOnly(entry);
                    if (Directory.Exists(entry))
                    {
                        // The whole subtree is deleted but what matches an exclusion. If any file
                        // inside is locked, the call throws and the whole entry counts as one failure.
                        DeleteDirectory(entry, target.Exclude);
                    }
                    else
                    {
                        File.Delete(entry);
                    }

                    result.FreedBytes += bytes;
                    result.DeletedFiles += files;
                    reporter.Add(bytes, files);
                }
                catch (Exception ex)
                {
                    // One failure is counted per top-level entry, however many files a failed
                    // folder held.
                    result.FailedFiles++;
                    reporter.Add(0, 0);
                    // At most 20 messages are kept per category. The cap counts every error
                    // already in the list, including protected-path notices.
                    if (result.Errors.Count < 20)
                    {
                        result.Errors.Add($"{entry}: {ex.Message}");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Limpia el contenido de un destino borrando solo lo modificado antes de <paramref name="cutoffUtc"/>.
    /// Recorre los directorios recursivamente; solo intenta borrar un subdirectorio si al final queda vacío.
    /// </summary>
    private static void CleanDirectoryContentsByAge(CleanCategoryResult result, CleanTarget target, bool dryRun, DateTime cutoffUtc, CleanReporter reporter, CancellationToken cancellationToken)
    {
        // A local recursive function that deletes old files, then descends into subfolders. The
        // root is called with deleteIfEmpty false, so the target directory itself stays while
        // emptied subfolders are removed.
        void ProcessDirectory(string directory, bool deleteIfEmpty)
        {
            cancellationToken.ThrowIfCancellationRequested();
            IEnumerable<string> files;
            // A folder that cannot be listed is logged (subject to the cap) and treated as having
            // no files, but its subfolders are still tried.
            try { files = Directory.EnumerateFiles(directory).ToList(); }
            catch (Exception ex) { if (result.Errors.Count < 20) result.Errors.Add($"{directory}: {ex.Message}"); files = Array.Empty<string>(); }
            foreach (var file in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (PathRules.IsExcluded(file, target.Exclude)) continue;
                DateTime lastWriteUtc;
                // A file whose timestamp cannot be read is skipped without a unit or an error.
                try { lastWriteUtc = File.GetLastWriteTimeUtc(file); }
                catch { continue; }
                // A file written at or after the cutoff stays, for example with a 7-day cutoff a
                // file written 3 days ago.
                if (lastWriteUtc >= cutoffUtc) continue;
                reporter.Tick(file);
                var bytes = FileScanner.MeasureFile(file);
                // A dry run counts each qualifying file as deleted without touching it.
                if (dryRun) { result.FreedBytes += bytes; result.DeletedFiles++; reporter.Add(bytes, 1); continue; }
                try
                {
                    FileScanner.ClearReadOnly(file);
                    File.Delete(file);
                    result.FreedBytes += bytes; result.DeletedFiles++; reporter.Add(bytes, 1);
                }
                catch (Exception ex)
                {
                    result.FailedFiles++; reporter.Add(0, 0);
                    if (result.Errors.Count < 20) result.Errors.Add($"{file}: {ex.Message}");
                }
            }

            IEnumerable<string> subdirs;
            // If subfolders cannot be listed, the folder is treated as having none, with no error
            // recorded.
            try { subdirs = Directory.EnumerateDirectories(directory).ToList(); }
            catch { subdirs = Array.Empty<string>(); }
            foreach (var subdir in subdirs)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // An excluded subfolder is neither descended into nor deleted.
                if (PathRules.IsExcluded(subdir, target.Exclude)) continue;
                ProcessDirectory(subdir, deleteIfEmpty: true);
            }

            // Directory.Delete without recursion fails on a folder that still holds anything, such
            // as newer or excluded files, so only fully emptied subfolders disappear. Dry runs
            // never remove folders.
            if (deleteIfEmpty && !dryRun)
            {
                try { Directory.Delete(directory); } catch { /* no esta vacío o en uso */ }
            }
        }

        if (string.IsNullOrWhiteSpace(target.Path))
        {
            return;
        }

        foreach (var directory in PathRules.ExpandDirectories(target.Path))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (PathRules.IsProtected(directory))
            {
                result.Errors.Add($"Ruta protegida omitida: {directory}");
                continue;
            }

            ProcessDirectory(directory, deleteIfEmpty: false);
        }
    }

    /// <summary>Convierte los días mínimos en un tiempo de corte UTC, o null si no hay filtro de antigüedad.</summary>
    private static DateTime? GetCutoff(int minAgeDays)
        => minAgeDays <= 0 ? null : DateTime.UtcNow.AddDays(-minAgeDays);

    /// <summary>
    /// Deletes the files that match the pattern in each expanded directory. Exclusions are applied
    /// when listing and the age cutoff per file, with one progress unit for each file that reaches
    /// measurement.
    /// </summary>
    private static void CleanFileGlob(CleanCategoryResult result, CleanTarget target, bool dryRun, DateTime? cutoffUtc, CleanReporter reporter, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(target.Path) || string.IsNullOrWhiteSpace(target.Pattern)) return;

        foreach (var directory in PathRules.ExpandDirectories(target.Path))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (PathRules.IsProtected(directory))
            {
                result.Errors.Add($"Ruta protegida omitida: {directory}");
                continue;
            }

            List<string>? files;
            try
            {
                // The match list is built in full before deleting, so deletions do not disturb the
                // enumeration. Excluded files never enter it.
                files = FileScanner.EnumerateMatchingFiles(directory, target.Pattern).Where(f => !PathRules.IsExcluded(f, target.Exclude)).ToList();
            }
            catch (Exception ex)
            {
                result.Errors.Add($"{directory}: {ex.Message}");
                continue;
            }

            foreach (var file in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (cutoffUtc is not null)
                {
                    // As in the scan, a file written at or after the cutoff, or one whose
                    // timestamp is unreadable, is skipped without a unit.
                    try { if (File.GetLastWriteTimeUtc(file) >= cutoffUtc.Value) continue; }
                    catch { continue; }
                }

                reporter.Tick(file);
                var bytes = FileScanner.MeasureFile(file);
                if (dryRun)
                {
                    result.FreedBytes += bytes;
                    result.DeletedFiles++;
                    reporter.Add(bytes, 1);
                    continue;
                }

                try
                {
                    // The read-only attribute is cleared first so File.Delete can remove the file.
                    FileScanner.ClearReadOnly(file);
                    File.Delete(file);
                    result.FreedBytes += bytes;
                    result.DeletedFiles++;
                    reporter.Add(bytes, 1);
                }
                catch (Exception ex)
                {
                    result.FailedFiles++;
                    reporter.Add(0, 0);
                    // Messages are capped at 20 per category, while FailedFiles still counts every
                    // failure.
                    if (result.Errors.Count < 20)
                    {
                        result.Errors.Add($"{file}: {ex.Message}");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Deletes <paramref name="directory"/> recursively except the files and folders that match an
    /// exclusion, which stay with the folders that hold them. A link is removed, not followed.
    /// </summary>
    private static void DeleteDirectory(string directory, IReadOnlyCollection<string> exclusions)
    {
        // A null LinkTarget means a real directory, so its contents are walked. A link skips the
        // walk and goes straight to the final delete.
        if (new DirectoryInfo(directory).LinkTarget is null)
        {
            // Excluded entries are filtered out before recursion, and the list is built in full
            // before deletion starts.
            foreach (var entry in Directory.EnumerateFileSystemEntries(directory).Where(e => !PathRules.IsExcluded(e, exclusions)).ToList())
            {
                // Exceptions from nested deletes propagate. The caller then counts the whole
                // top-level entry as one failure, even though part of it may already be gone.
                if (Directory.Exists(entry)) DeleteDirectory(entry, exclusions);
                else File.Delete(entry);
            }

            // A folder still holding excluded entries is kept and the method returns without
            // error.
            if (Directory.EnumerateFileSystemEntries(directory).Any()) return;
        }

        Directory.Delete(directory);
    }

    /// <summary>
    /// Returns the bytes and files an entry would free: a directory is measured with the
    /// exclusions, and a file counts as 1 with its size. Any failure other than cancellation gives
    /// (0, 0).
    /// </summary>
    private static (long bytes, int files) MeasureEntry(string path, IReadOnlyCollection<string> exclusions, CancellationToken cancellationToken)
    {
        try
        {
            if (Directory.Exists(path))
            {
                long bytes = FileScanner.MeasureDirectory(path, exclusions, out var files, cancellationToken);
                return (bytes, files);
            }

            return (FileScanner.MeasureFile(path), 1);
        }
        catch (OperationCanceledException) { throw; }
        catch
        {
            return (0, 0);
        }
    }

    /// <summary>
    /// Uses 1024-based units with up to two decimals. For example, 1536 gives "1.5 KB", 1048576
    /// gives "1 MB" and 1023 gives "1023 B". The decimal separator follows the current culture.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes >= 1024L * 1024 * 1024)
        {
            return $"{bytes / (1024d * 1024 * 1024):0.##} GB";
        }

        if (bytes >= 1024L * 1024)
        {
            return $"{bytes / (1024d * 1024):0.##} MB";
        }

        if (bytes >= 1024L)
        {
            return $"{bytes / 1024d:0.##} KB";
        }

        return $"{bytes} B";
    }

    /// <summary>
    /// Emite progreso de limpieza con porcentaje basado en entradas a procesar (fase 0 contada),
    /// throttled a ~150 ms y con la última ruta procesada.
    /// </summary>
    private sealed class CleanReporter
    {
        private readonly IProgress<CleanProgress>? _progress;
        private readonly int _categoryTotal;
        /// <summary>
        /// Elapsed time on this clock drives the 150 ms throttle in Emit.
        /// </summary>
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        /// <summary>
        /// Starting at -1000 makes the first unforced emit pass the throttle, because now minus
        /// -1000 is at least 150.
        /// </summary>
        private long _lastEmitMs = -1_000;
        /// <summary>
        /// The unit total from the counting pass. While it is zero, the percentage falls back to
        /// completed categories.
        /// </summary>
        private long _totalUnits;
        /// <summary>
        /// Number of Add calls so far, including Add(0, 0) for failures, so failed entries still
        /// move the bar.
        /// </summary>
        private long _units;
        private long _freed;
        private int _deleted;
        private CleanCategory? _category;
        private int _completed;
        private string? _path;
        private bool _finished;
        /// <summary>
        /// Holds "counting", "restore" or "clean". Emit reports "done" instead once Finish has run.
        /// </summary>
        private string _stage = "counting";

        public CleanReporter(IProgress<CleanProgress>? progress, int categoryTotal)
        {
            _progress = progress;
            _categoryTotal = categoryTotal;
        }

        public void RestorePoint()
        {
            _stage = "restore";
            Emit(force: true);
        }

        public void BeginCounting()
        {
            _stage = "counting";
            Emit(force: true);
        }

        public void Counting(CleanCategory category)
        {
            _category = category;
            _stage = "counting";
            Emit(force: true);
        }

        /// <summary>
        /// The category is cleared so reports show none until the first BeginCategory.
        /// </summary>
        public void StartCleaning(long totalUnits)
        {
            _totalUnits = totalUnits;
            _stage = "clean";
            _category = null;
            Emit(force: true);
        }

        public void BeginCategory(CleanCategory category, int index)
        {
            _category = category;
            _completed = index;
            _stage = "clean";
            Emit(force: true);
        }

        /// <summary>
        /// Only updates the path shown. The report is dropped if one went out less than 150 ms ago.
        /// </summary>
        public void Tick(string path)
        {
            _path = path;
            Emit(force: false);
        }

        /// <summary>
        /// Each call is one unit whatever deleted holds, so a folder of 40 files deleted in one go
        /// advances the bar as much as a single file.
        /// </summary>
        public void Add(long freed, int deleted)
        {
            _units++;
            _freed += freed;
            _deleted += deleted;
            Emit(force: false);
        }

        public void CategoryCompleted()
        {
            _completed++;
            Emit(force: true);
        }

        public void Finish()
        {
            _finished = true;
            _completed = _categoryTotal;
            // Raising units to at least the total makes the final report show 100 even when some
            // counted entries were never processed.
            _units = Math.Max(_units, _totalUnits);
            Emit(force: true);
        }

        private void Emit(bool force)
        {
            if (_progress is null) return;
            var now = _clock.ElapsedMilliseconds;
            // Unforced reports within 150 ms of the last emit are dropped. Forced ones always go
            // out and restart the interval.
            if (!force && now - _lastEmitMs < 150) return;
            _lastEmitMs = now;

            // For example, with 50 of 200 units done the percentage is 25; it is clamped to 99
            // until Finish, so a count above the total still shows 99. Without a total, 1 of 3
            // categories gives 33.
            var percent = _totalUnits > 0
                ? (int)Math.Clamp((_units * 100L) / _totalUnits, 0, _finished ? 100 : 99)
                : (_categoryTotal > 0 ? (_completed * 100) / _categoryTotal : 0);

            _progress.Report(new CleanProgress
            {
                Stage = _finished ? "done" : _stage,
                CategoryId = _category?.Id,
                CategoryName = _category?.Name,
                Completed = _completed,
                Total = _categoryTotal,
                Percent = percent,
                FreedBytes = _freed,
                DeletedFiles = _deleted,
                CurrentPath = _path
            });
        }
    }

    /// <summary>Emite progreso del escaneo (con porcentaje basado en archivos) sin saturar el canal UI.</summary>
    private sealed class ScanReporter
    {
        private readonly IProgress<ScanProgress>? _progress;
        private readonly int _categoryTotal;
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private long _lastEmitMs = -1_000;
        private long _totalFiles;
        private long _files;
        private long _bytes;
        private CleanCategory? _category;
        private int _completedCategories;
        private bool _finished;
        /// <summary>
        /// Starts in the counting stage, which takes precedence over done when Emit picks the stage
        /// name.
        /// </summary>
        private bool _counting = true;

        public ScanReporter(IProgress<ScanProgress>? progress, int categoryTotal)
        {
            _progress = progress;
            _categoryTotal = categoryTotal;
        }

        /// <summary>
        /// The current totals are exposed so AddDirectoryContents can take base values before
        /// measuring a directory and report absolute totals through Tick.
        /// </summary>
        public long Files => _files;
        public long Bytes => _bytes;

        public void BeginCounting()
        {
            _counting = true;
            Emit(force: true);
        }

        public void Counting(CleanCategory category)
        {
            _category = category;
            _counting = true;
            Emit(force: true);
        }

        public void StartScanning(long totalFiles)
        {
            _totalFiles = totalFiles;
            _counting = false;
            _category = null;
            Emit(force: true);
        }

        public void BeginCategory(CleanCategory category, int index)
        {
            _category = category;
            _completedCategories = index;
            _counting = false;
            Emit(force: true);
        }

        /// <summary>
        /// Tick replaces the totals with absolute values, whereas Add increments them. The two must
        /// not be mixed for the same files, or they would be counted twice.
        /// </summary>
        public void Tick(long files, long bytes, string path)
        {
            _files = files;
            _bytes = bytes;
            // The path travels only with this emit and is not stored, so forced reports from other
            // methods carry a null CurrentPath.
            Emit(force: false, path: path);
        }

        public void Add(long bytes, int files)
        {
            _bytes += bytes;
            _files += files;
            Emit(force: false);
        }

        public void CategoryCompleted()
        {
            _completedCategories++;
            Emit(force: true);
        }

        public void Finish()
        {
            _finished = true;
            _completedCategories = _categoryTotal;
            // Files are raised to at least the counted total so the final percentage is 100.
            _files = Math.Max(_files, _totalFiles);
            Emit(force: true);
        }

        private void Emit(bool force, string? path = null)
        {
            if (_progress is null) return;
            var now = _clock.ElapsedMilliseconds;
            if (!force && now - _lastEmitMs < 150) return;
            _lastEmitMs = now;

            // Porcentaje: revisados/total cuando ya se conoce el total; durante el conteo inicial
            // se usa el de categorías.
            var percent = _totalFiles > 0
                ? (int)Math.Clamp((_files * 100L) / _totalFiles, 0, _finished ? 100 : 99)
                : (_categoryTotal > 0 ? (_completedCategories * 100) / _categoryTotal : 0);

            // The stage is "counting" until StartScanning or BeginCategory clears it, then "scan",
            // then "done" after Finish.
            _progress.Report(new ScanProgress
            {
                Stage = _counting ? "counting" : (_finished ? "done" : "scan"),
                CategoryId = _category?.Id,
                CategoryName = _category?.Name,
                Completed = _completedCategories,
                Total = _categoryTotal,
                Percent = percent,
                FilesProcessed = _files,
                TotalFiles = _totalFiles,
                BytesFound = _bytes,
                CurrentPath = path
            });
        }
    }
}
