/*
 * Builds the network settings form into a host Grid supplied by the caller and keeps a shared
 * NetworkSettings object in step with it. Show creates two group boxes of labels and input boxes,
 * seeds each control from the settings and hooks its change handlers, while Hide empties the grid
 * again, so the two calls must alternate. Each edit copies the control values back into the same
 * settings object and raises NetworkSettingsChangedEvent with it. The two IP boxes serve both
 * search types, so switching type stores the old type's pair and reloads the new one.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace rtc6conf
{
    /// <summary>
    /// The panel object itself is not added to any grid; every control it creates goes into the
    /// Grid passed to the constructor.
    /// </summary>
    class NetworkSettingsPanel : UIElement
    {
        /// <summary>
        /// Held by reference and shared with the caller, so each edit lands in the caller's object
        /// directly, before any event fires.
        /// </summary>
        public NetworkSettings NetworkSettings_ = null;

        Grid Grid_ = null;
        CheckBox chkbxSearchEna = null;
        ComboBox combxSearchType = null;
        /// <summary>
        /// Shared by both search types: holds the search IP in Broadcast mode or the range start in
        /// IP Scan mode, and txtbxSearchIp1 likewise holds the netmask or the range end.
        /// </summary>
        IpTextBox txtbxSearchIp0 = null;
        IpTextBox txtbxSearchIp1 = null;
        /// <summary>
        /// This combo and the button below occupy the same cell (row 2, column 2); one is hidden
        /// while the other shows, switched by the button click and the combo's selection.
        /// </summary>
        ComboBox combxNicIpSettings = null;
        Button btnGetNicIpSettings = null;
        CheckedTextBox txtbxUdpSearchPort = null;
        CheckedTextBox txtbxUdpExclPort = null;
        CheckedTextBox txtbxTcpPort = null;
        CheckedTextBox txtbxSearchInterval = null;
        ToolTip ttEnableSearch = null;
        ToolTip ttGetNicIpSettings = null;
        Label lblSearchParam0 = null;
        Label lblSearchParam1 = null;

        /// <summary>
        /// Raised with the new checkbox state when continuous search is toggled.
        /// </summary>
        public event EventHandler<Boolean> SearchEnabledCheckChangedEvent;
        /// <summary>
        /// Raised with true on each right-button release over the checkbox.
        /// </summary>
        public event EventHandler<Boolean> SearchOneTimeEvent;
        /// <summary>
        /// Raised with the shared settings object after a value edit or a search type change.
        /// </summary>
        public event EventHandler<NetworkSettings> NetworkSettingsChangedEvent;

        /// <summary>
        /// Only stores references; no controls exist until Show runs, and every handler below
        /// assumes Show has built them.
        /// </summary>
        public NetworkSettingsPanel(Grid grid, NetworkSettings networkSettings)
        {
            Grid_ = grid;
            NetworkSettings_ = networkSettings;
        }

        /// <summary>
        /// Appends two rows to the host grid and fills them, so calling it twice without Hide in
        /// between stacks duplicate rows and controls. ShowSearchTypeControls runs only after both
        /// parameter labels and both IP boxes exist, because it writes to them.
        /// </summary>
        public void Show()
        {
            Boolean showGridLines = false; // for debugging

            /* Main grid
             * +-+-+
             * |S|E|
             * |e|x|
             * |a|c|
             * |r|l|
             * |c|u|
             * |h|s|
             * | |i|
             * | |v|
             * | |e|
             * +-+-+
             */
            RowDefinition row0 = new RowDefinition();
            // The fixed height of 220 leaves room for the inner grid's six rows of 30 (180 in
            // total) plus the group box header and margins.
            row0.Height = new GridLength(220);
            Grid_.RowDefinitions.Add(row0);
            Grid_.ShowGridLines = showGridLines;

            // Search settings
            GroupBox grpbxSearchSettings = new GroupBox();
            grpbxSearchSettings.BorderBrush = (SolidColorBrush)new BrushConverter().ConvertFrom("#FF828790");
            grpbxSearchSettings.Header = "Search Settings";
            grpbxSearchSettings.Margin = new Thickness(5, 5, 5, 5);
            Grid.SetRow(grpbxSearchSettings, 0);
            Grid.SetColumn(grpbxSearchSettings, 0);
            Grid_.Children.Add(grpbxSearchSettings);
            Grid SearchSettings_Grid = new Grid();
            SearchSettings_Grid.ShowGridLines = showGridLines;
            grpbxSearchSettings.Content = SearchSettings_Grid;

            /* Search settings
             *   
             *      0          1
             * 0  +--------------------------------+
             *    | Search Enable:   |  _____      |
             * 1  +------------------+-------------+
             *    | Search Type:     |  _____      |
             * 2  +------------------+-------------+
             *    | Search Ip/Start: |  _____      |
             * 3  +------------------+-------------+
             *    | Search Nm/End:   |  _____      |
             * 4  +--------------------------------+
             *    | UDP search Port: |  _____      |
             * 5  +--------------------------------+
             *    | Search interval: |  _____      |
             *    +--------------------------------+
            */
            int nrows = 6;
            // Three columns of 130: labels, inputs, and the NIC picker that sits beside the first
            // IP box.
            int ncols = 3;

            List<ColumnDefinition> columnDefs = new List<ColumnDefinition>();
            for (int colCtr = 0; colCtr < ncols; colCtr++)
            {
                columnDefs.Add(new ColumnDefinition());
            }
            foreach (ColumnDefinition col in columnDefs)
            {
                col.Width = new GridLength(130);
                SearchSettings_Grid.ColumnDefinitions.Add(col);
            }

            List<RowDefinition> rowDefs = new List<RowDefinition>();
            for (int rowCtr = 0; rowCtr < nrows; rowCtr++)
            {
                rowDefs.Add(new RowDefinition());
            }
            foreach (RowDefinition row in rowDefs)
            {
                row.Height = new GridLength(30);
                SearchSettings_Grid.RowDefinitions.Add(row);
            }

            // Column 0
            // Search enable
            Label lblSearchEna = new Label();
            lblSearchEna.Content = "Search Enabled:";
            lblSearchEna.VerticalAlignment = VerticalAlignment.Center;
            SearchSettings_Grid.Children.Add(lblSearchEna);
            Grid.SetRow(lblSearchEna, 0);
            Grid.SetColumn(lblSearchEna, 0);

            // Search type
            Label lblSearchType = new Label();
            lblSearchType.Content = "Search Type:";
            SearchSettings_Grid.Children.Add(lblSearchType);
            Grid.SetRow(lblSearchType, 1);
            Grid.SetColumn(lblSearchType, 0);

            // Search parameter
            lblSearchParam0 = new Label();
            lblSearchParam0.Content = "Search IP:";
            SearchSettings_Grid.Children.Add(lblSearchParam0);
            Grid.SetRow(lblSearchParam0, 2);
            Grid.SetColumn(lblSearchParam0, 0);

            // Search parameter
            lblSearchParam1 = new Label();
            lblSearchParam1.Content = "Search Netmask:";
            SearchSettings_Grid.Children.Add(lblSearchParam1);
            Grid.SetRow(lblSearchParam1, 3);
            Grid.SetColumn(lblSearchParam1, 0);

            // UDP port
            Label lblUdpSearchPort = new Label();
            lblUdpSearchPort.Content = "UDP Search Port:";
            SearchSettings_Grid.Children.Add(lblUdpSearchPort);
            Grid.SetRow(lblUdpSearchPort, 4);
            Grid.SetColumn(lblUdpSearchPort, 0);
            // The UDP search port is shown but not editable; its box is disabled further down as
            // well.
            lblUdpSearchPort.IsEnabled = false;

            Label lblSearchInterval = new Label();
            lblSearchInterval.Content = "Search Interval [ms]:";
            SearchSettings_Grid.Children.Add(lblSearchInterval);
            Grid.SetRow(lblSearchInterval, 5);
            Grid.SetColumn(lblSearchInterval, 0);

            // Column 1
            // Search enable
            chkbxSearchEna = new CheckBox();
            chkbxSearchEna.Content = "";
            // Seeded before the Checked/Unchecked handlers are attached, so the initial value does
            // not raise SearchEnabledCheckChangedEvent.
            chkbxSearchEna.IsChecked = NetworkSettings_.SearchEna_; // true / false
            chkbxSearchEna.VerticalAlignment = VerticalAlignment.Center;
            chkbxSearchEna.HorizontalAlignment = HorizontalAlignment.Left;
            chkbxSearchEna.Checked += new RoutedEventHandler(SearchEnaCheckedChanged);
            chkbxSearchEna.Unchecked += new RoutedEventHandler(SearchEnaCheckedChanged);
            // Right-button release is handled apart from the checked state, so a right-click
            // requests a single search without toggling the box.
            chkbxSearchEna.AddHandler(UIElement.MouseRightButtonUpEvent, new RoutedEventHandler(SearchOneTime));
            ttEnableSearch = new ToolTip();
            ttEnableSearch.Content = "Left-click to enable/disable continuous search.\r\nRight-click to perform one-time search.";
            chkbxSearchEna.ToolTip = ttEnableSearch;
            SearchSettings_Grid.Children.Add(chkbxSearchEna);
            Grid.SetRow(chkbxSearchEna, 0);
            Grid.SetColumn(chkbxSearchEna, 1);

            // Search type
            combxSearchType = new ComboBox();
            combxSearchType.Items.Add("Broadcast");
            combxSearchType.Items.Add("IP Scan");
            // Index 0 maps to Broadcast and index 1 to IPScan, the same mapping
            // SearchTypeSelectionChanged uses. The index is set before the handler is added, so
            // setup does not fire it.
            if (NetworkSettings_.SearchType_ == NetworkSettings.SearchType.Broadcast)
                combxSearchType.SelectedIndex = 0;
            else
                combxSearchType.SelectedIndex = 1;
            combxSearchType.AddHandler(Selector.SelectionChangedEvent, new RoutedEventHandler(SearchTypeSelectionChanged));
            combxSearchType.VerticalAlignment = VerticalAlignment.Center;
            SearchSettings_Grid.Children.Add(combxSearchType);
            Grid.SetRow(combxSearchType, 1);
            Grid.SetColumn(combxSearchType, 1);

            // txtBox search Parameter 0
            txtbxSearchIp0 = new IpTextBox(NetworkSettings_.SearchIp_, true);
            txtbxSearchIp0.AddHandler(TextBoxBase.TextChangedEvent, new RoutedEventHandler(NetworkSettingsChanged));
            txtbxSearchIp0.VerticalAlignment = VerticalAlignment.Center;
            SearchSettings_Grid.Children.Add(txtbxSearchIp0);
            Grid.SetRow(txtbxSearchIp0, 2);
            Grid.SetColumn(txtbxSearchIp0, 1);

            // NIC search settings
            combxNicIpSettings = new ComboBox();
            combxNicIpSettings.Margin = new Thickness(5, 0, 5, 0);
            combxNicIpSettings.VerticalAlignment = VerticalAlignment.Center;
            SearchSettings_Grid.Children.Add(combxNicIpSettings);
            Grid.SetRow(combxNicIpSettings, 2);
            Grid.SetColumn(combxNicIpSettings, 2);
            // Starts hidden, so the button sharing this cell is what the user sees until it is
            // clicked.
            combxNicIpSettings.Visibility = Visibility.Hidden;
            combxNicIpSettings.SelectionChanged += CombxNicIpSettings_SelectionChanged;

            btnGetNicIpSettings = new Button();
            btnGetNicIpSettings.Content = "Get NIC settings";
            btnGetNicIpSettings.Margin = new Thickness(5, 0, 5, 0);
            btnGetNicIpSettings.VerticalAlignment = VerticalAlignment.Center;
            SearchSettings_Grid.Children.Add(btnGetNicIpSettings);
            Grid.SetRow(btnGetNicIpSettings, 2);
            Grid.SetColumn(btnGetNicIpSettings, 2);
            btnGetNicIpSettings.Click += new RoutedEventHandler(BtnGetNicIpSettings_Click);
            ttGetNicIpSettings = new ToolTip();
            ttGetNicIpSettings.Content = "Search Windows settings for all avaliable network interface controllers (NICs)\r\nand their corresponding IP addresses/netmasks. Selecting an item puts the\r\nvalues to the input forms on the left.";
            btnGetNicIpSettings.ToolTip = ttGetNicIpSettings;

            // txtBox search Parameter 1
            txtbxSearchIp1 = new IpTextBox(NetworkSettings_.SearchNm_, true);
            txtbxSearchIp1.AddHandler(TextBoxBase.TextChangedEvent, new RoutedEventHandler(NetworkSettingsChanged));
            txtbxSearchIp1.VerticalAlignment = VerticalAlignment.Center;
            SearchSettings_Grid.Children.Add(txtbxSearchIp1);
            Grid.SetRow(txtbxSearchIp1, 3);
            Grid.SetColumn(txtbxSearchIp1, 1);

            // Show proper IP form on search type selection
            ShowSearchTypeControls();

            // UDP port
            txtbxUdpSearchPort = new CheckedTextBox(NetworkSettings_.UdpSearchPort_, 0, 65535);
            txtbxUdpSearchPort.AddHandler(TextBoxBase.TextChangedEvent, new RoutedEventHandler(NetworkSettingsChanged));
            txtbxUdpSearchPort.VerticalAlignment = VerticalAlignment.Center;
            SearchSettings_Grid.Children.Add(txtbxUdpSearchPort);
            Grid.SetRow(txtbxUdpSearchPort, 4);
            Grid.SetColumn(txtbxUdpSearchPort, 1);
            txtbxUdpSearchPort.IsEnabled = false;

            // The bounds come from NetworkSettings, so the form and the settings class share one
            // range of 100 to 10000 ms.
            txtbxSearchInterval = new CheckedTextBox(NetworkSettings_.SearchInterval_, NetworkSettings.SearchIntervalMin, NetworkSettings.SearchIntervalMax);
            txtbxSearchInterval.AddHandler(TextBoxBase.TextChangedEvent, new RoutedEventHandler(NetworkSettingsChanged));
            txtbxSearchInterval.VerticalAlignment = VerticalAlignment.Center;
            SearchSettings_Grid.Children.Add(txtbxSearchInterval);
            Grid.SetRow(txtbxSearchInterval, 5);
            Grid.SetColumn(txtbxSearchInterval, 1);

            // Exclusive IP
            RowDefinition row1 = new RowDefinition();
            // A height of 95 fits the two used rows of 30 plus the header; the inner grid defines
            // five rows, but only rows 0 and 1 hold controls.
            row1.Height = new GridLength(95);
            Grid_.RowDefinitions.Add(row1);

            // Exclusive IP settings
            GroupBox grpbxExclConnectionSettings = new GroupBox();
            grpbxExclConnectionSettings.BorderBrush = (SolidColorBrush)new BrushConverter().ConvertFrom("#FF828790");
            grpbxExclConnectionSettings.Header = "Exclusive Connection Settings";
            grpbxExclConnectionSettings.Margin = new Thickness(5, 5, 5, 5);
            Grid.SetRow(grpbxExclConnectionSettings, 1);
            Grid.SetColumn(grpbxExclConnectionSettings, 0);
            Grid_.Children.Add(grpbxExclConnectionSettings);
            Grid ExclConnectionSettings_Grid = new Grid();
            ExclConnectionSettings_Grid.ShowGridLines = showGridLines;
            grpbxExclConnectionSettings.Content = ExclConnectionSettings_Grid;

            /* Ethernet Settings
             * +--------------------------------+
             * | UDP Port:        | _____       |
             * +--------------------------------+
             * | TCP Port:        | _____       |
             * +--------------------------------+
             */

            nrows = 5;
            ncols = 3;

            // The lists are reused from the search grid and cleared first, so this grid receives
            // freshly created definitions instead of the ones already added there.
            columnDefs.Clear();
            for (int colCtr = 0; colCtr < ncols; colCtr++)
            {
                columnDefs.Add(new ColumnDefinition());
            }
            foreach (ColumnDefinition col in columnDefs)
            {
                col.Width = new GridLength(130);
                ExclConnectionSettings_Grid.ColumnDefinitions.Add(col);
            }

            rowDefs.Clear();
            for (int rowCtr = 0; rowCtr < nrows; rowCtr++)
            {
                rowDefs.Add(new RowDefinition());
            }
            foreach (RowDefinition row in rowDefs)
            {
                row.Height = new GridLength(30);
                ExclConnectionSettings_Grid.RowDefinitions.Add(row);
            }
            rowDefs[0].Height = new GridLength(30);

            // Column 0
            // UDP port
            Label lblUdpExclPort = new Label();
            lblUdpExclPort.Content = "UDP Port:";
            lblUdpExclPort.VerticalAlignment = VerticalAlignment.Center;
            ExclConnectionSettings_Grid.Children.Add(lblUdpExclPort);
            Grid.SetRow(lblUdpExclPort, 0);
            Grid.SetColumn(lblUdpExclPort, 0);
            lblUdpExclPort.IsEnabled = false;

            // TCP port
            Label lblTcpPort = new Label();
            lblTcpPort.Content = "TCP Port:";
            lblTcpPort.VerticalAlignment = VerticalAlignment.Center;
            ExclConnectionSettings_Grid.Children.Add(lblTcpPort);
            Grid.SetRow(lblTcpPort, 1);
            Grid.SetColumn(lblTcpPort, 0);
            lblTcpPort.IsEnabled = false;

            // Column 1
            // UDP port
            txtbxUdpExclPort = new CheckedTextBox(NetworkSettings_.UdpExclPort_, 0, 65535);
            txtbxUdpExclPort.AddHandler(TextBoxBase.TextChangedEvent, new RoutedEventHandler(NetworkSettingsChanged));
            txtbxUdpExclPort.VerticalAlignment = VerticalAlignment.Center;
            ExclConnectionSettings_Grid.Children.Add(txtbxUdpExclPort);
            Grid.SetRow(txtbxUdpExclPort, 0);
            Grid.SetColumn(txtbxUdpExclPort, 1);
            txtbxUdpExclPort.IsEnabled = false;

            // TCP port
            txtbxTcpPort = new CheckedTextBox(NetworkSettings_.TcpPort_, 0, 65535);
            txtbxTcpPort.AddHandler(TextBoxBase.TextChangedEvent, new RoutedEventHandler(NetworkSettingsChanged));
            txtbxTcpPort.VerticalAlignment = VerticalAlignment.Center;
            ExclConnectionSettings_Grid.Children.Add(txtbxTcpPort);
            Grid.SetRow(txtbxTcpPort, 1);
            Grid.SetColumn(txtbxTcpPort, 1);
            txtbxTcpPort.IsEnabled = false;
        }

        /// <summary>
        /// Queries the NIC list again and indexes it with the selected position, so the copy
        /// matches the chosen entry only while the adapters are listed in the same order as when
        /// the button filled the combo. An index of -1 skips the copy but still restores the button
        /// and notifies.
        /// </summary>
        private void CombxNicIpSettings_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            int idx = ((ComboBox)sender).SelectedIndex;
            List<Tuple<uint, uint>> ipnmlist = HelperFunctions.GetIpAddressesFromNicSettings();
            if (idx >= 0 && idx < ipnmlist.Count)
            {
                // Broadcast mode takes the adapter's address and mask unchanged.
                if (NetworkSettings_.SearchType_ == NetworkSettings.SearchType.Broadcast)
                {
                    txtbxSearchIp0.Text = HelperFunctions.ip2str(ipnmlist[idx].Item1);
                    txtbxSearchIp1.Text = HelperFunctions.ip2str(ipnmlist[idx].Item2);
                }
                else
                {
                    // IP Scan mode turns the adapter's subnet into a host range: the arithmetic
                    // runs on the swapped values, and the results are swapped back before display.
                    // Example with ip 0xC0A80114 and nm 0xFFFFFF00 in arithmetic order: start =
                    // (ip & nm) + 1 = 0xC0A80101, and end = (ip | ~nm) - 1 = 0xC0A801FE.
                    uint ip = HelperFunctions.swap_endianess(ipnmlist[idx].Item1);
                    uint nm = HelperFunctions.swap_endianess(ipnmlist[idx].Item2);

                    uint startIp = HelperFunctions.swap_endianess((ip & nm) + 1); // not zero
                    // C# binds ^ tighter than |, so this reads as ip | ~nm, which sets all host
                    // bits before one is subtracted.
                    uint endIp = HelperFunctions.swap_endianess((ip | nm ^ 0xFFFFFFFF) - 1); // not 0xFF

                    txtbxSearchIp0.Text = HelperFunctions.ip2str(startIp);
                    txtbxSearchIp1.Text = HelperFunctions.ip2str(endIp);
                }
            }
            // Whatever the index, the picker is put away and the button returns.
            combxNicIpSettings.Visibility = Visibility.Hidden;
            btnGetNicIpSettings.Visibility = Visibility.Visible;

            // Called directly instead of relying on the boxes' text events, so listeners get the
            // refreshed settings once the picker closes, even when nothing was copied.
            NetworkSettingsChanged(this, new RoutedEventArgs());
        }

        /// <summary>
        /// Fills the picker with one entry per adapter, showing the address, a '/' and the prefix
        /// length from Netmask2CIDR, then opens the picker in place of the button.
        /// </summary>
        private void BtnGetNicIpSettings_Click(object sender, RoutedEventArgs e)
        {
            // If an item was selected, clearing the items raises SelectionChanged, whose handler
            // shows the button again; hiding the button after the clear keeps this click's layout.
            combxNicIpSettings.Items.Clear();
            btnGetNicIpSettings.Visibility = Visibility.Hidden;
            foreach (Tuple<uint, uint> ipnm in HelperFunctions.GetIpAddressesFromNicSettings())
            {
                combxNicIpSettings.Items.Add(HelperFunctions.ip2str(ipnm.Item1) + "/" + HelperFunctions.Netmask2CIDR(ipnm.Item2).ToString());
            }
            combxNicIpSettings.IsDropDownOpen = true;
            combxNicIpSettings.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Removes every child and definition from the host grid, including any the caller added;
        /// the control fields keep their old objects until Show replaces them.
        /// </summary>
        public void Hide()
        {
            Grid_.Children.Clear();
            Grid_.ColumnDefinitions.Clear();
            Grid_.RowDefinitions.Clear();
        }

        /// <summary>
        /// Copies the interval box's value before raising the event, so a listener that starts
        /// continuous search sees the current interval even if no text edit has been handled yet.
        /// </summary>
        private void SearchEnaCheckedChanged(object sender, RoutedEventArgs e)
        {
            NetworkSettings_.SearchEna_ = ((CheckBox)sender).IsChecked.Value;
            NetworkSettings_.SearchInterval_ = txtbxSearchInterval.value_;
            SearchEnabledCheckChangedEvent?.Invoke(this, NetworkSettings_.SearchEna_);
        }

        /// <summary>
        /// Only signals; no settings are copied here, so the listener works with whatever the
        /// shared object already holds.
        /// </summary>
        private void SearchOneTime(object sender, RoutedEventArgs e)
        {
            SearchOneTimeEvent?.Invoke(this, true);
        }

        /// <summary>
        /// Sets the type, notifies listeners, then swaps the IP box contents; when listeners run,
        /// the boxes and the address pair for the new type are not yet updated.
        /// </summary>
        private void SearchTypeSelectionChanged(object sender, RoutedEventArgs e)
        {
            if (((ComboBox)sender).SelectedIndex == 0)
            {
                // selected broadcast
                NetworkSettings_.SearchType_ = NetworkSettings.SearchType.Broadcast;
            }
            else
            {
                // selected ip scan
                NetworkSettings_.SearchType_ = NetworkSettings.SearchType.IPScan;
            }
            NetworkSettingsChangedEvent?.Invoke(this, NetworkSettings_);
            ChangeSearchTypeControls();
        }

        /// <summary>
        /// Shared handler for the IP, port and interval boxes, which copies every control into the
        /// shared object on each text change. The IP boxes feed only the address pair of the
        /// current type, so the other pair keeps its last stored values. Ports are parsed from the
        /// box text, while the interval comes from value_.
        /// </summary>
        private void NetworkSettingsChanged(object sender, RoutedEventArgs e)
        {
            if (NetworkSettings_.SearchType_ == NetworkSettings.SearchType.Broadcast)
            {
                NetworkSettings_.SearchIp_ = txtbxSearchIp0.ip_;
                NetworkSettings_.SearchNm_ = txtbxSearchIp1.ip_;
            }
            else
            {
                NetworkSettings_.SearchIpStart_ = txtbxSearchIp0.ip_;
                NetworkSettings_.SearchIpEnd_ = txtbxSearchIp1.ip_;
            }
            NetworkSettings_.UdpSearchPort_ = Convert.ToUInt32(txtbxUdpSearchPort.Text);
            NetworkSettings_.UdpExclPort_ = Convert.ToUInt32(txtbxUdpExclPort.Text);
            NetworkSettings_.TcpPort_ = Convert.ToUInt32(txtbxTcpPort.Text);
            NetworkSettings_.SearchInterval_ = txtbxSearchInterval.value_;

            NetworkSettingsChangedEvent?.Invoke(this, NetworkSettings_);
        }

        /// <summary>
        /// Sets captions and box text from the stored pair for the current type; an enum value
        /// outside the two cases leaves the controls as they are.
        /// </summary>
        private void ShowSearchTypeControls()
        {
            switch (NetworkSettings_.SearchType_)
            {
                case (NetworkSettings.SearchType.Broadcast):
                    {
                        lblSearchParam0.Content = "Search IP:";
                        lblSearchParam1.Content = "Search Netmask:";
                        txtbxSearchIp0.Text = HelperFunctions.ip2str(NetworkSettings_.SearchIp_);
                        txtbxSearchIp1.Text = HelperFunctions.ip2str(NetworkSettings_.SearchNm_);
                        break;
                    }
                case (NetworkSettings.SearchType.IPScan):
                    {
                        lblSearchParam0.Content = "IP Range Start:";
                        lblSearchParam1.Content = "IP Range End:";
                        txtbxSearchIp0.Text = HelperFunctions.ip2str(NetworkSettings_.SearchIpStart_);
                        txtbxSearchIp1.Text = HelperFunctions.ip2str(NetworkSettings_.SearchIpEnd_);
                        break;
                    }
            }
        }

        /// <summary>
        /// Runs after SearchType_ has been switched, so the boxes still hold the previous type's
        /// values. Switching to Broadcast stores them as the scan range, and switching to IP Scan
        /// stores them as IP and netmask. For example, going from IP Scan to Broadcast saves the
        /// shown start and end into SearchIpStart_ and SearchIpEnd_, and ShowSearchTypeControls
        /// then displays SearchIp_ and SearchNm_.
        /// </summary>
        private void ChangeSearchTypeControls()
        {
            switch (NetworkSettings_.SearchType_)
            {
                case (NetworkSettings.SearchType.Broadcast):
                    {
                        NetworkSettings_.SearchIpStart_ = txtbxSearchIp0.ip_;
                        NetworkSettings_.SearchIpEnd_ = txtbxSearchIp1.ip_;
                        break;
                    }
                case (NetworkSettings.SearchType.IPScan):
                    {
                        NetworkSettings_.SearchIp_ = txtbxSearchIp0.ip_;
                        NetworkSettings_.SearchNm_ = txtbxSearchIp1.ip_;
                        break;
                    }
            }
            ShowSearchTypeControls();
        }
    }
}
