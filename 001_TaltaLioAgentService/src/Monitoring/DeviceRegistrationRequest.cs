/*
 * Immutable record of the details sent to register a device; only the last two fields may be null.
 */
namespace TaltaLio.Agent.Service.Monitoring;

internal sealed record DeviceRegistrationRequest(
    Guid TenantId,
    Guid CompanyId,
    string CompanyName,
    string HardwareId,
    string Hostname,
    string OperatingSystem,
    string AgentVersion,
    string? DuplicatiVersion,
    string? Location);
