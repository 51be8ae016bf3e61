/*
 * Runs the real broker executable and checks its handshake, its refusals and the requests the app
 * makes. RawSession acts as the app's side at the framing level. It opens a uniquely named pipe
 * server, starts the broker with the pipe name and token on its command line, and sends one framed
 * request per call. The later tests go through BrokerClient, including the shared
 * AppServices.Broker, and compare each answer with the same data computed in this process. Every
 * test is skipped outside Windows or Wine.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;
using Optimizador.App.Services;
using Optimizador.Core.Ipc;
using Optimizador.Core.Models;
using Optimizador.Core.Serialization;
using Optimizador.Core.Services;

namespace Optimizador.Tests;

/// <summary>The broker's requests and refusals, with the real Optimizador.Broker.exe.</summary>
public class BrokerTests
{
    /// <summary>
    /// The broker executable must sit in the test output directory, beside the test assembly.
    /// </summary>
    private static readonly string BrokerPath = Path.Combine(AppContext.BaseDirectory, "Optimizador.Broker.exe");

    /// <summary>Plays the window's side: a pipe server, the broker started against it, and one request/answer.</summary>
    private sealed class RawSession : IAsyncDisposable
    {
        public NamedPipeServerStream Pipe { get; }
        public Process Broker { get; }

        public RawSession(string token)
        {
            // A fresh GUID per session keeps sessions that run at the same time on separate pipes.
            var name = "optimizador-test-" + Guid.NewGuid().ToString("N");
            // One instance only; byte mode because PipeFraming does its own framing; Asynchronous
            // so the connection wait below can be cancelled.
            Pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            // The broker is the pipe client: it connects back to this server using the name it was
            // given.
            Broker = Process.Start(new ProcessStartInfo(BrokerPath, $"--pipe {name} --token {token}") { UseShellExecute = false })!;
        }

        public async Task<BrokerResponse> CallAsync(string method, object? payload = null)
        {
            // Only the first call waits for the broker to connect, for at most 60 seconds; later
            // calls reuse the connection.
            if (!Pipe.IsConnected) await Pipe.WaitForConnectionAsync(new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token);
            var request = new BrokerRequest
            {
                Id = Guid.NewGuid().ToString("N"),
                Method = method,
                Payload = payload is null ? null : JsonSerializer.SerializeToElement(payload, JsonDefaults.Compact)
            };
            await PipeFraming.WriteAsync(Pipe, request, CancellationToken.None);
            var response = await PipeFraming.ReadAsync<BrokerResponse>(Pipe, CancellationToken.None);
            // Each request gets its own id, and the answer must carry the same one.
            Assert.Equal(request.Id, response!.Id);
            return response;
        }

        public bool Exited() => Broker.WaitForExit(TimeSpan.FromSeconds(30));

        /// <summary>
        /// Closing the pipe first lets a broker that is still running see the disconnect. One that
        /// has not exited within 30 seconds is killed, so no test leaves a process behind.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await Pipe.DisposeAsync();
            if (!Broker.WaitForExit(TimeSpan.FromSeconds(30))) Broker.Kill();
            Broker.Dispose();
        }
    }

    /// <summary>
    /// A wrong token gets a refusal and the broker exits, after which ReadAsync returns null
    /// because no more frames arrive. A request sent before auth is refused the same way and also
    /// ends the process.
    /// </summary>
    [Fact]
    public async Task Broker_RefusesBadTokenAndUnauthenticatedRequests()
    {
        Assert.SkipUnless(OperatingSystem.IsWindows(), "Necesita Windows (o Wine).");

        await using (var session = new RawSession("secreto"))
        {
            var refused = await session.CallAsync("auth", new AuthRequest { Token = "otro" });
            Assert.False(refused.Ok);
            Assert.Equal("Token de autenticación inválido.", refused.Error);
            Assert.True(session.Exited());
            Assert.Null(await PipeFraming.ReadAsync<BrokerResponse>(session.Pipe, CancellationToken.None));
        }

        await using (var session = new RawSession("secreto"))
        {
            var refused = await session.CallAsync("ping");
            Assert.False(refused.Ok);
            Assert.Equal("El cliente no está autenticado.", refused.Error);
            Assert.True(session.Exited());
        }
    }

    [Fact]
    public async Task Broker_AnswersPingUnknownMethodAndShutdown()
    {
        Assert.SkipUnless(OperatingSystem.IsWindows(), "Necesita Windows (o Wine).");

        await using var session = new RawSession("secreto");
        var auth = await session.CallAsync("auth", new AuthRequest { Token = "secreto" });
        Assert.True(auth.Ok);
        // The auth answer carries the broker's status, whose ProcessId must be the process this
        // session started.
        Assert.Equal(session.Broker.Id, auth.Data!.Value.Deserialize<BrokerStatus>(JsonDefaults.Compact)!.ProcessId);

        // Sent in upper case: the broker must match method names regardless of case.
        var pong = await session.CallAsync("PING");
        Assert.True(pong.Data!.Value.GetProperty("pong").GetBoolean());

        // An unknown method yields an error answer but does not end the session, since the
        // shutdown below still goes through.
        var unknown = await session.CallAsync("borrar.todo");
        Assert.False(unknown.Ok);
        Assert.Equal("Método desconocido: borrar.todo", unknown.Error);

        var stopped = await session.CallAsync("shutdown");
        Assert.True(stopped.Data!.Value.GetProperty("stopped").GetBoolean());
        Assert.True(session.Exited());
        // Shutdown through the protocol ends with exit code 0, unlike the missing-token case
        // below.
        Assert.Equal(0, session.Broker.ExitCode);
    }

    [Fact]
    public void Broker_WithoutToken_ExitsWithTwo()
    {
        Assert.SkipUnless(OperatingSystem.IsWindows(), "Necesita Windows (o Wine).");

        // With no --token argument, the broker must quit on its own with exit code 2.
        using var broker = Process.Start(new ProcessStartInfo(BrokerPath, "--pipe nada") { UseShellExecute = false })!;
        Assert.True(broker.WaitForExit(TimeSpan.FromSeconds(30)));
        Assert.Equal(2, broker.ExitCode);
    }

    [Fact]
    public async Task BrokerClient_ServesTheReadRequestsWithThisMachinesData()
    {
        Assert.SkipUnless(OperatingSystem.IsWindows(), "Necesita Windows (o Wine).");

        // Uses the app's shared client rather than a RawSession, so this is the connection the
        // window would use.
        var broker = AppServices.Broker;
        Assert.True(await broker.ConnectAsync(), broker.LastError);
        Assert.Equal(Environment.UserName, broker.Status!.User);
        Assert.Equal(Environment.MachineName, broker.Status.Machine);
        Assert.Equal("1.0.0-phase0", broker.Status.Version);
        // The status must describe a separate Optimizador.Broker process, not this test process.
        Assert.NotEqual(Environment.ProcessId, broker.Status.ProcessId);
        Assert.Equal("Optimizador.Broker", Process.GetProcessById(broker.Status.ProcessId).ProcessName);

        var rules = await broker.CallAsync<List<CleanCategoryInfo>>("rules.list");
        Assert.Equal(AppServices.LocalCleaner.GetCategories().Select(c => c.Id), rules.Select(c => c.Id));

        var metrics = await broker.CallAsync<SystemMetrics>("system.metrics");
        Assert.Equal(Environment.MachineName, metrics.MachineName);
        Assert.True(metrics.TotalMemoryBytes > 0 && metrics.Drives.Count > 0);

        // Appended here and read back first through the broker, so the broker must read the same
        // journal and list it newest first.
        AppServices.Journal.Append(new JournalEntry { Action = JournalAction.Report, Summary = "Entrada de la prueba del broker" });
        var journal = await broker.CallAsync<List<JournalEntry>>("journal.list");
        Assert.Equal("Entrada de la prueba del broker", journal[0].Summary);

        var startup = await broker.CallAsync<List<StartupItem>>("startup.list");
        Assert.Equal(AppServices.LocalStartup.GetItems().Select(i => i.Key), startup.Select(i => i.Key));

        var actions = await broker.CallAsync<List<MaintenanceActionInfo>>("maintenance.list");
        Assert.Equal(new MaintenanceService(new JournalService()).GetActions().Select(a => a.Id), actions.Select(a => a.Id));

        // With SaveToDesktop the broker writes the report to a file; the test checks that the file
        // exists and then deletes it.
        var report = await broker.CallAsync<ReportResult>("report.generate", new ReportRequest { SaveToDesktop = true });
        Assert.Contains(report.Report.Sections, s => s.Title == "Discos");
        Assert.True(File.Exists(report.SavedPath));
        File.Delete(report.SavedPath!);
    }

    /// <summary>
    /// Cancels the call's token on the first progress value it receives.
    /// </summary>
    private sealed class CancelOnReport<T>(CancellationTokenSource source) : IProgress<T>
    {
        public void Report(T value) => source.Cancel();
    }

    [Fact]
    public async Task BrokerClient_DropsThePipeOfACancelledCall()
    {
        Assert.SkipUnless(OperatingSystem.IsWindows(), "Necesita Windows (o Wine).");

        await using var client = new BrokerClient();
        Assert.True(await client.ConnectAsync(), client.LastError);
        // Cancelled at its first progress frame: the rest of the scan's frames must not reach a later call.
        using var cancel = new CancellationTokenSource();
        // The cancelled scan must surface as an OperationCanceledException and leave the client
        // disconnected.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.CallWithProgressAsync<ScanResult, ScanProgress>(
            "scan", new ScanRequest { CategoryIds = ["user-temp"] }, new CancelOnReport<ScanProgress>(cancel), cancel.Token));
        Assert.False(client.IsConnected);
        // After reconnecting, rules.list must get its own answer and not a leftover scan frame.
        Assert.True(await client.ConnectAsync(), client.LastError);
        Assert.NotEmpty(await client.CallAsync<List<CleanCategoryInfo>>("rules.list"));
    }

    [Fact]
    public async Task BrokerClient_DisposeShutsTheBrokerDown()
    {
        Assert.SkipUnless(OperatingSystem.IsWindows(), "Necesita Windows (o Wine).");

        var client = new BrokerClient();
        Assert.True(await client.ConnectAsync(), client.LastError);
        // Opened while the client is still connected, so the broker's exit can still be awaited
        // after DisposeAsync.
        using var process = Process.GetProcessById(client.Status!.ProcessId);
        await client.DisposeAsync();
        Assert.False(client.IsConnected);
        Assert.True(process.WaitForExit(TimeSpan.FromSeconds(30)));
    }
}
