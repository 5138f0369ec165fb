namespace TaltaLio.Agent.Service;

/// <summary>
/// LocalCache stores this as JSON and gives ("system", "en") when none is saved.
/// </summary>
public sealed record AgentUiSettings(string Theme, string Language);
