/*
 * Runs the configuration of RTC6 control cards, attached over PCIe or Ethernet, as a state machine
 * that does one step per call of process(). The public request methods only raise flags and store
 * card numbers or IP addresses. The Idle state turns at most one flag per call into a working
 * state. Most working states call the RTC6Wrap library, show message boxes, and then return to
 * Idle or chain into another state such as RebootCard or SearchEthCards. Results reach the user
 * interface only through the events. Cards whose remote interface is active are queried over UDP
 * with framed telegrams instead of through the library.
 */
using Microsoft.Win32;
using rtc6conf.RTC6Import;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows;

namespace rtc6conf
{
    /// <summary>
    /// All card-related state for the one card being worked on lives here. ActiveCardNo_ and
    /// ActiveCardIp_ name the requested card, and AcquiredCardIp_ names the Ethernet card that
    /// SelectEthCard acquired through the library. IsEth_ chooses between PCIe and Ethernet
    /// handling in the UpgradeOptions and FlashBIOS states.
    /// </summary>
    class RTC6FSM
    {
        /// <summary>
        /// These events are raised synchronously from process() on the calling thread.
        /// PCIeCardsFound carries the PCIe card count reported at initialisation. EthCardsFound
        /// carries the IPs seen by the last search, and is empty after ClearEthCards.
        /// SelectRtc6EthRequested is raised with 0 after a BIOS flash or a reboot.
        /// </summary>
        public event EventHandler<uint> PCIeCardsFound;
        public event EventHandler<List<uint>> EthCardsFound;
        public event EventHandler<bool> ApplicationShutDownRequested;
        public event EventHandler<ProgressInfo> ShowProgressRequested;
        public event EventHandler<bool> DeactivateRtc6ethInputElementsRequested;
        public event EventHandler<bool> ActivateRemoteIfInputElementsRequested;
        public event EventHandler<RTC6eCardInfo> UpdateRtc6eCardInfoRequested;
        public event EventHandler<RTC6ethCardInfo> UpdateRtc6ethCardInfoRequested;
        public event EventHandler<uint> SelectRtc6EthRequested;
        public event EventHandler<bool> ShowEnableRifWindowRequested;


        // Input variables
        NetworkSettings NetworkSettings_;

        /// <summary>
        /// Each request method sets one of these flags, and the search timer does the same through
        /// Search(). Idle clears a flag when it turns it into a state. A flag raised while another
        /// state is busy stays set and is served on a later Idle pass. Raising the same flag twice
        /// before it is served still gives only one run.
        /// </summary>
        bool SearchRequested_ = false;
        bool EnableSearchRequested_ = false;
        bool DisableSearchRequested_ = false;
        bool SelectPCIeCardRequested_ = false;
        bool UnselectPCIeCardRequested_ = false;
        bool SelectEthCardRequested_ = false;
        bool UnselectEthCardRequested_ = false;
        bool UpgradeOptionsRequested_ = false;
        bool FlashBIOSRequested_ = false;
        bool EraseProgramRequested_ = false;
        bool ToggleRemoteInterfaceRequested_ = false;
        bool EnableRemoteInterfaceRequested_ = false;
        bool StoreNetworkSettingsRequested_ = false;
        bool RebootCardRequested_ = false;

        /// <summary>
        /// This is the current step of the machine. It starts at Init6e, so the first process()
        /// call loads the library. StoreProgram also writes it, from a worker thread.
        /// </summary>
        State state_ = State.Init6e;
        /// <summary>
        /// AcquiredCardIp_ is nonzero only after SelectEthCard has acquired a card through the
        /// library. It goes back to 0 whenever Ethernet cards are released or a selection fails.
        /// </summary>
        public uint ActiveCardIp_ = 0;
        public uint AcquiredCardIp_ = 0;
        /// <summary>
        /// This is the library card number of the active card, with 0 meaning none. PCIe cards use
        /// numbers 1..rtc6_count_cards(), and Ethernet cards are numbered above them, as the scan
        /// in UnselectEthCard assumes.
        /// </summary>
        uint ActiveCardNo_ = 0;
        /// <summary>
        /// These hold the card number or IP given to UnselectPCIeCard or UnselectEthCard until the
        /// matching state consumes them.
        /// </summary>
        uint ReleaseCardNo_ = 0;
        uint ReleaseCardIp_ = 0;
        /// <summary>
        /// This is true once an Ethernet card has been handled by SelectEthCard. It is reset only
        /// by UnselectEthCard.
        /// </summary>
        bool IsEth_ = false;
        /// <summary>
        /// Any value other than Disabled makes SelectEthCard, UnselectEthCard and
        /// ToggleRemoteInterface use the UDP telegram path or local bookkeeping instead of library
        /// calls.
        /// </summary>
        RemoteInterfaceStatus RemoteIfStatus_ = RemoteInterfaceStatus.Disabled;
        /// <summary>
        /// EnableRemoteInterface(bool) sets this value. True only switches the library to the raw
        /// telegram format and marks the card Interim. False runs StoreProgram, which stores a
        /// program on the card.
        /// </summary>
        bool EnableRifTemp = false;

        /// <summary>
        /// This one port number is both the local bind port and the card's destination port in
        /// SendRecv. The header constants below fill the five header words that CreateTelegram puts
        /// in front of every payload.
        /// </summary>
        const int REMOTE_IF_PORT = 63750;
        const uint REMOTE_TGM_VERSION = 0x01000000;
        const uint REMOTE_TGM_TYPE_COMMAND = 0;
        const uint REMOTE_TGM_TYPE_ANSWER = 1;
        const uint REMOTE_TGM_FORMAT_RAW = 1;
        /// <summary>
        /// This sequence number goes into each outgoing header. CreateTelegram post-increments it,
        /// and SendRecvTelegram resets it from the heartbeat answer.
        /// </summary>
        uint remoteSeqnum = 0;
        /// <summary>
        /// These command codes are sent as single-word payloads. CheckIfEthCardIsRemote accepts an
        /// answer only if payload word 1 echoes the code, and SelectEthCard reads the result from
        /// payload word 2.
        /// </summary>
        const uint REMOTE_CMD_GET_HEX_VERSION = 0x8d;
        const uint REMOTE_CMD_GET_RTC_VERSION = 0x8e;
        const uint REMOTE_CMD_GET_BIOS_VERSION = 0x8f;
        const uint REMOTE_CMD_GET_SERIAL_NUMBER = 0x90;

        /// <summary>
        /// These hold the values last shown for the selected PCIe card and Ethernet card.
        /// SelectPCIeCard overwrites the PCIe object field by field. SelectEthCard replaces the
        /// Ethernet object with the search entry for the chosen IP and then fills it in.
        /// </summary>
        public RTC6eCardInfo RTC6eCardInfo_ = new RTC6eCardInfo();
        public RTC6ethCardInfo RTC6ethCardInfo_ = new RTC6ethCardInfo();
        /// <summary>
        /// This is the path argument passed to n_load_program_file when selecting a card reports an
        /// error. Only the command-line switch in the constructor changes it.
        /// </summary>
        string ProgramFilePath = "::";

        /// <summary>
        /// This map holds the last Ethernet search results, keyed by card IP. SelectEthCard,
        /// UpgradeOptions, ToggleRemoteInterface and EnableRemoteInterface index it directly, so
        /// the IP they use must be among the latest results, or the lookup throws
        /// KeyNotFoundException. SearchEthCards rebuilds it and ClearEthCards empties it.
        /// </summary>
        public Dictionary<uint, RTC6ethCardInfo> RTC6ethCardInfoSearch = new Dictionary<uint, RTC6ethCardInfo>();
        /// <summary>
        /// The timer ticks on the WPF dispatcher, and each tick only calls Search(), so the search
        /// itself still runs inside process(). EnableSearch starts the timer and DisableSearch
        /// stops it.
        /// </summary>
        System.Windows.Threading.DispatcherTimer searchTimer = new System.Windows.Threading.DispatcherTimer();

        /// <summary>
        /// Idle is the only state that reads the request flags. Every other state does one
        /// operation and picks the next state itself. The exception is the storing branch of
        /// EnableRemoteInterface, where StoreProgram picks it.
        /// </summary>
        public enum State
        {
            Idle, Init6e, UnselectPCIeCard, SelectPCIeCard, EnableSearch, DisableSearch, SearchEthCards,
            ClearEthCards, SelectEthCard, UnselectEthCard,
            UpgradeOptions, StoreNetworkSettings, FlashBIOS, EraseProgram, RebootCard, ToggleRemoteInterface, EnableRemoteInterface
        }
        /// <summary>
        /// This keeps the settings and wires up the timer. The timer interval is applied later, by
        /// SetNetworkSettings or EnableSearch.
        /// </summary>
        public RTC6FSM(NetworkSettings NetworkSettings)
        {
            NetworkSettings_ = NetworkSettings;
            searchTimer.Tick += new EventHandler(searchTimer_Tick);

            state_ = State.Init6e;

            // If --lpf_override is passed to the application in the command line,
            // load firmware from current directory
            if (Environment.GetCommandLineArgs().Contains("--lpf_override"))
            {
                ProgramFilePath = @"::;.";
            }
        }

