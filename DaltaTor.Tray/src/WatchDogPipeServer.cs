using System.IO.Pipes;
using DaltaTor.ClientApp;

namespace DaltaTor.Tray;

/// <summary>
/// The tray's end of the pipe: one connection at a time, one line in and one line back.
/// </summary>
internal sealed class WatchDogPipeServer : IDisposable
{
    private const string DebugFileName = "DaltaTor.Tray.log";
    private readonly WatchDogMonitor _monitor;
    private readonly NamedPipeServerStream _server;
    private volatile bool _disposed;

    public WatchDogPipeServer(WatchDogMonitor monitor)
    {
        _monitor = monitor;
        // The stream is created here so clients can connect as soon as the constructor returns,
        // and it lives until Dispose: closing it between clients would reset one that is queued.
        _server = new NamedPipeServerStream(WatchDogClient.PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        Task.Run(ListenAsync);
    }

    public void Dispose()
    {
        // Under Mono, WaitForConnectionAsync ignores a cancellation token; disposing the waiting
        // stream is what ends the wait.
        _disposed = true;
        _server.Dispose();
    }

    private async Task ListenAsync()
    {
        while (!_disposed)
        {
            try
            {
                await _server.WaitForConnectionAsync();
                var reader = new StreamReader(_server);
                var writer = new StreamWriter(_server) { AutoFlush = true };
                await writer.WriteLineAsync(WatchDogPipeCodec.Serialize(Handle(await reader.ReadLineAsync())));
            }
            catch (Exception ex)
            {
                if (!_disposed) AiDebugger.WriteLine(DebugFileName, $"WatchDogPipeServer connection failed: {ex.Message}");
            }

            try
            {
                _server.Disconnect();
            }
            catch (Exception ex)
            {
                if (!_disposed) AiDebugger.WriteLine(DebugFileName, $"WatchDogPipeServer disconnect failed: {ex.Message}");
            }
        }
    }

    private WatchDogMessage Handle(string line)
    {
        WatchDogAck ack;
        try
        {
            var message = WatchDogPipeCodec.Deserialize<WatchDogMessage>(line);
            ack = message.Type switch
            {
                WatchDogMessageType.Register => _monitor.Register(WatchDogPipeCodec.Deserialize<WatchDogRegistration>(message.Payload)),
                WatchDogMessageType.Heartbeat => _monitor.Heartbeat(WatchDogPipeCodec.Deserialize<WatchDogHeartbeat>(message.Payload)),
                WatchDogMessageType.ShutdownIntent => _monitor.ShutdownIntent(WatchDogPipeCodec.Deserialize<WatchDogShutdownIntent>(message.Payload)),
                WatchDogMessageType.Unregister => _monitor.Unregister(WatchDogPipeCodec.Deserialize<WatchDogHeartbeat>(message.Payload)),
                _ => new WatchDogAck(false, $"{message.Type} is not a request.")
            };
        }
        catch (Exception ex)
        {
            AiDebugger.WriteLine(DebugFileName, $"WatchDogPipeServer bad message: {ex.Message}");
            ack = new WatchDogAck(false, ex.Message);
        }

        return new WatchDogMessage(ack.Success ? WatchDogMessageType.Ack : WatchDogMessageType.Error, WatchDogPipeCodec.Serialize(ack));
    }
}
