using System;
using System.Threading;
using HipEye;
using Xunit;

namespace HipEye2.Tests
{
    [Collection("device")]
    public class StreamTests
    {
        private readonly DeviceFixture _device;

        public StreamTests(DeviceFixture device)
        {
            _device = device;
        }

        [Fact]
        public void AsyncWebReaderReportsRefusedConnectionsAndRejectedCredentials()
        {
            Assert.Equal(NetworkErrorCodes.ConnectionFailed, ErrorOf(new Uri("https://127.0.0.1:" + DeviceFixture.FreePort() + "/"), DeviceFixture.User, DeviceFixture.Password));
            Assert.Equal(NetworkErrorCodes.Unauthorized, ErrorOf(new Uri(_device.Uri, "/api/camera/snapshot?width=160&height=120&fps=1&source=internal"), DeviceFixture.User, "wrong"));
        }

        private static NetworkErrorCodes? ErrorOf(Uri uri, string username, string password)
        {
            NetworkErrorCodes? code = null;
            AsyncWebReader reader = new AsyncWebReader();
            reader.NetworkError += (sender, errorCode) => code = errorCode;
            reader.Start(uri, username, password);
            DeviceFixture.WaitFor(() => code != null);
            return code;
        }

        [Fact]
        public void AsyncWebReaderRaisesNoDataAfterStop()
        {
            int chunks = 0;
            AsyncWebReader reader = new AsyncWebReader();
            reader.DataReady += (sender, e) => Interlocked.Increment(ref chunks);
            reader.Start(new Uri(_device.Uri, "/api/camera/snapshot?width=160&height=120&fps=10&source=internal"), DeviceFixture.User, DeviceFixture.Password);
            Assert.True(DeviceFixture.WaitFor(() => chunks > 0));

            reader.Stop();
            int seen = chunks;
            Thread.Sleep(1000);
            Assert.Equal(seen, chunks);
        }
    }
}
