/*
 * Drives the PelreDexReadersAccess control against a scripted pad. Each test has Stub write the
 * pad's lines, opens the reader, and starts a PIN or card read. It then polls the status until it
 * leaves Reading and checks the value returned. Closing, calling Stub.Pad again and reopening lets
 * one test run a second script, and the last test checks the control's IObjectSafety answer.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Affinity.PaymentGateway.PinPad.Reader.MagTek;
using Xunit;

namespace Tests
{
    public class ReaderControlTests
    {
        const string Track1 = "%B4111111111111111^DOE/JOHN^2812101?";
        const string Track2 = ";4111111111111111=2812101?";
        const string Track3 = ";0123456789?";

        /// <summary>
        /// Polls a status as the page's script does, then gives a report that follows the
        /// pad's answer the time to arrive.
        /// </summary>
        static string Polled(Func<string> status)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // The loop ends once the status leaves Reading or after 3000 ms, and the 200 ms sleep
            // runs either way, so the status returned is read afresh rather than taken from the
            // loop.
            while (status() == "Reading" && watch.ElapsedMilliseconds < 3000)
                Thread.Sleep(20);
            Thread.Sleep(200);
            return status();
        }

        static PelreDexReadersAccess Opened(params string[] lines)
        {
            Stub.Pad(lines);
            PelreDexReadersAccess reader = new PelreDexReadersAccess();
            reader.Open();
            return reader;
        }

        [Fact]
        public void ASessionNeedsAPad()
        {
            // With no lines the pad file is empty, so no pad is reported and Open throws with a
            // message that ends in an empty path.
            Stub.Attach();
            PelreDexReadersAccess none = new PelreDexReadersAccess();
            Assert.False(none.IsIPadAvaialable());
            Assert.Equal("Cannot open session for path ", Assert.Throws<Exception>(() => none.Open()).Message);

            PelreDexReadersAccess reader = Opened();
            Assert.True(reader.IsIPadAvaialable());
            reader.Cancel();
            reader.Close();
            reader.Close();
            reader.Open();
            reader.Close();
            // Opened cleared the log, so it holds only what this sequence sent, and exactly three
            // of those lines start with 0500.
            Assert.Equal(new[] { "0500", "0500", "0500" }, Stub.Sent().Select(l => l.Substring(0, 4)));
        }

        [Fact]
        public void ReadPinGivesKSNAndEPB()
        {
            // On success GetPin joins the report's two hex fields with a comma; with 01 in place
            // of 00 in the second script, the read fails and GetPin gives an empty string.
            PelreDexReadersAccess reader = Opened("04 report 24 00 FFFF9876543210E00001 0123456789ABCDEF");
            reader.ReadPin();
            Assert.Equal("Reading", reader.GetPinReadStatus());
            Assert.Equal("Success", Polled(reader.GetPinReadStatus));
            Assert.Equal("FFFF9876543210E00001,0123456789ABCDEF", reader.GetPin());
            reader.Close();

            Stub.Pad("04 report 24 01 FFFF9876543210E00001 0123456789ABCDEF");
            reader.Open();
            reader.ReadPin();
            Assert.Equal("Fail", Polled(reader.GetPinReadStatus));
            Assert.Equal("", reader.GetPin());
            reader.Close();
        }

        [Fact]
        public void ReadPanGivesTheTracksThatRead()
        {
            // Each length is two hex digits, so 36, 26 and 12 characters give "24 1A 0C", placed
            // ahead of the four status bytes of report 22.
            string lengths = string.Format("{0:X2} {1:X2} {2:X2}", Track1.Length, Track2.Length, Track3.Length);
            PelreDexReadersAccess reader = Opened("03 report 22 " + lengths + " 00 00 00 00" + Stub.Hex(Track1 + Track2),
                                                  "03 report 23 00" + Stub.Hex(Track3));
            reader.ReadPan();
            Assert.Equal("Reading", reader.GetPanReadStatus());
            Assert.Equal("Success", Polled(reader.GetPanReadStatus));
            Assert.Equal(Track1 + Track2 + Track3, reader.GetPan());
            reader.Close();

            // With these status bytes only Track2 comes back; with "00 08 00 00" below, the read
            // fails and GetPan is empty.
            Stub.Pad("03 report 22 " + lengths + " 00 00 82 00" + Stub.Hex(Track1 + Track2));
            reader.Open();
            reader.ReadPan();
            Assert.Equal("Success", Polled(reader.GetPanReadStatus));
            Assert.Equal(Track2, reader.GetPan());
            reader.Close();

            Stub.Pad("03 report 22 " + lengths + " 00 08 00 00" + Stub.Hex(Track1 + Track2));
            reader.Open();
            reader.ReadPan();
            Assert.Equal("Fail", Polled(reader.GetPanReadStatus));
            Assert.Equal("", reader.GetPan());
            reader.Close();
        }

        [Fact]
        public void TheControlIsSafeForScripting()
        {
            object control = new PelreDexReadersAccess();
            IObjectSafety safety = Assert.IsAssignableFrom<IObjectSafety>(control);
            Guid dispatch = new Guid("00020400-0000-0000-C000-000000000046");
            int supported, enabled;
            // The call must return 0 and report 3 as both the supported and the enabled options
            // for the interface id held in dispatch.
            Assert.Equal(0, safety.GetInterfaceSafetyOptions(ref dispatch, out supported, out enabled));
            Assert.Equal(new[] { 3, 3 }, new[] { supported, enabled });
        }
    }
}
