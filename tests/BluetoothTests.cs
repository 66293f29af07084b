using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Threading;
using Affinity.PaymentGateway.PinPad.Reader.MagTek;
using Xunit;

namespace Tests
{
    public class BluetoothTests
    {
        /// <summary>
        /// The stub script creates this path, Reader waits for it, and Stop deletes it so the next
        /// test can create it again.
        /// </summary>
        const string Port = "/dev/ttyUSB90";

        /// <summary>
        /// Starts stubs/bt90.sh, the reader's stand-in, which sends text a second later.
        /// </summary>
        static Process Reader(string text)
        {
            // The stubs folder is four directory levels above the test output directory.
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/bt90.sh");
            Process socat = Process.Start(script, Port + " \"" + text + "\"");
            // Waits at most 100 × 20 ms = 2 s for the port to appear, and returns the process even
            // if it never does.
            for (int i = 0; i < 100 && !File.Exists(Port); i++)
                Thread.Sleep(20);
            return socat;
        }

        static void Stop(Process socat)
        {
            // Waits for the exit before deleting the port path, so the path is not deleted while
            // the process still uses it.
            socat.Kill();
            socat.WaitForExit();
            File.Delete(Port);
        }

        [Fact]
        public void PortsAreJoinedByCommas()
        {
            Process socat = Reader("");
            string ports = new PelreDexReadersAccess().GetAvailablePort();
            string[] names = SerialPort.GetPortNames();
            Stop(socat);
            // The result must be exactly SerialPort's names, in its order, joined by commas.
            Assert.Equal(string.Join(",", names), ports);
            Assert.Contains(Port, ports.Split(','));
        }

        [Fact]
        public void ReadGivesWhatTheReaderSent()
        {
            PelreDexReadersAccess control = new PelreDexReadersAccess();
            foreach (string text in new[] { "%B4111111111111111^DOE/JOHN^2812?", ";5500000000000004=2912?" })
            {
                Process socat = Reader(text);
                Assert.True(control.IsBT90DeviceReady(Port));
                string data = control.GetDataFromBT90(Port);
                // The private serialPort field is read so the test can check that GetDataFromBT90
                // leaves the port closed.
                SerialPort port = (SerialPort)typeof(PelreDexReadersAccess).GetField("serialPort", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(control);
                Stop(socat);
                Assert.Equal(text, data);
                Assert.False(port.IsOpen);
            }
            // A port that does not exist makes IsBT90DeviceReady throw rather than return false.
            Assert.ThrowsAny<Exception>(() => control.IsBT90DeviceReady("/dev/ttyUSB99"));
        }

        [Fact]
        public void NothingSentGivesNothingAfterTenSeconds()
        {
            Process socat = Reader("");
            PelreDexReadersAccess control = new PelreDexReadersAccess();
            Assert.True(control.IsBT90DeviceReady(Port));
            Stopwatch watch = Stopwatch.StartNew();
            string data = control.GetDataFromBT90(Port);
            Stop(socat);
            Assert.Equal("", data);
            // With nothing sent, "" comes back after about ten seconds; the 13 s bound leaves room
            // for scheduling.
            Assert.InRange(watch.ElapsedMilliseconds, 10000, 13000);
        }
    }
}
