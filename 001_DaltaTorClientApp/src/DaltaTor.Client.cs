using System;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DaltaTor.ClientApp;

/// <summary>
/// Members serialize as numbers, so reordering changes the wire values.
/// </summary>
public enum WatchDogMessageType
{
    Register,
    Heartbeat,
    ShutdownIntent,
    Unregister,
    Ack,
    Error
}

public sealed record WatchDogShutdownIntent(string AppId, int ProcessId, DateTime UtcNow, string LaunchToken, string Reason);

/// <summary>
/// A null Message is left out of the JSON entirely.
/// </summary>
public sealed record WatchDogAck(bool Success, string Message = null);

public static class WatchDogJson
{
    /// <summary>
    /// Shared by both sides of the pipe; camel-case names and omitted nulls must match on sender
    /// and receiver, or fields deserialize as defaults.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false
    };
}

public static class WatchDogPipeCodec
{
    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, WatchDogJson.Options);
    public static T Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, WatchDogJson.Options);
}
