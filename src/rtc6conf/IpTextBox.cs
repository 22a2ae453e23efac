using System.Net;
using System.Net.Sockets;
using System.Windows.Controls;
using System.Windows.Media;

namespace rtc6conf
{
    /// <summary>
    /// Text box for an IPv4 address. Invalid text is shown red; only a valid address typed by the user
    /// reaches the TextChanged handlers, text set by the program reaches none.
    /// </summary>
    class IpTextBox : TextBox
    {
        public uint ip_;
        /// <summary>
        /// Without keepIp, ip_ stays the constructor value whatever is typed.
        /// </summary>
        bool keepIp_;

        // keepIp: ip_ follows a valid address in the box
        public IpTextBox(uint ip, bool keepIp = false)
        {
            ip_ = ip;
            keepIp_ = keepIp;
            Text = HelperFunctions.ip2str(ip);
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            IPAddress address;
            // IPAddress.TryParse also accepts short forms such as "10.1", so requiring four
            // dot-separated parts rejects them.
            bool valid = Text.Split('.').Length == 4 && IPAddress.TryParse(Text, out address) && address.AddressFamily == AddressFamily.InterNetwork;
            if (valid)
            {
                ClearValue(BackgroundProperty);
                if (keepIp_)
                    ip_ = HelperFunctions.str2ip(Text);
            }
            else
            {
                Background = Brushes.LightCoral;
            }

            if (valid && IsKeyboardFocused)
                base.OnTextChanged(e);
        }
    }
}
