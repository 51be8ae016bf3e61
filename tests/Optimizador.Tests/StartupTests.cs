/*
 * Drives StartupViewModel against real Run registry values and Startup-folder files. Each test
 * plants an entry under a random name, loads it, disables it so it leaves its original place and
 * shows up as a file under the quarantine directory, then enables it and checks it is restored
 * exactly. User entries are switched directly, while machine entries under HKLM are expected to go
 * through AppServices.Broker. Each test deletes its registry value in a finally block, so a failed
 * assertion leaves no planted autostart entry behind.
 */
using Microsoft.Win32;
using Optimizador.App.Services;
using Optimizador.App.ViewModels;
using Optimizador.Core.Models;
using Optimizador.Core.Services;

namespace Optimizador.Tests;

/// <summary>Arranque: sign-in programs listed, set aside in quarantine and put back.</summary>
public class StartupTests
{
    /// <summary>
    /// Relative path opened under both HKCU and HKLM, so one constant serves the user and the
    /// machine tests.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// The first eight hex digits of a fresh GUID keep names unique per run, so a leftover from an
    /// earlier run can never make Assert.Single see two matches.
    /// </summary>
    private static string NewName() => "PruebaInicio" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// LoadAsync rebuilds the list, so rows taken before a reload are stale; the tests fetch the
    /// row again after each switch. Assert.Single fails if the entry is missing or listed twice.
    /// </summary>
    private static async Task<StartupItemViewModel> LoadRow(StartupViewModel vm, StartupSource source, string key)
    {
        await vm.LoadAsync();
        return Assert.Single(vm.Items, i => i.Model.Source == source && i.Model.Key == key);
    }

    /// <summary>
    /// Yields an empty array before anything has been quarantined, and searches every subdirectory
    /// so the checks hold however the copies are arranged.
    /// </summary>
    private static string[] Quarantined() => Directory.Exists(AppPaths.StartupQuarantineDirectory)
        ? Directory.GetFiles(AppPaths.StartupQuarantineDirectory, "*", SearchOption.AllDirectories)
        : [];

