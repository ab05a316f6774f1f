/*
 * Checks that the call listener answers plain HTTP GET requests with a status code. It raises
 * RequestReceived only for a /call request that carries an address, and hands over that request's
 * path and decoded query fields. A helper turns every response, error statuses included, into its
 * numeric code.
 */
using System.Net;
using HipEye;
using Xunit;

namespace HipEye2.Tests
{
    public class CallListenerTests
    {
        /// <summary>
        /// WebRequest throws a WebException for 4xx answers, so the code is then read from the
        /// exception's response. The proxy is cleared so the request goes straight to 127.0.0.1.
        /// </summary>
        private static int Status(int port, string target)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + target);
            request.Proxy = null;
            try
            {
                using(HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    return (int)response.StatusCode;
            }
            catch(WebException e)
            {
                return (int)((HttpWebResponse)e.Response).StatusCode;
            }
        }

        [Fact]
        public void CallRequestIsRaisedWithItsFieldsAndOthersAreRefused()
        {
            // Port 0 is passed in, and the requests below address the listener through
            // listener.Port.
            CallListener listener = new CallListener(IPAddress.Loopback, 0);
            CallRequestEventArgs received = null;
            listener.RequestReceived += (sender, e) => received = e;
            listener.Start();
            try
            {
                // This request has session and tok but no address, so it is expected to get 400,
                // and /ring is expected to get 404. Neither may raise the event, which is checked
                // here while received can still only be null.
                Assert.Equal(400, Status(listener.Port, "/call?session=7&tok=abc"));
                Assert.Equal(404, Status(listener.Port, "/ring?address=127.0.0.1"));
                Assert.Null(received);

                Assert.Equal(200, Status(listener.Port, "/call?address=127.0.0.1:8443&session=7&tok=abc&title=Front%20door&resolution=1280x960"));
                // The event may come after the 200 has arrived, so the test polls for it.
                // Front%20door is expected back decoded as "Front door".
                Assert.True(DeviceFixture.WaitFor(() => received != null));
                Assert.Equal("/call", received.Path);
                Assert.Equal(new[] { "127.0.0.1:8443", "7", "abc", "Front door", "1280x960" },
                    new[] { received.Query["address"], received.Query["session"], received.Query["tok"], received.Query["title"], received.Query["resolution"] });
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
