// DSP jobs over UDP, through HeDriver against the stand-in.
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Talmelin.He.Tests
{
    /// <summary>
    /// Checks HeDriver's DSP jobs against HeDevice's datagram side: writes are expected to end on
    /// the verified-readback text, query answers fill keys such as gain.in.3, mute.out.2 and
    /// mix.3.5, and preset recall drops cached cells. The last test answers from its own UDP socket
    /// to send a reply that does not fit and to leave a query unanswered.
    /// </summary>
    public class DspTests
    {
        [Fact]
        public void WritesAndQueriesLandInTheirCells()
        {
            using Rig rig = new Rig();
            // The device keeps a decimal's trailing zeros, so the cached -6.5 shows the value
            // normalised along with the bus case and the leading zero.
            rig.Send("DSPSetGain", "IN 03 -6.50", "Verified DSP readback");
            Assert.Equal("-6.5", rig.Driver.Get("gain.in.3"));
            rig.Send("DSPSetMute", "out 2 on", "Verified DSP readback");
            Assert.Equal("ON", rig.Driver.Get("mute.out.2"));
            rig.Send("DSPSetMix", "3 5 ON", "Verified DSP readback");
            Assert.Equal("ON", rig.Driver.Get("mix.3.5"));
            // A batch from input 2 covers inputs 2 to 20, so cells outside the earlier write are
            // cached too.
            rig.Send("DSPGainBatch", "in 2", "Verified DSP readback");
            Assert.Equal("-6.5", rig.Driver.Get("gain.in.3"));
            Assert.Equal("0", rig.Driver.Get("gain.in.20"));
            rig.Send("DSPMixAll", "", "Verified DSP readback");
            Assert.Equal("ON", rig.Driver.Get("mix.3.5"));
            Assert.Equal("OFF", rig.Driver.Get("mix.20.8"));
            // The device has 8 outputs and answers Fail for 9, which the driver reports as a
            // rejection.
            rig.Send("DSPGain", "out 9", "DSP rejected command");
            Assert.Equal("Fail", rig.Driver.LastReply);
        }

        [Fact]
        public void RecallBringsBackTheSavedPreset()
        {
            using Rig rig = new Rig();
            rig.Send("DSPSetGain", "out 2 -10", "Verified DSP readback");
            rig.Send("DSPSave", "7", "DSP acknowledged write");
            rig.Send("DSPSetGain", "out 2 5", "Verified DSP readback");
            // The note after the preset number is accepted.
            rig.Send("DSPSave", "8 evening", "DSP acknowledged write");
            rig.Send("DSPSetGain", "out 2 0", "Verified DSP readback");
            rig.Send("DSPRecall", "7", "Verified DSP readback");
            Assert.Equal("7", rig.Driver.Get("preset"));
            // Recall drops the cached gain cell, so no stale value is read until it is queried
            // again.
            Assert.Equal("", rig.Driver.Get("gain.out.2"));
            rig.Send("DSPGainBatch", "out 1", "Verified DSP readback");
            Assert.Equal("-10", rig.Driver.Get("gain.out.2"));
            rig.Send("DSPRecall", "8", "Verified DSP readback");
            rig.Send("DSPGain", "out 2", "Verified DSP readback");
            Assert.Equal("5", rig.Driver.Get("gain.out.2"));
        }

        [Fact]
        public void DspAnswersThatDoNotFitAreNotTaken()
        {
            using Rig rig = new Rig();
            using UdpClient dsp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            dsp.Client.ReceiveTimeout = 5000;
            rig.Driver.Connect("127.0.0.1", (ushort)rig.Device.TcpPort, "127.0.0.1", (ushort)((IPEndPoint)dsp.Client.LocalEndPoint).Port);
            rig.Until(() => rig.Driver.Online == 1);
            rig.Driver.Send("DSPGainBatch", "in 19");
            IPEndPoint from = null;
            // Receives the query the driver sent so the answer can go back to its port.
            dsp.Receive(ref from);
            // Three values from input 19 run past input 20.
            byte[] answer = Encoding.ASCII.GetBytes("get gain batch in 19 1,2,3\r\n");
            dsp.Send(answer, answer.Length, from);
            rig.Until(() => rig.Driver.Result == "Malformed DSP readback");
            Assert.Equal("", rig.Driver.Get("gain.in.19"));
            // This socket never answers the preset query, which times out without taking the
            // session offline.
            rig.Send("DSPPreset", "", "DSP response timed out; no retry");
            Assert.Equal(1, rig.Driver.Online);
        }
    }
}