        /// <summary>
        /// The new search interval applies at once, even if the timer is already running.
        /// </summary>
        public void SetNetworkSettings(NetworkSettings NetworkSettings)
        {
            NetworkSettings_ = NetworkSettings;
            SetSearchInterval(NetworkSettings_.SearchInterval_);
        }

        /// <summary>
        /// The interval is in milliseconds; for example, 2000 gives one search request every 2 s.
        /// The uint is cast to int before the TimeSpan is built.
        /// </summary>
        public void SetSearchInterval(uint SearchInterval)
        {
            searchTimer.Interval = new TimeSpan(0, 0, 0, 0, (int)SearchInterval);
        }

        /// <summary>
        /// These request methods only record their argument and raise a flag, and nothing happens
        /// until process() passes through Idle. Card numbers and IPs sit in shared fields, so a
        /// second request made before Idle serves the first one overwrites the stored value.
        /// </summary>
        public void UnselectPCIeCard(uint card_no)
        {
            ReleaseCardNo_ = card_no;
            UnselectPCIeCardRequested_ = true;
        }
        public void SelectPCIeCard(uint card_no)
        {
            ActiveCardNo_ = card_no;
            SelectPCIeCardRequested_ = true;
        }
        public void UnselectEthCard(uint card_ip)
        {
            ReleaseCardIp_ = card_ip;
            UnselectEthCardRequested_ = true;
        }
        public void SelectEthCard(uint ip)
        {
            ActiveCardIp_ = ip;
            SelectEthCardRequested_ = true;
        }
        public void EnableSearch()
        {
            EnableSearchRequested_ = true;
        }
        public void DisableSearch()
        {
            DisableSearchRequested_ = true;
        }
        public void Search()
        {
            SearchRequested_ = true;
        }
        public void UpgradeOptions()
        {
            UpgradeOptionsRequested_ = true;
        }
        public void FlashBIOS()
        {
            FlashBIOSRequested_ = true;
        }
        public void EraseProgram()
        {
            EraseProgramRequested_ = true;
        }
        public void ToggleRemoteInterface()
        {
            ToggleRemoteInterfaceRequested_ = true;
        }
        /// <summary>
        /// The temp value is stored now and is read only when the EnableRemoteInterface state runs.
        /// </summary>
        public void EnableRemoteInterface(bool temp)
        {
            EnableRifTemp = temp;
            EnableRemoteInterfaceRequested_ = true;
        }
        public void RebootCard()
        {
            RebootCardRequested_ = true;
        }
        public void StoreNetworkSettings()
        {
            StoreNetworkSettingsRequested_ = true;
        }
        public void SetCardSettings(RTC6CardInfo RTC6CardInfo)
        {
        }

        /// <summary>
        /// This carries one progress update for the view: a percentage, a status text, whether the
        /// operation has finished, whether the bar is indeterminate, and whether the main window
        /// should be disabled while it shows. The constructor takes the last two in the opposite
        /// order to the fields.
        /// </summary>
        public class ProgressInfo
        {
            public int _value;
            public string _text;
            public bool _finished;
            public bool _disableMainWindow;

            public bool _isIndeterminate;

            public ProgressInfo(int value, string text, bool finished, bool indeterminate, bool disableMainWindow)
            {
                _value = value;
                _text = text;
                _finished = finished;
                _isIndeterminate = indeterminate;
                _disableMainWindow = disableMainWindow;
            }
        }

