/*
 * A Windows Forms dialog that sends one UDP "search" datagram to ScanAddress on port 8002, from a
 * port the system picks, and collects the answers for two seconds. This runs when the dialog is
 * first shown and again on "Search again", blocking the UI thread while it waits. Each answer
 * becomes a list row whose Tag holds a DeviceInfo built from the sender's address and the answer's
 * key=value lines. OK copies the selected row's DeviceInfo into SelectedDevice.
 */
using System;
using System.Configuration;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;

namespace HipEye
{
    /// <summary>
    /// Searches the network for devices and lets the user pick one of them.
    /// </summary>
    public class NetScanDialog : Form
    {
        const int SEARCH_PORT = 8002;
        const int SEARCH_TIME = 2000;   // milliseconds to wait for answers

        private ListView listViewDevices = new ListView();
        private Button buttonSearch = new Button();
        private Button buttonOk = new Button();
        private Button buttonCancel = new Button();

        /// <summary>Where the search request goes: the ScanAddress app setting, else broadcast.</summary>
        public string ScanAddress { get; set; }

        /// <summary>The device chosen with OK; null otherwise.</summary>
        public DeviceInfo SelectedDevice { get; private set; }

        public NetScanDialog()
        {
            // Without a ScanAddress setting the request is broadcast to the local network.
            ScanAddress = ConfigurationManager.AppSettings["ScanAddress"] ?? "255.255.255.255";

            Text = "Search for remote cameras";
            ClientSize = new System.Drawing.Size(440, 260);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;

            listViewDevices.View = View.Details;
            listViewDevices.FullRowSelect = true;
            listViewDevices.MultiSelect = false;
            listViewDevices.HideSelection = false;
            listViewDevices.SetBounds(8, 8, 424, 208);
            listViewDevices.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            listViewDevices.Columns.Add("Description", 200);
            listViewDevices.Columns.Add("Address", 130);
            listViewDevices.Columns.Add("Port", 70);
            // OK is enabled only while a row is selected, which is what the OK click handler needs
            // when it reads SelectedItems[0].
            listViewDevices.SelectedIndexChanged += (sender, e) => buttonOk.Enabled = listViewDevices.SelectedItems.Count > 0;
            listViewDevices.DoubleClick += (sender, e) => buttonOk.PerformClick();

            buttonSearch.Text = "Search again";
            buttonSearch.SetBounds(8, 224, 100, 28);
            buttonSearch.Click += (sender, e) => Search();

            buttonOk.Text = "OK";
            buttonOk.Enabled = false;
            // Because OK and Cancel carry a DialogResult, clicking either closes the dialog; OK's
            // Click handler runs first, so SelectedDevice is set before the dialog returns.
            buttonOk.DialogResult = DialogResult.OK;
            buttonOk.SetBounds(252, 224, 86, 28);
            buttonOk.Click += (sender, e) => SelectedDevice = (DeviceInfo)listViewDevices.SelectedItems[0].Tag;

            buttonCancel.Text = "Cancel";
            buttonCancel.DialogResult = DialogResult.Cancel;
            buttonCancel.SetBounds(346, 224, 86, 28);

            buttonSearch.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            buttonOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            buttonCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;

            Controls.AddRange(new Control[] { listViewDevices, buttonSearch, buttonOk, buttonCancel });
            AcceptButton = buttonOk;
            CancelButton = buttonCancel;

            // The first search starts on Shown rather than in the constructor, so the dialog is
            // already on screen while the blocking search runs.
            Shown += (sender, e) => Search();
        }

        /// <summary>
        /// Sends a search request to ScanAddress and lists every device that answers in time.
        /// </summary>
        private void Search()
        {
            listViewDevices.Items.Clear();
            buttonOk.Enabled = false;
            Cursor = Cursors.WaitCursor;
            // Repaints the emptied list and the wait cursor now, because the UI thread cannot
            // paint while it is waiting in Receive.
            Refresh();

            // Port 0 lets the system choose a free local port; devices answer to the port the
            // request came from.
            using(UdpClient udp = new UdpClient(0))
            {
                udp.EnableBroadcast = true;
                byte[] request = Encoding.ASCII.GetBytes("search");
                udp.Send(request, request.Length, ScanAddress, SEARCH_PORT);

                DateTime end = DateTime.Now.AddMilliseconds(SEARCH_TIME);
                while(DateTime.Now < end)
                {
                    // The timeout is whatever time is left before the deadline: with 1999.6 ms
                    // left it is 1999. With 0.4 ms left the cast gives 0, which would mean no
                    // timeout at all, so it is raised to 1.
                    udp.Client.ReceiveTimeout = Math.Max(1, (int)(end - DateTime.Now).TotalMilliseconds);
                    IPEndPoint from = null;
                    byte[] answer;
                    try
                    {
                        answer = udp.Receive(ref from);
                    }
                    catch(SocketException)
                    {
                        break;  // time is up, or nothing listens at the scan address
                    }

                    DeviceInfo device = new DeviceInfo();
                    device.ipAddress = from.Address.ToString();
                    // An answer such as "description=Front door\nhttpPort=80" sets description to
                    // "Front door" and httpPort to "80". Splitting into at most two pieces keeps
                    // any later '=' in the value, Trim drops a trailing '\r', and lines without
                    // '=' or with other keys are ignored. A key that never appears stays null.
                    foreach(string line in Encoding.ASCII.GetString(answer).Split('\n'))
                    {
                        string[] pair = line.Trim().Split(new char[] { '=' }, 2);
                        if(pair.Length < 2)
                            continue;
                        if(pair[0] == "description")
                            device.description = pair[1];
                        else if(pair[0] == "httpPort")
                            device.httpPort = pair[1];
                    }

                    // Every answer adds its own row, so a device that answers twice is listed
                    // twice.
                    ListViewItem item = new ListViewItem(new string[] { device.description, device.ipAddress, device.httpPort });
                    item.Tag = device;
                    listViewDevices.Items.Add(item);
                }
            }

            Cursor = Cursors.Default;
        }
    }
}
