/*
 * Runs as a helper process that connects as the client to a named pipe and checks a shared token
 * from the command line. Once the token passes, it serves framed JSON requests until the pipe
 * closes, a read fails, or a shutdown request arrives. Main builds the services, reads each
 * request through PipeFraming and sends it to the local Handle function. Handle returns a
 * response, or null when the reply is sent from elsewhere. Maintenance runs in a background task
 * and progress is reported from worker threads, so every write to the pipe goes through the
 * writeGate semaphore. Exit codes are 2 for missing arguments, 3 for a failed connection and 0
 * otherwise.
 */
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using Optimizador.Core.Ipc;
using Optimizador.Core.Models;
using Optimizador.Core.Serialization;
using Optimizador.Core.Services;

/// <summary>
/// Proceso elevado del Optimizador.
/// Recibe solicitudes de la GUI por una tuberÃ­a con nombre, verifica el token y ejecuta
/// las operaciones crÃ­ticas (limpieza, mantenimiento, inicio e informes).
/// </summary>
internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        // Arg reads Environment.GetCommandLineArgs instead of the args parameter. Only the pipe
        // name and token are required, so a missing --client-sid leaves clientSid null, and it is
        // only ever logged.
        var pipeName = Arg("--pipe");
        var expectedToken = Arg("--token");
        var clientSid = Arg("--client-sid");   // informativo: se verifica el token, no el SID

        if (string.IsNullOrWhiteSpace(pipeName) || string.IsNullOrWhiteSpace(expectedToken))
        {
            Log("Argumentos inválidos. Uso: Optimizador.Broker --pipe <nombre> --token <token> [--client-sid <sid>]");
            return 2;
        }

        AppPaths.EnsureCreated();
        using (var me = WindowsIdentity.GetCurrent())
        {
            Log($"Broker iniciado. elevado={Elevation.IsElevated} usuario={me.Name} " +
                $"sid={me.User?.Value} cliente={clientSid ?? "(no especificado)"} " +
                $"pid={Environment.ProcessId} pipe={pipeName}");
        }

        // This token is cancelled only by the "shutdown" request. It aborts the connection wait,
        // the pending read and the ordinary response writes.
        using var shutdown = new CancellationTokenSource();
        var journal = new JournalService();
        var cleaner = new CleanerService(journal);
        var maintenance = new Optimizador.Core.Services.MaintenanceService(journal);
        var startup = new StartupService(journal);
        var reports = new SystemReportService();
        var metrics = new SystemMetricsService();

        // "." means the local machine. ConnectAsync waits up to 30000 ms, and a timeout or any
        // other failure ends the process with exit code 3.
        using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try { await pipe.ConnectAsync(30000, shutdown.Token).ConfigureAwait(false); }
        // p.ej. si es el cliente quien se desconectÃ³/cancelÃ³ el lanzamiento durante la espera
        catch (Exception e) { Log($"No se pudo conectar al cliente: {e.Message}"); return 3; }
        Log("Cliente conectado.");

        // The session starts unauthenticated. Any request other than "auth" sent before a
        // successful auth gets an error and ends the loop.
        var authenticated = false;
        var writeGate = new SemaphoreSlim(1, 1);
        // activeMaintenance works as a 0/1 flag changed only through Interlocked. The task and its
        // CancellationTokenSource are kept so the finally block can cancel the work and wait for
        // it.
        int activeMaintenance = 0;            // una sola acciÃ³n de mantenimiento a la vez
        Task? activeMaintenanceTask = null;   // refs. para rematar/cancelar al desconectarse
        CancellationTokenSource? activeMaintenanceCts = null;

        try
        {
            while (pipe.IsConnected && !shutdown.IsCancellationRequested)
            {
                BrokerRequest? request;
                try
                {
                    // A null request ends the session just like a read error does.
                    request = await PipeFraming.ReadAsync<BrokerRequest>(pipe, shutdown.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    Log("Error leyendo solicitud: " + ex.Message);
                    break;
                }
                if (request is null) break;

                // "auth" may be sent again later. A failed attempt always ends the session, even
                // one that was already authenticated.
                if (request.Method.Equals("auth", StringComparison.OrdinalIgnoreCase))
                {
                    // el token se compara en tiempo constante
                    var auth = Parse<AuthRequest>(request);
                    if (auth is null || !AuthEquals(auth.Token, expectedToken))
                    {
                        // The rejection is written with CancellationToken.None so it still goes
                        // out after a shutdown has been requested.
                        await Send(Error(request.Id, "Token de autenticación inválido."), CancellationToken.None).ConfigureAwait(false);
                        Log("Autenticación rechazada.");
                        break;
                    }
                    authenticated = true;
                    var status = new BrokerStatus
                    {
                        Elevated = Elevation.IsElevated,
                        User = Environment.UserName,
                        Machine = Environment.MachineName,
                        Version = "1.0.0-phase0",
                        ProcessId = Environment.ProcessId
                    };
                    await Send(Ok(request.Id, status), shutdown.Token).ConfigureAwait(false);
                    Log("Cliente autenticado.");
                    continue;
                }

                if (!authenticated)
                {
                    await Send(Error(request.Id, "El cliente no está autenticado."), CancellationToken.None).ConfigureAwait(false);
                    break;
                }

                BrokerResponse? response = null;
                try
                {
                    // An exception from Handle becomes an error response carrying its message, and
                    // the session continues. Only a cancellation ends the loop.
                    response = await Handle(request).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    Log($"Error en {request.Method}: {ex}");
                    response = Error(request.Id, ex.Message);
                }
                // Handle returns null for maintenance.run and maintenance.cancel, so nothing is
                // written here.
                if (response is null) continue;   // (el camino asÃ­ncrono responde aparte)

                // Handle has already cancelled the shutdown token for this request. Writing its
                // reply with that token would fail at writeGate.WaitAsync, so
                // CancellationToken.None is used instead.
                var isShutdown = request.Method.Equals("shutdown", StringComparison.OrdinalIgnoreCase);
                try
                {
                    await Send(response, isShutdown ? CancellationToken.None : shutdown.Token).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Log("Error escribiendo respuesta: " + ex.Message);
                    break;
                }

                if (isShutdown) break;
            }
        }
        catch (Exception ex)
        {
            Log("Error en la sesión: " + ex.Message);
        }
        finally
        {
            // El cliente se ha ido: cancelar el mantenimiento en curso y darle un breve
            // margen a su respuesta.
            try { activeMaintenanceCts?.Cancel(); activeMaintenanceTask?.Wait(TimeSpan.FromSeconds(3)); }
            catch { /* el hilo se queda si hace falta; al morir el proceso se termina */ }
        }

        // This point is reached after the finally block has cancelled any running maintenance and
        // waited at most 3 seconds for it.
        Log("Cliente desconectado.");
        Log("Broker detenido.");
        return 0;

        async Task<BrokerResponse?> Handle(BrokerRequest request)
        {
            // Method names are lowercased, so matching ignores case. An unknown method gets an
            // error response but does not end the session.
            switch (request.Method.ToLowerInvariant())
            {
                case "ping":
                    return Ok(request.Id, new { pong = true });

                case "rules.list":
                    return Ok(request.Id, cleaner.GetCategories());

                case "scan":
                {
                    // A missing payload falls back to a default ScanRequest. Scan and clean
                    // receive the default cancellation token and are awaited inline, so no other
                    // request is read until they finish.
                    var payload = Parse<ScanRequest>(request) ?? new ScanRequest();
                    // Each progress report is written to the pipe synchronously, on whichever
                    // thread calls Report.
                    var progress = new InlineProgress<ScanProgress>(p => Progress(request.Id, p));
                    var result = await cleaner.ScanAsync(payload.CategoryIds, progress, default, payload.MinAgeDays).ConfigureAwait(false);
                    return Ok(request.Id, result);
                }

                case "clean":
                {
                    // The throw is caught by the loop around Handle and turned into an error
                    // response with this message.
                    var payload = Parse<CleanRequest>(request) ?? throw new InvalidOperationException("Falta el payload de limpieza.");
                    var progress = new InlineProgress<CleanProgress>(p => Progress(request.Id, p));
                    var result = await cleaner.CleanAsync(payload, progress, default).ConfigureAwait(false);
                    return Ok(request.Id, result);
                }

                case "maintenance.list":
                    return Ok(request.Id, maintenance.GetActions());

                case "maintenance.run":
                {
                    // asÃ­ncrona: NO bloquea el bucle de lectura; una sola a la vez
                    if (Interlocked.CompareExchange(ref activeMaintenance, 1, 0) != 0)
                        return Error(request.Id, "Ya hay una acción de mantenimiento en curso.");
                    // Reaching this line means the flag has just moved from 0 to 1. A second run
                    // while one is active gets the error above instead, and RunMaintenance resets
                    // the flag to 0 when it ends.
                    var payload = Parse<MaintenanceRequest>(request) ?? new MaintenanceRequest();
                    var cts = new CancellationTokenSource();
                    activeMaintenanceCts = cts;   // el bucle lo cancela y lo drena al desconectar
                    // Task.Run lets the read loop continue. The final result is sent later under
                    // the same request Id.
                    activeMaintenanceTask = Task.Run(() => RunMaintenance(request.Id, payload, cts));
                    return null;   // la respuesta del trabajo se envÃ­a aparte al terminar
                }

                case "maintenance.cancel":
                {
                    // Cancela el mantenimiento en curso (sin respuesta).
                    var cts = activeMaintenanceCts;
                    // If no maintenance is running, cts is null and nothing happens. The running
                    // task answers the original request itself with a cancelled result. The source
                    // may be disposed between reading it and calling Cancel, which is why
                    // ObjectDisposedException is caught.
                    try { cts?.Cancel(); }
                    catch (ObjectDisposedException) { /* terminando */ }
                    return null;
                }

                case "startup.list":
                    return Ok(request.Id, startup.GetItems());

                case "startup.set":
                {
                    var payload = Parse<StartupSetRequest>(request) ?? throw new InvalidOperationException("Falta el payload de inicio.");
                    var item = startup.SetEnabled(payload.Item, payload.Enabled);
                    return Ok(request.Id, item);
                }

                // InformaciÃ³n del sistema: genera y opcionalmente guarda el informe en el Escritorio.
                case "report.generate":
                {
                    var opts = Parse<ReportRequest>(request) ?? new ReportRequest();
                    var report = reports.Generate();
                    var result = new ReportResult { Report = report };
                    // SavedPath is set only when SaveToDesktop is true; otherwise it is left at
                    // its default.
                    if (opts.SaveToDesktop) result.SavedPath = reports.Save(report);
                    return Ok(request.Id, result);
                }

                case "system.metrics":
                    return Ok(request.Id, metrics.GetMetrics());

                case "journal.list":
                    return Ok(request.Id, journal.Read(200));

                case "shutdown":
                    // Cancelling here makes the loop write this reply with CancellationToken.None
                    // and then stop.
                    shutdown.Cancel();
                    return Ok(request.Id, new { stopped = true });

                default:
                    return Error(request.Id, "Método desconocido: " + request.Method);
            }
        }

        // Ejecuta el mantenimiento como tarea de fondo (el bucle de la pipe sigue activo).
        async Task RunMaintenance(string id, MaintenanceRequest payload, CancellationTokenSource cancellation)
        {
            try
            {
                // There are three outcomes. Success sends Ok with the result, and cancellation
                // sends Ok with a Success=false result. Any other exception sends an error. Send
                // failures in the two catch paths are swallowed.
                var result = await maintenance.RunAsync(payload,
                    new InlineProgress<MaintenanceProgress>(p => Progress(id, p)), cancellation.Token).ConfigureAwait(false);
                await Send(Ok(id, result), CancellationToken.None).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancelado: se responde igualmente con un resultado
                var cancelled = new MaintenanceResult { ActionId = payload.ActionId, Name = payload.ActionId, Success = false, Summary = "Cancelado por el usuario." };
                try { await Send(Ok(id, cancelled), CancellationToken.None).ConfigureAwait(false); } catch { }
            }
            catch (Exception ex)
            {
                Log($"Error en mantenimiento {payload.ActionId}: {ex.Message}");
                try { await Send(Error(id, ex.Message), CancellationToken.None).ConfigureAwait(false); } catch { }
            }
            finally
            {
                try { cancellation.Dispose(); } catch { }
                // The shared reference is cleared only if it still points to this run's source.
                // The flag is released last, so a new run cannot start until the cleanup is done.
                if (activeMaintenanceCts == cancellation) activeMaintenanceCts = null;
                Interlocked.Exchange(ref activeMaintenance, 0);   // libera el slot aun si la respuesta no llegÃ³
            }
        }

        async Task Send(BrokerResponse response, CancellationToken cancellationToken)
        {
            // Todas las respuestas salen por este punto: mutuamente excluido para que nunca
            // se intercalen (el progreso emite desde los hilos de trabajo, mientras que
            // maintenance.run responde desde la propia tarea de fondo).
            await writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            // Release sits in finally so a failed write cannot leave the gate held and block every
            // later response.
            try { await PipeFraming.WriteAsync(pipe, response, cancellationToken).ConfigureAwait(false); }
            finally { writeGate.Release(); }
        }

        void Progress<T>(string id, T progress)
        {
            // Mensaje de progreso: el cliente lo enruta aparte por su Id
            try
            {
                var msg = new BrokerResponse
                {
                    Id = id,
                    Ok = true,
                    Progress = JsonSerializer.SerializeToElement(progress, JsonDefaults.Compact)
                };
                // IProgress.Report returns void, so the write blocks on the semaphore and waits
                // for the async write. Failures are only logged, so a broken progress write does
                // not abort the operation that reported it.
                writeGate.Wait();   // serializa la escritura con Send
                try { PipeFraming.WriteAsync(pipe, msg, CancellationToken.None).GetAwaiter().GetResult(); }
                finally { writeGate.Release(); }
            }
            catch (Exception ex)
            {
                Log("Error enviando progreso: " + ex.Message);
            }
        }
    }

    private static T? Parse<T>(BrokerRequest request)
    {
        // A missing payload yields default(T), which is null for these request classes, so callers
        // supply a fallback or throw.
        if (request.Payload is null) return default;
        return JsonSerializer.Deserialize<T>(request.Payload.Value, JsonDefaults.Compact);
    }

    /// <summary>
    /// A null payload produces a response with no Data element; anything else is serialized to a
    /// JsonElement.
    /// </summary>
    private static BrokerResponse Ok(string id, object? payload) => new()
    {
        Id = id,
        Ok = true,
        Data = payload is null ? null : JsonSerializer.SerializeToElement(payload, JsonDefaults.Compact)
    };

    private static BrokerResponse Error(string id, string error) => new()
    {
        Id = id,
        Ok = false,
        Error = error
    };

    // ComparaciÃ³n del token en tiempo constante.
    private static bool AuthEquals(string? provided, string expected)
    {
        // A null token is treated as an empty string. Lengths are compared first, and only
        // equal-length byte arrays reach FixedTimeEquals, whose run time does not depend on where
        // the bytes differ.
        var a = System.Text.Encoding.UTF8.GetBytes(provided ?? "");
        var b = System.Text.Encoding.UTF8.GetBytes(expected);
        return a.Length == b.Length
               && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(a, b);
    }

    private static string? Arg(string name)
    {
        var args = Environment.GetCommandLineArgs();
        // The search stops one element before the end, so a name given as the last argument has no
        // value and yields null. For example, "--pipe abc --token" gives pipe "abc" and token
        // null, and Main returns 2. The first match wins, and names are compared ignoring case.
        for (int i = 0; i < args.Length - 1; i++)
            if (args[i].Equals(name, StringComparison.OrdinalIgnoreCase))
                return args[i + 1];
        return null;
    }

    private static void Log(string message)
    {
        try
        {
            // Logging never throws: any failure to create the folder or append the line is
            // ignored. Lines are written as UTF-8 without a BOM and stamped with local time.
            AppPaths.EnsureCreated();
            File.AppendAllText(AppPaths.BrokerLogFile,
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}",
                new System.Text.UTF8Encoding(false));
        }
        catch { }
    }
}

/// <summary>Progreso que ejecuta el callback directamente (sin contexto de sincronizaciÃ³n).</summary>
internal sealed class InlineProgress<T> : IProgress<T>
{
    /// <summary>
    /// Unlike Progress&lt;T&gt;, which posts to a captured SynchronizationContext, Report calls the
    /// callback directly on the reporting thread.
    /// </summary>
    private readonly Action<T> _report;
    public InlineProgress(Action<T> report) => _report = report;
    public void Report(T value) => _report(value);
}
