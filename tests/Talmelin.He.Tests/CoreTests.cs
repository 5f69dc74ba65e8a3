// Core jobs over TCP, through HeDriver against the stand-in.
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Talmelin.He.Tests
{
    /// <summary>
    /// Checks HeDriver's core jobs end to end against an HeDevice on loopback: all but the last
    /// test build a Rig, act through Rig.Send, which waits for an expected Result text, and then
    /// inspect LastReply, Online, ResetPending and the keyed reply cache read by Get and GetPart.
    /// Cases cover refusals of bad arguments, readback required before address changes and relative
    /// gain steps, the reset prompt, one-time credential reads, pending-work and queue limits, and
    /// repeated connects to a listener that never accepts.
    /// </summary>
    public class CoreTests
    {
        /// <summary>
        /// The Result text expected whenever an action is unknown or its arguments break that
        /// action's rules, as in the refusal tests below.
        /// </summary>
        private const string Invalid = "Unknown action or invalid arguments";

        [Fact]
        public void ConnectAndClose()
        {
            using Rig rig = new Rig();
            Assert.Equal("TCP connected", rig.Driver.Result);
            Assert.Equal(1, rig.Driver.Online);
            // Rig leaves the DSP host blank, so the DSP is reached on the core host.
            rig.Send("DSPPreset", "", "Verified DSP readback");
            rig.Send("IpConfig", "", "Core response captured");
            rig.Driver.Close();
            Assert.Equal("Disconnected", rig.Driver.Result);
            // After Close both a core key and a DSP key read as empty, so cached replies are
            // expected to go with the session.
            Assert.Equal("", rig.Driver.Get("core:get ipconfig"));
            Assert.Equal("", rig.Driver.Get("preset"));
            rig.Driver.Send("Status", "");
            Assert.Equal("Connect before sending", rig.Driver.Result);
            // A three-part address is refused within Connect itself, since Result is checked at
            // once without waiting.
            rig.Driver.Connect("10.0.0", 8000, "", 0);
            Assert.Equal("Enter valid core and DSP IPv4 addresses", rig.Driver.Result);
            // Port 1 on loopback is expected to refuse, so the session ends on the lost-connection
            // text, which arrives later and needs polling.
            rig.Driver.Connect("127.0.0.1", 1, "", 1);
            rig.Until(() => rig.Driver.Result == "TCP connection lost; reconnect");
        }

        [Fact]
        public void QueryIsCachedAndReadInParts()
        {
            using Rig rig = new Rig();
            // Status takes no arguments, so a stray x is refused.
            rig.Send("Status", "x", Invalid);
            rig.Send("IpConfig", "", "Core response captured");
            // The mixed-case key still finds the entry, and the four reply lines come back joined
            // by \n with the device's CRLF endings gone.
            Assert.Equal("IP mode: dhcp\nIP address: 192.168.1.100\nSubnet mask: 255.255.255.0\nGateway: 192.168.1.1", rig.Driver.Get("CORE:get ipconfig"));
            rig.Send("Status", "", "Core response captured");
            // Offset and count slice the cached text: "IP mode: " is nine characters, so offset 9
            // with count 4 gives dhcp.
            Assert.Equal("dhcp", rig.Driver.GetPart("core:status", 9, 4));
            string status = rig.Driver.Get("core:status");
            // A count running past the end gives just the tail: offset length minus 8 with count
            // 100 yields the last 8 characters.
            Assert.Equal(status.Substring(status.Length - 8), rig.Driver.GetPart("core:status", (ushort)(status.Length - 8), 100));
            // An offset beyond the text gives an empty string rather than failing.
            Assert.Equal("", rig.Driver.GetPart("core:status", 5000, 4));
        }

        [Fact]
        public void AddressChangeNeedsStaticModeReadback()
        {
            using Rig rig = new Rig();
            // Changing the address is refused until a readback has shown static mode, and setting
            // that mode is expected to supply it.
            rig.Send("SetIpAddress", "192.168.001.010", "Read current static IP mode before changing addressing");
            rig.Send("SetIpMode", "static", "Core readback captured");
            rig.Send("SetIpAddress", "192.168.001.010", "Core readback captured");
            Assert.Contains("IP address: 192.168.1.10\n", rig.Driver.LastReply);
            // The readback after the change lands in the cache under the get ipconfig key.
            Assert.Equal(rig.Driver.LastReply, rig.Driver.Get("core:get ipconfig"));
        }

        [Fact]
        public void AudioGainStepsNeedReadbackAndHeadroom()
        {
            using Rig rig = new Rig();
            // 5 dB lies above the analog channel's 0 dB ceiling that the device enforces, and the
            // test expects the Invalid text for it.
            rig.Send("SetAudioGain", "1 5", Invalid);
            // A relative step needs a known current gain, so it is refused until AudioGain has
            // read one.
            rig.Send("AudioGainUp", "1", "Read current audio gain before relative adjustment");
            rig.Send("AudioGain", "1", "Core response captured");
            Assert.Equal("Analog audio gain: -10 dB", rig.Driver.LastReply);
            rig.Send("AudioGainUp", "1", "Core readback captured");
            rig.Send("AudioGainDownBy", "1 12.5", "Core readback captured");
            // Traced: -10 dB stepped up by 1 gives -9, and down by 12.5 gives -21.5.
            Assert.Equal("Analog audio gain: -21.5 dB", rig.Driver.Get("core:get audio 1 gain"));
            // -21.5 plus 22 would be 0.5 dB, above the 0 dB ceiling, so the step is refused as
            // exceeding headroom.
            rig.Send("AudioGainUpBy", "1 22", "Relative adjustment exceeds current headroom");
        }

        [Fact]
        public void ResetAsksAndOnlyConfirmationResets()
        {
            using Rig rig = new Rig();
            // With no prompt open, ConfirmReset is refused; Rig.Send marks this case with an empty
            // action instead of CancelReset.
            rig.Send("ConfirmReset", "", Rig.NoPrompt);
            rig.Send("SetAudioGain", "2 5", "Core readback captured");
            rig.Send("SetIpMode", "static", "Core readback captured");
            // Reset makes the device prompt, and ResetPending then blocks other jobs until the
            // prompt is answered.
            rig.Send("Reset", "", "Device requests reset confirmation");
            Assert.Equal(1, rig.Driver.ResetPending);
            rig.Send("Status", "", "Exclusive operation in progress");
            // Any answer but yes makes the device cancel, so after reconnecting the static mode
            // and 5 dB gain set above remain.
            rig.Send("CancelReset", "", "Command sent; reconnect to verify device state");
            rig.Connect();
            rig.Send("Status", "", "Core response captured");
            Assert.Contains("IP mode: static\n", rig.Driver.LastReply);
            Assert.Contains("AES67 audio gain: 5 dB", rig.Driver.LastReply);
            rig.Send("ResetAll", "", "Device requests reset confirmation");
            // Confirming reset all restores both groups on the device, dhcp mode and AES67 gain 0
            // dB, and reconnecting leaves no reset pending.
            rig.Send("ConfirmReset", "", "Command sent; reconnect to verify device state");
            rig.Connect();
            Assert.Equal(0, rig.Driver.ResetPending);
            rig.Send("Status", "", "Core response captured");
            Assert.Contains("IP mode: dhcp\n", rig.Driver.LastReply);
            Assert.Contains("AES67 audio gain: 0 dB", rig.Driver.LastReply);
        }

        [Fact]
        public void PasswordIsHandedOutOnceAndNeverCached()
        {
            using Rig rig = new Rig();
            // Reading a credential ends the session and redacts LastReply, leaving the value only
            // for one Get.
            rig.Send("AdminPassword", "", "Credential response received; reconnect");
            Assert.Equal(0, rig.Driver.Online);
            Assert.Equal("[password traffic redacted]", rig.Driver.LastReply);
            // GetPart does not hand the password out; a Get with any key case returns it once,
            // after which the key reads empty.
            Assert.Equal("", rig.Driver.GetPart("password.admin", 0, 8));
            Assert.Equal("admin", rig.Driver.Get("Password.Admin"));
            Assert.Equal("", rig.Driver.Get("password.admin"));
            rig.Connect();
            // A changed password is read back only after reconnecting, since each credential job
            // ends the session.
            rig.Send("SetUserPassword", "secret12", "Credential response received; reconnect");
            rig.Connect();
            rig.Send("UserPassword", "", "Credential response received; reconnect");
            Assert.Equal("secret12", rig.Driver.Get("password.user"));
        }

        [Fact]
        public void RebootWaitsForPendingWorkAndEndsTheSession()
        {
            using Rig rig = new Rig();
            rig.Driver.Send("Status", "");
            // The driver waits 550 ms of quiet for the reply, so Result stays put meanwhile.
            rig.Until(() => rig.Driver.Result == "Transmitting");
            // Reboot is refused while the Status job is in flight, and goes through once that
            // reply is captured.
            rig.Driver.Send("Reboot", "");
            Assert.Equal("Wait for pending work before this operation", rig.Driver.Result);
            rig.Until(() => rig.Driver.Result == "Core response captured");
            rig.Send("Reboot", "", "Command sent; reconnect to verify device state");
            // The device closes the connection on reboot, so the driver is expected to go offline.
            Assert.Equal(0, rig.Driver.Online);
        }

        [Fact]
        public void TimeAndUserEdidAreReadBack()
        {
            using Rig rig = new Rig();
            // February 30 does not exist, so the date is refused, while 2028-02-29 is a leap day
            // and is accepted.
            rig.Send("SetTime", "2025,02,30,10,30,0", Invalid);
            rig.Send("SetTime", "2028,2,29,10,30,0", "Core readback captured");
            // The device clock runs on from the set time, so only the tens digit of the seconds is
            // pinned.
            Assert.StartsWith("System time: 2028-02-29 10:30:0", rig.Driver.LastReply);
            // 127 pairs of 00 ff plus 00 01 make 256 bytes in lower case; user slot 1 is device
            // slot 4, whose readback prints upper case.
            string edid = string.Concat(Enumerable.Repeat("00 ff ", 127)) + "00 01";
            rig.Send("UserEDID", "1 " + edid, "Core readback captured");
            Assert.EndsWith("00 FF 00 FF 00 01", rig.Driver.Get("core:get edid data 4"));
        }

        [Fact]
        public void ArgumentsOutsideTheirRulesAreRefused()
        {
            using Rig rig = new Rig();
            // Each line breaks one rule: no action named Nope, +1 is no channel, 0001 has four
            // digits in one part, the password holds a tab, two bytes fall short of 256, up is no
            // bus and .5 has no digit before the point.
            rig.Send("Nope", "", Invalid);
            rig.Send("AudioGain", "+1", Invalid);
            rig.Send("SetIpAddress", "0001.0.0.1", Invalid);
            rig.Send("SetAdminPassword", "pass\tword", Invalid);
            rig.Send("UserEDID", "1 00 FF", Invalid);
            rig.Send("DSPGain", "up 1", Invalid);
            rig.Send("DSPSetGain", "in 1 .5", Invalid);
        }

        [Fact]
        public void QueueHoldsAtMost32Jobs()
        {
            using Rig rig = new Rig();
            rig.Driver.Send("Status", "");
            rig.Until(() => rig.Driver.Result == "Transmitting");
            // With Status in transmission, 32 Time jobs are still taken without changing Result;
            // the 33rd is discarded.
            for (int i = 0; i < 32; i++) rig.Driver.Send("Time", "");
            Assert.Equal("Transmitting", rig.Driver.Result);
            rig.Driver.Send("Time", "");
            Assert.Equal("Queue full; request discarded", rig.Driver.Result);
        }

        [Fact]
        public void EveryConnectComesOnline()
        {
            // A listener that leaves connections in its backlog lets many loopback connects
            // complete at once; each of those must still come online.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            HeDriver driver = new HeDriver();
            // The same driver connects again on each round without Close in between.
            for (int i = 0; i < 100; i++)
            {
                driver.Connect("127.0.0.1", (ushort)((IPEndPoint)listener.LocalEndpoint).Port, "", 0);
                Rig.Until(driver, () => driver.Result != "Connecting");
                Assert.Equal("TCP connected", driver.Result);
            }
            driver.Close();
            listener.Stop();
        }
    }
}
