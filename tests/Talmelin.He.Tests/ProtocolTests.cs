// The rules by which HeProtocol checks arguments and builds command lines.
using System;
using Xunit;

namespace Talmelin.He.Tests
{
    public class ProtocolTests
    {
        [Theory]
        [InlineData("DSPSetGain", " IN 003 +1.50 ", "set gain in 3 1.5")]
        [InlineData("SetIpAddress", "010.0.0.1", "set ip addr 10.0.0.1")]
        [InlineData("SetTime", "2028, 2,29,9,5,0", "set time [2028, 2, 29, 9, 5, 0]")]
        [InlineData("DSPSave", "3", "set preset save 3")]
        [InlineData("SetAudioGain", "1 -79", "set audio 1 gain -79")]
        public void BuildNormalisesValues(string action, string args, string wire)
        {
            Assert.Equal(wire + "\r\n", HeProtocol.Build(action, args));
        }

        [Theory]
        [InlineData("Nope", "")]
        [InlineData("Status", "x")]
        [InlineData("SetAudioGain", "2 13")]
        [InlineData("SetAudioGain", "0 1")]
        [InlineData("SetTime", "2025,2,29,0,0,0")]
        [InlineData("SetIpAddress", "0001.0.0.1")]
        [InlineData("DSPGain", "in -1")]
        [InlineData("SetAdminPassword", "pass\tword")]
        [InlineData("UserEDID", "1 00 FF")]
        public void BuildRefusesBadArguments(string action, string args)
        {
            Assert.Throws<ArgumentException>(() => HeProtocol.Build(action, args));
        }

        [Fact]
        public void FollowUpReadsBackWhatTheWriteChanged()
        {
            Assert.Equal("get edid data 4\r\n", HeProtocol.FollowUp("UserEDID", "1 " + new string('0', 512)));
            Assert.Equal("get mix in 3 out 5\r\n", HeProtocol.FollowUp("DSPSetMix", "3 5 OFF"));
            Assert.Equal("", HeProtocol.FollowUp("SetAdminPassword", "abcd"));
            Assert.Equal("", HeProtocol.FollowUp("Reboot", ""));
        }
    }
}