        /// <summary>
        /// Each call runs one step and returns, so the caller must keep calling it. Long operations
        /// block the calling thread for as long as they last: card selection, program loading,
        /// upgrades, the 2 s remote-disable pause and the progress loops.
        /// </summary>
        public void process()
        {

            switch (state_)
            {
                // Every named State has a case below, so this branch handles only values outside
                // the enum, and it leaves the state unchanged.
                default:
                    // Application was probably closed during initialization phase
                    return;

                // The else-if order sets the priority. Releasing a PCIe card beats selecting one,
                // maintenance actions come next, then Ethernet release and selection, and search
                // requests come last. Only one flag is consumed per call.
                case State.Idle:
                    // Check for incoming requests
                    if (UnselectPCIeCardRequested_)
                    {
                        UnselectPCIeCardRequested_ = false;
                        state_ = State.UnselectPCIeCard;
                    }
                    else if (SelectPCIeCardRequested_)
                    {
                        SelectPCIeCardRequested_ = false;
                        state_ = State.SelectPCIeCard;
                    }
                    else if (UpgradeOptionsRequested_)
                    {
                        UpgradeOptionsRequested_ = false;
                        state_ = State.UpgradeOptions;
                    }
                    else if (FlashBIOSRequested_)
                    {
                        FlashBIOSRequested_ = false;
                        state_ = State.FlashBIOS;
                    }
                    else if (EraseProgramRequested_)
                    {
                        EraseProgramRequested_ = false;
                        state_ = State.EraseProgram;
                    }
                    else if (ToggleRemoteInterfaceRequested_)
                    {
                        ToggleRemoteInterfaceRequested_ = false;
                        state_ = State.ToggleRemoteInterface;
                    }
                    else if (EnableRemoteInterfaceRequested_)
                    {
                        EnableRemoteInterfaceRequested_ = false;
                        state_ = State.EnableRemoteInterface;
                    }
                    else if (StoreNetworkSettingsRequested_)
                    {
                        StoreNetworkSettingsRequested_ = false;
                        state_ = State.StoreNetworkSettings;
                    }
                    else if (RebootCardRequested_)
                    {
                        RebootCardRequested_ = false;
                        state_ = State.RebootCard;
                    }
                    else if (UnselectEthCardRequested_)
                    {
                        UnselectEthCardRequested_ = false;
                        state_ = State.UnselectEthCard;
                    }
                    else if (SelectEthCardRequested_)
                    {
                        SelectEthCardRequested_ = false;
                        state_ = State.SelectEthCard;
                    }
                    else if (EnableSearchRequested_)
                    {
                        EnableSearchRequested_ = false;
                        state_ = State.EnableSearch;
                    }
                    else if (DisableSearchRequested_)
                    {
                        DisableSearchRequested_ = false;
                        state_ = State.DisableSearch;
                    }
                    else if (SearchRequested_)
                    {
                        SearchRequested_ = false;
                        state_ = State.SearchEthCards;
                    }

                    // This is reported on every Idle pass, including the pass that just picked a
                    // new state. Exceptions thrown by the handlers are swallowed here only.
                    try
                    {
                        ShowProgressRequested?.Invoke(this, new ProgressInfo(0, "Idle", true, false, false));
                    }
                    catch { }
                    break;


                case State.Init6e:
                    {
                    // Bits outside 0x103 count as a failure. For example, a return of 0x101
                    // proceeds, while 0x4 shows the error, frees the library and requests
                    // shutdown. Either way the state then moves to Idle.
                    uint ret = RTC6Wrap.init_rtc6_dll();
                    if ((ret & ~0x103u) != 0)
                    {
                        System.Windows.MessageBox.Show(string.Format("Initializing DLL failed, return value = 0x{0:x}. ", ret), "Init DLL error",
                        MessageBoxButton.OK, MessageBoxImage.Error);

                        RTC6Wrap.free_rtc6_dll();
                        ApplicationShutDownRequested?.Invoke(this, false);
                    }
                    else
                    {
                        uint version = RTC6Wrap.get_dll_version();
                        // Library versions below 700 are rejected the same way. Otherwise the PCIe
                        // card count is reported once through PCIeCardsFound.
                        if (version < 700u)
                        {
                            System.Windows.MessageBox.Show(string.Format("Wrong DLL version detected ({0}). Minimum required version is {1}.\n" +
                            "Ensure the program was started from the directory in which it is distributed. All required files are located here.", version, 700u), 
                            "Wrong DLL version", MessageBoxButton.OK, MessageBoxImage.Error);

                            RTC6Wrap.free_rtc6_dll();
                            ApplicationShutDownRequested?.Invoke(this, false);
                        }
                        else
                        {
                            PCIeCardsFound?.Invoke(this, RTC6Wrap.rtc6_count_cards());
                        }
                    }

                    state_ = State.Idle;
                    break;
                    }

                // This releases and removes the stored card number. The active card number is
                // cleared only if it is the card being released.
                case State.UnselectPCIeCard:
                    ShowProgressRequested?.Invoke(this, new ProgressInfo(0, "Releasing card...", false, false, false));

                    RTC6Wrap.release_rtc(ReleaseCardNo_);
                    RTC6Wrap.eth_remove_card(ReleaseCardNo_);
                    if (ActiveCardNo_ == ReleaseCardNo_)
                        ActiveCardNo_ = 0;
                    ReleaseCardNo_ = 0;

                    ShowProgressRequested?.Invoke(this, new ProgressInfo(0, "Idle", true, false, false));
                    state_ = State.Idle;
                    break;

                case State.SelectPCIeCard:
                    {
                    ShowProgressRequested?.Invoke(this, new ProgressInfo(0, "Releasing card...", false, false, false));
                    // Every PCIe card, numbered from 1, is released first, so the select below
                    // starts from a state where none of them is held.
                    for (uint card_no = 1; card_no <= RTC6Wrap.rtc6_count_cards(); card_no++)
                    {
                        RTC6Wrap.release_rtc(card_no);
                    }


                    ShowProgressRequested?.Invoke(this, new ProgressInfo(10, "Selecting card...", false, false, false));
                    bool success = true;
                    // On success select_rtc returns the requested card number. Any other return,
                    // or a library error after get_wait_status, is taken as a sign that the
                    // program file must be loaded before selecting again.
                    int select_ret = (int)RTC6Wrap.select_rtc(ActiveCardNo_);
                    bool hasError = false;
                    if (select_ret != ActiveCardNo_)
                    {
                        hasError = true;
                    }
                    else
                    {
                        RTC6Wrap.get_wait_status();
                        if (RTC6Wrap.get_last_error() != 0)
                        {                          
                            hasError = true;
                        }
                    }
                            
                    if(hasError)
                    {
                        ShowProgressRequested?.Invoke(this, new ProgressInfo(0, "Loading program...", false, true, false));
                        select_ret = (int)RTC6Wrap.n_load_program_file(ActiveCardNo_, ProgramFilePath);
                        // A nonzero return from n_load_program_file is reported only if
                        // get_last_error also shows an error. Return value 6 gets the
                        // access-denied text, and any other value gets both codes in hex.
                        if (select_ret != 0)
                        {
                            RTC6Wrap.n_get_wait_status(ActiveCardNo_);
                            uint last_error_ = RTC6Wrap.get_last_error();
                            if (last_error_ != 0)
                            {
                                string errMessage = "";

                                if (select_ret == 6)
                                {
                                    errMessage = "Access denied, RTC acquired by another program\r\n";
                                }
                                else
                                {
                                    errMessage = string.Format(
                                        "Error in n_load_program_file(): return value = 0x{0:x}\r\nget_last_error() return value = 0x{1:x} ",
                                        select_ret, last_error_);
                                }

                                MessageBox.Show(errMessage, "Error",
                                MessageBoxButton.OK, MessageBoxImage.Error);

                                success = false;
                            }
                        }
                    }

                    // Selection is repeated after a possible load. The card counts as selected
                    // only if this second select_rtc returns the requested number.
                    select_ret = (int)RTC6Wrap.select_rtc(ActiveCardNo_);
                    if (select_ret != ActiveCardNo_)
                        success = false;

                    ShowProgressRequested?.Invoke(this, new ProgressInfo(20, "Retrieving information...", false, false, false));
                    if (success)
                    {
                        RTC6eCardInfo_.SerialNumber = RTC6Wrap.get_serial_number();
                        RTC6eCardInfo_.BiosVersion_ = RTC6Wrap.get_bios_version();
                        RTC6eCardInfo_.DspVersion_ = RTC6Wrap.get_hex_version();

                        // get_rtc_version packs three fields into one word and is called once per
                        // field. For 0x12003456 this gives FpgaVersion_ 0x56 from bits 0-7,
                        // Options_ 0x34 from bits 8-15, and FpgaSubVersion_ 0x12 from bits 24-31.
                        RTC6eCardInfo_.FpgaVersion_ = RTC6Wrap.get_rtc_version() & 0xff;
                        RTC6eCardInfo_.FpgaSubVersion_ = (RTC6Wrap.get_rtc_version() >> 24) & 0xff;
                        RTC6eCardInfo_.Options_ = (RTC6Wrap.get_rtc_version() >> 8) & 0xff;                   
                    }
                    else
                    {
                        // On failure the card is released, no card is left active, and every shown
                        // value is set to 0 before the update event fires.
                        RTC6Wrap.release_rtc(ActiveCardNo_);
                        ActiveCardNo_ = 0;

                        RTC6eCardInfo_.SerialNumber = 0;
                        RTC6eCardInfo_.BiosVersion_ = 0;
                        RTC6eCardInfo_.DspVersion_ = 0;
                        RTC6eCardInfo_.FpgaVersion_ = 0;
                        RTC6eCardInfo_.FpgaSubVersion_ = 0;
                        RTC6eCardInfo_.Options_ = 0;
                    }
                    UpdateRtc6eCardInfoRequested?.Invoke(this, RTC6eCardInfo_);         

                    ShowProgressRequested?.Invoke(this, new ProgressInfo(0, "Idle", true, false, false));
                    state_ = State.Idle;
                    break;
                    }

                // This starts the periodic timer and goes straight to one search, instead of
                // waiting for the first tick.
                case State.EnableSearch:
                    SetSearchInterval(NetworkSettings_.SearchInterval_);
                    searchTimer.Start();

                    state_ = State.SearchEthCards;
                    break;

                case State.DisableSearch:
                    searchTimer.Stop();
                    state_ = State.Idle;
                    break;

                // The bar is indeterminate while the library searches. The 50 ms pause only delays
                // the switch back to Idle.
                case State.SearchEthCards:
                    ShowProgressRequested?.Invoke(this, new ProgressInfo(0, "Searching...", false, true, false));

                    SearchEthCards();
                    System.Threading.Thread.Sleep(50);

                    ShowProgressRequested?.Invoke(this, new ProgressInfo(0, "Idle", true, false, false));
                    state_ = State.Idle;
                    break;

                // Only RebootCard leads here, so the search results are dropped after each reboot
                // and must be found again by a new search.
                case State.ClearEthCards:
                    ClearEthCards();                 

                    state_ = State.Idle;
                    break;

                case State.UnselectEthCard:
                    ShowProgressRequested?.Invoke(this, new ProgressInfo(0, "Releasing card...", false, false, false));

                    // In library mode, Ethernet card numbers start after the PCIe cards. The loop
                    // compares each card's IP with the requested one and keeps the last match. If
                    // nothing matches, card_no stays 0 and that value is passed to the release
                    // calls.
                    if (RemoteIfStatus_ == RemoteInterfaceStatus.Disabled)
                    {
                        // release the card with the given IP
                        uint card_no = 0;
                        for (uint card_no_ = RTC6Wrap.rtc6_count_cards() + 1; card_no_ <= RTC6Wrap.eth_max_card(); card_no_++)
                        {
                            if (ReleaseCardIp_ == RTC6Wrap.eth_get_ip(card_no_))
                            {
                                card_no = card_no_;
                            }
                        }

                        RTC6Wrap.release_rtc(card_no);
                        RTC6Wrap.eth_remove_card(card_no);
                        AcquiredCardIp_ = 0;
                        if (ActiveCardNo_ == card_no)
                            ActiveCardNo_ = 0;
                    }
                    else
                    {
                        // With the remote interface active, nothing was acquired through the
                        // library, so only the status is reset.
                        RemoteIfStatus_ = RemoteInterfaceStatus.Disabled;
                    }
                    IsEth_ = false;

                    ShowProgressRequested?.Invoke(this, new ProgressInfo(0, "Idle", true, false, false));
                    state_ = State.Idle;
                    break;

                case State.SelectEthCard:
                    // Work is done only when no card is active or a different IP is acquired.
                    // Selecting the card that is already acquired goes straight back to Idle
                    // without any progress update. The lookup needs ActiveCardIp_ to be in the
                    // latest search results.
                    if (ActiveCardNo_ == 0 || AcquiredCardIp_ != ActiveCardIp_)
                    {
                        RTC6ethCardInfo_ = RTC6ethCardInfoSearch[ActiveCardIp_];
                        UpdateRtc6ethCardInfoRequested?.Invoke(this, RTC6ethCardInfo_);

                        // for correctly checking backward compatibility,
                        // the remote interface was only disabled (and not reset by the BIOS to default)
                        // determine whether the card is remote and which type it is
                        if (RTC6ethCardInfo_.RemoteIfStatus_ == RemoteInterfaceStatus.Unknown)
                        {
                            // SearchEthCards gives the status Unknown to cards whose Ethernet
                            // version is below the remote-capable threshold. For these cards a UDP
                            // probe decides between Interim and Disabled.
                            RTC6ethCardInfo_.RemoteIfStatus_ = CheckIfEthCardIsRemote(ActiveCardIp_) ? RemoteInterfaceStatus.Interim : RemoteInterfaceStatus.Disabled;
                        }
                        // The info is published twice: once as the search found it, and again
                        // after the remote status has been settled.
                        RemoteIfStatus_ = RTC6ethCardInfo_.RemoteIfStatus_;
                        UpdateRtc6ethCardInfoRequested?.Invoke(this, RTC6ethCardInfo_);

                        if (RemoteIfStatus_ == RemoteInterfaceStatus.Disabled)
                        {
                            //release all cards
                            ShowProgressRequested?.Invoke(this, new ProgressInfo(0, "Releasing card...", false, false, false));

                            // Ethernet cards are released from the highest number down until the
                            // library reports that none are left.
                            while (RTC6Wrap.eth_max_card() != 0)
                            {
                                RTC6Wrap.release_rtc(RTC6Wrap.eth_max_card());
                                RTC6Wrap.eth_remove_card(RTC6Wrap.eth_max_card());
                            }
                            AcquiredCardIp_ = 0;

                            ShowProgressRequested?.Invoke(this, new ProgressInfo(10, "Selecting card...", false, false, false));


                            // select and load firmware
                            bool success = true;
                            // eth_assign_card_ip returns the new card number, or 0 or less on
                            // failure.
                            int select_ret = RTC6Wrap.eth_assign_card_ip(ActiveCardIp_, 0);
                            if (select_ret <= 0)
                            {
                                MessageBox.Show(string.Format("Error in eth_assign_card_ip({0}, 0)", ActiveCardIp_), "Error",
                                MessageBoxButton.OK, MessageBoxImage.Error);

                                success = false;
                            }
                            else
                            {
                                ActiveCardNo_ = (uint)select_ret;

                                // Pass old timeout values, we do not know yet if remote interface is available
                                RTC6Wrap.n_eth_set_com_timeouts_auto(ActiveCardNo_, 0.75, 2000, 1.3, 1);

                                RTC6Wrap.acquire_rtc(ActiveCardNo_);

                                select_ret = (int)RTC6Wrap.select_rtc(ActiveCardNo_);

                                RTC6Wrap.n_get_wait_status(ActiveCardNo_);
                                uint last_error_ = RTC6Wrap.n_get_last_error(ActiveCardNo_);
                                if (last_error_ != 0)
                                {
                                    ShowProgressRequested?.Invoke(this, new ProgressInfo(0, "Loading program...", false, true, false));
                                    select_ret = (int)RTC6Wrap.n_load_program_file(ActiveCardNo_, ProgramFilePath);
                                    if (select_ret != 0)
                                    {
                                        RTC6Wrap.n_get_wait_status(ActiveCardNo_);
                                        last_error_ = RTC6Wrap.n_get_last_error(ActiveCardNo_);

                                        uint eth_error = RTC6Wrap.n_eth_get_error(ActiveCardNo_);
                                        if (last_error_ != 0)
                                        {
                                            MessageBox.Show(string.Format("Error in n_load_program_file(): return value = 0x{0:x}\r\nget_last_error() return value = 0x{1:x}\r\neth_get_error() = 0x{2:x}", select_ret, last_error_, eth_error), "Error",
                                            MessageBoxButton.OK, MessageBoxImage.Error);

                                            success = false;
                                        }
                                    }
                                }
                            }

                            // As in the PCIe path, the card counts as selected only if a final
                            // select_rtc returns the requested number.
                            select_ret = (int)RTC6Wrap.select_rtc(ActiveCardNo_);
                            if (select_ret != ActiveCardNo_)
                                success = false;

                            ShowProgressRequested?.Invoke(this, new ProgressInfo(20, "Retrieving information...", false, false, false));
                            if (success)
                            {
                                AcquiredCardIp_ = ActiveCardIp_;
                                IsEth_ = true;

                                // eth_get_card_info fills 16 words. This code reads word 0
                                // (Ethernet version), 1 (serial), 3-4 (MAC), 5 (acquired flag), 6
                                // (master IP), 7 (force DHCP), 8-10 (static IP, mask and gateway)
                                // and 11-13 (UDP search, UDP exclusive and TCP ports).
                                uint[] n_eth_get_card_info_out = new uint[16];
                                RTC6Wrap.eth_get_card_info(ActiveCardNo_, n_eth_get_card_info_out);
                                RTC6ethCardInfo_.SerialNumber = n_eth_get_card_info_out[1];
                                // The BIOS, DSP and FPGA values come from the library's selected
                                // card, which the select_rtc just before this made the newly
                                // assigned card.
                                RTC6ethCardInfo_.BiosVersion_ = RTC6Wrap.get_bios_version();
                                RTC6ethCardInfo_.DspVersion_ = RTC6Wrap.get_hex_version();

                                RTC6ethCardInfo_.FpgaVersion_ = RTC6Wrap.get_rtc_version() & 0xff;
                                RTC6ethCardInfo_.FpgaSubVersion_ = (RTC6Wrap.get_rtc_version() >> 24) & 0xff;
                                RTC6ethCardInfo_.Options_ = (RTC6Wrap.get_rtc_version() >> 8) & 0xff;

                                RTC6ethCardInfo_.Ip_ = ActiveCardIp_;
                                RTC6ethCardInfo_.EthVersion_ = n_eth_get_card_info_out[0];
                                RTC6ethCardInfo_.StaticIp_ = n_eth_get_card_info_out[8];
                                RTC6ethCardInfo_.StaticNm_ = n_eth_get_card_info_out[9];
                                RTC6ethCardInfo_.StaticGw_ = n_eth_get_card_info_out[10];
                                RTC6ethCardInfo_.UdpSearchPort_ = n_eth_get_card_info_out[11];
                                RTC6ethCardInfo_.UdpExclPort_ = n_eth_get_card_info_out[12];
                                RTC6ethCardInfo_.TcpPort_ = n_eth_get_card_info_out[13];
                                RTC6ethCardInfo_.MAC_ = HelperFunctions.mac2str(n_eth_get_card_info_out[3], n_eth_get_card_info_out[4]);
                                RTC6ethCardInfo_.ForceDhcp_ = n_eth_get_card_info_out[7] != 0;
                                RTC6ethCardInfo_.IsAcquired_ = n_eth_get_card_info_out[5] != 0;
                                RTC6ethCardInfo_.MasterIp_ = n_eth_get_card_info_out[6];

                                UpdateRtc6ethCardInfoRequested?.Invoke(this, RTC6ethCardInfo_);
                            }
                            else
                            {
                                // On failure the input elements are deactivated and the card is
                                // released and removed. AcquiredCardIp_ and ActiveCardNo_ both go
                                // back to 0.
                                DeactivateRtc6ethInputElementsRequested?.Invoke(this, true);
                                // something went wrong, release card
                                RTC6Wrap.release_rtc(ActiveCardNo_);
                                RTC6Wrap.eth_remove_card(ActiveCardNo_);
                                AcquiredCardIp_ = 0;
                                ActiveCardNo_ = 0;
                                IsEth_ = true;
                            }
                        }
                        else
                        {
                            // Remote cards are read over UDP. Each value costs one heartbeat
                            // telegram and one command telegram, and payload word 2 of each answer
                            // holds the value. The FPGA word is split the same way as in the
                            // library path.
                            ShowProgressRequested?.Invoke(this, new ProgressInfo(20, "Retrieving information...", false, false, false));

                            IsEth_ = true;
                            RTC6ethCardInfo_.SerialNumber = SendRecvTelegram(ActiveCardIp_, new uint[] { REMOTE_CMD_GET_SERIAL_NUMBER }, true)[2];
                            RTC6ethCardInfo_.BiosVersion_ = SendRecvTelegram(ActiveCardIp_, new uint[] { REMOTE_CMD_GET_BIOS_VERSION }, true)[2];
                            RTC6ethCardInfo_.DspVersion_ = SendRecvTelegram(ActiveCardIp_, new uint[] { REMOTE_CMD_GET_HEX_VERSION }, true)[2];

                            uint fpga = SendRecvTelegram(ActiveCardIp_, new uint[] { REMOTE_CMD_GET_RTC_VERSION }, true)[2];
                            RTC6ethCardInfo_.FpgaVersion_ = fpga & 0xff;
                            RTC6ethCardInfo_.FpgaSubVersion_ = (fpga >> 24) & 0xff;
                            RTC6ethCardInfo_.Options_ = (fpga >> 8) & 0xff;

                            RTC6ethCardInfo_.Ip_ = ActiveCardIp_;
                            UpdateRtc6ethCardInfoRequested?.Invoke(this, RTC6ethCardInfo_);

                            ActivateRemoteIfInputElementsRequested?.Invoke(this, true);
                        }
                        ShowProgressRequested?.Invoke(this, new ProgressInfo(0, "Idle", true, false, false));
                    }
                    state_ = State.Idle;
                    break;

                // The serial number must match the upgrade file. PCIe cards are asked directly.
                // Ethernet cards take the serial from the search entry of the acquired IP, which
                // must therefore be present.
                case State.UpgradeOptions:
                    {
                    ShowProgressRequested?.Invoke(this, new ProgressInfo(0, "Select file...", false, false, true));

                    uint SerialNumber = 0;
                    if (!IsEth_)
                    {
                        SerialNumber = RTC6Wrap.n_get_serial_number(ActiveCardNo_);
                    }
                    else
                    {
                        SerialNumber = RTC6ethCardInfoSearch[AcquiredCardIp_].SerialNumber;
                    }

                    // The dialog filter only proposes files named RTC6Upgrade_SN_<serial>*. The
                    // chosen name is still checked again below, because the dialog accepts any
                    // existing file the user types in.
                    string upgradeFileStart = String.Format("RTC6Upgrade_SN_{0}*", SerialNumber); 
                    bool isValidUpgradeFile = false;
                    OpenFileDialog openFileDialog = new OpenFileDialog();
                    openFileDialog.InitialDirectory = AppDomain.CurrentDomain.BaseDirectory;
                    openFileDialog.Filter = String.Format("Option Upgrade Files|{0}", upgradeFileStart);
                    openFileDialog.CheckFileExists = true;
                    openFileDialog.Title = "Select RTC6 Option Upgrade File";
                    bool? result = openFileDialog.ShowDialog();

                    if (result == true)
                    {
                        string fileName = openFileDialog.FileName;                      
                        string fileOnly = System.IO.Path.GetFileName(fileName);

                        if (fileOnly.Contains("RTC6Upgrade_SN_"))
                        {
                            // The name is split on underscores and dots, and part 2 must equal the
                            // serial. For example, RTC6Upgrade_SN_12345_a.dat gives
                            // ["RTC6Upgrade", "SN", "12345", "a", "dat"], which matches serial
                            // 12345. A non-numeric part 2 fails TryParse and is rejected.
                            string[] fileTemp = fileOnly.Split('_', '.');
                            uint fileSerialNumber;

                            if(fileTemp.Length > 2)
                            {
                                if(uint.TryParse(fileTemp[2], out fileSerialNumber) && fileSerialNumber == SerialNumber)
                                {
                                    isValidUpgradeFile = true;
                                }
                            }
                        }

                        if (!isValidUpgradeFile)
                        {
                            MessageBox.Show("File name does not match the default name or does not contain the appropriate serial number.\r\n" +
                                            "Aborting options upgrade. Please contact SOLSALIX to obtain a valid file.", "Invalid File Selected",
                                            MessageBoxButton.OK, MessageBoxImage.Error);
                            state_ = State.Idle;
                            return;
                        }


                        string messageString = "";
                        ShowProgressRequested?.Invoke(this, new ProgressInfo(10, "Selecting card...", false, false, true));
                        // The card must still be selectable. The result of get_last_error is not
                        // used.
                        uint ret = RTC6Wrap.select_rtc(ActiveCardNo_);
                        RTC6Wrap.get_last_error();
                        if (ret != ActiveCardNo_)
                        {
                            messageString = string.Format("Options upgrade failed. Could not acquire card.");
                            MessageBox.Show(messageString, "Options upgrade failed", MessageBoxButton.OK, MessageBoxImage.Error);
                            state_ = State.Idle;
                            return;
                        }

                        ShowProgressRequested?.Invoke(this, new ProgressInfo(50, "Upgrading options...", false, false, true));
                        // The progress loop below starts only after upgrade_options has returned,
                        // so it does not track the upgrade itself.
                        ret = RTC6Wrap.upgrade_options(fileName);
                        // this function takes a long time to execute so we fill the progress bar
                        for (int i = 60; i < 100; ++i)
                        {
                            ShowProgressRequested?.Invoke(this, new ProgressInfo(i, "Upgrading options...", false, false, true));
                            System.Threading.Thread.Sleep(10); // 0.4s total
                        }

                        // Codes 1-3 and 5-7 get a text. Code 4 and any other code fall into the
                        // default branch.
                        if (ret != 0)
                        {
                            messageString = string.Format("Options upgrade failed. Error code = {0}: ", ret);
                            switch (ret)
                            {
                                case 1: messageString += "Card busy"; break;
                                case 2: messageString += "Timeout"; break;
                                case 3: messageString += "File read error"; break;
                                case 5: messageString += "Communication error"; break;
                                case 6: messageString += "Write flash error"; break;
                                case 7: messageString += "Invalid or corrupt upgrade file"; break;
                                default: messageString += "Unknown error"; break;
                            }

                            // For PCIe cards, both failure and success end in shutDownPrompt,
                            // which also sets Idle. Ethernet cards are only asked to reboot.
                            if (!IsEth_)
                            {
                                shutDownPrompt("Options upgrade failed. Please reboot the PC and try again.");
                                return;
                            }
                            else
                            {
                                messageString += "\r\nPlease reboot card and try again. If a second attempt failes again, please contact SOLSALIX.";
                                MessageBox.Show(messageString, "Options upgrade failed", MessageBoxButton.OK, MessageBoxImage.Error);
                                state_ = State.Idle;
                                return;
                            }
                        }
                        else
                        {
                            if (!IsEth_)
                            {
                                shutDownPrompt("Options upgrade successful. To complete the process, the RTC needs a hardware reset.");
                                return;
                            }
                            else
                            {
                                // A BIOS of 0x21 or newer lets the program reboot the card through
                                // RebootCard. An older BIOS needs a power cycle, after which a new
                                // search runs.
                                messageString = string.Format("Options upgrade successful. " + (RTC6ethCardInfo_.BiosVersion_ >= 0x21 ? 
                                                                                                "Reboot of RTC6eth necessary.\r\n\r\nReboot card now?" : 
                                                                                                "Please reboot (power cycle) RTC6eth now."));
                                if(RTC6ethCardInfo_.BiosVersion_ >= 0x21)
                                {
                                    if(MessageBox.Show(messageString, "Options upgrade ´successful", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                                    {
                                        // This leaves through break with RebootCard set, so the
                                        // next call reboots without passing through Idle.
                                        state_ = State.RebootCard;
                                    }
                                    else
                                    { 
                                        state_ = State.Idle;
                                        return;
                                    }
                                }
                                else
                                {
                                    MessageBox.Show(messageString, "Options upgrade successful", MessageBoxButton.OK, MessageBoxImage.Information);
                                    state_ = State.SearchEthCards;
                                    return;
                                }
                            }
                        }
                    }
                    else
                    {
                        state_ = State.Idle;
                        return;
                    }
                    break;
                    }

                // The expected file prefix depends on the card type: RTC6BIOSOUT_ for PCIe cards
                // and RTC6BIOSETH_ for Ethernet cards.
                case State.FlashBIOS:
                    {

                        ShowProgressRequested?.Invoke(this, new ProgressInfo(0, "Select file...", false, false, true));

                        string biosFileName = "";
                        if (!IsEth_)
                        {
                            biosFileName = string.Format("RTC6BIOSOUT_");
                        }
                        else
                        {
                            biosFileName = string.Format("RTC6BIOSETH_");
                        }

                        uint fw_version = 0;
                        OpenFileDialog openFileDialog = new OpenFileDialog();
                        openFileDialog.InitialDirectory = AppDomain.CurrentDomain.BaseDirectory;
                        openFileDialog.Filter = String.Format("BIOS Flash Files|{0}", (biosFileName + "*"));
                        openFileDialog.CheckFileExists = true;
                        openFileDialog.Title = "Select RTC6 BIOS Flash File";
                        bool? result = openFileDialog.ShowDialog();

                        if (result == true)
                        {
                            string fileName = openFileDialog.FileName;
                            bool isValidbiosFlashFile = false;
                            bool isCorrectVersion = false;
                            uint minVersionRequired = IsEth_ ? 0x21u : 0x20u; // BIOS version for ETH/CIF

                            string fileOnly = System.IO.Path.GetFileName(fileName);

                            // The prefix is tested on the full path and the split is done on the
                            // file name alone. The name must split into exactly three parts with a
                            // hex middle part. For example, RTC6BIOSETH_21.out gives fw_version
                            // 0x21, which Ethernet cards accept, while RTC6BIOSOUT_1F.out parses
                            // but is below the PCIe minimum of 0x20. A non-hex middle part makes
                            // Convert throw, so the file stays invalid.
                            if (fileName.Contains(biosFileName))
                            {
                                string[] fileTemp = fileOnly.Split('_', '.');

                                if (fileTemp.Length == 3)
                                {
                                    if (fileTemp[2] == "out")
                                    {
                                        try
                                        {
                                            fw_version = System.Convert.ToUInt32(fileTemp[1], 16);
                                            isValidbiosFlashFile = true;

                                            if(fw_version >= minVersionRequired)
                                                isCorrectVersion = true;
                                        }
                                        catch { }
                                    }
                                }
                            }

                            if (!isValidbiosFlashFile)
                            {
                                MessageBox.Show("File name does not match the default name or does not contain the appropriate firmware version number.\r\n" +
                                                "Aborting BIOS flash process. Please contact SOLSALIX to obtain a valid file.", "Invalid File Selected",
                                                MessageBoxButton.OK, MessageBoxImage.Error);
                                state_ = State.Idle;
                                return;
                            }

                            if (!isCorrectVersion)
                            {
                                MessageBox.Show(string.Format("Flashing BIOS is only allowed to version x{0:x} or greater.\r\n" +
                                                "Aborting BIOS flash process. Please contact SOLSALIX to obtain a valid file.", 0x20), "BIOS version not supported",
                                                MessageBoxButton.OK, MessageBoxImage.Error);
                                state_ = State.Idle;
                                return;
                            }


                            // Only the Ethernet path selects a card and sets hCard. The PCIe path
                            // keeps hCard at 0.
                            uint hCard = 0;

                            ShowProgressRequested?.Invoke(this, new ProgressInfo(10, "Selecting card...", false, false, true));

                            bool success = false;
                            if (IsEth_)
                            {
                                    hCard = RTC6Wrap.select_rtc(ActiveCardNo_);
                                    RTC6Wrap.get_last_error();

                                    if (hCard != ActiveCardNo_)
                                    {
                                        MessageBox.Show(string.Format("BIOS upgrade failed. Could not acquire card."), "BIOS upgrade failed", MessageBoxButton.OK, MessageBoxImage.Error);
                                        success = false;
                                    }
                                    else
                                    {
                                        success = true;
                                    }
                            }
                            else
                            {
                                success = true;
                            }

                            if (success)
                            {

                                // The bar stays indeterminate while n_upgrade_bios runs. The loop
                                // after it is only for display.
                                ShowProgressRequested?.Invoke(this, new ProgressInfo(50, "Flashing BIOS...", false, true, true));

                                RTC6Wrap.n_upgrade_bios(hCard, fileName); // returns zero even if it fails...

                                // this function takes a long time to execute so we fill the progress bar
                                for (int i = 60; i < 100; ++i)
                                {
                                    ShowProgressRequested?.Invoke(this, new ProgressInfo(i, "Flashing BIOS...", false, false, true));
                                    System.Threading.Thread.Sleep(10); // 0.4s total
                                }

                                if (!IsEth_)
                                {
                                    // What to do if BIOS is upgraded on PCIe card
                                    shutDownPrompt("Flashing BIOS successful. To complete the process, the RTC needs a hardware reset.");
                                    return;
                                }
                                else
                                {
                                    // For Ethernet cards, fw_version from the file name decides
                                    // what follows. Below 0x21 the user is told to power off and
                                    // the selection is dropped. From 0x21 on, a reboot through
                                    // RebootCard is offered.
                                    if (fw_version < 0x21)
                                    {
                                        MessageBox.Show("Flashing BIOS successful.\r\n" +
                                                        "It is STRONGLY RECOMMENDED to restart (power-off) the RTC now.\r\n\r\n",
                                                        "Flashing BIOS successful", MessageBoxButton.OK, MessageBoxImage.Exclamation);

                                        ActiveCardNo_ = 0;
                                        ActiveCardIp_ = 0;

                                        SelectRtc6EthRequested?.Invoke(this, 0);
                                        state_ = State.Idle;
                                        return;
                                    }
                                    else
                                    {
                                        var rebootChoice = MessageBox.Show("Flashing BIOS successful.\r\n" +
                                                                           "It is STRONGLY RECOMMENDED to restart (power-off) the RTC now.\r\n\r\n"+
                                                                           "Do you want to reboot the card now?",
                                                                           "Flashing BIOS successful", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
                                        if(rebootChoice == MessageBoxResult.Yes)
                                        {
                                            state_ = State.RebootCard;
                                            return;
                                        }
                                        else
                                        {
                                            ActiveCardNo_ = 0;
                                            ActiveCardIp_ = 0;

                                            SelectRtc6EthRequested?.Invoke(this, 0);
                                            state_ = State.Idle;
                                            return;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                state_ = State.Idle;
                                return;
                            }
                        }
                        else
                        {
                            state_ = State.Idle;
                            return;
                        }
                    }

                // This works on whichever card is currently selected, and store_program(1)
                // performs the erase. Any nonzero return aborts to Idle. The follow-up depends on
                // the BIOS version of the shown Ethernet card, as in UpgradeOptions.
                case State.EraseProgram:
                    {
                        ShowProgressRequested?.Invoke(this, new ProgressInfo(10, "Selecting card...", false, false, true));
                        uint ret = RTC6Wrap.select_rtc(ActiveCardNo_);
                        RTC6Wrap.get_last_error();
                        if (ret != ActiveCardNo_)
                        {
                            MessageBox.Show(string.Format("Erasing program failed. Could not acquire card."), "Erasing program failed", MessageBoxButton.OK, MessageBoxImage.Error);
                            state_ = State.Idle;
                            return;
                        }

                        ShowProgressRequested?.Invoke(this, new ProgressInfo(20, "Erasing program...", false, false, true));
                        ret = RTC6Wrap.store_program(1);
                        if(ret != 0)
                        {
                            MessageBox.Show(string.Format("Erasing program failed. store_program returned error {0:X}.", ret), "Erasing program failed", MessageBoxButton.OK, MessageBoxImage.Error);
                            state_ = State.Idle;
                            return;
                        }

                        // this function takes a long time to execute so we fill the progress bar
                        for (int i = 3; i < 100; ++i)
                        {
                            ShowProgressRequested?.Invoke(this, new ProgressInfo(i, "Erasing program...", false, false, true));
                            System.Threading.Thread.Sleep(5); // 0.5s total
                        }

                        if (RTC6ethCardInfo_.BiosVersion_ < 0x21)
                        {
                            MessageBox.Show(string.Format("Erasing program settings successful. Please reboot (power cycle) RTC6eth now."), "Erasing program successful", MessageBoxButton.OK, MessageBoxImage.Information);
                            state_ = State.SearchEthCards;
                            return;
                        }
                        else
                        {
                            if (MessageBox.Show(string.Format("Erasing program settings successful. Reboot of RTC6eth necessary.\r\n\r\nReboot card now?"), "Erasing program successful", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                            {
                                state_ = State.RebootCard;
                                return;
                            }
                            else
                            {
                                state_ = State.Idle;
                                return;
                            }
                        }
                    }

                // When remote mode is on, a single command telegram is sent and 2 s are allowed
                // before the card is treated as disabled. The search entry for ActiveCardIp_ must
                // exist. SelectEthCard then reads the card again through the library, provided its
                // entry condition holds.
                case State.ToggleRemoteInterface:
                    if (RemoteIfStatus_ != RemoteInterfaceStatus.Disabled)
                    {
                        ShowProgressRequested?.Invoke(this, new ProgressInfo(10, "Disabling remote interface...", false, false, true));
                        SendRecvTelegram(ActiveCardIp_, new uint[] { 0x0D15AB1E }, true);
                        System.Threading.Thread.Sleep(2000);
                        RTC6ethCardInfoSearch[ActiveCardIp_].RemoteIfStatus_ = RemoteInterfaceStatus.Disabled;
                        RemoteIfStatus_ = RemoteInterfaceStatus.Disabled;
                        state_ = State.SelectEthCard;
                        return;
                    }
                    else
                    {
                        // Enabling does not happen in this state. With BIOS 0x41 or newer, only
                        // the enable window is requested.
                        if (RTC6ethCardInfo_.BiosVersion_ < 0x41)
                        {
                            string messageString = string.Format("Atleast BIOS version {0:X} required, please upgrade BIOS first.", 0x41);
                            MessageBox.Show(messageString, "Enable Remote Interface", MessageBoxButton.OK, MessageBoxImage.Information);
                            state_ = State.Idle;
                            return;
                        }
                        ShowEnableRifWindowRequested?.Invoke(this, true);
                        state_ = State.Idle;
                        return;
                    }

                case State.EnableRemoteInterface:
                    {
                        int prog = 10;

                        ShowProgressRequested?.Invoke(this, new ProgressInfo(prog, "Enabling remote interface...", false, false, true));

                        // The temporary path needs no write to the card. Setting ActiveCardNo_ to
                        // 0 forces the SelectEthCard that follows to read the card again, now over
                        // UDP because the status is Interim.
                        if (EnableRifTemp)
                        {
                            RTC6Wrap.eth_set_remote_tgm_format(REMOTE_TGM_FORMAT_RAW);
                            RTC6ethCardInfoSearch[ActiveCardIp_].RemoteIfStatus_ = RemoteInterfaceStatus.Interim;

                            RemoteIfStatus_ = RemoteInterfaceStatus.Interim;
                            ActiveCardNo_ = 0;
                            state_ = State.SelectEthCard;
                        }
                        else
                        {
                            // StoreProgram runs on a worker thread while this thread polls it.
                            // prog goes 10, 20, ... 90 and then stays at 90 until the task ends,
                            // and each pass sleeps 1 s. StoreProgram sets state_ on every path,
                            // and that is what moves the machine on after this case returns.
                            var task = System.Threading.Tasks.Task.Run(() => StoreProgram());

                            while (!task.IsCompleted)
                            {
                                ShowProgressRequested?.Invoke(this, new ProgressInfo(prog, "Enabling remote interface...", false, false, true));

                                if (prog < 90)
                                    prog += 10;

                                System.Threading.Thread.Sleep(1000);
                            }
                        }

                        ShowProgressRequested?.Invoke(this, new ProgressInfo(100, "Enabling remote interface...", false, false, true));

                        return;
                    }

                case State.StoreNetworkSettings:
                    {
                        // This writes the static IP, mask and gateway, then the three port
                        // numbers, all taken from RTC6ethCardInfo_. The first nonzero return
                        // aborts to Idle.
                        ShowProgressRequested?.Invoke(this, new ProgressInfo(10, "Selecting card...", false, false, true));
                        uint ret = RTC6Wrap.select_rtc(ActiveCardNo_);
                        RTC6Wrap.get_last_error();
                        if (ret != ActiveCardNo_)
                        {
                            MessageBox.Show(string.Format("Storing network settings failed. Could not acquire card."), "Storing network settings failed", MessageBoxButton.OK, MessageBoxImage.Error);
                            state_ = State.Idle;
                            return;
                        }

                        ShowProgressRequested?.Invoke(this, new ProgressInfo(20, "Storing IP addresses...", false, false, true));
                        ret = RTC6Wrap.eth_set_static_ip(RTC6ethCardInfo_.StaticIp_, RTC6ethCardInfo_.StaticNm_, RTC6ethCardInfo_.StaticGw_);
                        if (ret != 0)
                        {
                            MessageBox.Show(string.Format("Storing network settings failed. eth_set_static_ip returned error {0:X}.", ret), "Storing network settings failed", MessageBoxButton.OK, MessageBoxImage.Error);
                            state_ = State.Idle;
                            return;
                        }

                        ret = RTC6Wrap.eth_set_port_numbers(RTC6ethCardInfo_.UdpSearchPort_, RTC6ethCardInfo_.UdpExclPort_, RTC6ethCardInfo_.TcpPort_);
                        if (ret != 0)
                        {
                            MessageBox.Show(string.Format("Storing network settings failed. eth_set_port_numbers returned error {0:X}.", ret), "Storing network settings failed", MessageBoxButton.OK, MessageBoxImage.Error);
                            state_ = State.Idle;
                            return;
                        }

                        // this function takes a long time to execute so we fill the progress bar
                        for (int i = 3; i < 100; ++i)
                        {
                            ShowProgressRequested?.Invoke(this, new ProgressInfo(i, "Storing network settings...", false, false, true));
                            System.Threading.Thread.Sleep(5); // 0.5s total
                        }

                        if (RTC6ethCardInfo_.BiosVersion_ < 0x21)
                        {
                            MessageBox.Show(string.Format("Storing program settings successful. Please reboot (power cycle) RTC6eth now."), "Storing program successful", MessageBoxButton.OK, MessageBoxImage.Information);
                            state_ = State.SearchEthCards;
                            return;
                        }
                        else
                        {
                            var rebootChoice = MessageBox.Show(string.Format("Storing program settings successful. Reboot of RTC6eth necessary.\r\n\r\nReboot card now?"), "Storing program successful", MessageBoxButton.YesNo, MessageBoxImage.Question);
                            if (rebootChoice == MessageBoxResult.Yes)
                            {
                                // Unless DHCP is forced, the stored static address becomes
                                // ActiveCardIp_ before the reboot.
                                if(!RTC6ethCardInfo_.ForceDhcp_)
                                    ActiveCardIp_ = RTC6ethCardInfo_.StaticIp_;
                                state_ = State.RebootCard;
                                return;
                            }
                            else
                            {
                                state_ = State.Idle;
                                return;
                            }
                        }
                    }

                case State.RebootCard:
                    {
                        // eth_full_reset receives the card number explicitly. After the display
                        // loop the selection is dropped, and the next call empties the search
                        // results, so the card must be found again after it comes back.
                        ShowProgressRequested?.Invoke(this, new ProgressInfo(10, "Selecting card...", false, false, true));

                        uint ret = RTC6Wrap.select_rtc(ActiveCardNo_);
                        RTC6Wrap.get_last_error();
                        if (ret != ActiveCardNo_)
                        {
                            MessageBox.Show(string.Format("Rebooting card failed. Could not acquire card."), "Rebooting card failed", MessageBoxButton.OK, MessageBoxImage.Error);
                            state_ = State.Idle;
                            return;
                        }

                        ShowProgressRequested?.Invoke(this, new ProgressInfo(2, "Rebooting card...", false, true, true));
                        ret = RTC6Wrap.eth_full_reset(ActiveCardNo_);
                        if (ret != 0)
                        {
                            MessageBox.Show(string.Format("Rebooting card failed. eth_full_reset returned error {0:X}.", ret), "Rebooting card failed", MessageBoxButton.OK, MessageBoxImage.Error);
                            state_ = State.Idle;
                            return;
                        }

                        // this function takes a long time to execute so we fill the progress bar
                        for (int i = 3; i < 100; ++i)
                        {
                            ShowProgressRequested?.Invoke(this, new ProgressInfo(i, "Rebooting card...", false, false, true));
                            System.Threading.Thread.Sleep(5); // 0.5s total
                        }
                        ShowProgressRequested?.Invoke(this, new ProgressInfo(0, "Idle", true, false, false));

                        SelectRtc6EthRequested?.Invoke(this, 0);
                        state_ = State.ClearEthCards;
                        break;
                    }
            }
        }


        /// <summary>
        /// OK asks the application to shut down with true, while Cancel does nothing more. Both
        /// choices leave the machine in Idle.
        /// </summary>
        void shutDownPrompt(string additionalText)
        {
            if (MessageBox.Show(additionalText + "\r\n\r\nDo not click OK unless you have saved your work first.\r\nAny unsaved work will be lost!\r\n\r\nContinue?", "Do you want to reboot the PC now?",
                           MessageBoxButton.OKCancel, MessageBoxImage.Exclamation) == MessageBoxResult.OK)
            { 
                ApplicationShutDownRequested?.Invoke(this, true);                
            }
            state_ = State.Idle;
        }

        /// <summary>
        /// The tick only raises the search flag, so a search that is still pending is not queued
        /// twice.
        /// </summary>
        void searchTimer_Tick(object sender, EventArgs e)
        {
            Search();
        }

        /// <summary>
        /// Search for ethernet cards in the network.
        /// </summary>
        private void SearchEthCards()
        {
            // n is the number of cards the library found. They are then read one by one with
            // search numbers 1..n.
            int n = 0;

            // Broadcast mode searches the subnet given by address and mask. Any other mode scans
            // an inclusive start-to-end address range.
            if (NetworkSettings_.SearchType_ == NetworkSettings.SearchType.Broadcast)
            {
                n = (int)RTC6Wrap.eth_search_cards(NetworkSettings_.SearchIp_, NetworkSettings_.SearchNm_);
            }
            else
            {
                n = (int)RTC6Wrap.eth_search_cards_range(NetworkSettings_.SearchIpStart_, NetworkSettings_.SearchIpEnd_);
            }

            uint[] n_eth_get_card_info_search_out = new uint[16];
            List<uint> foundCardIps = new List<uint>();

            // backup the current card info, if remote interface is active
            RTC6ethCardInfo acquiredCardInfoBackup = new RTC6ethCardInfo();

            // The acquired card's entry holds values read at selection that the search does not
            // supply, such as the BIOS and FPGA versions and the remote status. That entry is kept
            // and added back instead of being rebuilt. If no such entry exists, an empty object
            // stands in.
            if (RTC6ethCardInfoSearch.ContainsKey(AcquiredCardIp_))
                acquiredCardInfoBackup = RTC6ethCardInfoSearch[AcquiredCardIp_];

            // The map is rebuilt from scratch, so cards not found this time disappear. Add throws
            // if the search reports the same IP twice.
            RTC6ethCardInfoSearch.Clear();
            for (uint card_num = 1; card_num <= n; card_num++)
            {
                RTC6Wrap.eth_get_card_info_search(card_num, n_eth_get_card_info_search_out);

                // The search info has the same word layout as eth_get_card_info in SelectEthCard.
                // On top of that, word 2 holds the IP and word 14 the remote status.
                uint ip = n_eth_get_card_info_search_out[2];
                foundCardIps.Add(ip);

                if (ip != AcquiredCardIp_)
                {
                    RTC6ethCardInfo rci = new RTC6ethCardInfo();

                    rci.SerialNumber = n_eth_get_card_info_search_out[1];
                    // Version fields are not part of the search results and stay 0 until the card
                    // is selected.
                    rci.BiosVersion_ = 0;
                    rci.FpgaVersion_ = 0;
                    rci.FpgaSubVersion_ = 0;
                    rci.DspVersion_ = 0;
                    rci.Options_ = 0;

                    rci.Ip_ = ip;
                    rci.EthVersion_ = n_eth_get_card_info_search_out[0];
                    rci.StaticIp_ = n_eth_get_card_info_search_out[8];
                    rci.StaticNm_ = n_eth_get_card_info_search_out[9];
                    rci.StaticGw_ = n_eth_get_card_info_search_out[10];
                    rci.UdpSearchPort_ = n_eth_get_card_info_search_out[11];
                    rci.UdpExclPort_ = n_eth_get_card_info_search_out[12];
                    rci.TcpPort_ = n_eth_get_card_info_search_out[13];
                    rci.MAC_ = HelperFunctions.mac2str(n_eth_get_card_info_search_out[3], n_eth_get_card_info_search_out[4]);
                    rci.ForceDhcp_ = n_eth_get_card_info_search_out[7] != 0;
                    rci.IsAcquired_ = n_eth_get_card_info_search_out[5] != 0;
                    rci.MasterIp_ = n_eth_get_card_info_search_out[6];

                    // Below this Ethernet version, word 14 is ignored and the status stays
                    // Unknown. SelectEthCard later resolves it with a UDP probe.
                    if (rci.EthVersion_ >= 0x010A0000) // remote interface supported
                    {
                        rci.RemoteIfStatus_ = n_eth_get_card_info_search_out[14].ToRemoteIfStatus();
                    }
                    else
                    {
                        rci.RemoteIfStatus_ = RemoteInterfaceStatus.Unknown;
                    }

                    RTC6ethCardInfoSearch.Add(ip, rci);
                }
                else // acquired card, keep its backed up info
                {
                    RTC6ethCardInfoSearch.Add(ip, acquiredCardInfoBackup);
                }
            }

            // The IP list includes the acquired card, in the order the library returned the cards.
            EthCardsFound?.Invoke(this, foundCardIps);
        }

        /// <summary>
        /// This empties the results and reports an empty list to EthCardsFound.
        /// </summary>
        private void ClearEthCards()
        {
            List<uint> foundCardIps = new List<uint>();
            RTC6ethCardInfoSearch.Clear();

            EthCardsFound?.Invoke(this, foundCardIps);
        }

        /// <summary>
        /// Remote interface
        /// convert byte array into uint array
        /// </summary>
        /// <param name="arr"></param>
        /// <returns></returns>
        private uint[] ToUintArray(byte[] arr)
        {
            // The bytes are reinterpreted as 32-bit words in the machine's byte order; for
            // example, 24 bytes give 6 words. The byte count must be a multiple of 4, because
            // BlockCopy copies all arr.Length bytes into a buffer of only arr.Length/4 words.
            uint[] data = new uint[arr.Length / 4];
            System.Buffer.BlockCopy(arr, 0, data, 0, arr.Length);
            return data;
        }

        /// <summary>
        /// Remote interface
        /// Create encapsulation for data payload and convert to byte array
        /// </summary>
        /// <param name="payload"></param>
        /// <returns></returns>
        private byte[] CreateTelegram(uint[] payload)
        {
            // The header is five words: payload length in bytes, protocol version, sequence
            // number, command type and raw format. For a one-word payload the header is {4,
            // 0x01000000, seq, 0, 1}, and the whole telegram is 24 bytes.
            uint[] tgmHeader = new uint[] { (uint)(payload.Length * 4), REMOTE_TGM_VERSION, remoteSeqnum++, REMOTE_TGM_TYPE_COMMAND, REMOTE_TGM_FORMAT_RAW };

            byte[] data = new byte[tgmHeader.Length * 4 + payload.Length * 4];

            System.Buffer.BlockCopy(tgmHeader, 0, data, 0, tgmHeader.Length * 4);
            System.Buffer.BlockCopy(payload, 0, data, tgmHeader.Length * 4, payload.Length * 4);

            return data;
        }


        /// <summary>
        /// Remote interface
        /// Send data packet and receive response packet with timeout of 100ms
        /// Returns response packet as byte array
        /// </summary>
        private uint[] SendRecv(uint cardIp, byte[] payload, bool answerRequired = true)
        {
            IPAddress server = new IPAddress(cardIp);

            // The socket binds locally to the same port it talks to. It is disposed after each
            // exchange, so the next call can bind that port again.
            using (var client = new UdpClient(REMOTE_IF_PORT))
            {
                client.Client.ReceiveTimeout = 100;
                // Connect fixes the remote end point, so Send needs no address and the socket
                // accepts only datagrams from the card.
                client.Connect(server, REMOTE_IF_PORT);
                client.Send(payload, payload.Length);

                if (answerRequired)
                {
                    System.Net.IPEndPoint ep = new System.Net.IPEndPoint(server, REMOTE_IF_PORT);
                    // this will throw a timeout exception if nothing is received during ReceiveTimeout
                    return ToUintArray(client.Receive(ref ep));
                }
            }
            // This is reached only when no answer is wanted, and it returns an empty array.
            return new uint[0];
        }

        /// <summary>
        /// Remote interface
        /// Send data packet and receive response packet with timeout of 100ms
        /// Returns response packet as byte array
        /// </summary>
        private uint[] SendRecv(uint cardIp, uint[] payload, bool answerRequired = true)
        {
            // This raw variant adds no telegram header. It copies the words into bytes in machine
            // byte order and forwards them.
            byte[] tgm = new byte[payload.Length * 4];
            System.Buffer.BlockCopy(payload, 0, tgm, 0, tgm.Length);

            return SendRecv(cardIp, tgm, answerRequired);
        }


        /// <summary>
        /// Remote interface
        /// Send encapsulated command and receive encapsulated response
        /// Returns response packet as uint array
        /// </summary>
        private uint[] SendRecvTelegram(uint cardIp, uint[] payload, bool answerRequired = true)
        {
            // send Remote Interface Heartbeat telegram to check supported protocol version
            var retVal = SendRecv(cardIp, CreateTelegram(new uint[] { 0x12345678 }));
            // The heartbeat always waits for an answer, so a silent card throws here whatever
            // answerRequired says. The sixth word of the answer, the first after its five-word
            // header, plus one becomes the command's sequence number. The result is the words
            // after the header, with word 0 divided by 4 as the count; for example, 12 gives three
            // words.
            remoteSeqnum = retVal[5] + 1; // Increment seqnum from answer telegram

            // send command and receive answer
            retVal = SendRecv(cardIp, CreateTelegram(payload), answerRequired);

            // extract payload: Skip TGM Header and take as many as needed
            return retVal.Skip(5).Take((int)retVal[0] / 4).ToArray();
        }

        /// <summary>
        /// Remote Interface
        /// Check over UDP if remote interface is active
        /// </summary>
        /// <param name="cardIp"></param>
        /// <returns></returns>
        private bool CheckIfEthCardIsRemote(uint cardIp)
        {
            // Any exception counts as not remote, including the 100 ms receive timeout. A valid
            // answer has 0 in payload word 0 and the echoed command code in word 1.
            try
            {
                var result = SendRecvTelegram(cardIp, new uint[] { REMOTE_CMD_GET_HEX_VERSION });
                return result[0] == 0 && result[1] == REMOTE_CMD_GET_HEX_VERSION;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// This runs on a worker thread started by EnableRemoteInterface and sets state_ on every
        /// path, which ends the caller's polling loop. The order matters: errors are cleared first
        /// so the later get_error check sees only errors from these steps, and both checks come
        /// before store_program(3).
        /// </summary>
        private void StoreProgram()
        {
            // reset_error makes sure that there are no pending errors in the library
            RTC6Wrap.reset_error(uint.MaxValue);
            // Pass old timeout values, we do not know yet if remote interface is available
            RTC6Wrap.eth_set_com_timeouts_auto(0.75, 2000, 1.3, 1);
            // Minimal correction file
            uint success = RTC6Wrap.load_correction_file(null, 1, 2);
            // Each failure goes through ExitStoreProgram, which shows the message and leaves the
            // machine in Idle. The remote status kept here is not changed.
            if (success != 0)
            {
                ExitStoreProgram($"Not enabled, load_correction_file failed with error code: {success}");
                return;
            }

            // Temporarily enable Remote mode, disable auto set com timeouts and set timeout to 1 ms (rounded up to 10ms)
            RTC6Wrap.eth_boot_dcmd();
            RTC6Wrap.eth_set_remote_tgm_format(REMOTE_TGM_FORMAT_RAW);
            RTC6Wrap.eth_boot_dcmd();
            RTC6Wrap.eth_boot_timeout(1);

            // If something went wrong we may have not received an answer => Error in Library
            uint error = RTC6Wrap.get_error();
            uint eth_error = RTC6Wrap.eth_get_error();
            if (error != 0 || eth_error != 0)
            {
                ExitStoreProgram($"Not enabled, get_error: {error} | eth_get_error: {eth_error}");
                return;
            }

            // continue: card shall continue with normal boot procedure after reset
            RTC6Wrap.set_eth_boot_control(0);

            // store program for reboot
            success = RTC6Wrap.store_program(3);
            if (success != 0)
            {
                ExitStoreProgram($"Not enabled, store_program failed with error code: {success}");
                return;
            }

            // wait: card shall reload firmware and wait for Host to request firmware, so we can exit Remote
            RTC6Wrap.set_eth_boot_control(1);

            // Ask to reboot
            var enableChoice = MessageBox.Show("Enable Remote Interface successful. Reboot of RTC6eth necessary.\r\n\r\nReboot card now?", "Enable Remote Interface", MessageBoxButton.YesNo, MessageBoxImage.Question);
            // Yes sends the machine to RebootCard. RemoteIfStatus_ and the search entry are not
            // updated here, so the card's remote status is read again by a later search.
            if (enableChoice == MessageBoxResult.Yes)
            {
                state_ = State.RebootCard;
                return;
            }
            state_ = State.Idle;
        }

        /// <summary>
        /// This shows the reason and returns the machine to Idle, which ends the polling loop in
        /// EnableRemoteInterface.
        /// </summary>
        private void ExitStoreProgram(string message)
        {
            MessageBox.Show(message, "Enable Remote Interface");
            state_ = State.Idle;
        }
    }
}
