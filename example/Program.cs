using System;
using System.Threading;
using DaltaTor.ClientApp;

// Registers with the tray and beats every 2 s; with a seconds argument it announces its shutdown
// after that long and exits, so the tray does not restart it.
var client = new WatchDogClient("example");
Console.WriteLine($"Register: {client.Register("Example")}");
var end = args.Length > 0 ? DateTime.UtcNow.AddSeconds(double.Parse(args[0])) : DateTime.MaxValue;
while (DateTime.UtcNow < end)
{
    Thread.Sleep(2000);
    var ack = client.Heartbeat();
    if (!ack.Success) Console.WriteLine($"Heartbeat: {ack}");
}

Console.WriteLine($"ShutdownIntent: {client.ShutdownIntent("example finished")}");
