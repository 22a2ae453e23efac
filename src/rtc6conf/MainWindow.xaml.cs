/*
 * Keeps a tree of found cards, three settings panels and a status bar in step with an RTC6FSM
 * instance. The constructor reads the network search settings from rtc6conf.ini in the current
 * directory, builds the RTC6FSM from them, subscribes to its events and starts a BackgroundWorker
 * that calls its process() every 10 ms. Tree selections and panel buttons are passed on as calls
 * to the RTC6FSM. Its events come back through handlers that run their UI work on the dispatcher
 * thread. On closing, the same search settings are written back to the INI file.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Diagnostics;
using System.IO.Ports;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.ComponentModel;
using System.Threading;
using IniFileParser;
using System.IO;

namespace rtc6conf
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Read once from the entry assembly. It is used both for the window title and for the
        /// "version" key written on closing.
        /// </summary>
        string VersionString = System.Reflection.Assembly.GetEntryAssembly().GetName().Version.ToString();
        RtcTree RtcTree_;
        NetworkSettingsPanel NetworkSettingsPanel_;
        /// <summary>
        /// This single object is handed to both RTC6FSM and NetworkSettingsPanel, and
        /// MainWindow_Closing saves the INI from it, so the file gets whatever values it holds at
        /// close time.
        /// </summary>
        NetworkSettings NetworkSettings_;
        RTC6FSM RTC6Fsm_;
        RTC6eSettings RTC6eSettings_;
        RTC6eSettingsPanel RTC6eSettingsPanel_;
        RTC6ethSettings RTC6ethSettings_;
        RTC6ethSettingsPanel RTC6ethSettingsPanel_;
        /// <summary>
        /// Runs the RTC6FSM polling loop in back_DoWork for the lifetime of the window.
        /// </summary>
        BackgroundWorker back;
        TextBlock StatusText;
        ProgressBar StatusProgress;
 

        /// <summary>
        /// Any failure in the write is reduced to a message box; e.Cancel is never set, so the
        /// window still closes.
        /// </summary>
        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                // store network settings in INI-File
                var currentDir = Directory.GetCurrentDirectory();
                // The current working directory, not the executable's folder, is used both here
                // and in the constructor. Settings only come back if the program is started from
                // the same directory.
                var iniPath = Path.Combine(currentDir, @"rtc6conf.ini");
                IniFile ini = new IniFile(iniPath);

                ini.IniWriteValue("general", "version", VersionString);
                ini.IniWriteValue("network settings", "search_enabled", Convert.ToString(NetworkSettings_.SearchEna_));
                ini.IniWriteValue("network settings", "search_type", Convert.ToString(NetworkSettings_.SearchType_));
                // Addresses are kept as uint and stored as text through ip2str; the constructor
                // turns them back with str2ip.
                ini.IniWriteValue("network settings", "search_ip", HelperFunctions.ip2str(NetworkSettings_.SearchIp_));
                ini.IniWriteValue("network settings", "search_nm", HelperFunctions.ip2str(NetworkSettings_.SearchNm_));
                ini.IniWriteValue("network settings", "search_range_start", HelperFunctions.ip2str(NetworkSettings_.SearchIpStart_));
                ini.IniWriteValue("network settings", "search_range_end", HelperFunctions.ip2str(NetworkSettings_.SearchIpEnd_));
                ini.IniWriteValue("network settings", "search_interval", Convert.ToString(NetworkSettings_.SearchInterval_));
            }
            catch
            {
                MessageBox.Show("Error writing INI-File", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }


        }

        public MainWindow()
        {
            this.InitializeComponent();
            // The handler is attached through Application.Current.MainWindow, not through this
            // window's own Closing event.
            Application.Current.MainWindow.Closing += new CancelEventHandler(MainWindow_Closing);

            Title = "RTC6conf v" + VersionString;

            // Initalize TreeView
            RtcTree_ = new RtcTree();
            RtcTree_.Rtc6eSelectedEvent += RtcTree_Rtc6eSelectedEvent;
            RtcTree_.Rtc6eUnselectedEvent += RtcTree_Rtc6eUnselectedEvent;
            RtcTree_.NetworkSettingsSelectedChangedEvent += RtcTree_NetworkSettingsSelectedChangedEvent;
            RtcTree_.Rtc6ethSelectedEvent += RtcTree_Rtc6ethSelectedEvent;
            RtcTree_.Rtc6ethUnselectedEvent += RtcTree_Rtc6ethUnselectedEvent;
            RtcTree_.Margin = new Thickness(10.0, 20.0, 10.0, 30.0);

            MainGrid.Children.Add(RtcTree_);
            Grid.SetRow(RtcTree_, 0);
            Grid.SetColumn(RtcTree_, 0);
            // Show() creates the PCIe and Ethernet branch nodes, so it must run before the RTC6FSM
            // can report cards through SetPCIeCardEntries or SetEthCardEntries.
            RtcTree_.Show();

            // Initalize settings panels
            Grid panelGrid = new Grid();
            // All three settings panels are built on this one grid and show or hide themselves
            // within it as tree nodes are selected.
            groupBox.Content = panelGrid;

            // Initalize RTC6 Ethernet FSM 
            uint ip = 0;
            uint nm = 0;
            uint ip_start = 0;
            uint ip_end = 0;
            uint interval = 0;

            bool searchEna = false;
            NetworkSettings.SearchType type = NetworkSettings.SearchType.Broadcast;

            // Every key is read in one try block, so the first exception leaves that key and all
            // later ones at the defaults above, while earlier keys keep what was read. For
            // example, a search_enabled value that bool.Parse rejects leaves search off, addresses
            // 0 and interval 0.
            try
            {
                var currentDir = Directory.GetCurrentDirectory();
                var iniPath = Path.Combine(currentDir, @"rtc6conf.ini");
                IniFile ini = new IniFile(iniPath);
                searchEna = bool.Parse(ini.IniReadValue("network settings", "search_enabled"));
                // Enum.TryParse does not throw. On failure it sets type to the enum's zero value
                // instead of keeping Broadcast.
                Enum.TryParse(ini.IniReadValue("network settings", "search_type"), out type);
                ip = HelperFunctions.str2ip(ini.IniReadValue("network settings", "search_ip"));
                nm = HelperFunctions.str2ip(ini.IniReadValue("network settings", "search_nm"));
                ip_start = HelperFunctions.str2ip(ini.IniReadValue("network settings", "search_range_start"));
                ip_end = HelperFunctions.str2ip(ini.IniReadValue("network settings", "search_range_end"));
                interval = UInt32.Parse(ini.IniReadValue("network settings", "search_interval"));
            }
            catch
            {

            }
            // An interval outside the allowed range is replaced by 1000. That includes the 0 left
            // by a failed read, unless SearchIntervalMin is 0.
            if (interval < NetworkSettings.SearchIntervalMin || interval > NetworkSettings.SearchIntervalMax)
            {
                interval = 1000;
            }

            NetworkSettings_ = new NetworkSettings(searchEna, type, ip, nm, ip_start, ip_end, 63749, 63750, 63750, interval);
            RTC6Fsm_ = new RTC6FSM(NetworkSettings_);
            // Each of these events may be raised from process() on the worker thread. That is why
            // most handlers below wrap their UI work in Dispatcher.Invoke.
            RTC6Fsm_.PCIeCardsFound += Rtc6Fsm_PCIeCardsFound;
            RTC6Fsm_.EthCardsFound += Rtc6Fsm_EthCardsFound;
            RTC6Fsm_.ApplicationShutDownRequested += Rtc6Fsm_ShutDownRequested;
            RTC6Fsm_.DeactivateRtc6ethInputElementsRequested += Rtc6Fsm_DeactivateRtc6ethInputElementsRequested;
            RTC6Fsm_.ActivateRemoteIfInputElementsRequested += Rtc6Fsm_ActivateRemoteIfInputElementsRequested;
            RTC6Fsm_.UpdateRtc6eCardInfoRequested += Rtc6Fsm_UpdateRtc6eCardInfoRequested;
            RTC6Fsm_.UpdateRtc6ethCardInfoRequested += Rtc6Fsm_UpdateRtc6ethCardInfoRequested;
            RTC6Fsm_.SelectRtc6EthRequested += RTC6Fsm_SelectRtc6EthRequested;
            RTC6Fsm_.ShowProgressRequested += RTC6Fsm_ShowProgress;
            RTC6Fsm_.ShowEnableRifWindowRequested += RTC6Fsm_ShowEnableRifWindow;



            // initalize RTC6e settings panel 
            RTC6eSettings_ = new RTC6eSettings();
            RTC6eSettingsPanel_ = new RTC6eSettingsPanel(panelGrid, RTC6eSettings_);
            // The same two handlers serve both the RTC6e and RTC6eth panels and pass nothing about
            // which panel asked.
            RTC6eSettingsPanel_.UpgradeOptionsRequested += SettingsPanel_UpgradeOptionsRequested;
            RTC6eSettingsPanel_.FlashBIOSRequested += SettingsPanel_FlashBIOSRequested;

            // initalize network settings panel 
            NetworkSettingsPanel_ = new NetworkSettingsPanel(panelGrid, NetworkSettings_);
            NetworkSettingsPanel_.NetworkSettingsChangedEvent += NetworkSettingsPanel_NetworkSettingsChanged;
            NetworkSettingsPanel_.SearchEnabledCheckChangedEvent += NetworkSettingsPanel_SearchEnabledCheckChanged;
            NetworkSettingsPanel_.SearchOneTimeEvent += NetworkSettingsPanel_SearchOneTime;

            // Initalize rtc6eth panel
            RTC6ethSettings_ = new RTC6ethSettings();
            RTC6ethSettingsPanel_ = new RTC6ethSettingsPanel(panelGrid, RTC6ethSettings_);
            RTC6ethSettingsPanel_.UpgradeOptionsRequested += SettingsPanel_UpgradeOptionsRequested;
            RTC6ethSettingsPanel_.FlashBIOSRequested += SettingsPanel_FlashBIOSRequested;
            RTC6ethSettingsPanel_.EraseProgramRequested += RTC6ethSettingsPanel_EraseProgramRequested;
            RTC6ethSettingsPanel_.ToggleRemoteInterfaceRequested += RTC6ethSettingsPanel_ToggleRemoteInterfaceRequested;
            RTC6ethSettingsPanel_.RebootCardRequested += RTC6ethSettingsPanel_RebootCardRequested;
            RTC6ethSettingsPanel_.StoreNetworkSettingsRequested += RTC6ethSettingsPanel_StoreNetworkSettingsRequested;
            RTC6ethSettingsPanel_.RTC6ethSettingsChanged += RTC6ethSettingsPanel_RTC6ethNetworkSettingsChanged;

            // Set status bar
            sbar.HorizontalAlignment = HorizontalAlignment.Right;
            sbar.Margin = new Thickness(0, 0, 0, 3);
            sbar.Items.Clear();
            sbar.Background = Brushes.White;
            sbar.BorderBrush = Brushes.Black;

            StatusText = new TextBlock();
            StatusText.Margin = new Thickness(10, 0, 5, 0);
            StatusText.Text = "Idle";
            sbar.Items.Add(StatusText);

            Separator sep = new Separator();
            sep.Margin = new Thickness(0.0, 5.0, 0.0, 5.0);
            sbar.Items.Add(sep);

            StatusProgress = new ProgressBar();
            StatusProgress.Value = 0.0;
            StatusProgress.Width = 100.0;
            StatusProgress.Height = 14.0;
            StatusProgress.Margin = new Thickness(10, 0, 10, 0);
            sbar.Items.Add(StatusProgress);

            // start backgroundworker for FSM
            back = new BackgroundWorker();
            back.WorkerSupportsCancellation = true;
            back.DoWork += back_DoWork;
            back.RunWorkerCompleted += back_RunWorkerCompleted;
            back.RunWorkerAsync();

            // Automatically search if this was saved in the INI-File
            if (searchEna)
            {
                // Called after the worker is running, so a search saved as enabled starts without
                // user action.
                RTC6Fsm_.EnableSearch();
            }
        }

        /// <summary>
        /// Dispatcher.Invoke blocks the calling thread until the tree selection is done. An address
        /// of 0 selects the Network Settings node.
        /// </summary>
        private void RTC6Fsm_SelectRtc6EthRequested(object sender, uint e)
        {
            this.Dispatcher.Invoke(() =>
            {
                RtcTree_.SelectNodeInEthTree(e);
            });
        }

        private void SettingsPanel_UpgradeOptionsRequested(object sender, bool e)
        {
            RTC6Fsm_.UpgradeOptions();
        }

        private void SettingsPanel_FlashBIOSRequested(object sender, bool e)
        {
            RTC6Fsm_.FlashBIOS();
        }

        private void RTC6ethSettingsPanel_EraseProgramRequested(object sender, bool e)
        {
            RTC6Fsm_.EraseProgram();
        }

        private void RTC6ethSettingsPanel_ToggleRemoteInterfaceRequested(object sender, bool e)
        {
            RTC6Fsm_.ToggleRemoteInterface();
        }

        private void RTC6ethSettingsPanel_StoreNetworkSettingsRequested(object sender, bool e)
        {
            RTC6Fsm_.StoreNetworkSettings();
        }

        private void RTC6ethSettingsPanel_RebootCardRequested(object sender, bool e)
        {
            RTC6Fsm_.RebootCard();
        }

        private void RTC6ethSettingsPanel_RTC6ethNetworkSettingsChanged(object sender, RTC6ethSettings e)
        {
            // The six values are written straight into the card-info object held by RTC6FSM, not
            // passed through a method. Any later RTC6FSM action sees them there.
            RTC6Fsm_.RTC6ethCardInfo_.StaticIp_ = e.StaticIp_;
            RTC6Fsm_.RTC6ethCardInfo_.StaticNm_ = e.StaticNm_;
            RTC6Fsm_.RTC6ethCardInfo_.StaticGw_ = e.StaticGw_;
            RTC6Fsm_.RTC6ethCardInfo_.UdpSearchPort_ = e.UdpSearchPort_;
            RTC6Fsm_.RTC6ethCardInfo_.UdpExclPort_ = e.UdpExclPort_;
            RTC6Fsm_.RTC6ethCardInfo_.TcpPort_ = e.TcpPort_;

        }

        private void NetworkSettingsPanel_NetworkSettingsChanged(object sender, NetworkSettings e)
        {
            RTC6Fsm_.SetNetworkSettings(e);
        }



        private void Rtc6Fsm_DebugOutput(object sender, string e)
        {

        }


        /// <summary>
        /// When e is true, the Windows shutdown command is started with /s after a /t delay of 10
        /// seconds, before the application itself exits.
        /// </summary>
        private void Rtc6Fsm_ShutDownRequested(object sender, bool e)
        {

            if (e)
            {
                var psi = new ProcessStartInfo("shutdown", "/s /t 10 /d p:1:1");
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                Process.Start(psi);
            }

            // Application.Current.Shutdown must run on the UI thread, and this handler can be
            // called from the worker thread.
            this.Dispatcher.Invoke(() =>
            {
                Application.Current.Shutdown();
            });
        }

        private delegate void UpdateUIDelegate(TextBox thTextBox, string txt);

        private void UpdateDebugTbxUI(TextBox tbx, string txt)
        {
            tbx.AppendText(txt);
            tbx.ScrollToEnd();
        }

        private void RtcTree_NetworkSettingsSelectedChangedEvent(object sender, bool e)
        {
            if (e)
            {
                NetworkSettingsPanel_.Show();
            }
            else
            {
                NetworkSettingsPanel_.Hide();
            }
        }

        private void RtcTree_Rtc6ethSelectedEvent(object sender, uint e)
        {
            // The panel is shown with the card info RTC6FSM holds at that moment, before it is
            // told which card was selected. Newer info arrives later through
            // Rtc6Fsm_UpdateRtc6ethCardInfoRequested.
            RTC6ethSettingsPanel_.Show(RTC6Fsm_.RTC6ethCardInfo_);
            RTC6Fsm_.SelectEthCard(e);
        }

        private void RtcTree_Rtc6ethUnselectedEvent(object sender, uint e)
        {
            RTC6ethSettingsPanel_.Hide();
            RTC6Fsm_.UnselectEthCard(e);
        }

        private void RtcTree_Rtc6eSelectedEvent(object sender, uint e)
        {
            RTC6eSettingsPanel_.Show(RTC6Fsm_.RTC6eCardInfo_);
            RTC6Fsm_.SelectPCIeCard(e);
        }

        private void RtcTree_Rtc6eUnselectedEvent(object sender, uint e)
        {
            RTC6eSettingsPanel_.Hide();
            RTC6Fsm_.UnselectPCIeCard(e);
        }

        /// <summary>
        /// The event argument is not used; the panel is refreshed from RTC6FSM's own RTC6eCardInfo_
        /// field.
        /// </summary>
        private void Rtc6Fsm_UpdateRtc6eCardInfoRequested(object sender, RTC6eCardInfo e)
        {
            this.Dispatcher.Invoke(() =>
            {
                RTC6eSettingsPanel_.Update(RTC6Fsm_.RTC6eCardInfo_);
            });
        }
        private void Rtc6Fsm_DeactivateRtc6ethInputElementsRequested(object sender, bool dummy)
        {
            this.Dispatcher.Invoke(() =>
            {
                RTC6ethSettingsPanel_.DeactivateInputElements();
            });
        }

        private void Rtc6Fsm_ActivateRemoteIfInputElementsRequested(object sender, bool dummy)
        {
            this.Dispatcher.Invoke(() =>
            {
                RTC6ethSettingsPanel_.ActivateRemoteInputElements();
            });
        }
        private void Rtc6Fsm_UpdateRtc6ethCardInfoRequested(object sender, RTC6ethCardInfo e)
        {
            this.Dispatcher.Invoke(() =>
            {
                RTC6ethSettingsPanel_.Update(RTC6Fsm_.RTC6ethCardInfo_);

            });
        }

        /// <summary>
        /// Runs on the UI thread. SetEthCardEntries sorts e in place, so the caller's list comes
        /// back reordered.
        /// </summary>
        private void Rtc6Fsm_EthCardsFound(object sender, List<uint> e)
        {
            this.Dispatcher.Invoke(() =>
            {
                RtcTree_.SetEthCardEntries(e);
            });
        }

        private void Rtc6Fsm_PCIeCardsFound(object sender, uint e)
        {
            this.Dispatcher.Invoke(() =>
            {
                RtcTree_.SetPCIeCardEntries(e);
            });

            // Decides which branch opens. For example, a count of 2 adds "RTC6e #1" and "RTC6e #2"
            // and expands the PCIe branch, while a count of 0 expands the Ethernet branch.
            if (e > 0)
            {
                this.Dispatcher.Invoke(() =>
                {
                    RtcTree_.ExpandPCIeSubtree();
                });
            }
            else
            {
                this.Dispatcher.Invoke(() =>
                {
                    RtcTree_.ExpandEthSubtree();
                });
            }
        }



        private void NetworkSettingsPanel_SearchEnabledCheckChanged(object sender, bool e)
        {
            if (e)
            {
                RTC6Fsm_.EnableSearch();
            }
            else
            {
                RTC6Fsm_.DisableSearch();
            }
        }

        private void NetworkSettingsPanel_SearchOneTime(object sender, bool e)
        {
            RTC6Fsm_.Search();
        }

        /// <summary>
        /// Any exception from the marshalled update, including one thrown by the UI code inside it,
        /// is discarded and never reaches RTC6FSM.
        /// </summary>
        private void RTC6Fsm_ShowProgress(object sender, RTC6FSM.ProgressInfo e)
        {
            try
            {
                this.Dispatcher.Invoke(() =>
                {
                    StatusText.Text = e._text;
                    StatusProgress.Value = e._value;

                    // While a report is not finished the cursor shows Wait. It switches back to
                    // Arrow only on a report with _finished set.
                    if (e._finished == true)
                    {
                        this.Cursor = Cursors.Arrow;
                    }
                    else
                    {
                        this.Cursor = Cursors.Wait;
                    }

                    // The window is locked only by an unfinished report with _disableMainWindow,
                    // and only a finished report unlocks it. Reports in between leave IsEnabled
                    // unchanged.
                    if (e._finished == true)
                    {
                        this.IsEnabled = true;
                    }
                    else
                    {
                        if (e._disableMainWindow == true)
                        {
                            this.IsEnabled = false;
                        }
                    }

                    StatusProgress.IsIndeterminate = e._isIndeterminate;
                });
            }
            catch
            {

            }
        }



        /// <summary>
        /// Polls RTC6FSM about every 10 ms on the worker thread and leaves only when
        /// CancellationPending is set, which requires WorkerSupportsCancellation.
        /// </summary>
        private void back_DoWork(object sender, DoWorkEventArgs e)
        {
            while (true)
            {
                if (back.CancellationPending == true)
                {
                    e.Cancel = true;
                    return;
                }
                else
                {
                    RTC6Fsm_.process();
                    Thread.Sleep(10);
                }
            }
        }

        private void back_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
            }
        }

        /// <summary>
        /// The dialog is opened inside Dispatcher.Invoke, so the thread that raised the event waits
        /// until the user closes it.
        /// </summary>
        private void RTC6Fsm_ShowEnableRifWindow(object sender, bool e)
        {
            this.Dispatcher.Invoke(() =>
            {
                EnableRifWindow ERW = new EnableRifWindow();
                ERW.Owner = this;
                // ShowDialog returns true only when the dialog sets DialogResult to true. A
                // cancelled or closed dialog leaves the remote interface as it is.
                if (ERW.ShowDialog() == true)
                {
                    RTC6Fsm_.EnableRemoteInterface(ERW.EnableTemp);
                }
            });
        }
    }



}
