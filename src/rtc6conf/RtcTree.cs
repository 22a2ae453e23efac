/*
 * Builds and maintains a two-branch tree view: a PCIe branch with one node per card, numbered from
 * 1, and an Ethernet branch whose first child is the Network Settings node, followed by one node
 * per found address. Show() must run first, because it creates the branch nodes that every other
 * method uses. Each card node carries its card number or address in id_, and selecting or
 * unselecting it raises the matching event with that id. SetEthCardEntries resizes, sorts,
 * renumbers and reselects the Ethernet nodes whenever a new address list arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;


namespace rtc6conf
{
    /// <summary>
    /// Tree node; id_ holds the card number of an RTC6e node, the ip address of an RTC6eth node, else 0.
    /// </summary>
    public class RtcTreeViewItem : TreeViewItem
    {
        public uint id_ = 0;
    }

    public class RtcTree : TreeView{
        RtcTreeViewItem treeviewItemRtc6e;
        RtcTreeViewItem treeviewItemRtc6eth;
        RtcTreeViewItem treeviewItemRtc6ethNetworkSettings;

        public List<RTC6ethCardInfo> Rtc6ethCardInfoList;

        public event EventHandler<uint> Rtc6eSelectedEvent;
        public event EventHandler<uint> Rtc6eUnselectedEvent;
        public event EventHandler<bool> NetworkSettingsSelectedChangedEvent;
        public event EventHandler<uint> Rtc6ethSelectedEvent;
        public event EventHandler<uint> Rtc6ethUnselectedEvent;


        /// <summary>
        /// Index 0 of the Ethernet branch is the Network Settings node, so an ip of 0 selects it.
        /// Otherwise, the node whose id_ matches is selected; with no match, nothing changes.
        /// </summary>
        public void SelectNodeInEthTree(uint ip)
        {
            if (ip == 0)
            {
                ((RtcTreeViewItem)treeviewItemRtc6eth.Items.GetItemAt(0)).IsSelected = true;
            }
            else
            {
                foreach (RtcTreeViewItem card in treeviewItemRtc6eth.Items)
                {
                    if (card.id_ == ip)
                    {
                        card.IsSelected = true;
                    }
                }
            }
        }

        /// <summary>
        /// Adds an entry to the RTC6e Tree for each found card.
        /// </summary>
        public void SetPCIeCardEntries(uint card_count)
        {
            // Nodes are appended with id_ equal to their number, e.g. a count of 2 adds ids 1 and
            // 2.
            for (uint i = 1; i <= card_count; ++i)
            {
                RtcTreeViewItem child = new RtcTreeViewItem();
                child.Header = "RTC6e #" + i.ToString();
                child.Margin = new Thickness(0.0, 3.0, 0.0, 0.0);
                child.AddHandler(TreeViewItem.SelectedEvent, new RoutedEventHandler(OnRtc6eSelected));
                child.AddHandler(TreeViewItem.UnselectedEvent, new RoutedEventHandler(OnRtc6eUnselected));
                child.id_ = i;
                treeviewItemRtc6e.Items.Add(child);
            }
        }

        public void SetEthCardEntries(List<uint> ip_list)
        {
            // Only one node can be selected, so this captures the address of the selected card, if
            // any. The Network Settings node has id_ 0 and is treated as no selection.
            uint SelectedId = 0;

            foreach (RtcTreeViewItem card in treeviewItemRtc6eth.Items)
            {
                if (card.IsSelected)
                {
                    SelectedId = card.id_;
                }
            }

            // Card nodes number Items.Count minus one because of the Network Settings node. For
            // example, 3 addresses with one card node present (Count 2) adds two nodes, until
            // Count minus one equals 3.
            if (ip_list.Count() > treeviewItemRtc6eth.Items.Count - 1)  // +1 wegen NetworkSettings
            {
                do
                {
                    RtcTreeViewItem child = new RtcTreeViewItem();
                    child.Header = "RTC6eth #";
                    child.Margin = new Thickness(0.0, 3.0, 0.0, 0.0);
                    child.AddHandler(TreeViewItem.SelectedEvent, new RoutedEventHandler(OnRtc6ethSelected));
                    child.AddHandler(TreeViewItem.UnselectedEvent, new RoutedEventHandler(OnRtc6ethUnselected));
                    treeviewItemRtc6eth.Items.Add(child);
                } while (ip_list.Count() > treeviewItemRtc6eth.Items.Count - 1);
            }
            else if (ip_list.Count() < treeviewItemRtc6eth.Items.Count - 1)
            {
                // Surplus nodes are removed from the end. The Network Settings node at index 0 is
                // never removed, since the loop stops when the card count matches the list.
                do
                {
                    RtcTreeViewItem child = (RtcTreeViewItem)treeviewItemRtc6eth.Items.GetItemAt(treeviewItemRtc6eth.Items.Count - 1);
                    treeviewItemRtc6eth.Items.Remove(child);
                } while (ip_list.Count() < treeviewItemRtc6eth.Items.Count - 1);

            }
                // Sort ip list endian-specific
                List<uint> result = new List<uint>();
            foreach (uint e in ip_list)
            {
                result.Add(HelperFunctions.swap_endianess(e));
            }
            result.Sort();
            // The caller's list is cleared and refilled in sorted order, which is how the
            // reordering becomes visible to the caller.
            ip_list.Clear();
            foreach (uint e in result)
            {
                ip_list.Add(HelperFunctions.swap_endianess(e));
            }

            // Nodes are renumbered from 1 and given the sorted addresses in order, so a node may
            // now stand for a different card than before.
            for (int i=1; i <= treeviewItemRtc6eth.Items.Count - 1; ++i)
            {
                RtcTreeViewItem child = (RtcTreeViewItem)treeviewItemRtc6eth.Items.GetItemAt(i); 
                child.Header = "RTC6eth #" + i.ToString();
                if (child.id_ != ip_list[i-1])
                    child.IsSelected = false; // unselect while the node still holds the address it was selected with
                child.id_ = ip_list[i-1];
            }

            foreach (RtcTreeViewItem card in treeviewItemRtc6eth.Items)
            {
                // Reselects the node that now holds the previously selected address. If that
                // address is gone, nothing is selected.
                if (card.id_ == SelectedId && SelectedId != 0)
                {
                    // A node that kept its address is still selected, so setting IsSelected again
                    // raises no Selected event. The event is raised by hand so listeners refresh.
                    // A node that was unselected above fires through OnRtc6ethSelected instead.
                    if (card.IsSelected)
                        Rtc6ethSelectedEvent?.Invoke(this, SelectedId);
                    card.IsSelected = true;
                    
                }
            }
        }

        public void ExpandPCIeSubtree()
        {
            treeviewItemRtc6e.ExpandSubtree();
        }

        public void ExpandEthSubtree()
        {
            treeviewItemRtc6eth.ExpandSubtree();
        }

     

        /// <summary>
        /// Creates the PCIe branch, the Ethernet branch and the Network Settings child. Only that
        /// child gets selection handlers; the branch nodes raise no events.
        /// </summary>
        public void Show()
        {
            treeviewItemRtc6e = new RtcTreeViewItem();
            treeviewItemRtc6e.Header = "RTC6 PCI Express";
            treeviewItemRtc6e.Margin = new Thickness(0.0, 0.0, 0.0, 0.0);
            this.Items.Add(treeviewItemRtc6e);

            treeviewItemRtc6eth = new RtcTreeViewItem();
            treeviewItemRtc6eth.Header = "RTC6 Ethernet";
            treeviewItemRtc6eth.Margin = new Thickness(0.0, 0.0, 0.0, 0.0);
            this.Items.Add(treeviewItemRtc6eth);

            treeviewItemRtc6ethNetworkSettings = new RtcTreeViewItem();
            treeviewItemRtc6ethNetworkSettings.Header = "Network Settings";
            treeviewItemRtc6ethNetworkSettings.Margin = new Thickness(0.0, 0.0, 0.0, 0.0);
            treeviewItemRtc6ethNetworkSettings.AddHandler(TreeViewItem.SelectedEvent, new RoutedEventHandler(OnNetworkSettingsSelected));
            treeviewItemRtc6ethNetworkSettings.AddHandler(TreeViewItem.UnselectedEvent, new RoutedEventHandler(OnNetworkSettingsUnselected));
            treeviewItemRtc6eth.Items.Add(treeviewItemRtc6ethNetworkSettings);

        }

        private void OnNetworkSettingsSelected(object sender, RoutedEventArgs e)
        {
            NetworkSettingsSelectedChangedEvent?.Invoke(this, true);
        }

        private void OnNetworkSettingsUnselected(object sender, RoutedEventArgs e)
        {
            NetworkSettingsSelectedChangedEvent?.Invoke(this, false);
        }

        private void OnRtc6ethSelected(object sender, RoutedEventArgs e)
        {
            // The id_ read here is the address at the moment of selection. SetEthCardEntries can
            // later change it on the same node.
            Rtc6ethSelectedEvent?.Invoke(this, ((RtcTreeViewItem)sender).id_);
        }

        private void OnRtc6ethUnselected(object sender, RoutedEventArgs e)
        {
            Rtc6ethUnselectedEvent?.Invoke(this, ((RtcTreeViewItem)sender).id_);
            
        }

        private void OnRtc6eSelected(object sender, RoutedEventArgs e)
        {
            Rtc6eSelectedEvent?.Invoke(this, ((RtcTreeViewItem)sender).id_);
        }

        private void OnRtc6eUnselected(object sender, RoutedEventArgs e)
        {
            Rtc6eUnselectedEvent?.Invoke(this, ((RtcTreeViewItem)sender).id_);
        }
    }
}
