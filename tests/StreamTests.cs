using System;
using System.Drawing;
using System.Threading;
using System.Windows.Threading;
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
        public void HipCameraShowsTheRequestedStreamAndSwitchesResolution()
        {
            // Under Mono the hand-over to the window fails inside HipCamera; its Image holds the frame.
            HipCamera camera = new HipCamera(image => { }, Dispatcher.CurrentDispatcher, new Credentials(DeviceFixture.User, DeviceFixture.Password));
            try
            {
                // Asks for 320x240 at 5 fps. The device logs the resulting query together with the
                // user name it was given.
                camera.UpdateStream(_device.Uri, "t0k", new CameraResolution(320, 240, 5), true, null);
                Assert.True(DeviceFixture.WaitFor(() => camera.Image != null && camera.Image.Size == new Size(320, 240)));
                Assert.Contains("/api/camera/snapshot?width=320&height=240&fps=5&source=external&tok=t0k user", _device.Log);

                // A new request with the new size must follow, and the frames must shrink to
                // 160x120.
                camera.UpdateStreamResolution(new CameraResolution(160, 120, 5));
                Assert.True(DeviceFixture.WaitFor(() => camera.Image.Size == new Size(160, 120)));
                Assert.Contains("/api/camera/snapshot?width=160&height=120&fps=5&source=external&tok=t0k user", _device.Log);
            }
            finally
            {
                camera.StopReceive();
            }

            // The 300 ms pause lets a frame already in flight at stop land first. At 5 fps about
            // five more frames would arrive in the next second if receiving went on, and
            // Assert.Same requires the very same image object.
            Thread.Sleep(300);
            Image last = camera.Image;
            Thread.Sleep(1000);
            Assert.Same(last, camera.Image);
        }

        [Fact]
        public void AsyncWebReaderReportsRefusedConnectionsAndRejectedCredentials()
        {
            // FreePort's port has just been released, so nothing listens there and the connection
            // is refused. The wrong password gets a 401 from the device, expected as Unauthorized.
            Assert.Equal(NetworkErrorCodes.ConnectionFailed, ErrorOf(new Uri("https://127.0.0.1:" + DeviceFixture.FreePort() + "/"), DeviceFixture.User, DeviceFixture.Password));
            Assert.Equal(NetworkErrorCodes.Unauthorized, ErrorOf(new Uri(_device.Uri, "/api/camera/snapshot?width=160&height=120&fps=1&source=internal"), DeviceFixture.User, "wrong"));
        }

        /// <summary>
        /// Returns null when no error is reported within WaitFor's 15 seconds, because its result
        /// is not checked here.
        /// </summary>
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
            // The handler runs on the reader's own thread, so the count is updated with
            // Interlocked.
            reader.DataReady += (sender, e) => Interlocked.Increment(ref chunks);
            reader.Start(new Uri(_device.Uri, "/api/camera/snapshot?width=160&height=120&fps=10&source=internal"), DeviceFixture.User, DeviceFixture.Password);
            Assert.True(DeviceFixture.WaitFor(() => chunks > 0));

            // At 10 fps a chunk arrives about every 100 ms, so a count that does not change for a
            // second after Stop shows no data was raised.
            reader.Stop();
            int seen = chunks;
            Thread.Sleep(1000);
            Assert.Equal(seen, chunks);
        }
    }
}
