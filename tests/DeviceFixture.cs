using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace HipEye2.Tests
{
    /// <summary>
    /// Runs the stand-in device (stubs/HipDevice) on 127.0.0.1 and collects the request lines it prints.
    /// </summary>
    public sealed class DeviceFixture : IDisposable
    {
        public const string User = "user";
        public const string Password = "secret";

        private readonly Process _process;
        private readonly List<string> _log = new List<string>();

        public DeviceFixture()
        {
            Port = FreePort();
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HipDevice.exe");
            string arguments = "--port " + Port + " --user " + User + " --password " + Password;
            // Under Mono the exe is run through the mono command, with its quoted path placed
            // ahead of the device's options.
            bool mono = Type.GetType("Mono.Runtime") != null;

            _process = new Process();
            _process.StartInfo = new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\" " + arguments : arguments);
            _process.StartInfo.UseShellExecute = false;
            _process.StartInfo.RedirectStandardOutput = true;
            // Output lines arrive on another thread, so _log is locked here and in Log. At the end
            // of output Data is null, which is why the start check skips null lines.
            _process.OutputDataReceived += (sender, e) => { lock(_log) _log.Add(e.Data); };
            _process.Start();
            _process.BeginOutputReadLine();

            // The device prints its "listening" line only after both its TCP listener and its UDP
            // search socket are bound.
            Assert.True(WaitFor(() => Log.Any(line => line != null && line.StartsWith("listening"))), "the device did not start");
        }

        public int Port { get; private set; }
        public Uri Uri { get { return new Uri("https://127.0.0.1:" + Port); } }
        public string[] Log { get { lock(_log) return _log.ToArray(); } }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port. The probe is stopped before the number is
            // returned, so the caller can bind that port itself.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public static bool WaitFor(Func<bool> condition, int milliseconds = 15000)
        {
            // Checks every 50 ms until the deadline, then once more, so a condition that turns
            // true right at the end still counts.
            for(DateTime end = DateTime.Now.AddMilliseconds(milliseconds); DateTime.Now < end; Thread.Sleep(50))
            {
                if(condition())
                    return true;
            }
            return condition();
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
        }
    }

    /// <summary>
    /// Every test class marked [Collection("device")] gets the same DeviceFixture, built before the
    /// first of those tests and disposed after the last.
    /// </summary>
    [CollectionDefinition("device")]
    public class DeviceCollection : ICollectionFixture<DeviceFixture>
    {
    }
}
