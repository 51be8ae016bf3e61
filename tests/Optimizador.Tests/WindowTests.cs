/*
 * Drives the Panel, Informe and Ajustes view models against the live machine and the broker
 * process, skipping each test off Windows. The panel test appends a journal entry before
 * refreshing so it can find that entry among the recent rows. The report test checks that saving
 * does nothing until a report has been generated. The settings test sets two indexes and checks
 * the raised events, the JSON written under the test data directory, and the broker status line.
 */
using System.Diagnostics;
using System.Text.Json;
using Optimizador.App.Services;
using Optimizador.App.ViewModels;
using Optimizador.Core.Models;

namespace Optimizador.Tests;

/// <summary>The Panel, Informe and Ajustes pages, through their view models as the pages call them.</summary>
public sealed class WindowTests
{
    [Fact]
    public async Task Panel_ShowsThisMachineAndTheJournal_AndConnects()
    {
        Assert.SkipUnless(OperatingSystem.IsWindows(), "Necesita Windows (o Wine).");
        // Appended before RefreshAsync, so the refresh must read it from the journal.
        AppServices.Journal.Append(new JournalEntry { Action = JournalAction.Report, Summary = "Entrada del panel" });
        var panel = new DashboardViewModel();

        await panel.RefreshAsync();

        // An em dash counts as an unfilled placeholder, so each text must be non-blank and free of
        // it.
        Assert.All(
            new[] { panel.OsText, panel.MachineText, panel.CpuText, panel.RamText, panel.DiskText, panel.UptimeText },
            text => Assert.False(string.IsNullOrWhiteSpace(text) || text.Contains('—'), $"texto sin rellenar: '{text}'"));
        Assert.StartsWith(Environment.MachineName + " · ", panel.MachineText);
        Assert.Contains(panel.RecentJournal, row => row.Summary == "Entrada del panel");

        Assert.True(await panel.ConnectAsync(), AppServices.Broker.LastError);
        Assert.Equal("Conectado con permisos de administrador", panel.BrokerText);
    }

    [Fact]
    public async Task Informe_GeneratesTheSections_AndSavesThemToTheDesktop()
    {
        Assert.SkipUnless(OperatingSystem.IsWindows(), "Necesita Windows (o Wine).");
        // Saving before GenerateAsync returns null and writes nothing.
        Assert.Null(new ReportViewModel().Save());
        var report = new ReportViewModel();

        await report.GenerateAsync();
        var path = report.Save();

        Assert.Contains(report.Sections, section => section.Title == "Discos");
        Assert.Contains(report.Sections, section => section.Title == "Top 10 procesos por memoria");
        Assert.NotNull(path);
        try
        {
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), Path.GetDirectoryName(path));
            Assert.Contains("REPORTE DEL SISTEMA", File.ReadAllText(path));
            Assert.Equal(path, report.SavedPath);
        }
        finally
        {
            // The file lands on the real Desktop, so it is always removed.
            File.Delete(path);
        }
    }

    [Fact]
    public async Task Ajustes_SavesThePreferences_AndShowsTheBroker()
    {
        Assert.SkipUnless(OperatingSystem.IsWindows(), "Necesita Windows (o Wine).");
        // Subscribing after the initializer means only the two assignments below count, giving the
        // expected total of 2.
        var settings = new SettingsViewModel { ThemeIndex = 0, AgeIndex = 0 };
        var changes = 0;
        Action onChanged = () => changes++;
        AppSettings.Changed += onChanged;
        try
        {
            settings.ThemeIndex = 1;
            settings.AgeIndex = 3;
        }
        finally
        {
            // Changed is static, so the handler is detached to keep it from counting in later
            // tests.
            AppSettings.Changed -= onChanged;
        }

        Assert.Equal(2, changes);
        Assert.Equal(Path.Combine(TestEnvironment.Data, "settings.json"), AppSettings.SettingsPath);
        using (var saved = JsonDocument.Parse(File.ReadAllText(AppSettings.SettingsPath)))
        {
            Assert.Equal("light", saved.RootElement.GetProperty("theme").GetString());
            // ThemeIndex 1 is saved as "light" and AgeIndex 3 as 30 days.
            Assert.Equal(30, saved.RootElement.GetProperty("defaultMinAgeDays").GetInt32());
        }

        await settings.ConnectBrokerAsync();

        var status = AppServices.Broker.Status!;
        Assert.False(settings.HasError, settings.ErrorText);
        // The broker must be a separate process named Optimizador.Broker, not this test process.
        Assert.NotEqual(Environment.ProcessId, status.ProcessId);
        Assert.Equal("Optimizador.Broker", Process.GetProcessById(status.ProcessId).ProcessName);
        Assert.Equal(
            $"Conectado · {Environment.UserName} @ {Environment.MachineName} · v1.0.0-phase0 · PID {status.ProcessId} · elevado",
            settings.BrokerStatusText);
    }
}
