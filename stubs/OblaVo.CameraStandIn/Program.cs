// Starts the stand-in camera (CameraSubstituta.cs): it stands in for the clinic's network camera.
// Usage: OblaVo.CameraStandIn [--ip 127.0.0.1] [--http-port 80]
using System.Net;
using OblaVo.CameraStandIn;

var ip = IPAddress.Loopback;
int portaHttp = 80;
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--ip") ip = IPAddress.Parse(args[i + 1]);
    else if (args[i] == "--http-port") portaHttp = int.Parse(args[i + 1]);
}

using var camera = new CameraSubstituta(ip, portaHttp: portaHttp);
Console.WriteLine($"Camera substituta em {ip}: G1 tcp/8888, PTP/IP tcp/15740, HTTP tcp/{camera.PortaHttp}. Ctrl+C encerra.");
var fim = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; fim.TrySetResult(); };
await fim.Task;
