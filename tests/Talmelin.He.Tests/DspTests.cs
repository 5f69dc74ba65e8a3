// DSP jobs over UDP, through HeDriver against the stand-in.
using Xunit;

namespace Talmelin.He.Tests
{
    public class DspTests
    {
        [Fact]
        public void MixWriteIsReadBackAndMatrixParsed()
        {
            using Rig rig = new Rig();
            rig.Send("DSPSetMix", "3 5 on", "Verified DSP readback");
            Assert.Equal("ON", rig.Driver.Get("mix.3.5"));
            rig.Send("DSPMixAll", "", "Verified DSP readback");
            Assert.Equal("ON", rig.Driver.Get("mix.3.5"));
            Assert.Equal("OFF", rig.Driver.Get("mix.20.8"));
            rig.Send("DSPMixBatch", "5 2", "Verified DSP readback");
            Assert.Equal("get mix batch out 5 in 2 OFF,ON," + string.Join(",", System.Linq.Enumerable.Repeat("OFF", 17)), rig.Driver.LastReply);
        }

        [Fact]
        public void GainMuteAndLevelFollowTheChannel()
        {
            using Rig rig = new Rig();
            rig.Send("DSPSetGain", "in 3 -6.50", "Verified DSP readback");
            Assert.Equal("-6.5", rig.Driver.Get("gain.in.3"));
            rig.Send("DSPSetMute", "in 4 ON", "Verified DSP readback");
            rig.Send("DSPLevelBatch", "in 3", "Verified DSP readback");
            Assert.Equal("-6.5", rig.Driver.Get("level.in.3"));
            Assert.Equal("-100", rig.Driver.Get("level.in.4"));
            Assert.Equal("0", rig.Driver.Get("level.in.20"));
            rig.Send("DSPGain", "out 9", "DSP rejected command");
            Assert.Equal("Fail", rig.Driver.LastReply);
        }

        [Fact]
        public void RecallRestoresSavedPresetAndDropsStaleCells()
        {
            using Rig rig = new Rig();
            rig.Send("DSPSetGain", "out 2 -10", "Verified DSP readback");
            rig.Send("DSPSave", "7", "DSP acknowledged write");
            rig.Send("DSPSetGain", "out 2 5", "Verified DSP readback");
            rig.Send("DSPRecall", "7", "Verified DSP readback");
            Assert.Equal("7", rig.Driver.Get("preset"));
            Assert.Equal("", rig.Driver.Get("gain.out.2"));
            rig.Send("DSPGainBatch", "out 1", "Verified DSP readback");
            Assert.Equal("-10", rig.Driver.Get("gain.out.2"));
        }
    }
}
