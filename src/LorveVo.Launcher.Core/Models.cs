using System.Text.Json.Serialization;

namespace LorveVo.Launcher.Core;

/// <summary>
/// El estado del client instalado en disco.
/// </summary>
/// <param name="Files">Path relativo → SHA256 hex en minúsculas.</param>
public sealed record VersionFile(
    int Version,
    string Channel,
    IReadOnlyDictionary<string, string> Files);

/// <summary>Un error de aplicación registrado para el cliente.</summary>
public sealed record AppError(
    DateTime Time,
    string Module,
    string ExceptionCode,
    string Offset);
