// Stand-in for the HE-2150UMA-R device: keeps the core's and the DSP's state and answers the
// driver's TCP line commands and UDP datagrams from it, on 127.0.0.1 only.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Talmelin.He.Stubs
{
    /// <summary>
    /// Answers a line protocol on a loopback TCP listener and a datagram protocol on a loopback UDP
    /// socket, both from one in-memory state under a single lock. Each accepted client runs its own
    /// Serve loop, which logs every trimmed line (keeping the last 200) and passes it to Core, or
    /// to Confirm when the line before was reset or reset all; a null answer closes that client. A
    /// datagram ending in CRLF goes to Dsp, which tries DspQuery before DspWrite on the live Mixer,
    /// while preset save and recall copy Mixers to and from 20 slots.
    /// </summary>
    public sealed class HeDevice : IDisposable
    {
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        private static readonly string[] Commands =
        {
            "status", "help", "get system log", "get ip mode", "get ipconfig", "set ip mode static|dhcp", "set ip addr A",
            "set subnet A", "set gateway A", "set net reboot", "reboot", "reset", "reset all", "get audio 0|1|2 gain",
            "set audio 0|1|2 gain V", "set audio 0|1|2 gain+[X]", "set audio 0|1|2 gain-[X]", "get time",
            "set time [y, m, d, h, mi, s]", "get edid data 1-5", "set edid user 1|2 [256 hex bytes]",
            "get admin password", "get user password", "set admin password X", "set user password X"
        };
        /// <summary>
        /// Guards all device state: several TCP connections and the UDP loop may run at once.
        /// </summary>
        private readonly object sync = new object();
        private readonly TcpListener tcp;
        private readonly UdpClient udp;
        private readonly List<string> log = new List<string>();
        private string ipMode, ipAddress, subnet, gateway, adminPassword, userPassword;
        /// <summary>
        /// Indexed 1 for Analog (-79..0 dB) and 2 for AES67 (-60..12 dB).
        /// </summary>
        private readonly decimal[] audioGain = new decimal[3];
        private TimeSpan clockOffset;
        /// <summary>
        /// Slots 1 to 3 are built in, 4 and 5 are user slots 1 and 2.
        /// </summary>
        private readonly byte[][] edid = new byte[6][];
        private Mixer live = new Mixer();
        private readonly Mixer[] presets = new Mixer[21];
        private int preset = 1;

        private sealed class Mixer
        {
            internal readonly Dictionary<string, decimal[]> Gain = new Dictionary<string, decimal[]> { ["in"] = new decimal[21], ["out"] = new decimal[9] };
            internal readonly Dictionary<string, bool[]> Mute = new Dictionary<string, bool[]> { ["in"] = new bool[21], ["out"] = new bool[9] };
            /// <summary>
            /// Indexed [input, output].
            /// </summary>
            internal readonly bool[,] Mix = new bool[21, 9];

            internal Mixer Copy()
            {
                Mixer copy = new Mixer();
                foreach (string bus in Gain.Keys) { Gain[bus].CopyTo(copy.Gain[bus], 0); Mute[bus].CopyTo(copy.Mute[bus], 0); }
                Array.Copy(Mix, copy.Mix, Mix.Length);
                return copy;
            }
        }

        /// <summary>
        /// Port 0 takes any free port; TcpPort and UdpPort tell which were bound.
        /// </summary>
        public HeDevice(int tcpPort, int udpPort)
        {
            ResetSystem();
            ResetNetwork();
            for (int n = 1; n <= 3; n++) edid[n] = BuiltInEdid(n);
            for (int n = 1; n <= 20; n++) presets[n] = new Mixer();
            tcp = new TcpListener(IPAddress.Loopback, tcpPort);
            tcp.Start();
            udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, udpPort));
            _ = AcceptLoop();
            _ = DatagramLoop();
        }

        public int TcpPort { get { return ((IPEndPoint)tcp.LocalEndpoint).Port; } }
        public int UdpPort { get { return ((IPEndPoint)udp.Client.LocalEndPoint).Port; } }

        public void Dispose()
        {
            tcp.Stop();
            udp.Dispose();
        }

        private void ResetSystem()
        {
            audioGain[1] = -10; audioGain[2] = 0;
            clockOffset = TimeSpan.Zero;
            edid[4] = BuiltInEdid(4); edid[5] = BuiltInEdid(5);
            adminPassword = "admin"; userPassword = "user";
        }

        private void ResetNetwork()
        {
            ipMode = "dhcp"; ipAddress = "192.168.1.100"; subnet = "255.255.255.0"; gateway = "192.168.1.1";
        }

        private static byte[] BuiltInEdid(int slot)
        {
            // The fixed EDID header, then the slot number as the product code.
            byte[] data = new byte[256];
            new byte[] { 0, 255, 255, 255, 255, 255, 255, 0 }.CopyTo(data, 0);
            data[10] = (byte)slot;
            return data;
        }

        private async Task AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                // Stop makes the pending accept throw, which ends the loop.
                try { client = await tcp.AcceptTcpClientAsync(); } catch (Exception) { return; }
                _ = Serve(client);
            }
        }

        private async Task Serve(TcpClient client)
        {
            using (client)
            using (StreamReader reader = new StreamReader(client.GetStream(), Encoding.ASCII))
            {
                // Set by reset or reset all: the next line is the answer to its prompt.
                string pending = null;
                for (string line; (line = await reader.ReadLineAsync()) != null;)
                {
                    string answer;
                    lock (sync)
                    {
                        line = line.Trim();
                        log.Add(line);
                        if (log.Count > 200) log.RemoveAt(0);
                        answer = pending != null ? Confirm(ref pending, line) : Core(line, ref pending);
                    }
                    if (answer == null) return;
                    byte[] data = Encoding.ASCII.GetBytes(answer);
                    await client.GetStream().WriteAsync(data, 0, data.Length);
                }
            }
        }

        private string Confirm(ref string pending, string line)
        {
            bool all = pending == "reset all";
            pending = null;
            if (line != "yes") return Lines("Reset cancelled");
            ResetSystem();
            if (all) ResetNetwork();
            return Lines(all ? "System and network settings reset to default" : "System settings reset to default");
        }

        /// <summary>
        /// Answers one core command line, CRLF after every line; null closes the connection.
        /// </summary>
        private string Core(string line, ref string pending)
        {
            switch (line)
            {
                case "status": return Lines("IP mode: " + ipMode, "IP address: " + ipAddress, AudioGain(1), AudioGain(2), Clock());
                case "help": case "?": return Lines(Commands);
                case "get system log": return Lines(log.ToArray());
                case "get ip mode": return Lines("IP mode: " + ipMode);
                case "get ipconfig": return Lines("IP mode: " + ipMode, "IP address: " + ipAddress, "Subnet mask: " + subnet, "Gateway: " + gateway);
                case "get time": return Lines(Clock());
                case "get admin password": return Lines("Admin password: " + adminPassword);
                case "get user password": return Lines("User password: " + userPassword);
                case "reboot": case "set net reboot": return null;
                case "reset": case "reset all":
                    pending = line;
                    return Lines("Sure to reset " + (line == "reset" ? "system settings" : "system and network settings") + " to default? Type 'yes' after next prompt to confirm") + "> ";
            }
            Match m;
            if ((m = Regex.Match(line, @"^set ip mode (static|dhcp)$")).Success)
            { ipMode = m.Groups[1].Value; return Lines("IP mode set to " + ipMode); }
            if ((m = Regex.Match(line, @"^set (ip addr|subnet|gateway) (\d{1,3}(?:\.\d{1,3}){3})$")).Success)
            {
                string value = m.Groups[2].Value;
                if (m.Groups[1].Value == "ip addr") ipAddress = value; else if (m.Groups[1].Value == "subnet") subnet = value; else gateway = value;
                return Lines(m.Groups[1].Value + " set to " + value);
            }
            if ((m = Regex.Match(line, @"^get audio ([012]) gain$")).Success)
                return AudioGains(m.Groups[1].Value[0] - '0');
            if ((m = Regex.Match(line, @"^set audio ([012]) gain(?: ([+-]?\d+(?:\.\d+)?)|([+-])(\d+(?:\.\d+)?)?)$")).Success)
                return SetAudioGain(m.Groups[1].Value[0] - '0', m);
            if ((m = Regex.Match(line, @"^set time \[(\d+),\s*(\d+),\s*(\d+),\s*(\d+),\s*(\d+),\s*(\d+)\]$")).Success)
            {
                int[] v = Enumerable.Range(1, 6).Select(i => int.Parse(m.Groups[i].Value, Invariant)).ToArray();
                try { clockOffset = new DateTime(v[0], v[1], v[2], v[3], v[4], v[5]) - DateTime.Now; }
                catch (ArgumentOutOfRangeException) { return Lines("Error: out of range"); }
                return Lines(Clock());
            }
            if ((m = Regex.Match(line, @"^get edid data ([1-5])$")).Success)
            {
                byte[] data = edid[m.Groups[1].Value[0] - '0'];
                return Lines(Enumerable.Range(0, 16).Select(row => string.Join(" ", data.Skip(row * 16).Take(16).Select(b => b.ToString("X2", Invariant)))).ToArray());
            }
            if ((m = Regex.Match(line, @"^set edid user ([12]) \[((?:[0-9A-Fa-f]{2} ){255}[0-9A-Fa-f]{2})\]$")).Success)
            {
                edid[m.Groups[1].Value[0] - '0' + 3] = m.Groups[2].Value.Split(' ').Select(h => byte.Parse(h, NumberStyles.HexNumber, Invariant)).ToArray();
                return Lines("User EDID " + m.Groups[1].Value + " saved");
            }
            if ((m = Regex.Match(line, @"^set (admin|user) password (\S{1,16})$")).Success)
            {
                if (m.Groups[1].Value == "admin") adminPassword = m.Groups[2].Value; else userPassword = m.Groups[2].Value;
                return Lines("Password changed");
            }
            return Lines("Unknown command");
        }

        /// <summary>
        /// Sets or steps each addressed channel; one value out of range changes none.
        /// </summary>
        private string SetAudioGain(int ch, Match m)
        {
            decimal[] next = (decimal[])audioGain.Clone();
            for (int c = 1; c <= 2; c++)
            {
                if (ch != 0 && c != ch) continue;
                if (m.Groups[2].Success) next[c] = Decimal(m.Groups[2].Value);
                else next[c] += (m.Groups[3].Value == "-" ? -1 : 1) * (m.Groups[4].Success ? Decimal(m.Groups[4].Value) : 1);
                if (next[c] < (c == 1 ? -79 : -60) || next[c] > (c == 1 ? 0 : 12)) return Lines("Error: out of range");
            }
            next.CopyTo(audioGain, 0);
            return AudioGains(ch);
        }

        /// <summary>
        /// The gain lines of one channel, or of both for channel 0.
        /// </summary>
        private string AudioGains(int ch)
        {
            return ch == 0 ? Lines(AudioGain(1), AudioGain(2)) : Lines(AudioGain(ch));
        }

        private string AudioGain(int channel)
        {
            return (channel == 1 ? "Analog" : "AES67") + " audio gain: " + audioGain[channel].ToString(Invariant) + " dB";
        }

        private string Clock()
        {
            return "System time: " + (DateTime.Now + clockOffset).ToString("yyyy-MM-dd HH:mm:ss", Invariant);
        }

        private static string Lines(params string[] lines)
        {
            return string.Concat(lines.Select(l => l + "\r\n"));
        }

        private static decimal Decimal(string text)
        {
            return decimal.Parse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, Invariant);
        }

        private async Task DatagramLoop()
        {
            while (true)
            {
                UdpReceiveResult request;
                // Dispose makes the pending receive throw, which ends the loop.
                try { request = await udp.ReceiveAsync(); } catch (Exception) { return; }
                string line = Encoding.ASCII.GetString(request.Buffer);
                string answer;
                lock (sync) answer = line.EndsWith("\r\n") ? Dsp(line.Substring(0, line.Length - 2)) : "Fail";
                byte[] data = Encoding.ASCII.GetBytes(answer + "\r\n");
                await udp.SendAsync(data, data.Length, request.RemoteEndPoint);
            }
        }

        /// <summary>
        /// A query answers the command, a space and the payload; a write the command and " OK".
        /// </summary>
        private string Dsp(string line)
        {
            string[] p = line.Split(' ');
            string payload = DspQuery(p);
            if (payload != null) return line + " " + payload;
            return DspWrite(p) ? line + " OK" : "Fail";
        }

        private string DspQuery(string[] p)
        {
            if (p.Length < 2 || p[0] != "get") return null;
            if (p.Length == 2 && p[1] == "preset") return preset.ToString(Invariant);
            if (p.Length == 3 && p[1] == "mix" && p[2] == "all")
                return "OUT1-8 IN1-20|" + string.Concat(Enumerable.Range(1, 8).Select(o => "OUT" + o + "(" + MixRun(o, 1) + ");"));
            if (p.Length == 6 && p[1] == "mix" && p[2] == "in" && p[4] == "out")
            {
                int input = Index(p[3], 20), output = Index(p[5], 8);
                return input == 0 || output == 0 ? null : OnOff(live.Mix[input, output]);
            }
            if (p.Length == 7 && p[1] == "mix" && p[2] == "batch" && p[3] == "out" && p[5] == "in")
            {
                int output = Index(p[4], 8), input = Index(p[6], 20);
                return input == 0 || output == 0 ? null : MixRun(output, input);
            }
            bool batch = p.Length == 5 && p[2] == "batch";
            if ((p.Length != 4 && !batch) || (p[1] != "gain" && p[1] != "level" && p[1] != "mute")) return null;
            string bus = p[p.Length - 2];
            int max = Max(bus), first = Index(p[p.Length - 1], max);
            if (first == 0) return null;
            return string.Join(",", Enumerable.Range(first, batch ? max - first + 1 : 1).Select(n => Cell(p[1], bus, n)));
        }

        private bool DspWrite(string[] p)
        {
            if (p.Length < 4 || p[0] != "set") return false;
            bool on;
            if (p[1] == "preset")
            {
                int n = Index(p[3], 20);
                // The note of a save is accepted and not kept.
                if (n != 0 && p[2] == "save" && p.Length <= 5) { presets[n] = live.Copy(); return true; }
                if (n != 0 && p[2] == "recall" && p.Length == 4) { live = presets[n].Copy(); preset = n; return true; }
                return false;
            }
            if (p.Length == 7 && p[1] == "mix" && p[2] == "in" && p[4] == "out")
            {
                int input = Index(p[3], 20), output = Index(p[5], 8);
                if (input == 0 || output == 0 || !Switch(p[6], out on)) return false;
                live.Mix[input, output] = on;
                return true;
            }
            if (p.Length != 5) return false;
            int channel = Index(p[3], Max(p[2]));
            if (channel == 0) return false;
            if (p[1] == "mute" && Switch(p[4], out on)) { live.Mute[p[2]][channel] = on; return true; }
            decimal gain;
            if (p[1] != "gain" || !Regex.IsMatch(p[4], @"^[+-]?\d+(?:\.\d+)?$") || (gain = Decimal(p[4])) < -60 || gain > 12) return false;
            live.Gain[p[2]][channel] = gain;
            return true;
        }

        private string Cell(string kind, string bus, int n)
        {
            if (kind == "mute") return OnOff(live.Mute[bus][n]);
            // No audio runs here, so a level is the channel's gain, or silence when muted.
            if (kind == "level" && live.Mute[bus][n]) return "-100";
            return live.Gain[bus][n].ToString(Invariant);
        }

        private string MixRun(int output, int firstInput)
        {
            return string.Join(",", Enumerable.Range(firstInput, 21 - firstInput).Select(i => OnOff(live.Mix[i, output])));
        }

        private static int Max(string bus) { return bus == "in" ? 20 : bus == "out" ? 8 : 0; }

        private static int Index(string text, int max)
        {
            int value;
            return Regex.IsMatch(text, @"^\d{1,2}$") && int.TryParse(text, NumberStyles.None, Invariant, out value) && value <= max ? value : 0;
        }

        private static string OnOff(bool on) { return on ? "ON" : "OFF"; }

        private static bool Switch(string text, out bool on)
        {
            on = text == "ON";
            return on || text == "OFF";
        }
    }
}
