// Stand-in for the RTC6 DLL's import wrapper and the cards behind it, which can't be had here.
// It simulates one RTC6e card (card number 1) and two RTC6eth cards that answer at 127.0.0.11 and 127.0.0.12
// (loopback, so that all the program sends to a card stays on this machine), keeps what the program changes on
// them, and answers the remote interface's UDP telegrams of a card whose remote interface is enabled.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace rtc6conf.RTC6Import
{
    static class RTC6Wrap
    {
        const uint NoProgramError = 1;
        const uint ThisPc = 0x0100007F; // 127.0.0.1
        const int RemoteIfPort = 63750;

        class Card
        {
            public uint Serial, Bios, Hex, Rtc, LastError;
            public bool Loaded;
            public uint EthVersion, Ip, StaticIp, StaticNm, StaticGw, MacHigh, MacLow, MasterIp, ForceDhcp, RemoteIf;
            public uint[] Ports = { 63749, 63750, 63750 };
            public bool Acquired, RemoteIfStored;
            public UdpClient Listener;
        }

        static Card pcieCard = new Card { Serial = 100123, Bios = 0x41, Hex = 600512, Rtc = (1u << 24) | (0x05u << 8) | 12 };
        static Card[] ethCards =
        {
            EthCard(200456, 0x41, 0x010A0000, HelperFunctions.str2ip("127.0.0.11"), 0x00004A21),
            EthCard(200789, 0x30, 0x010B0000, HelperFunctions.str2ip("127.0.0.12"), 0x00004A22),
        };
        static Dictionary<uint, uint> ethCardNumbers = new Dictionary<uint, uint>(); // card number -> ip address
        static List<Card> foundCards = new List<Card>();
        static uint selected = 0;

        static Card EthCard(uint serial, uint bios, uint ethVersion, uint ip, uint macLow)
        {
            return new Card
            {
                Serial = serial, Bios = bios, Hex = 600512, Rtc = 0x02u << 8 | 12, EthVersion = ethVersion,
                Ip = ip, StaticIp = ip, StaticNm = HelperFunctions.str2ip("255.0.0.0"), StaticGw = ThisPc,
                MacHigh = 0x000B, MacLow = macLow, ForceDhcp = 0
            };
        }

        static Card ByNumber(uint n)
        {
            if (n == 0)
                n = selected;
            if (n == 1)
                return pcieCard;
            uint ip;
            return ethCardNumbers.TryGetValue(n, out ip) ? ethCards.FirstOrDefault(card => card.Ip == ip) : null;
        }

        static Card Selected { get { return ByNumber(selected) ?? new Card(); } }

        static uint HostOrder(uint ip)
        {
            return (uint)IPAddress.NetworkToHostOrder((int)ip);
        }

        /// <summary>
        /// These give fixed values without loading anything or looking for hardware; the RTC6 DLL
        /// reports its own version and counts the cards it actually finds.
        /// </summary>
        public static uint init_rtc6_dll() { return 0; }
        public static uint free_rtc6_dll() { return 0; }
        public static uint get_dll_version() { return 712; }
        public static uint rtc6_count_cards() { return 1; }

        public static uint select_rtc(uint n)
        {
            if (n == 0 || ByNumber(n) == null)
                return 0;
            selected = n;
            return n;
        }

        public static uint acquire_rtc(uint n)
        {
            Card card = ByNumber(n);
            if (card != null)
            {
                card.Acquired = true;
                card.MasterIp = ThisPc;
            }
            return n;
        }

        public static uint release_rtc(uint n)
        {
            Card card = ByNumber(n);
            if (card != null)
                card.Acquired = false;
            return n;
        }

        public static uint get_wait_status() { return n_get_wait_status(0); }
        public static uint n_get_wait_status(uint n)
        {
            Card card = ByNumber(n);
            if (card != null)
                card.LastError = card.Loaded ? 0 : NoProgramError;
            return 0;
        }
        public static uint get_last_error() { return n_get_last_error(0); }
        public static uint n_get_last_error(uint n) { return (ByNumber(n) ?? new Card { LastError = NoProgramError }).LastError; }
        /// <summary>
        /// Error queries and the reset always give 0 here, ignoring the code and card number, so no
        /// accumulated error is ever reported, unlike the DLL, which reports errors collected from
        /// the card.
        /// </summary>
        public static uint get_error() { return 0; }
        public static uint reset_error(uint code) { return 0; }
        public static uint eth_get_error() { return 0; }
        public static uint n_eth_get_error(uint n) { return 0; }

        public static uint n_load_program_file(uint n, string path)
        {
            Card card = ByNumber(n);
            if (card == null)
                return NoProgramError;
            card.Loaded = true;
            card.LastError = 0;
            return 0;
        }

        public static uint get_serial_number() { return Selected.Serial; }
        public static uint n_get_serial_number(uint n) { return (ByNumber(n) ?? new Card()).Serial; }
        public static uint get_bios_version() { return Selected.Bios; }
        public static uint get_hex_version() { return Selected.Hex; }
        public static uint get_rtc_version() { return Selected.Rtc; }

        public static uint eth_max_card() { return ethCardNumbers.Count == 0 ? 0 : ethCardNumbers.Keys.Max(); }

        public static uint eth_get_ip(uint n)
        {
            uint ip;
            return ethCardNumbers.TryGetValue(n, out ip) ? ip : 0;
        }

        public static int eth_assign_card_ip(uint ip, uint n)
        {
            if (!ethCards.Any(card => card.Ip == ip))
                return 0;
            foreach (KeyValuePair<uint, uint> number in ethCardNumbers)
            {
                if (number.Value == ip)
                    return (int)number.Key;
            }
            uint next = Math.Max(rtc6_count_cards(), eth_max_card()) + 1;
            ethCardNumbers[next] = ip;
            return (int)next;
        }

        public static uint eth_remove_card(uint n)
        {
            ethCardNumbers.Remove(n);
            return 0;
        }

        public static uint eth_search_cards(uint ip, uint netmask)
        {
            foundCards = ethCards.Where(card => (card.Ip & netmask) == (ip & netmask)).ToList();
            return (uint)foundCards.Count;
        }

        public static uint eth_search_cards_range(uint start, uint end)
        {
            foundCards = ethCards.Where(card => HostOrder(card.Ip) >= HostOrder(start) && HostOrder(card.Ip) <= HostOrder(end)).ToList();
            return (uint)foundCards.Count;
        }

        public static uint eth_get_card_info_search(uint i, uint[] info)
        {
            FillInfo(foundCards[(int)i - 1], info);
            return 0;
        }

        public static uint eth_get_card_info(uint n, uint[] info)
        {
            FillInfo(ByNumber(n) ?? new Card(), info);
            return 0;
        }

        static void FillInfo(Card card, uint[] info)
        {
            uint[] words =
            {
                card.EthVersion, card.Serial, card.Ip, card.MacHigh, card.MacLow, card.Acquired ? 1u : 0u, card.MasterIp, card.ForceDhcp,
                card.StaticIp, card.StaticNm, card.StaticGw, card.Ports[0], card.Ports[1], card.Ports[2], card.RemoteIf
            };
            words.CopyTo(info, 0);
        }

        /// <summary>
        /// Timeout settings are ignored and always succeed here; the DLL applies them to its
        /// Ethernet communication with the cards.
        /// </summary>
        public static uint eth_set_com_timeouts_auto(double initialTimeout, double maxTimeout, double multiplier, uint mode) { return 0; }
        public static uint n_eth_set_com_timeouts_auto(uint n, double initialTimeout, double maxTimeout, double multiplier, uint mode) { return 0; }

        public static uint eth_set_static_ip(uint ip, uint netmask, uint gateway)
        {
            Card card = Selected;
            card.StaticIp = ip;
            card.StaticNm = netmask;
            card.StaticGw = gateway;
            return 0;
        }

        public static uint eth_set_port_numbers(uint udpSearchPort, uint udpExclPort, uint tcpPort)
        {
            Selected.Ports = new[] { udpSearchPort, udpExclPort, tcpPort };
            return 0;
        }

        public static uint eth_full_reset(uint n)
        {
            Card card = ByNumber(n);
            if (card == null)
                return NoProgramError;
            StopRemoteIf(card);
            card.Loaded = false;
            card.Acquired = false;
            if (card.ForceDhcp == 0)
                card.Ip = card.StaticIp;
            card.RemoteIf = card.RemoteIfStored ? (uint)RemoteInterfaceStatus.Standalone : 0;
            StartRemoteIf(card);
            return 0;
        }

        public static uint eth_set_remote_tgm_format(uint format)
        {
            Card card = Selected;
            card.RemoteIf = (uint)RemoteInterfaceStatus.Interim;
            StartRemoteIf(card);
            return 0;
        }

        public static uint store_program(uint mode)
        {
            Selected.RemoteIfStored = mode == 3;
            return 0;
        }

        /// <summary>
        /// Boot control and correction file loading do nothing and always return 0 here, whatever
        /// the file, table or dimension; on a real card these change its boot behaviour or load its
        /// correction table.
        /// </summary>
        public static uint eth_boot_dcmd() { return 0; }
        public static uint eth_boot_timeout(uint timeout) { return 0; }
        public static uint set_eth_boot_control(uint control) { return 0; }
        public static uint load_correction_file(string file, uint table, uint dimension) { return 0; }

        // upgrade file read error for a file that does not exist
        public static uint upgrade_options(string file) { return File.Exists(file) ? 0u : 3u; }

        // the new BIOS version is the one in the file name, e.g. RTC6BIOSETH_41.out
        public static uint n_upgrade_bios(uint n, string file)
        {
            (ByNumber(n) ?? new Card()).Bios = Convert.ToUInt32(Path.GetFileNameWithoutExtension(file).Split('_')[1], 16);
            return 0;
        }

        static void StartRemoteIf(Card card)
        {
            if (card.RemoteIf == 0 || card.Listener != null)
                return;
            card.Listener = new UdpClient();
            card.Listener.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            card.Listener.Client.Bind(new IPEndPoint(new IPAddress(card.Ip), RemoteIfPort));
            UdpClient listener = card.Listener;
            new Thread(() => AnswerTelegrams(card, listener)) { IsBackground = true }.Start();
        }

        static void StopRemoteIf(Card card)
        {
            if (card.Listener != null)
                card.Listener.Close();
            card.Listener = null;
        }

        // Answers each telegram with the header [payload length in bytes, version, sequence number, 1 (answer), format]
        // and the payload: the sequence number for the heartbeat, else [0, command, value].
        static void AnswerTelegrams(Card card, UdpClient listener)
        {
            try
            {
                while (true)
                {
                    IPEndPoint sender = null;
                    byte[] received = listener.Receive(ref sender);
                    uint[] tgm = new uint[received.Length / 4];
                    Buffer.BlockCopy(received, 0, tgm, 0, tgm.Length * 4);

                    uint command = tgm[5];
                    uint value = command == 0x8d ? card.Hex : command == 0x8e ? card.Rtc : command == 0x8f ? card.Bios : command == 0x90 ? card.Serial : 0;
                    uint[] payload = command == 0x12345678 ? new[] { tgm[2] } : new[] { 0u, command, value };
                    uint[] answer = new[] { (uint)payload.Length * 4, tgm[1], tgm[2], 1u, tgm[4] }.Concat(payload).ToArray();
                    byte[] bytes = new byte[answer.Length * 4];
                    Buffer.BlockCopy(answer, 0, bytes, 0, bytes.Length);
                    listener.Send(bytes, bytes.Length, sender);

                    if (command == 0x0D15AB1E)
                    {
                        card.RemoteIf = 0;
                        StopRemoteIf(card);
                    }
                }
            }
            catch (ObjectDisposedException) { }
            catch (SocketException) { }
        }
    }
}
