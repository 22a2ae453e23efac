/*
 * Pins down the address, netmask, MAC and option-bit formatters with worked values, and the sort
 * key for found cards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using rtc6conf;
using Xunit;

namespace rtc6conf.Tests
{
    public class HelperFunctionsTests
    {
        [Fact]
        public void AddressesAreHeldFirstOctetInTheLowestByte()
        {
            // 0xC0 in the lowest byte is 192 and 0xA8 is 168, so the first octet sits lowest.
            Assert.Equal("192.168.1.1", HelperFunctions.ip2str(0x0101A8C0));
            Assert.Equal(0x0101A8C0u, HelperFunctions.str2ip("192.168.1.1"));
            Assert.Equal(0x78563412u, HelperFunctions.swap_endianess(0x12345678));
            Assert.Throws<FormatException>(() => HelperFunctions.str2ip("no address"));
        }

        [Fact]
        public void SwappedAddressesSortInAddressOrder()
        {
            // as RtcTree sorts the found cards
            string[] found = { "10.0.0.2", "9.0.0.1", "10.0.0.1" };
            IEnumerable<string> sorted = found.OrderBy(a => HelperFunctions.swap_endianess(HelperFunctions.str2ip(a)));
            Assert.Equal(new[] { "9.0.0.1", "10.0.0.1", "10.0.0.2" }, sorted);
        }

        [Fact]
        public void NetmaskGivesItsPrefixLength()
        {
            Assert.Equal(24, HelperFunctions.Netmask2CIDR(HelperFunctions.str2ip("255.255.255.0")));
            Assert.Equal(8, HelperFunctions.Netmask2CIDR(HelperFunctions.str2ip("255.0.0.0")));
            Assert.Equal(0, HelperFunctions.Netmask2CIDR(0));
        }

        [Fact]
        public void NicListHoldsTheLoopbackAddress()
        {
            Assert.Contains(Tuple.Create(HelperFunctions.str2ip("127.0.0.1"), HelperFunctions.str2ip("255.0.0.0")),
                HelperFunctions.GetIpAddressesFromNicSettings());
        }

        [Fact]
        public void MacIsPrintedFromInfoWordsThreeAndFour()
        {
            // Only the low two bytes of the first word, 00 and 0B, are printed; its 0xFFFF half is
            // dropped.
            Assert.Equal("00-0B-12-34-56-78", HelperFunctions.mac2str(0xFFFF000B, 0x12345678));
        }

        [Fact]
        public void OptionsAreNamedByTheirBits()
        {
            Assert.Equal("none", HelperFunctions.options2strs(0));
            // 0x15 sets bits 0, 2 and 4; bit 4 is expected under a generic label, and the long
            // form joins names with CRLF.
            Assert.Equal("PotF, 3D, Option bit 4", HelperFunctions.options2strs(0x15));
            Assert.Equal("Processing-on-the-fly\r\nSecond scan head control", HelperFunctions.options2strl(0x03));
        }
    }
}
