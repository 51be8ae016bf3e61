using System.Text.Json;

namespace Optimizador.Core.Ipc;

/// <summary>Solicitud de la GUI al broker.</summary>
public sealed class BrokerRequest
{
    public string Id { get; set; } = "";
    public string Method { get; set; } = "";
    public JsonElement? Payload { get; set; }
}

/// <summary>
/// Respuesta del broker. A frame with Progress set is a progress report for the request with the
/// same Id; any other frame with that Id ends the call.
/// </summary>
public sealed class BrokerResponse
{
    public string Id { get; set; } = "";
    public bool Ok { get; set; }
    public JsonElement? Data { get; set; }
    public string? Error { get; set; }
    public JsonElement? Progress { get; set; }
}

public sealed class BrokerStatus
{
    public bool Elevated { get; set; }
    public string User { get; set; } = "";
    public string Machine { get; set; } = "";
    public string Version { get; set; } = "";
    public int ProcessId { get; set; }
}

public sealed class AuthRequest
{
    public string Token { get; set; } = "";
}
