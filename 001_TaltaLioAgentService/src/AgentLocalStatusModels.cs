/*
 * Immutable records with value equality that hold an agent's link state and one disk partition's
 * capacity, free space and usage figures.
 */
namespace TaltaLio.Agent.Service;

public sealed record AgentLinkStatus(
    bool IsLinked,
    Guid? DeviceId,
    string Status,
    string Message,
    DateTime? LastChangedUtc);

public sealed record DiskPartitionStatus(
    string Name,
    string VolumeLabel,
    string DriveFormat,
    string DriveType,
    long TotalBytes,
    long FreeBytes,
    long UsedBytes,
    decimal UsedPercent);
