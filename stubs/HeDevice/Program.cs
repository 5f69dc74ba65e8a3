// Stand-in for the HE-2150UMA-R device: dotnet run --project stubs/HeDevice -- [tcpPort [udpPort]] serves it until stopped.
using System;
using System.Globalization;
using System.Threading;
using Talmelin.He.Stubs;

int tcpPort = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 8000;
int udpPort = args.Length > 1 ? int.Parse(args[1], CultureInfo.InvariantCulture) : 12005;
using HeDevice device = new HeDevice(tcpPort, udpPort);
Console.WriteLine("HE-2150UMA-R stand-in on 127.0.0.1: core TCP " + device.TcpPort + ", DSP UDP " + device.UdpPort + "; Ctrl+C stops it");
Thread.Sleep(Timeout.Infinite);
