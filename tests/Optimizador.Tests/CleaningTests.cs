/*
 * Tests cleaning at two levels. The first two tests drive CleanViewModel, whose scan connects the
 * broker, against files written into TestEnvironment.Temp. They check the category figures, the
 * status texts, the progress details, and the journal as HistoryViewModel shows it. The third test
 * builds its own CleanRuleSet under TestEnvironment.Root and calls CleanerService directly. It
 * checks exclusions, globs, protected paths, dry runs, error messages, and how the journal reads
 * past a broken line.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Optimizador.App.Services;
using Optimizador.App.ViewModels;
using Optimizador.Core.Models;
using Optimizador.Core.Rules;
using Optimizador.Core.Services;

namespace Optimizador.Tests;

public sealed class CleaningTests
{
    [Fact]
    public async Task Analizar_measures_temp_through_the_broker_and_preselects_it()
    {
        Assert.SkipUnless(OperatingSystem.IsWindows(), "Necesita Windows (o Wine).");
        // A uniquely named folder inside TEMP holding 3000, 1000 and 500 bytes, with the last file
        // in a subfolder so the scan must recurse.
        var folder = Directory.CreateDirectory(Path.Combine(TestEnvironment.Temp, "analizar-" + Guid.NewGuid().ToString("N"))).FullName;
        File.WriteAllBytes(Path.Combine(folder, "a.tmp"), new byte[3000]);
        File.WriteAllBytes(Path.Combine(folder, "b.tmp"), new byte[1000]);
        File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "sub")).FullName, "c.tmp"), new byte[500]);
        var vm = new CleanViewModel { MinAgeDays = 0 }; // "Todo": the settings' default age would hide new files
        // A concurrent queue, because progress callbacks may still run the handler while the test
        // reads it, as the delay below allows for.
        var details = new ConcurrentQueue<string>();
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(CleanViewModel.ProgressDetail)) details.Enqueue(vm.ProgressDetail); };

        await vm.ScanAsync();
        // TEMP is shared by the whole run, so the expected figures are whatever it holds now.
        var inTemp = new DirectoryInfo(TestEnvironment.Temp).GetFiles("*", SearchOption.AllDirectories);
        // Deleted only after the snapshot above, so the expected totals include the three test
        // files.
        Directory.Delete(folder, recursive: true);
        await Task.Delay(500, TestContext.Current.CancellationToken); // the last progress callbacks may still be on their way

        var temp = Assert.Single(vm.Categories, c => c.Id == "user-temp");
        Assert.Equal(inTemp.Sum(f => f.Length), temp.SizeBytes);
        Assert.Equal(inTemp.Length, temp.FileCount);
        // Nothing here selects user-temp, so the scan itself must preselect it.
        Assert.True(temp.IsSelected);
        var selected = vm.Categories.Where(c => c.IsSelected).ToList();
        // SelectedText sums only the selected categories; StatusText below sums all of them.
        Assert.Equal($"{Format.Bytes(selected.Sum(c => c.SizeBytes))} seleccionados · {selected.Count} categorías", vm.SelectedText);
        Assert.Equal($"Escaneo completado: {Format.Bytes(vm.Categories.Sum(c => c.SizeBytes))} en {vm.Categories.Sum(c => c.FileCount):N0} archivos.", vm.StatusText);
        // Picks the "X de Y archivos" details and strips every non-digit, so group separators of
        // any culture drop out; e.g. "1.234 de 5.678" gives (1234, 5678).
        var counts = details.Select(d => Regex.Match(d, @"^([\d.,\s]+) de ([\d.,\s]+) archivos")).Where(m => m.Success)
            .Select(m => (Files: long.Parse(Regex.Replace(m.Groups[1].Value, @"\D", "")), Total: long.Parse(Regex.Replace(m.Groups[2].Value, @"\D", ""))))
            .ToList();
        Assert.NotEmpty(counts);
        // Progress may never report more files done than the total it states.
        Assert.All(counts, c => Assert.True(c.Files <= c.Total, $"{c.Files} de {c.Total} archivos"));
    }

    [Fact]
    public async Task Limpiar_deletes_only_old_files_and_journals_it()
    {
        Assert.SkipUnless(OperatingSystem.IsWindows(), "Necesita Windows (o Wine).");
        var folder = Directory.CreateDirectory(Path.Combine(TestEnvironment.Temp, "limpiar-" + Guid.NewGuid().ToString("N"))).FullName;
        var sub = Directory.CreateDirectory(Path.Combine(folder, "sub")).FullName;
        var old = new[] { Path.Combine(folder, "old.tmp"), Path.Combine(sub, "old.tmp") };
        var recent = Path.Combine(folder, "recent.tmp");
        File.WriteAllBytes(old[0], new byte[1000]);
        File.WriteAllBytes(old[1], new byte[500]);
        File.WriteAllBytes(recent, new byte[700]);
        // These files are three days old against a minimum age of one day, so both qualify, while
        // recent.tmp, written just now, does not.
        foreach (var file in old) File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddDays(-3));
        var vm = new CleanViewModel();
        await vm.ScanAsync(); // connects the broker, as the page does before any clean
        var before = vm.StatusText;

        // An empty selection returns null and sets ErrorText without touching StatusText.
        Assert.Null(await vm.CleanAsync([], false, 1));
        Assert.Equal("Selecciona al menos una categoría.", vm.ErrorText);
        Assert.Equal(before, vm.StatusText);

        // Only user-temp: the other Low categories are real system folders outside Wine.
        var result = await vm.CleanAsync(["user-temp"], true, 1);
        Assert.NotNull(result);
        Assert.False(string.IsNullOrEmpty(result.RestorePointMessage)); // under Wine, no WMI: not created, and the clean goes on
        // 1000 + 500 bytes from the two old files; the 700-byte recent file is kept.
        Assert.Equal(1500, result.FreedBytes);
        Assert.Equal(2, result.DeletedFiles);
        Assert.All(old, file => Assert.False(File.Exists(file)));
        // The emptied subfolder is removed along with its file.
        Assert.False(Directory.Exists(sub));
        Assert.True(File.Exists(recent));
        Assert.Equal($"Limpieza completada: {Format.Bytes(1500)} liberados.", vm.StatusText);

        var history = new HistoryViewModel();
        await history.LoadAsync();
        var row = history.Entries[0];
        Assert.Equal(Format.JournalAction(JournalAction.Clean), row.ActionText);
        // 1500 B is 1500 / 1024 = 1.4648 KB, shown as 1.46. Commas become dots so that the
        // culture's decimal separator does not matter.
        Assert.Equal("Limpieza: 1.46 KB liberados (solo > 1 días)", row.Summary.Replace(',', '.'));
        Assert.Equal(Format.Bytes(1500), row.FreedText);
        // History lists newest first, so the restore point, journaled before the clean, is the
        // second row.
        Assert.Equal(Format.JournalAction(JournalAction.RestorePoint), history.Entries[1].ActionText);
        Directory.Delete(folder, recursive: true);
    }

    [Fact]
    public async Task Rules_protected_paths_exclusions_globs_dry_run_and_journal()
    {
        Assert.SkipUnless(OperatingSystem.IsWindows(), "Necesita Windows (o Wine).");
        // Write creates any missing parent folder, so each relative path below may be nested.
        var root = Directory.CreateDirectory(Path.Combine(TestEnvironment.Root, "rules-" + Guid.NewGuid().ToString("N"))).FullName;
        string Write(string relative, int size)
        {
            var path = Path.Combine(root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, new byte[size]);
            return path;
        }

        // dir holds 100 + 200 bytes of targets, while both keep.log files must survive the
        // upper-case KEEP.* exclusion, which therefore matches regardless of case. In glob only
        // x.db matches: y.txt has another extension and deeper\z.db sits below the glob's folder.
        var dirFiles = new[] { Write(@"dir\a.tmp", 100), Write(@"dir\sub\b.tmp", 200) };
        var kept = new[] { Write(@"dir\keep.log", 50), Write(@"dir\sub\keep.log", 60) };
        var db = Write(@"glob\x.db", 300);
        var notMatching = new[] { Write(@"glob\y.txt", 40), Write(@"glob\deeper\z.db", 70) };
        // Environment-variable forms of system locations, the profile's parent and the drive root;
        // each must be skipped with a "Ruta protegida omitida" error.
        string[] protectedPaths = [@"%WINDIR%", @"%WINDIR%\System32", "%ProgramFiles%", "%USERPROFILE%", @"%USERPROFILE%\..", @"%SystemDrive%\"];
        var rules = new CleanRuleSet
        {
            Categories =
            {
                new CleanCategory { Id = "dir", Targets = { new CleanTarget { Kind = CleanTargetKind.DirectoryContents, Path = Path.Combine(root, "dir"), Exclude = { "KEEP.*" } } } },
                new CleanCategory { Id = "glob", Targets = { new CleanTarget { Kind = CleanTargetKind.FileGlob, Path = Path.Combine(root, "glob"), Pattern = "*.db" } } },
                new CleanCategory { Id = "system", Targets = protectedPaths.Select(p => new CleanTarget { Kind = CleanTargetKind.DirectoryContents, Path = p }).ToList() },
            }
        };
        var journal = new JournalService();
        var cleaner = new CleanerService(journal, rules);
        var ct = TestContext.Current.CancellationToken;

        var scan = await cleaner.ScanAsync(["dir", "glob"], null, ct);
        // dir gives 300 bytes in 2 files and glob gives 300 bytes in 1 file, in the order of the
        // ids.
        Assert.Equal([(300L, 2), (300L, 1)], scan.Categories.Select(c => (c.SizeBytes, c.FileCount)));

        // A dry run on everything, the system folders included: it would free only the test's files.
        var dry = await cleaner.CleanAsync(new CleanRequest { CategoryIds = ["dir", "glob", "system"], DryRun = true }, null, ct);
        // 300 + 300 from the test folders; the system targets add nothing.
        Assert.Equal(600, dry.FreedBytes);
        Assert.Equal(protectedPaths.Length, dry.Errors.Count(e => e.StartsWith("Ruta protegida omitida: ")));
        // A dry run deletes nothing.
        Assert.All(dirFiles.Concat(kept).Append(db), file => Assert.True(File.Exists(file)));

        // "DIR" in upper case still selects dir, because category ids match regardless of case.
        var real = await cleaner.CleanAsync(new CleanRequest { CategoryIds = ["DIR", "glob"] }, null, ct);
        Assert.Equal(600, real.FreedBytes);
        Assert.All(dirFiles.Append(db), file => Assert.False(File.Exists(file)));
        Assert.All(notMatching.Concat(kept), file => Assert.True(File.Exists(file)));

        // Both an empty selection and ids that match no category are refused with an exception
        // rather than an empty result.
        var none = await Assert.ThrowsAsync<InvalidOperationException>(() => cleaner.CleanAsync(new CleanRequest(), null, ct));
        Assert.Equal("No se seleccionó ninguna categoría para limpiar.", none.Message);
        var unknown = await Assert.ThrowsAsync<InvalidOperationException>(() => cleaner.CleanAsync(new CleanRequest { CategoryIds = ["nada"] }, null, ct));
        Assert.Equal("Las categorías seleccionadas no existen en el archivo de reglas.", unknown.Message);

        // A malformed line written straight into the journal file must be skipped by Read. Read
        // returns the newest three valid entries, the third being the real clean's summary.
        File.AppendAllText(AppPaths.JournalFile, "{roto" + Environment.NewLine);
        journal.Append(new JournalEntry { Summary = "primera" });
        journal.Append(new JournalEntry { Summary = "segunda" });
        Assert.Equal(["segunda", "primera", "Limpieza: 600 B liberados"], journal.Read(3).Select(e => e.Summary));
        Directory.Delete(root, recursive: true);
    }
}
