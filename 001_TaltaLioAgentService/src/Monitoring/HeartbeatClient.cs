/*
 * Defines immutable records for one monitoring report: overall CPU, RAM and disk usage
 * percentages, memory and free-disk byte totals, a per-partition disk breakdown, the machine's
 * address, company and agent version, backup-tool status fields, and the UTC collection time.
 */
using System.Net.Http.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace TaltaLio.Agent.Service.Monitoring;

internal sealed record HeartbeatRequest(
    decimal CpuPercent,
    decimal RamPercent,
    decimal DiskPercent,
    long TotalMemoryBytes,
    long FreeDiskBytes,
    IReadOnlyList<DiskPartitionDto> Disks,
    string IpAddress,
    string CompanyName,
    string AgentVersion,
    string DuplicatiVersion,
    string DuplicatiStatus,
    string DuplicatiLoginStatus,
    string DuplicatiLoginMessage,
    bool DuplicatiHasSavedPassword,
    DateTime CollectedAtUtc);

internal sealed record DiskPartitionDto(
    string Name,
    string VolumeLabel,
    string DriveFormat,
    string DriveType,
    long TotalBytes,
    long FreeBytes,
    long UsedBytes,
    decimal UsedPercent);
