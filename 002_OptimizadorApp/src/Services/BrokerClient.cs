/*
 * Launches an elevated helper process and serves it a private named pipe. Each attempt gets a
 * fresh random pipe name and one-time token, which are passed on the helper's command line
 * together with the caller's SID, and the helper connects back as the client. An "auth" request
 * carrying the token must succeed before ConnectAsync reports success, and its reply becomes
 * Status. Requests and replies are JSON frames written and read through PipeFraming, each request
 * with a new id. A cancelled or failed exchange drops the pipe, so callers reconnect through
 * ConnectAsync, which then starts a new helper.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.ComponentModel;
using Optimizador.Core.Ipc;
using Optimizador.Core.Models;
using Optimizador.Core.Serialization;

namespace Optimizador.App.Services;

/// <summary>
/// Cliente del broker con identidad anterior al pipe y reconexiones serializadas.
/// </summary>
public sealed class BrokerClient : IAsyncDisposable
{
    /// <summary>
    /// Serializes connection attempts so that concurrent callers cannot launch two helpers at once.
    /// </summary>
    private readonly SemaphoreSlim _connectGate = new(1, 1);
    /// <summary>
    /// Holds the pipe for a whole write-then-read exchange so that replies from different callers
    /// cannot be mixed; SendCancelAsync writes without taking it.
    /// </summary>
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    /// <summary>
    /// Set once the helper has connected, which is before auth runs, and cleared by DisposePipe
    /// after any failure.
    /// </summary>
    private NamedPipeServerStream? _pipe;
    private Process? _process;
    /// <summary>
    /// One-time secret placed on the helper's command line and then sent back in the auth request.
    /// </summary>
    private string? _token;

    public BrokerStatus? Status { get; private set; }

    public string? LastError { get; private set; }

    /// <summary>
    /// Reflects only the pipe state, so it turns true as soon as the helper connects, before auth
    /// has completed.
    /// </summary>
    public bool IsConnected => _pipe?.IsConnected == true;
    /// <summary>
    /// Comes from the helper's auth reply; it is false while no status has been received.
    /// </summary>
    public bool IsElevated => Status?.Elevated == true;

    public async Task<bool> ConnectAsync(CancellationToken cancellationToken = default)
    {
        if (IsConnected)
        {
            return true;
        }

        await _connectGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again under the gate, because a caller that waited here may find a
            // connection that another caller has just made.
            if (IsConnected)
            {
                return true;
            }

            // Clears any pipe left over from a broken connection before a fresh helper is started.
            DisposePipe();
            LastError = null;
            string? brokerPath = FindBrokerPath();
            if (brokerPath is null)
            {
                LastError = "No se encontró Optimizador.Broker.exe junto a la aplicación.";
                return false;
            }

            // Format N gives 32 hex digits with no hyphens, so both values are safe to place on a
            // command line without quoting.
            string pipeName = $"optimizador-{Guid.NewGuid():N}";
            _token = Guid.NewGuid().ToString("N");
            string? clientSid = GetCurrentUserSid();
            // The server end is created before the helper starts, so it already exists when the
            // helper tries to open it.
            NamedPipeServerStream pipe = CreatePipeServer(pipeName);
            // Shell execution with the runas verb asks Windows to start the helper elevated, which
            // shows the consent prompt.
            ProcessStartInfo startInfo = new()
            {
                FileName = brokerPath,
                Arguments = clientSid is null
                    ? $"--pipe {pipeName} --token {_token}"
                    : $"--pipe {pipeName} --token {_token} --client-sid {clientSid}",
                UseShellExecute = true,
                Verb = "runas"
            };

            try
            {
                // Releases the handle of any earlier helper before the field is replaced.
                _process?.Dispose();
                _process = Process.Start(startInfo);
            }
            catch (Win32Exception exception) when (exception.NativeErrorCode == 1223)
            {
                // Win32 error 1223 is raised when the user declines the elevation prompt; the pipe
                // is closed because nothing will connect to it.
                pipe.Dispose();
                LastError = "Permisos de administrador cancelados.";
                return false;
            }
            catch (Exception exception)
            {
                pipe.Dispose();
                LastError = "No se pudo iniciar el broker: " + exception.Message;
                return false;
            }

            using CancellationTokenSource connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Allows up to 120 s for the prompt to be answered and the helper to connect, while
            // the linked source still honours the caller's token.
            connectTimeout.CancelAfter(TimeSpan.FromSeconds(120));
            try
            {
                await pipe.WaitForConnectionAsync(connectTimeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                pipe.Dispose();
                // Checks the caller's own token to tell a caller cancellation apart from the
                // timeout.
                LastError = cancellationToken.IsCancellationRequested
                    ? "Conexión cancelada."
                    : "El servicio elevado no se conectó a tiempo.";
                return false;
            }

            // Stored before auth because SendCoreAsync reads the pipe from this field.
            _pipe = pipe;
            try
            {
                // Auth is the first exchange on the pipe; if it fails for any reason, the pipe is
                // dropped and IsConnected turns false.
                BrokerStatus status = await SendCoreAsync<BrokerStatus>(
                    "auth",
                    new AuthRequest { Token = _token! },
                    cancellationToken).ConfigureAwait(false);
                Status = status;
                LastError = null;
                return true;
            }
            catch (Exception exception)
            {
                LastError = exception.Message;
                DisposePipe();
                return false;
            }
        }
        finally
        {
            _connectGate.Release();
        }
    }

    /// <summary>
    /// Refuses to run unless the pipe is connected, then performs exactly one request-reply
    /// exchange through SendCoreAsync.
    /// </summary>
    public async Task<T> CallAsync<T>(string method, object? payload = null, CancellationToken cancellationToken = default)
    {
        if (!IsConnected)
        {
            throw new BrokerException("El broker no está conectado.");
        }

        return await SendCoreAsync<T>(method, payload, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Envía una cancelación cooperativa ANTES de tomar el gate de envío,
    /// para que llegue aunque haya una llamada en curso.
    /// </summary>
    public async Task<bool> SendCancelAsync(string method = "maintenance.cancel", CancellationToken cancellationToken = default)
    {
        // Reads the field once, so a concurrent DisposePipe cannot null it between the check and
        // the write.
        NamedPipeServerStream? pipe = _pipe;
        if (pipe is null)
        {
            return false;
        }

        // Carries no payload, and the reply to this id is never awaited here; a running
        // CallWithProgressAsync skips that reply because its id differs.
        var request = new BrokerRequest
        {
            Id = Guid.NewGuid().ToString("N"),
            Method = method
        };

        try
        {
            await PipeFraming.WriteAsync(pipe, request, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch
        {
            // Any failure, including cancellation or a disposed pipe, is reported as false instead
            // of being thrown.
            return false;
        }
    }

    /// <summary>
    /// Works like SendCoreAsync but keeps reading frames for its own request id: frames that carry
    /// Progress are reported, and the first frame without Progress ends the call.
    /// </summary>
    public async Task<T> CallWithProgressAsync<T, TProgress>(
        string method,
        object? payload,
        IProgress<TProgress>? progress,
        CancellationToken cancellationToken = default)
    {
        NamedPipeServerStream? pipe = _pipe;
        if (pipe is null)
        {
            throw new BrokerException("El broker no está conectado.");
        }

        await _sendGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var request = new BrokerRequest
            {
                Id = Guid.NewGuid().ToString("N"),
                Method = method,
                Payload = payload is null
                    ? null
                    : JsonSerializer.SerializeToElement(payload, JsonDefaults.Compact)
            };
            await PipeFraming.WriteAsync(pipe, request, cancellationToken).ConfigureAwait(false);

            while (true)
            {
                var frame = await PipeFraming.ReadAsync<BrokerResponse>(pipe, cancellationToken).ConfigureAwait(false)
                    ?? throw new BrokerException("El broker cerró la conexión.");
                // Frames carrying another id are discarded, for example the reply to a cancel
                // request.
                if (!string.Equals(frame.Id, request.Id, StringComparison.Ordinal))
                {
                    continue;
                }

                if (frame.Progress is { } progressValue)
                {
                    // A progress value that deserializes to null is skipped; when progress is
                    // null, updates are still read and then discarded.
                    TProgress? progressData = progressValue
                        .Deserialize<TProgress>(JsonDefaults.Compact);
                    if (progressData is not null)
                    {
                        progress?.Report(progressData);
                    }

                    continue;
                }

                if (!frame.Ok)
                {
                    throw new BrokerException(frame.Error ?? "Error desconocido del broker.");
                }

                // An Ok reply with no Data counts as an error, as does Data that deserializes to
                // null, such as JSON null.
                JsonElement data = frame.Data
                    ?? throw new BrokerException("El broker no devolvió datos.");
                return data.Deserialize<T>(JsonDefaults.Compact)
                    ?? throw new BrokerException("Respuesta vacía del broker.");
            }
        }
        catch (OperationCanceledException)
        {
            // A cancelled exchange may leave its reply, or part of a frame, on the pipe, so the
            // pipe is thrown away like after a transport error.
            DisposePipe();
            throw;
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException or InvalidOperationException)
        {
            // Transport faults become BrokerException with the original error kept as the inner
            // exception, once the pipe has been dropped.
            DisposePipe();
            throw new BrokerException("Se perdió la conexión con el broker: " + exception.Message, exception);
        }
        finally
        {
            // Released even after a failure, so a later call or reconnect can take the gate.
            _sendGate.Release();
        }
    }

    /// <summary>
    /// Best-effort teardown: asks the helper to shut down within 2 s and ignores every error, then
    /// closes the pipe, waits for the process and disposes both gates.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            if (IsConnected)
            {
                using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(2));
                await SendCoreAsync<JsonElement>("shutdown", null, timeout.Token)
                    .ConfigureAwait(false);
            }
        }
        catch
        {
        }

        DisposePipe();
        if (_process is not null)
        {
            try
            {
                if (!_process.HasExited)
                {
                    // The result of the wait is ignored; a helper still running after 2000 ms is
                    // left running and only its handle is released.
                    _process.WaitForExit(2000);
                }
            }
            catch
            {
            }

            _process.Dispose();
            _process = null;
        }

        _connectGate.Dispose();
        _sendGate.Dispose();
    }

    /// <summary>
    /// Serializes the payload to a JsonElement, writes one framed request with a fresh id, and
    /// takes the next frame on the pipe as its reply.
    /// </summary>
    private async Task<T> SendCoreAsync<T>(string method, object? payload, CancellationToken cancellationToken)
    {
        NamedPipeServerStream? pipe = _pipe;
        if (pipe is null)
        {
            throw new BrokerException("El broker no está conectado.");
        }

        await _sendGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var request = new BrokerRequest
            {
                Id = Guid.NewGuid().ToString("N"),
                Method = method,
                Payload = payload is null
                    ? null
                    : JsonSerializer.SerializeToElement(payload, JsonDefaults.Compact)
            };

            await PipeFraming.WriteAsync(pipe, request, cancellationToken).ConfigureAwait(false);
            var response = await PipeFraming.ReadAsync<BrokerResponse>(pipe, cancellationToken).ConfigureAwait(false)
                ?? throw new BrokerException("El broker cerró la conexión.");

            if (!response.Ok)
            {
                // Throws with the broker's message, or with a generic message when Error is null.
                throw new BrokerException(response.Error ?? "Error desconocido del broker.");
            }

            JsonElement data = response.Data
                ?? throw new BrokerException("El broker no devolvió datos.");
            return data.Deserialize<T>(JsonDefaults.Compact)
                ?? throw new BrokerException("Respuesta vacía del broker.");
        }
        catch (OperationCanceledException)
        {
            // A cancelled exchange may leave its reply, or part of a frame, on the pipe, so the
            // pipe is thrown away like after a transport error.
            DisposePipe();
            throw;
        }
        catch (Exception exception) when (exception is IOException or ObjectDisposedException or InvalidOperationException)
        {
            // Dropping the pipe makes IsConnected false, so the next ConnectAsync starts a new
            // helper.
            DisposePipe();
            throw new BrokerException("Se perdió la conexión con el broker: " + exception.Message, exception);
        }
        finally
        {
            _sendGate.Release();
        }
    }

    /// <summary>
    /// Swallows disposal errors and always clears the field, so it is safe to call repeatedly,
    /// including from catch blocks.
    /// </summary>
    private void DisposePipe()
    {
        try
        {
            _pipe?.Dispose();
        }
        catch
        {
        }

        _pipe = null;
    }

    private static NamedPipeServerStream CreatePipeServer(string pipeName)
    {
        // Pipe access is granted to administrators, SYSTEM and the current user, so no other local
        // user can connect first. The elevated helper must be able to open it as a client.
        PipeSecurity security = new();
        // Administradores y SYSTEM, más una regla explícita para el SID del
        // usuario actual.
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Allow));
        // The current user's rule is skipped when the identity has no user SID.
        using (WindowsIdentity current = WindowsIdentity.GetCurrent())
        {
            if (current.User is not null)
            {
                security.AddAccessRule(new PipeAccessRule(
                    current.User,
                    PipeAccessRights.FullControl,
                    AccessControlType.Allow));
            }
        }

        // A limit of one server instance means no second pipe with this name can be opened
        // alongside it.
        return NamedPipeServerStreamAcl.Create(
            pipeName,
            PipeDirection.InOut,
            1,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            inBufferSize: 0,
            outBufferSize: 0,
            pipeSecurity: security);
    }

    /// <summary>
    /// Returns null when the identity cannot be read or has no user SID; the --client-sid argument
    /// is then left off.
    /// </summary>
    private static string? GetCurrentUserSid()
    {
        try
        {
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            return identity.User?.Value;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Looks in a Broker subfolder, then next to the app, then in a build output five levels up;
    /// the first existing file wins, or null if none exists.
    /// </summary>
    private static string? FindBrokerPath()
    {
        string baseDirectory = AppContext.BaseDirectory;
        string[] candidates =
        [
            Path.Combine(baseDirectory, "Broker", "Optimizador.Broker.exe"),
            Path.Combine(baseDirectory, "Optimizador.Broker.exe"),
            Path.GetFullPath(Path.Combine(baseDirectory, "..", "..", "..", "..", "..", "Optimizador.Broker",
                "bin", "Debug", "net10.0-windows10.0.19041.0", "win-x64", "Optimizador.Broker.exe"))
        ];
        return candidates.FirstOrDefault(File.Exists);
    }
}
