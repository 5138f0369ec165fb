/*
 * Keeps the agent's current status in memory for concurrent readers and writers. AgentState holds
 * one AgentSnapshot and AgentLinkState holds one AgentLinkStatus. Each is replaced as a whole
 * under its own lock rather than edited in place. The records at the end are plain data shapes for
 * snapshot, password-save and company-name exchanges.
 */
using System;
using System.Collections.Generic;

namespace TaltaLio.Agent.Service
{
    public sealed class AgentState
    {
        private readonly object syncRoot = new();
        /// <summary>
        /// Starting values used until the first Update: status "initializing", zero metrics, no
        /// disks, a pending link and an unchecked server connection.
        /// </summary>
        private AgentSnapshot snapshot = new(
            Status: "initializing",
            Hostname: Environment.MachineName,
            CompanyName: "Local endpoint",
            OperatingSystem: Environment.OSVersion.VersionString,
            AgentVersion: "0.1.71",
            DuplicatiVersion: "unknown",
            DuplicatiHostUrl: "http://127.0.0.1:8200/",
            DuplicatiLoginStatus: "unknown",
            DuplicatiLoginMessage: string.Empty,
            DuplicatiHasSavedPassword: false,
            LastHeartbeatUtc: DateTime.UtcNow,
            LastBackupUtc: string.Empty,
            NextBackupUtc: string.Empty,
            CpuPercent: 0,
            RamPercent: 0,
            DiskPercent: 0,
            Disks: Array.Empty<DiskPartitionStatus>(),
            LinkStatus: new AgentLinkStatus(false, null, "pending", "Waiting for registration.", DateTime.UtcNow),
            ServerConnection: new Monitoring.ServerConnectionStatus(false, "https://backup.example", null, "Not checked yet", null));

        public AgentSnapshot Snapshot
        {
            get
            {
                lock (syncRoot)
                {
                    // Returning the reference is enough because this class swaps the whole record
                    // and never edits it, so a reader sees either the old snapshot or the new one.
                    return snapshot;
                }
            }
        }

        public void Update(AgentSnapshot value)
        {
            lock (syncRoot)
            {
                // Nothing is merged, so the caller must supply every field, including those it did
                // not change.
                snapshot = value;
            }
        }
    }

    public sealed class AgentLinkState
    {
        private readonly object syncRoot = new();
        /// <summary>
        /// This starts with the same values as the LinkStatus inside AgentState's initial snapshot,
        /// but it is a separate object that this code does not keep in step.
        /// </summary>
        private AgentLinkStatus status = new(false, null, "pending", "Waiting for registration.", DateTime.UtcNow);

        public AgentLinkStatus Status
        {
            get
            {
                lock (syncRoot)
                {
                    return status;
                }
            }
        }

        public void MarkPending(string message)
        {
            Update(false, null, "pending", message);
        }

        /// <summary>
        /// Only the linked state carries a device id; the pending and not-linked states store null.
        /// </summary>
        public void MarkLinked(Guid deviceId)
        {
            Update(true, deviceId, "linked", "Device is linked to the management console.");
        }

        public void MarkNotLinked(string message)
        {
            Update(false, null, "not-linked", message);
        }

        /// <summary>
        /// Each transition stamps the current UTC time, so the timestamp records the latest state
        /// change.
        /// </summary>
        private void Update(bool isLinked, Guid? deviceId, string state, string message)
        {
            lock (syncRoot)
            {
                status = new AgentLinkStatus(
                    isLinked,
                    deviceId,
                    state,
                    message,
                    DateTime.UtcNow);
            }
        }
    }

    /// <summary>
    /// LastBackupUtc and NextBackupUtc are strings and start empty when no time is known.
    /// </summary>
    public sealed record AgentSnapshot(
        string Status,
        string Hostname,
        string CompanyName,
        string OperatingSystem,
        string AgentVersion,
        string DuplicatiVersion,
        string DuplicatiHostUrl,
        string DuplicatiLoginStatus,
        string DuplicatiLoginMessage,
        bool DuplicatiHasSavedPassword,
        DateTime LastHeartbeatUtc,
        string LastBackupUtc,
        string NextBackupUtc,
        decimal CpuPercent,
        decimal RamPercent,
        decimal DiskPercent,
        IReadOnlyList<DiskPartitionStatus> Disks,
        AgentLinkStatus LinkStatus,
        Monitoring.ServerConnectionStatus ServerConnection
    );
}

public sealed record DuplicatiPasswordSaveResponse(
    bool HasSavedPassword,
    bool CanAuthenticate,
    string LoginStatus,
    string LoginMessage,
    string HostUrl
);

public sealed record CompanyNameRequest(string CompanyName);

public sealed record CompanyNameResponse(string CompanyName);
