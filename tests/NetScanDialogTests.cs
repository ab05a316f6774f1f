using System.Linq;
using System.Windows.Forms;
using HipEye;
using Xunit;

namespace HipEye2.Tests
{
    [Collection("device")]
    public class NetScanDialogTests
    {
        private readonly DeviceFixture _device;

        public NetScanDialogTests(DeviceFixture device)
        {
            _device = device;
        }

        /// <summary>Shows the dialog, which searches once it is shown.</summary>
        private static void Show(NetScanDialog dialog)
        {
            // Nothing waits after this, so the search results are expected to be in place once
            // Show and DoEvents have returned.
            dialog.Show();
            Application.DoEvents();
        }

        [Fact]
        public void SearchListsTheAnsweringDeviceAndOkReturnsIt()
        {
            using(NetScanDialog dialog = new NetScanDialog())
            {
                dialog.ScanAddress = "127.0.0.1";
                Show(dialog);

                ListView list = dialog.Controls.OfType<ListView>().Single();
                // Assert.Single gives back the only listed item. Selecting that item is expected
                // to enable OK.
                Assert.Single(list.Items.Cast<ListViewItem>()).Selected = true;
                Button ok = (Button)dialog.AcceptButton;
                Assert.True(ok.Enabled);
                ok.PerformClick();

                DeviceInfo device = dialog.SelectedDevice;
                Assert.Equal(new[] { "127.0.0.1", _device.Port.ToString(), "HipDevice stand-in" }, new[] { device.ipAddress, device.httpPort, device.description });
            }
        }

        [Fact]
        public void SearchWithNoDeviceAnsweringListsNone()
        {
            using(NetScanDialog dialog = new NetScanDialog())
            {
                // Loopback too, but the device listens on 127.0.0.1 only.
                dialog.ScanAddress = "127.0.0.2";
                Show(dialog);

                Assert.Empty(dialog.Controls.OfType<ListView>().Single().Items);
                Assert.False(((Button)dialog.AcceptButton).Enabled);
                Assert.Null(dialog.SelectedDevice);
            }
        }
    }
}
