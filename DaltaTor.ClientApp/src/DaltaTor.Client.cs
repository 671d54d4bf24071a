/*
 * Client half of a local named-pipe watchdog protocol. Each call opens a fresh connection and
 * writes one JSON line. That line is an envelope whose Payload holds the typed record as a nested
 * JSON string. It then reads one reply line and unwraps a WatchDogAck from that reply's Payload.
 * Every record carries the app id, process id, UTC time and this instance's launch token. The
 * client enforces no order between Register, Heartbeat, ShutdownIntent and Unregister.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DaltaTor.ClientApp;

public enum WatchDogMessageType
{
    Register,
    Heartbeat,
    ShutdownIntent,
    Unregister,
    Ack,
    Error
}

/// <summary>
/// One line on the pipe; Payload is the codec's JSON of the record that Type names.
/// </summary>
public sealed record WatchDogMessage(WatchDogMessageType Type, string Payload);

public sealed record WatchDogRegistration(string AppId, int ProcessId, DateTime UtcNow, string LaunchToken, string DisplayName, string ExecutablePath);

public sealed record WatchDogHeartbeat(string AppId, int ProcessId, DateTime UtcNow, string LaunchToken);

public sealed record WatchDogShutdownIntent(string AppId, int ProcessId, DateTime UtcNow, string LaunchToken, string Reason);

public sealed record WatchDogAck(bool Success, string Message = null);

public static class WatchDogJson
{
    /// <summary>
    /// CamelCase names with nulls omitted, so an ack whose Message is null is written without a
    /// message field.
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

public sealed class WatchDogClient
{
    public const string PipeName = "DaltaTor.WatchDog";
    private readonly string _appId;

    public WatchDogClient(string appId) => _appId = appId;

    /// <summary>
    /// New for each launch, so the tray can tell the current instance from a stale one.
    /// </summary>
    public string LaunchToken { get; } = Guid.NewGuid().ToString();

    /// <summary>
    /// Looks up the current process on every access.
    /// </summary>
    private static int ProcessId => Process.GetCurrentProcess().Id;

    // The entry assembly is what the tray starts again when this process ends.
    public WatchDogAck Register(string displayName) =>
        Send(WatchDogMessageType.Register, new WatchDogRegistration(_appId, ProcessId, DateTime.UtcNow, LaunchToken, displayName, Assembly.GetEntryAssembly()?.Location));

    public WatchDogAck Heartbeat() => Send(WatchDogMessageType.Heartbeat, NewHeartbeat());

    public WatchDogAck ShutdownIntent(string reason) =>
        Send(WatchDogMessageType.ShutdownIntent, new WatchDogShutdownIntent(_appId, ProcessId, DateTime.UtcNow, LaunchToken, reason));

    /// <summary>
    /// Unregister reuses the heartbeat shape, so only the envelope's Type tells the two apart.
    /// </summary>
    public WatchDogAck Unregister() => Send(WatchDogMessageType.Unregister, NewHeartbeat());

    private WatchDogHeartbeat NewHeartbeat() => new(_appId, ProcessId, DateTime.UtcNow, LaunchToken);

    private static WatchDogAck Send<T>(WatchDogMessageType type, T payload)
    {
        // An app must never fail because its watchdog is down, so every failure becomes an ack.
        try
        {
            // Identification lets the server learn the caller's identity without acting as it.
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.None, TokenImpersonationLevel.Identification);
            // Waits at most 2000 ms; a timeout throws and comes back as a failed ack.
            pipe.Connect(2000);
            // AutoFlush pushes the line out before ReadLine blocks; otherwise it sits buffered and
            // both ends wait.
            var writer = new StreamWriter(pipe) { AutoFlush = true };
            writer.WriteLine(WatchDogPipeCodec.Serialize(new WatchDogMessage(type, WatchDogPipeCodec.Serialize(payload))));
            // If the server closes without replying, ReadLine gives null and deserializing it
            // throws. The reply's Type is not checked.
            var reply = WatchDogPipeCodec.Deserialize<WatchDogMessage>(new StreamReader(pipe).ReadLine());
            return WatchDogPipeCodec.Deserialize<WatchDogAck>(reply.Payload);
        }
        catch (Exception ex)
        {
            return new WatchDogAck(false, ex.Message);
        }
    }
}
