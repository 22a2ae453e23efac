/*
 * Holds plain settings and card-information classes for RTC6 cards, a WPF panel that shows an
 * RTC6e card's values, and static helpers that turn addresses, MAC parts and option bits into
 * text. The settings classes only carry public fields, and the card-info classes extend them
 * without adding behaviour, except that the Ethernet card info adds its current address and
 * acquisition state. The panel builds its controls inside a grid it is handed when Show is called,
 * fills them through Update, and removes them on Hide. Its buttons only raise events, so the owner
 * does the actual upgrade or flash work. Update uses the option helpers to turn a bit mask into
 * short label text and long tooltip text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace rtc6conf {
	/// <summary>
	/// Represents the common settings of the generic RTC6 card.
	/// </summary>
	public class RTC6Settings {
		/// <summary>
		/// Update reads these fields directly, except the serial number, which it reads through the
		/// property below, so both views always hold the same value.
		/// </summary>
		public UInt32 SerialNumber_;
		public UInt32 BiosVersion_;
		public UInt32 FpgaVersion_;
		public UInt32 FpgaSubVersion_;
		public UInt32 DspVersion_;
		public UInt32 Options_;
		
		public UInt32 SerialNumber {
			get { return this.SerialNumber_; }
			set { this.SerialNumber_ = value; }
		}

		/// <summary>
		/// Zero in every field is what the panel treats as "no card data", because Update checks
		/// DspVersion_ == 0.
		/// </summary>
		public RTC6Settings() {
			this.SerialNumber_ = 0;
			this.BiosVersion_ = 0;
			this.FpgaVersion_ = 0;
			this.FpgaSubVersion_ = 0;
			this.DspVersion_ = 0;
			this.Options_ = 0;
		}

		public RTC6Settings(UInt32 SerialNumber, UInt32 BiosVersion, UInt32 FpgaVersion, UInt32 FpgaSubVersion, UInt32 DspVersion, UInt32 Options) {
			this.SerialNumber_ = SerialNumber;
			this.BiosVersion_ = BiosVersion;
			this.FpgaVersion_ = FpgaVersion;
			this.FpgaSubVersion_ = FpgaSubVersion;
			this.DspVersion_ = DspVersion;
			this.Options_ = Options;
		}
	}

	/// <summary>
	/// Represents the settings of the RTC6e card.
	/// </summary>
	public class RTC6eSettings : RTC6Settings {
		

		/// <summary>
		/// The base constructor zeroes every field, so a new instance shows as "n/a" when passed
		/// through the panel.
		/// </summary>
		public RTC6eSettings() : base() {
			// Default constructor, the fields are filled with default values from the parent
		}
	}

	/// <summary>
	/// Information read from a generic RTC6 card.
	/// </summary>
	public class RTC6CardInfo : RTC6Settings {
	}

	/// <summary>
	/// Information read from an RTC6e card.
	/// </summary>
	public class RTC6eCardInfo : RTC6eSettings {
	}

	/// <summary>
	/// Displays the settings of an RTC6e card in a grid.
	/// </summary>
	internal class RTC6eSettingsPanel : UIElement {
		/// <summary>
		/// Grid_ is supplied by the caller, and this panel adds its controls to it and clears it.
		/// Any other content placed in that grid is removed by Hide.
		/// </summary>
		Grid Grid_;
		Button btnUpgradeOptions;
		Button btnFlashBios;

		// Define some member variables
		Label lblSerialNumber;
		/// <summary>
		/// These labels and the tooltip exist only after Show has built the layout. Calling Update
		/// before Show would dereference null fields.
		/// </summary>
		Label lblOptions;
		Label lblBiosVer;
		Label lblDspVer;
		Label lblFpgaVer;
		ToolTip ttOptions;

		/// <summary>
		/// Both events always pass true. Subscribers learn only that the button was pressed and
		/// must do the requested work themselves.
		/// </summary>
		public event EventHandler<bool> UpgradeOptionsRequested;
		public event EventHandler<bool> FlashBIOSRequested;

		RTC6eSettings RTC6eSettings = new RTC6eSettings();

		/// <summary>
		/// This flag guards against building the controls twice. Show sets it, and Hide resets it
		/// so the next Show rebuilds from an empty grid.
		/// </summary>
		bool already_visible = false;


		public RTC6eSettingsPanel(Grid grid, RTC6eSettings rtc6eSettings) {
			this.Grid_ = grid;
		}

		/// <summary>
		/// Uses the null-conditional invoke, so a click with no subscribers does nothing.
		/// </summary>
		private void BtnUpgradeOptions_Click(object sender, System.Windows.RoutedEventArgs e) {
			this.UpgradeOptionsRequested?.Invoke(this, true);
		}

		private void btnFlashBios_Click(object sender, System.Windows.RoutedEventArgs e)
        {
			FlashBIOSRequested?.Invoke(this, true);
		}

		/// <summary>
		/// Clearing the children, columns and rows returns the grid to an empty state. Resetting
		/// the flag lets Show lay everything out again, and Show then refreshes the values.
		/// </summary>
		public void Hide() {
			this.Grid_.Children.Clear();
			this.Grid_.ColumnDefinitions.Clear();
			this.Grid_.RowDefinitions.Clear();
			already_visible = false;
		}

		/// <summary>
		/// A repeated call while the panel is visible does nothing, not even refresh the values.
		/// Call Update directly to show new card data.
		/// </summary>
		public void Show(RTC6eCardInfo rtc6eCardInfo) {
			if(already_visible == false) {
				Boolean ShowGridLines = false;

				// One outer row 195 units high holds the group box. That leaves room for the inner
				// grid's five rows of 30 (150) plus the box header and margins.
				RowDefinition gridrowdef1 = new RowDefinition();
				gridrowdef1.Height = new GridLength(195);
				this.Grid_.RowDefinitions.Add(gridrowdef1);
				this.Grid_.ShowGridLines = ShowGridLines;

				GroupBox gb1 = new GroupBox();
				gb1.BorderBrush = (SolidColorBrush)(new BrushConverter().ConvertFrom("#FF828790"));
				gb1.Header = "Software Versions";
				gb1.Margin = new Thickness(5, 5, 5, 5);
				Grid.SetRow(gb1, 0);
				Grid.SetColumn(gb1, 0);
				Grid_.Children.Add(gb1);

				Grid gb1grid = new Grid();
				gb1grid.ShowGridLines = ShowGridLines;
				gb1.Content = gb1grid;

				// Some constants
				Int32 RowCnt = 5;
				// Column 0 holds the captions, column 1 the values, and column 2 the two action
				// buttons, in the options and BIOS rows.
				Int32 ColumnCnt = 3;

				// Create colum definitions
				List<ColumnDefinition> columndefs = new List<ColumnDefinition>();
				for(int i = 0; i < ColumnCnt; i++) {
					columndefs.Add(new ColumnDefinition());
				}

				foreach(ColumnDefinition cd in columndefs) {
					cd.Width = new GridLength(130);
					gb1grid.ColumnDefinitions.Add(cd);
				}

				// Create row definitions
				List<RowDefinition> rowdefs = new List<RowDefinition>();
				for(int i = 0; i < RowCnt; i++) {
					rowdefs.Add(new RowDefinition());
				}

				foreach(RowDefinition rd in rowdefs) {
					rd.Height = new GridLength(30);
					gb1grid.RowDefinitions.Add(rd);
				}

				// Row 1
				Label lblTag1 = new Label();
				lblTag1.Content = "Serial Number:";
				lblTag1.VerticalAlignment = VerticalAlignment.Center;
				gb1grid.Children.Add(lblTag1);
				Grid.SetRow(lblTag1, 0);
				Grid.SetColumn(lblTag1, 0);

				lblSerialNumber = new Label();
				lblSerialNumber.VerticalAlignment = VerticalAlignment.Center;
				gb1grid.Children.Add(lblSerialNumber);
				Grid.SetRow(lblSerialNumber, 0);
				Grid.SetColumn(lblSerialNumber, 1);

				// Row 2
				Label lblTag2 = new Label();
				lblTag2.Content = "Options:";
				lblTag2.VerticalAlignment = VerticalAlignment.Center;
				gb1grid.Children.Add(lblTag2);
				Grid.SetRow(lblTag2, 1);
				Grid.SetColumn(lblTag2, 0);

				lblOptions = new Label();
				lblOptions.VerticalAlignment = VerticalAlignment.Center;
				gb1grid.Children.Add(lblOptions);
				Grid.SetRow(lblOptions, 1);
				Grid.SetColumn(lblOptions, 1);

				// The tooltip object is created once and kept in a field. Update changes its text
				// and attaches or detaches it as needed.
				ttOptions = new ToolTip();
				ttOptions.Content = "";
				lblOptions.ToolTip = ttOptions;

				btnUpgradeOptions = new Button();
				btnUpgradeOptions.Click += BtnUpgradeOptions_Click;
				btnUpgradeOptions.Content = "UPGRADE OPTIONS";
				btnUpgradeOptions.VerticalAlignment = VerticalAlignment.Center;
				btnUpgradeOptions.FontSize = 11;
				btnUpgradeOptions.Margin = new Thickness(15, 5, 15, 5);
				gb1grid.Children.Add(btnUpgradeOptions);
				Grid.SetRow(btnUpgradeOptions, 1);
				Grid.SetColumn(btnUpgradeOptions, 2);

				// Row 3
				Label lblTag3 = new Label();
				lblTag3.Content = "BIOS Version:";
				lblTag3.VerticalAlignment = VerticalAlignment.Center;
				gb1grid.Children.Add(lblTag3);
				Grid.SetRow(lblTag3, 2);
				Grid.SetColumn(lblTag3, 0);

				lblBiosVer = new Label();
				lblBiosVer.VerticalAlignment = VerticalAlignment.Center;
				gb1grid.Children.Add(lblBiosVer);
				Grid.SetRow(lblBiosVer, 2);
				Grid.SetColumn(lblBiosVer, 1);

				btnFlashBios = new Button();
				btnFlashBios.Click += btnFlashBios_Click;
				btnFlashBios.Content = "FLASH BIOS";
				btnFlashBios.VerticalAlignment = VerticalAlignment.Center;
				btnFlashBios.FontSize = 11;
				btnFlashBios.Margin = new Thickness(15, 5, 15, 5);
				gb1grid.Children.Add(btnFlashBios);
				Grid.SetRow(btnFlashBios, 2);
				Grid.SetColumn(btnFlashBios, 2);

				// Row 4
				Label lblTag4 = new Label();
				lblTag4.Content = "DSP Version:";
				lblTag4.VerticalAlignment = VerticalAlignment.Center;
				gb1grid.Children.Add(lblTag4);
				Grid.SetRow(lblTag4, 3);
				Grid.SetColumn(lblTag4, 0);

				lblDspVer = new Label();
				lblDspVer.VerticalAlignment = VerticalAlignment.Center;
				gb1grid.Children.Add(lblDspVer);
				Grid.SetRow(lblDspVer, 3);
				Grid.SetColumn(lblDspVer, 1);

				// Row 5
				Label lblTag5 = new Label();
				lblTag5.Content = "FPGA Version:";
				lblTag5.VerticalAlignment = VerticalAlignment.Center;
				gb1grid.Children.Add(lblTag5);
				Grid.SetRow(lblTag5, 4);
				Grid.SetColumn(lblTag5, 0);

				lblFpgaVer = new Label();
				lblFpgaVer.VerticalAlignment = VerticalAlignment.Center;
				gb1grid.Children.Add(lblFpgaVer);
				Grid.SetRow(lblFpgaVer, 4);
				Grid.SetColumn(lblFpgaVer, 1);

				// The flag is set before Update runs, so the layout counts as built even if Update
				// throws.
				this.already_visible = true;

				// Request to update values in GUI:
				this.Update(rtc6eCardInfo);
			}
		}

		/// <summary>
		/// A DspVersion_ of zero is taken to mean that no card data was read. All values then show
		/// "n/a" and are disabled.
		/// </summary>
		public void Update(RTC6eCardInfo rtc6eCardInfo) {
			if(rtc6eCardInfo.DspVersion_ != 0) {
				lblSerialNumber.Content = String.Format("{0}", rtc6eCardInfo.SerialNumber);
				lblSerialNumber.IsEnabled = true;

				// For example, Options_ = 5 (bits 0 and 2) gives "PotF, 3D", and 0 gives "none".
				lblOptions.Content = String.Format("{0}", HelperFunctions.options2strs(rtc6eCardInfo.Options_));

				ttOptions.Content = HelperFunctions.options2strl(rtc6eCardInfo.Options_);
				// With no option bits set, the long text is an empty string, so the tooltip is
				// detached rather than shown empty.
				if(rtc6eCardInfo.Options_ != 0) {
					lblOptions.ToolTip = ttOptions;
				} else {
					lblOptions.ToolTip = null;
				}
				lblOptions.IsEnabled = true;

				// Written in hex without prefix, so a BIOS version of 418 appears as "1A2".
				lblBiosVer.Content = String.Format("{0:X}", rtc6eCardInfo.BiosVersion_); // shown in hex
				lblBiosVer.IsEnabled = true;

				// Only the last three decimal digits are shown, so a DSP version of 1234 is
				// displayed as 234.
				uint dsp1000 = rtc6eCardInfo.DspVersion_ % 1000;
				lblDspVer.Content = String.Format("{0}", dsp1000);
				lblDspVer.IsEnabled = true;

				String substr;
				if (rtc6eCardInfo.FpgaSubVersion_ != 0)
					substr = String.Format(" (SV {0})", rtc6eCardInfo.FpgaSubVersion_);
				else
					substr = "";
				// The FPGA number is built from the DSP hundreds plus the FPGA version. For
				// example, DSP 1234 gives 234, whose hundreds part is 200. With an FPGA version of
				// 5 and a sub version of 3, the label reads "205 (SV 3)"; with a sub version of 0
				// it reads "205".
				uint dspHundreds = (dsp1000 / 100) * 100; // hundreds part of the DSP version
				lblFpgaVer.Content = String.Format("{0}{1}", dspHundreds + rtc6eCardInfo.FpgaVersion_, substr);
				lblFpgaVer.IsEnabled = true;

				btnUpgradeOptions.IsEnabled = true;
				btnFlashBios.IsEnabled = true;

			} else {

				// In this branch the options button is disabled, but the flash button stays
				// enabled, so a BIOS flash can still be requested when no card data is present.
				lblSerialNumber.Content = "n/a";
				lblSerialNumber.IsEnabled = false;

				lblOptions.ToolTip = null;
				lblOptions.Content = "n/a";
				lblOptions.IsEnabled = false;

				lblBiosVer.Content = "n/a";
				lblBiosVer.IsEnabled = false;

				lblFpgaVer.Content = "n/a";
				lblFpgaVer.IsEnabled = false;

				lblDspVer.Content = "n/a";
				lblDspVer.IsEnabled = false;

				btnUpgradeOptions.IsEnabled = false;
				btnFlashBios.IsEnabled = true;
			}

		}
	}

	/// <summary>
	/// Represents the settings of the RTC6 Ethernet card.
	/// </summary>
	public class RTC6ethSettings : RTC6Settings {
		public UInt32 EthVersion_;                   // Container to store ETH version
		public UInt32 StaticIp_;                  // Container to store static ip address
		public UInt32 StaticNm_;                  // Container to store static subnet mask
		public UInt32 StaticGw_;                  // Container to store static gateway
		public UInt32 UdpSearchPort_;             // Container to store UDP search port number
		public UInt32 UdpExclPort_;               // Container to store UDP port number for furher communication
		public UInt32 TcpPort_;                   // Container to store TCP port number for furher communication
		public String MAC_;                       // Container to store MAC address of ETH interface
		public Boolean ForceDhcp_;                // Flag to determine wheter the ETH interface uses a static or DHCP address

		/// <summary>
		/// Sets every field itself, inherited ones included, and starts MAC_ as an empty string
		/// rather than null.
		/// </summary>
		public RTC6ethSettings() {
			this.SerialNumber_ = 0;
			this.BiosVersion_ = 0;
			this.EthVersion_ = 0;
			this.FpgaVersion_ = 0;
			this.FpgaSubVersion_ = 0;
			this.DspVersion_ = 0;
			this.Options_ = 0;
			this.StaticIp_ = 0;
			this.StaticNm_ = 0;
			this.StaticGw_ = 0;
			this.UdpSearchPort_ = 0;
			this.UdpExclPort_ = 0;
			this.TcpPort_ = 0;
			this.MAC_ = "";
			this.ForceDhcp_ = false;
		}

		public RTC6ethSettings(UInt32 SerialNumber, UInt32 BiosVersion, UInt32 EthVersion, UInt32 FpgaVersion, UInt32 FpgaSubVersion, UInt32 DspVersion, UInt32 Options, UInt32 StaticIp, UInt32 StaticNm, UInt32 StaticGw, UInt32 UdpSearchPort, UInt32 UdpExclPort, UInt32 TcpPort, String MAC, Boolean ForceDhcp) {
			this.SerialNumber_ = SerialNumber;
			this.BiosVersion_ = BiosVersion;
			this.EthVersion_ = EthVersion;
			this.FpgaVersion_ = FpgaVersion;
			this.FpgaSubVersion_ = FpgaSubVersion;
			this.DspVersion_ = DspVersion;
			this.Options_ = Options;
			this.StaticIp_ = StaticIp;
			this.StaticNm_ = StaticNm;
			this.StaticGw_ = StaticGw;
			this.UdpSearchPort_ = UdpSearchPort;
			this.UdpExclPort_ = UdpExclPort;
			this.TcpPort_ = TcpPort;
			this.MAC_ = MAC;
			this.ForceDhcp_ = ForceDhcp;
		}

	}

	/// <summary>
	/// Information read from an RTC6 Ethernet card, as found by a search or after selecting it.
	/// </summary>
	public class RTC6ethCardInfo : RTC6ethSettings {
		public UInt32 Ip_;                        // current ip address of the card
		public Boolean IsAcquired_;               // the card is acquired by a PC
		public UInt32 MasterIp_;                  // ip address of the PC that acquired the card
		public RemoteInterfaceStatus RemoteIfStatus_;

		public String GetEthVersion() {
			return String.Format("{0}.{1}.{2}.{3}", this.EthVersion_ >> 24, (this.EthVersion_ >> 16) & 0xff, (this.EthVersion_ >> 8) & 0xff, this.EthVersion_ & 0xff);
		}
	}

	/// <summary>
	/// Conversions for addresses and card information. An IPv4 address is held with its first octet in the lowest byte.
	/// </summary>
	internal static class HelperFunctions {
		/// <summary>
		/// Index i names bit i of the options mask. Bits beyond these three entries get a generic
		/// name from OptionNames.
		/// </summary>
		static readonly String[] OptionNamesShort = { "PotF", "2nd SH", "3D" };
		static readonly String[] OptionNamesLong = { "Processing-on-the-fly", "Second scan head control", "3D" };

		public static String ip2str(UInt32 ip) {
			return new IPAddress(ip).ToString();
		}

		public static UInt32 str2ip(String text) {
			return ToUInt32(IPAddress.Parse(text));
		}

		/// <summary>
		/// BitConverter uses the machine's byte order, so the first octet lands in the lowest byte
		/// only on little-endian hardware. Only the first four bytes are read.
		/// </summary>
		static UInt32 ToUInt32(IPAddress address) {
			return BitConverter.ToUInt32(address.GetAddressBytes(), 0);
		}

		/// <summary>
		/// Reverses the byte order, so 0x11223344 becomes 0x44332211.
		/// </summary>
		public static UInt32 swap_endianess(UInt32 value) {
			return (value >> 24) | ((value >> 8) & 0xff00) | ((value << 8) & 0xff0000) | (value << 24);
		}

		public static Int32 Netmask2CIDR(UInt32 netmask) {
			Int32 cidr = 0;
			for(; netmask != 0; netmask >>= 1) {
				cidr += (Int32)(netmask & 1);
			}
			return cidr;
		}

		/// <summary>
		/// Returns one (address, mask) pair for each IPv4 unicast address on each adapter, in the
		/// same byte layout as str2ip. IPv6 addresses are skipped, and an adapter with several IPv4
		/// addresses adds several pairs.
		/// </summary>
		public static List<Tuple<UInt32, UInt32>> GetIpAddressesFromNicSettings() {
			List<Tuple<UInt32, UInt32>> list = new List<Tuple<UInt32, UInt32>>();
			foreach(NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces()) {
				foreach(UnicastIPAddressInformation address in nic.GetIPProperties().UnicastAddresses) {
					if(address.Address.AddressFamily == AddressFamily.InterNetwork) {
						list.Add(Tuple.Create(ToUInt32(address.Address), ToUInt32(address.IPv4Mask)));
					}
				}
			}
			return list;
		}

		/// <summary>
		/// Only the low two bytes of macHigh are used. For example, macHigh 0x0012 and macLow
		/// 0x3456789A give "00-12-34-56-78-9A".
		/// </summary>
		public static String mac2str(UInt32 macHigh, UInt32 macLow) {
			return String.Format("{0:X2}-{1:X2}-{2:X2}-{3:X2}-{4:X2}-{5:X2}", (macHigh >> 8) & 0xff, macHigh & 0xff,
				macLow >> 24, (macLow >> 16) & 0xff, (macLow >> 8) & 0xff, macLow & 0xff);
		}

		public static String options2strs(UInt32 options) {
			return options == 0 ? "none" : String.Join(", ", OptionNames(options, OptionNamesShort));
		}

		/// <summary>
		/// Puts one name per line, and returns an empty string when options is 0.
		/// </summary>
		public static String options2strl(UInt32 options) {
			return String.Join("\r\n", OptionNames(options, OptionNamesLong));
		}

		/// <summary>
		/// Walks bits from 0 to 31, so names come out lowest bit first. Bit 7, for example, yields
		/// "Option bit 7".
		/// </summary>
		static IEnumerable<String> OptionNames(UInt32 options, String[] names) {
			for(Int32 bit = 0; bit < 32; bit++) {
				if((options & (1U << bit)) != 0) {
					yield return bit < names.Length ? names[bit] : String.Format("Option bit {0}", bit);
				}
			}
		}
	}
}
