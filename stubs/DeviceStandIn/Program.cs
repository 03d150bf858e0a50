// STAND-IN: stands in for the DraroDex device, which is not available here. It is no part of the
// product; it only lets the program's own code run against a device on 127.0.0.1.
// Usage: dotnet run --project stubs/DeviceStandIn -- --port 3491 --usb-port 3492
using DraroDex.StandIns;

var options = new DeviceStandInOptions { Port = 3491, UsbPort = 3492 };
for (var i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--port": options = options with { Port = int.Parse(args[i + 1]) }; break;
        case "--usb-port": options = options with { UsbPort = int.Parse(args[i + 1]) }; break;
        default: Console.Error.WriteLine($"Unknown option {args[i]}"); return 2;
    }
}

await using var device = new DeviceStandIn(options);
await device.StartAsync();
Console.WriteLine($"DraroDex device stand-in: TCP 127.0.0.1:{device.Port}, USB SERVICE 127.0.0.1:{device.UsbPort}. Ctrl+C stops.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;
