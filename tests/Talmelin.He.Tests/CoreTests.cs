// Core jobs over TCP, through HeDriver against the stand-in.
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Talmelin.He.Tests
{
    public class CoreTests
    {
        [Fact]
        public void ReportIsCachedAndReadInParts()
        {
            using Rig rig = new Rig();
            rig.Send("Status", "", "Core response captured");
            Assert.StartsWith("IP mode: dhcp\nIP address: ", rig.Driver.Get("CORE:status"));
            Assert.Equal("dhcp", rig.Driver.GetPart("core:status", 9, 4));
            Assert.Equal("", rig.Driver.GetPart("core:status", 5000, 4));
        }

        [Fact]
        public void AddressChangeNeedsStaticModeReadback()
        {
            using Rig rig = new Rig();
            rig.Send("SetIpAddress", "10.1.2.3", "Read current static IP mode before changing addressing");
            rig.Send("SetIpMode", "static", "Core readback captured");
            rig.Send("SetIpAddress", "10.1.2.3", "Core readback captured");
            Assert.Contains("IP address: 10.1.2.3", rig.Driver.Get("core:get ipconfig"));
            Assert.Equal(rig.Driver.Get("core:get ipconfig"), rig.Driver.LastReply);
        }

        [Fact]
        public void RelativeGainNeedsReadbackAndHeadroom()
        {
            using Rig rig = new Rig();
            rig.Send("AudioGainUp", "1", "Read current audio gain before relative adjustment");
            rig.Send("SetAudioGain", "1 -5", "Core readback captured");
            rig.Send("AudioGainUpBy", "1 3", "Core readback captured");
            Assert.Equal("Analog audio gain: -2 dB", rig.Driver.Get("core:get audio 1 gain"));
            rig.Send("AudioGainUp", "0", "Read current audio gain before relative adjustment");
            rig.Send("AudioGain", "0", "Core response captured");
            rig.Send("AudioGainUpBy", "0", "Unknown action or invalid arguments");
            rig.Send("AudioGainUpBy", "0 3", "Relative adjustment exceeds current headroom");
        }

        [Fact]
        public void ResetAsksAndOnlyConfirmationResets()
        {
            using Rig rig = new Rig();
            rig.Send("SetAudioGain", "2 5", "Core readback captured");
            rig.Send("Reset", "", "Device requests reset confirmation");
            Assert.Equal(1, rig.Driver.ResetPending);
            rig.Send("Status", "", "Exclusive operation in progress");
            rig.Send("CancelReset", "", "Command sent; reconnect to verify device state");
            rig.Connect();
            rig.Send("AudioGain", "2", "Core response captured");
            Assert.Equal("AES67 audio gain: 5 dB", rig.Driver.LastReply);
            rig.Send("SetIpMode", "static", "Core readback captured");
            rig.Send("Reset", "", "Device requests reset confirmation");
            rig.Send("ConfirmReset", "x", "No matching active reset prompt or invalid confirmation arguments");
            rig.Send("ConfirmReset", "", "Command sent; reconnect to verify device state");
            rig.Connect();
            rig.Send("Status", "", "Core response captured");
            Assert.Contains("IP mode: static\n", rig.Driver.Get("core:status"));
            Assert.Contains("AES67 audio gain: 0 dB", rig.Driver.Get("core:status"));
            rig.Send("ResetAll", "", "Device requests reset confirmation");
            rig.Send("ConfirmReset", "", "Command sent; reconnect to verify device state");
            rig.Connect();
            rig.Send("IpMode", "", "Core response captured");
            Assert.Equal("IP mode: dhcp", rig.Driver.LastReply);
        }

        [Fact]
        public void PasswordIsHandedOutOnceAndNeverCached()
        {
            using Rig rig = new Rig();
            rig.Send("SetUserPassword", "secret12", "Credential response received; reconnect");
            rig.Connect();
            rig.Send("UserPassword", "", "Credential response received; reconnect");
            Assert.Equal("[password traffic redacted]", rig.Driver.LastReply);
            Assert.Equal("", rig.Driver.GetPart("password.user", 0, 8));
            Assert.Equal("secret12", rig.Driver.Get("Password.User"));
            Assert.Equal("", rig.Driver.Get("password.user"));
        }

        [Fact]
        public void TimeAndUserEdidAreReadBack()
        {
            using Rig rig = new Rig();
            rig.Send("SetTime", "2028, 2,29,23,59,00", "Core readback captured");
            Assert.StartsWith("System time: 2028-02-29 23:59:0", rig.Driver.LastReply);
            string edid = string.Concat(System.Linq.Enumerable.Repeat("00 ff ", 127)) + "00 01";
            rig.Send("UserEDID", "2 " + edid, "Core readback captured");
            Assert.EndsWith("00 FF 00 FF 00 01", rig.Driver.Get("core:get edid data 5"));
        }

        [Fact]
        public void EveryConnectComesOnline()
        {
            // A listener that leaves connections in its backlog lets many loopback connects
            // complete at once; each of those must still come online.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            HeDriver driver = new HeDriver();
            for (int i = 0; i < 100; i++)
            {
                driver.Connect("127.0.0.1", (ushort)((IPEndPoint)listener.LocalEndpoint).Port, "", 0);
                Rig.Until(driver, () => driver.Result != "Connecting");
                Assert.Equal("TCP connected", driver.Result);
            }
            driver.Close();
            listener.Stop();
        }

        [Fact]
        public void ReconnectsAfterRebootAndClose()
        {
            using Rig rig = new Rig();
            rig.Send("Reboot", "", "Command sent; reconnect to verify device state");
            Assert.Equal(0, rig.Driver.Online);
            rig.Connect();
            rig.Driver.Close();
            Assert.Equal("Disconnected", rig.Driver.Result);
            rig.Send("Status", "", "Connect before sending");
            rig.Connect();
            rig.Send("SystemLog", "", "Core response captured");
            Assert.StartsWith("reboot", rig.Driver.LastReply);
            rig.Driver.Connect("127.0.0.1", 1, "", 1);
            rig.Until(() => rig.Driver.Result == "TCP connection lost; reconnect");
            rig.Driver.Connect("10.0.0", 8000, "", 0);
            Assert.Equal("Enter valid core and DSP IPv4 addresses", rig.Driver.Result);
        }
    }
}