    [Fact]
    public async Task UserItems_MoveToQuarantineAndBack()
    {
        Assert.SkipUnless(OperatingSystem.IsWindows(), "Necesita Windows (o Wine).");
        var valueName = NewName();
        // Stored as ExpandString with %SystemRoot% unexpanded, so the restore checks can prove
        // that both the value kind and the raw text survive quarantine.
        const string data = @"%SystemRoot%\prueba.exe /min";
        // SpecialFolderOption.Create makes the Startup folder exist before the file is written
        // into it.
        var folder = Environment.GetFolderPath(Environment.SpecialFolder.Startup, Environment.SpecialFolderOption.Create);
        var fileName = NewName() + ".cmd";
        var filePath = Path.Combine(folder, fileName);
        using (var key = Registry.CurrentUser.CreateSubKey(RunKey)) key.SetValue(valueName, data, RegistryValueKind.ExpandString);
        File.WriteAllText(filePath, "rem prueba");
        try
        {
            var vm = new StartupViewModel();
            var value = await LoadRow(vm, StartupSource.UserRun, valueName);
            var file = Assert.Single(vm.Items, i => i.Model.Source == StartupSource.UserStartupFolder && i.Model.Key == fileName);
            // User entries must not require elevation; the registry row's command is the raw
            // stored text, and the folder row's command is the full file path.
            Assert.Equal(("Registro (usuario)", data, true, false), (value.SourceLabel, value.Command, value.IsEnabled, value.RequiresElevation));
            Assert.Equal(("Carpeta Inicio (usuario)", filePath, true, false), (file.SourceLabel, file.Command, file.IsEnabled, file.RequiresElevation));

            Assert.True((await vm.SetEnabledAsync(value, false)).Success, vm.StatusText);
            Assert.True((await vm.SetEnabledAsync(file, false)).Success, vm.StatusText);
            using (var key = Registry.CurrentUser.OpenSubKey(RunKey)) Assert.Null(key?.GetValue(valueName));
            Assert.False(File.Exists(filePath));
            // A quarantined registry value becomes a file that mentions the value name, while a
            // folder item keeps its file name and its exact contents.
            Assert.Contains(Quarantined(), f => File.ReadAllText(f).Contains(valueName));
            Assert.Contains(Quarantined(), f => Path.GetFileName(f) == fileName && File.ReadAllText(f) == "rem prueba");

            // Disabled entries stay listed with IsEnabled false and their original command, which
            // is what lets them be switched back.
            value = await LoadRow(vm, StartupSource.UserRun, valueName);
            file = await LoadRow(vm, StartupSource.UserStartupFolder, fileName);
            Assert.False(value.IsEnabled);
            Assert.False(file.IsEnabled);
            Assert.Equal((data, filePath), (value.Command, file.Command));

            Assert.True((await vm.SetEnabledAsync(value, true)).Success, vm.StatusText);
            Assert.True((await vm.SetEnabledAsync(file, true)).Success, vm.StatusText);
            Assert.True(value.IsEnabled);
            using (var key = Registry.CurrentUser.OpenSubKey(RunKey)!)
            {
                Assert.Equal(RegistryValueKind.ExpandString, key.GetValueKind(valueName));
                // DoNotExpandEnvironmentNames reads the stored text; without it GetValue would
                // return the expanded path and never equal data.
                Assert.Equal(data, key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames));
            }
            Assert.Equal("rem prueba", File.ReadAllText(filePath));
            // Enabling must consume the quarantined copy instead of leaving a duplicate behind.
            Assert.DoesNotContain(Quarantined(), f => Path.GetFileName(f) == fileName || File.ReadAllText(f).Contains(valueName));
            Assert.True((await LoadRow(vm, StartupSource.UserRun, valueName)).IsEnabled);
        }
        finally
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true)) key?.DeleteValue(valueName, throwOnMissingValue: false);
            File.Delete(filePath);
            // Removes copies left behind when the test fails between disabling and enabling.
            foreach (var f in Quarantined().Where(f => Path.GetFileName(f) == fileName || File.ReadAllText(f).Contains(valueName))) File.Delete(f);
        }
    }

    [Fact]
    public async Task MachineItem_IsSwitchedThroughTheBroker()
    {
        Assert.SkipUnless(OperatingSystem.IsWindows(), "Necesita Windows (o Wine).");
        var name = NewName();
        const string data = @"C:\Prueba\equipo.exe";
        using (var key = Registry.LocalMachine.CreateSubKey(RunKey)) key.SetValue(name, data);
        try
        {
            var vm = new StartupViewModel();
            var row = await LoadRow(vm, StartupSource.MachineRun, name);
            // Machine entries report RequiresElevation true, which routes their switch to the
            // broker.
            Assert.Equal(("Registro (equipo)", true), (row.SourceLabel, row.RequiresElevation));

            Assert.True((await vm.SetEnabledAsync(row, false)).Success, vm.StatusText);
            // Only the broker path connects; the in-process path leaves the client alone.
            Assert.True(AppServices.Broker.IsConnected);
            using (var key = Registry.LocalMachine.OpenSubKey(RunKey)!) Assert.Null(key.GetValue(name));
            Assert.Contains(Quarantined(), f => File.ReadAllText(f).Contains(name));
            row = await LoadRow(vm, StartupSource.MachineRun, name);
            Assert.False(row.IsEnabled);

            Assert.True((await vm.SetEnabledAsync(row, true)).Success, vm.StatusText);
            Assert.True(row.IsEnabled);
            // Set without a kind, the value is a plain string, so an ordinary GetValue compares
            // equal.
            using (var key = Registry.LocalMachine.OpenSubKey(RunKey)!) Assert.Equal(data, key.GetValue(name));
            Assert.DoesNotContain(Quarantined(), f => File.ReadAllText(f).Contains(name));
        }
        finally
        {
            using (var key = Registry.LocalMachine.OpenSubKey(RunKey, writable: true)) key?.DeleteValue(name, throwOnMissingValue: false);
        }
    }

    /// <summary>A machine item, so the failure comes back over the pipe and lands in broker.log.</summary>
    [Fact]
    public async Task EnablingWithoutQuarantinedCopy_ReportsFailureAndKeepsRow()
    {
        Assert.SkipUnless(OperatingSystem.IsWindows(), "Necesita Windows (o Wine).");
        var name = NewName();
        using (var key = Registry.LocalMachine.CreateSubKey(RunKey)) key.SetValue(name, @"C:\Prueba\perdido.exe");
        try
        {
            var vm = new StartupViewModel();
            // Disabling first creates exactly one quarantined copy, which the next line finds and
            // the test then deletes.
            Assert.True((await vm.SetEnabledAsync(await LoadRow(vm, StartupSource.MachineRun, name), false)).Success, vm.StatusText);
            var copy = Assert.Single(Quarantined(), f => File.ReadAllText(f).Contains(name));
            var row = await LoadRow(vm, StartupSource.MachineRun, name);
            // Leaves the row marked disabled with nothing to restore, the case under test.
            File.Delete(copy);

            var (success, message) = await vm.SetEnabledAsync(row, true);

            Assert.False(success);
            // The broker's exception message comes back prefixed with "No se pudo cambiar el
            // estado: ", both in StatusText and in the returned message.
            Assert.Equal($"No se pudo cambiar el estado: No se encontró la copia en cuarentena de {name}.", vm.StatusText);
            Assert.Equal(vm.StatusText, message);
            // On failure neither the row nor its model flips back to enabled.
            Assert.False(row.IsEnabled);
            Assert.False(row.Model.Enabled);
            Assert.Contains($"Error en startup.set: System.InvalidOperationException: No se encontró la copia en cuarentena de {name}.",
                File.ReadAllText(AppPaths.BrokerLogFile));
            // The registry value is not recreated when the restore fails.
            using (var key = Registry.LocalMachine.OpenSubKey(RunKey)!) Assert.Null(key.GetValue(name));
        }
        finally
        {
            using (var key = Registry.LocalMachine.OpenSubKey(RunKey, writable: true)) key?.DeleteValue(name, throwOnMissingValue: false);
        }
    }
}
