/*
 * Checks, on literal values and with no card, how a status number becomes a RemoteInterfaceStatus,
 * how each status is worded on its button and in its description, and how a packed Ethernet
 * version is printed.
 */
using rtc6conf;
using Xunit;

namespace rtc6conf.Tests
{
    public class CardInfoTests
    {
        [Fact]
        public void RemoteInterfaceStatusIsReadFromSearchInfoWord14()
        {
            Assert.Equal(RemoteInterfaceStatus.Disabled, 0u.ToRemoteIfStatus());
            Assert.Equal(RemoteInterfaceStatus.Standalone, 1u.ToRemoteIfStatus());
            Assert.Equal(RemoteInterfaceStatus.Interim, 2u.ToRemoteIfStatus());
            Assert.Equal(RemoteInterfaceStatus.Any, 3u.ToRemoteIfStatus());
            // Values past 3 are expected as Unknown rather than an error.
            Assert.Equal(RemoteInterfaceStatus.Unknown, 4u.ToRemoteIfStatus());
        }

        [Fact]
        public void OnlyADisabledRemoteInterfaceIsOfferedForEnabling()
        {
            Assert.Equal("ENABLE", RemoteInterfaceStatus.Disabled.ButtonText());
            // Interim and even Unknown are expected to offer DISABLE, so only Disabled leads to
            // ENABLE.
            Assert.Equal("DISABLE", RemoteInterfaceStatus.Interim.ButtonText());
            Assert.Equal("DISABLE", RemoteInterfaceStatus.Unknown.ButtonText());
            Assert.Equal("disabled", RemoteInterfaceStatus.Disabled.Description());
            Assert.Contains("until next reboot", RemoteInterfaceStatus.Interim.Description());
            Assert.Contains("flash", RemoteInterfaceStatus.Standalone.Description());
            Assert.Equal("unknown", RemoteInterfaceStatus.Unknown.Description());
        }

        [Fact]
        public void EthVersionIsDottedHighestByteFirst()
        {
            RTC6ethCardInfo info = new RTC6ethCardInfo();
            // Bytes 0x01, 0x0A, 0x00, 0x00 from the top down give 1.10.0.0.
            info.EthVersion_ = 0x010A0000;
            Assert.Equal("1.10.0.0", info.GetEthVersion());
        }
    }
}
