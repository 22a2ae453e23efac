/*
 * Turns the remote-interface status number from a card's search info into an enum, and derives
 * from it the status text, button label and button tooltip. Numbers above Any map to Unknown.
 */
using System.Windows.Controls;

namespace rtc6conf
{
    public enum RemoteInterfaceStatus
    {
        Disabled,
        Standalone,
        Interim,
        Any,
        Unknown
    }

    public static class RemoteInterfaceStatusExtensions
    {
        /// <summary>
        /// Remote interface status as given in word [14] of a card's search info
        /// </summary>
        public static RemoteInterfaceStatus ToRemoteIfStatus(this uint value)
        {
            // Values 0 to 3 are cast directly. Anything higher, such as 4 or 7, maps to Unknown.
            return value <= (uint)RemoteInterfaceStatus.Any ? (RemoteInterfaceStatus)value : RemoteInterfaceStatus.Unknown;
        }

        public static string Description(this RemoteInterfaceStatus status)
        {
            switch (status)
            {
                case RemoteInterfaceStatus.Disabled: return "disabled";
                case RemoteInterfaceStatus.Standalone: return "enabled (stored in flash)";
                case RemoteInterfaceStatus.Interim: return "enabled (until next reboot)";
                case RemoteInterfaceStatus.Any: return "enabled";
                default: return "unknown";
            }
        }

        public static string ButtonText(this RemoteInterfaceStatus status)
        {
            // Only Disabled offers ENABLE. Every other status, Unknown included, shows DISABLE.
            return status == RemoteInterfaceStatus.Disabled ? "ENABLE" : "DISABLE";
        }

        public static ToolTip ButtonTooltip(this RemoteInterfaceStatus status, ToolTip disableTooltip)
        {
            // Any status but Disabled gets the caller's tooltip back. For Disabled, a new tooltip
            // is built on each call.
            if (status != RemoteInterfaceStatus.Disabled)
            {
                return disableTooltip;
            }
            ToolTip enableTooltip = new ToolTip();
            enableTooltip.Content = "Enable Remote Interface mode temporarily (until next reboot)\n" +
                "or permanently (stored in flash), requires BIOS version 41 or later";
            return enableTooltip;
        }
    }
}
