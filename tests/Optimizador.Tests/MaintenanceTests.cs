/*
 * Tests the maintenance actions through MaintenanceViewModel. It checks the five listed actions
 * with their risk and elevation texts, and it checks that the best-performance visual effects can
 * be applied in HKCU and then restored. The backup file behind the restore is written only by the
 * first apply. It also checks the error path when sfc.exe cannot start.
 */
using System.Text.Json;
using Microsoft.Win32;
using Optimizador.App.ViewModels;
using Optimizador.Core.Models;
using Optimizador.Core.Serialization;
using Optimizador.Core.Services;

namespace Optimizador.Tests;

public sealed class MaintenanceTests
{
    private const string Advanced = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";
    private const string Effects = @"Software\Microsoft\Windows\CurrentVersion\Explorer\VisualEffects";
    private const string Desktop = @"Control Panel\Desktop";

    /// <summary>
    /// Values that visual-performance must leave behind. Ints are DWORDs and strings are string
    /// values, and Read returns them boxed as int or string, so Assert.Equal also checks the kind:
    /// "0" for DragFullWindows but 0 for TaskbarAnimations.
    /// </summary>
    private static readonly (string Path, string Name, object Value)[] BestPerformance =
    {
        (Effects, "VisualFXSetting", 2),
        (Desktop, "DragFullWindows", "0"),
        (Desktop + @"\WindowMetrics", "MinAnimate", "0"),
        (Advanced, "TaskbarAnimations", 0),
        (Advanced, "ListviewAlphaSelect", 0),
        (Advanced, "ListviewShadow", 0),
        (@"Software\Microsoft\Windows\DWM", "EnableAeroPeek", 0),
    };

    /// <summary>
    /// Needs no Windows skip, since it only lists the actions.
    /// </summary>
    [Fact]
    public async Task LoadListsTheFiveActions()
    {
        var vm = new MaintenanceViewModel();
        await vm.LoadAsync();

        Assert.Equal(new[] { "visual-performance", "visual-appearance", "visual-restore", "sfc", "dism" }, vm.Actions.Select(a => a.Id));
        Assert.Equal(new[] { "Riesgo bajo", "Riesgo bajo", "Riesgo bajo", "Riesgo bajo", "Riesgo medio" }, vm.Actions.Select(a => a.RiskText));
        Assert.Equal(new[] { "Sin administrador", "Sin administrador", "Sin administrador", "Requiere administrador", "Requiere administrador" },
            vm.Actions.Select(a => a.ElevationText));
        Assert.All(vm.Actions, a => Assert.False(string.IsNullOrWhiteSpace(a.DurationText)));
        // dism, the only medium-risk action, carries a warning.
        Assert.True(vm.Find("dism")!.HasWarning);
    }

    [Fact]
    public async Task VisualEffectsApplyRestoreAndKeepTheFirstBackup()
    {
        Assert.SkipUnless(OperatingSystem.IsWindows(), "Necesita Windows (o Wine).");
        // With no old backup, the first apply below writes a fresh one from the state set next.
        File.Delete(AppPaths.VisualEffectsBackupFile);
        // Known starting state: a DWORD 3, a string "1", and no ListviewShadow, so the backup
        // holds both existing and missing values.
        using (var key = Registry.CurrentUser.CreateSubKey(Effects)) key.SetValue("VisualFXSetting", 3, RegistryValueKind.DWord);
        using (var key = Registry.CurrentUser.CreateSubKey(Desktop)) key.SetValue("DragFullWindows", "1");
        using (var key = Registry.CurrentUser.CreateSubKey(Advanced)) key.DeleteValue("ListviewShadow", throwOnMissingValue: false);
        var vm = new MaintenanceViewModel();
        await vm.LoadAsync();

        await vm.RunAsync(vm.Find("visual-performance")!);

        Assert.Null(vm.ErrorText);
        foreach (var (path, name, value) in BestPerformance)
        {
            Assert.Equal(value, Read(path, name));
            // Each change appears exactly once in the output as "· HKCU\path\name = value".
            Assert.Single(vm.OutputText.Split(Environment.NewLine), line => line == $@"· HKCU\{path}\{name} = {value}");
        }
        var backupText = File.ReadAllText(AppPaths.VisualEffectsBackupFile);
        var backup = JsonSerializer.Deserialize<VisualEffectsBackup>(backupText, JsonDefaults.Pretty)!;
        Assert.Contains(backup.Entries, e => e.Name == "VisualFXSetting" && e.Existed && e.Kind == "DWord" && e.Data == "3");
        // A value that did not exist is recorded with Existed false, and restore turns that into
        // deleting the value.
        Assert.Contains(backup.Entries, e => e.Name == "ListviewShadow" && !e.Existed);

        await vm.RunAsync(vm.Find("visual-restore")!);

        Assert.Null(vm.ErrorText);
        // Restore writes back the saved kinds and data, and removes ListviewShadow.
        Assert.Equal(3, Read(Effects, "VisualFXSetting"));
        Assert.Equal("1", Read(Desktop, "DragFullWindows"));
        Assert.Null(Read(Advanced, "ListviewShadow"));
        Assert.Contains($@"HKCU\{Advanced}\ListviewShadow eliminado", vm.OutputText);
        Assert.Contains(new JournalService().Read(5), e => e.Action == JournalAction.Maintenance && e.Summary.Contains("restaurar"));

        await vm.RunAsync(vm.Find("visual-performance")!);

        Assert.Equal(2, Read(Effects, "VisualFXSetting"));
        // The second apply leaves the backup text unchanged, so a later restore still returns to
        // the first saved state.
        Assert.Equal(backupText, File.ReadAllText(AppPaths.VisualEffectsBackupFile));
        Assert.Contains("Se conserva la copia de seguridad existente", vm.OutputText);
    }

    [Fact]
    public async Task ToolThatCannotStartFailsAndReenablesTheActions()
    {
        Assert.SkipUnless(OperatingSystem.IsWindows(), "Necesita Windows (o Wine).");
        // Runs only where sfc.exe is missing, as under Wine, so that starting the tool fails.
        Assert.SkipWhen(File.Exists(Path.Combine(Environment.SystemDirectory, "sfc.exe")), "sfc existe aquí (Windows real): no se lanza un análisis de 30 minutos.");
        var vm = new MaintenanceViewModel();
        await vm.LoadAsync();

        await vm.RunAsync(vm.Find("sfc")!);

        Assert.Contains("No se pudo iniciar sfc.exe", vm.ErrorText);
        // After the failure, progress is back at 0, the view model is idle and every action can
        // run again.
        Assert.Equal(0, vm.ProgressPercent);
        Assert.False(vm.IsBusy);
        Assert.All(vm.Actions, a => Assert.True(a.CanRun));
    }

    /// <summary>
    /// Null when either the key or the value is missing.
    /// </summary>
    private static object? Read(string path, string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(path);
        return key?.GetValue(name);
    }
}
