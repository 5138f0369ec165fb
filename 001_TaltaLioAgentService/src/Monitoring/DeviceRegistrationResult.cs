/*
 * Immutable record pairing a device identifier with a token string; records compare equal when
 * both values match.
 */
namespace TaltaLio.Agent.Service.Monitoring;

internal sealed record DeviceRegistrationResult(Guid DeviceId, string AgentToken);
