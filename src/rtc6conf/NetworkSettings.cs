/*
 * Holds one set of device search and connection parameters as public fields, which the settings
 * panel loads into its controls and writes back on every edit. Addresses and masks are plain
 * 32-bit integers, and SearchType_ decides which address pair applies.
 */
using System;

namespace rtc6conf
{
    public class NetworkSettings
    {
        public Boolean SearchEna_ = false;
        public enum SearchType { Broadcast = 0, IPScan = 1 };
        public SearchType SearchType_;
        public UInt32 SearchIp_;
        public UInt32 SearchNm_;
        public UInt32 SearchIpStart_;
        public UInt32 SearchIpEnd_;
        public UInt32 UdpSearchPort_;
        public UInt32 UdpExclPort_;
        public UInt32 TcpPort_;
        public UInt32 SearchInterval_;
        /// <summary>
        /// Bounds in milliseconds for SearchInterval_, which the panel passes to its interval box
        /// as the allowed range; the constructor itself does not clamp.
        /// </summary>
        public const UInt32 SearchIntervalMin = 100U;
        public const UInt32 SearchIntervalMax = 10000U;

        public NetworkSettings(Boolean SearchEna, SearchType SearchType, UInt32 SearchIp, UInt32 SearchNm, UInt32 SearchIpStart, UInt32 SearchIpEnd, UInt32 UdpSearchPort, UInt32 UdpExclPort, UInt32 TcpPort, UInt32 SearchInterval)
        {
            SearchEna_ = SearchEna;
            SearchType_ = SearchType;
            SearchIp_ = SearchIp;
            SearchNm_ = SearchNm;
            SearchIpStart_ = SearchIpStart;
            SearchIpEnd_ = SearchIpEnd;
            UdpSearchPort_ = UdpSearchPort;
            UdpExclPort_ = UdpExclPort;
            TcpPort_ = TcpPort;
            SearchInterval_ = SearchInterval;
        }
    }
}
