/*
 * Mutable data holders: State keeps connection settings, a list of queued JSON payloads and a
 * string-keyed map of times, while each QueueEntry tracks its sync flag and retry timing.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace ChestCounter.Agent;

public sealed class State
{
    public string? ApiUrl { get; set; }
    public string? DeviceId { get; set; }
    public string? Secret { get; set; }
    /// <summary>
    /// Both collections start empty, so callers can add entries without a null check.
    /// </summary>
    public List<QueueEntry> Queue { get; set; } = new();
    public Dictionary<string, DateTime> Failures { get; set; } = new();
}

public sealed class QueueEntry
{
    public string Id { get; set; } = "";
    public JsonObject Payload { get; set; } = new();
    public bool Synced { get; set; }
    public int Attempts { get; set; }
    public DateTime NextAttempt { get; set; }
}
