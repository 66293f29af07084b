using System;
using System.Collections.Concurrent;
using System.Linq;
using IPADLib;
using Xunit;

namespace Tests
{
    public class IPADTests : IDisposable
    {
        /// <summary>
        /// A new pad per test; Dispose closes it even when a test fails midway.
        /// </summary>
        readonly IPAD pad = new IPAD();

        public void Dispose()
        {
            pad.Close();
        }

        /// <summary>
        /// Writes a pad file that lists one pad and connects to its path.
        /// </summary>
        IPAD Connected(params string[] lines)
        {
            Stub.Pad(lines);
            pad.Connect(Stub.PadPath);
            return pad;
        }

        [Fact]
        public void ArgumentsAreChecked()
        {
            Assert.Throws<ArgumentNullException>(() => pad.Connect(null));
            Assert.Throws<ArgumentNullException>(() => pad.SendPAN(null));
            Assert.Throws<ArgumentException>(() => pad.SendPAN(""));
            Assert.Throws<ArgumentNullException>(() => pad.SendAmount(AmountType.Credit, null));
            Assert.Throws<ArgumentException>(() => pad.SendAmount(AmountType.Credit, ""));
            // A 12-digit amount is refused, while 4 and 2 digits are accepted elsewhere.
            Assert.Throws<ArgumentException>(() => pad.SendAmount(AmountType.Credit, "123456789012"));
        }

        [Fact]
        public void ListsThePadsAttached()
        {
            // The second pad differs only in "0001"; FindIPAD must give the first, and the
            // keyboard with another VID and PID is not counted.
            string second = Stub.PadPath.Replace("0000#", "0001#");
            Stub.Attach("device " + Stub.PadPath + " 0801 3004 0100 SN0001 IPAD Pad",
                        @"device \\?\hid#vid_046d&pid_c31c#7&9&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030} 046d c31c 0110 K1 Keyboard",
                        "device " + second + " 0801 3004 0102 SN0002 IPAD Pad");
            DeviceManager manager = new DeviceManager();
            Assert.Equal(Stub.PadPath, manager.FindIPAD());
            Assert.Equal(2, manager.USBDevices.Count);
            DeviceManager.USBDevInfo info = manager.USBDevices[1];
            // Choose is "Model - Serial"; VID, PID and Version come from the hex fields as ushort.
            Assert.Equal(new object[] { "IPAD Pad", "SN0002", "IPAD Pad - SN0002", (ushort)0x0801, (ushort)0x3004, (ushort)0x0102, second },
                         new object[] { info.Model, info.Serial, info.Choose, info.VID, info.PID, info.Version, info.Path });

            // With only other devices attached, FindIPAD gives null rather than throwing.
            Stub.Attach(@"device \\?\hid#vid_046d&pid_c31c#7&9&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030} 046d c31c 0110 K1 Keyboard");
            Assert.Null(manager.FindIPAD());
        }

        [Fact]
        public void ConnectStartsTheReportsAndCloseEndsThem()
        {
            var events = new BlockingCollection<DeviceStateChangeEventArgs>();
            pad.StateChangedEvent += (s, e) => events.Add(e);
            // Lines keyed "open" answer at connect time, so a state report arrives without any
            // command.
            Connected("open report 20 01 00 00 00 00");
            Assert.Equal(DeviceState.Session, Stub.Next(events).State);
            pad.Close();

            // Connect after Close restarts the reports, giving another Session event.
            pad.Connect(Stub.PadPath);
            Assert.Equal(DeviceState.Session, Stub.Next(events).State);
            pad.Close();

            pad.Connect(Stub.PadPath);
            pad.Close();
            // Close right after Connect ends the reports before the state report raises an event.
            Assert.False(events.TryTake(out _, 500));
            // A path the stub does not list makes Connect throw with this exact message.
            Exception error = Assert.Throws<Exception>(() => pad.Connect(@"\\?\hid#vid_0801&pid_3004#none"));
            Assert.Equal("Could not find IPAD.", error.Message);
        }

        [Fact]
        public void RequestPINGivesStatusKSNAndEPB()
        {
            var events = new BlockingCollection<PINRequestCompleteEventArgs>();
            pad.PINRequestCompleteEvent += (s, e) => events.Add(e);
            // Lines keyed by a hex byte answer the command starting with that byte, here
            // RequestPIN's 04.
            Connected("04 report 24 00 FFFF9876543210E00001 0123456789ABCDEF");
            pad.RequestPIN(15, PinMsg.EnterPin, 4, 12, Buzzer.SingleBeep, 0);
            // 0x0F is the 15 timeout; 0xC4 packs max 12 in the high nibble and min 4 in the low
            // one.
            Assert.StartsWith("040F00C40100", Stub.Sent().Last());
            PINRequestCompleteEventArgs pin = Stub.Next(events);
            Assert.Equal(IPADStatus.OK, pin.OpStatus);
            // KSN is the report's 10-byte field and EPB its 8-byte field.
            Assert.Equal("FF-FF-98-76-54-32-10-E0-00-01", BitConverter.ToString(pin.KSN));
            Assert.Equal("01-23-45-67-89-AB-CD-EF", BitConverter.ToString(pin.EPB));
        }

        [Fact]
        public void RequestCardGivesTheTracks()
        {
            var events = new BlockingCollection<CardRequestCompleteEventArgs>();
            pad.CardRequestCompleteEvent += (s, e) => events.Add(e);
            // Lengths 05 04 04 cover tracks 1, 2 and 3; status 82 on track 2 gives Err_Data, while
            // its bytes still come through.
            Connected("03 report 22 05 04 04 00 00 00 82" + Stub.Hex("%B41?;41?"),
                      "03 report 23 00" + Stub.Hex(";99?"));
            pad.RequestCard(20, CardMsg.PleaseSwipeCard, Buzzer.DoubleBeep);
            // 0x14 is the 20 timeout.
            Assert.StartsWith("03140202", Stub.Sent().Last());

            CardData card = Stub.Next(events).card;
            Assert.Equal(new object[] { IPADStatus.OK, CardStatus.OK, "%B41?", IPADStatus.OK, ";41?", IPADStatus.Err_Data },
                         new object[] { card.OpStatus, card.CardStatus, Stub.Text(card.Track1), card.Track1Status, Stub.Text(card.Track2), card.Track2Status });
            // Track 3 arrives in its own report 23 and raises a second event.
            Assert.Equal(";99?", Stub.Text(Stub.Next(events).card.Track3));
        }

        [Fact]
        public void ACardReportWithoutTracksIsAckedByHand()
        {
            var events = new BlockingCollection<CardRequestCompleteEventArgs>();
            pad.CardRequestCompleteEvent += (s, e) => events.Add(e);
            Connected("03 report 22 00 00 00");
            pad.RequestCard(20, CardMsg.PleaseSwipeCard, Buzzer.None);
            // A card report with no track data raises no event; the control sends the 0A00 ack
            // itself.
            Assert.False(events.TryTake(out _, 600));
            Assert.StartsWith("0A00", Stub.Sent().Last());
        }

        [Fact]
        public void KeyPromptsGiveTheKey()
        {
            var events = new BlockingCollection<GetKeyCompleteEventArgs>();
            pad.GetKeyCompleteEvent += (s, e) => events.Add(e);
            Connected("06 report 25 00 04");
            pad.ConfirmAmount(10, Buzzer.SingleBeep);
            pad.SelectCreditDebit(11, Buzzer.None);
            pad.GetResponse(12, ResponseMsg.AmountOk, KeyMask.Enter, Buzzer.DoubleBeep);
            // The second byte of each command is its timeout: 0x0A, 0x0B, 0x0C for 10, 11, 12.
            Assert.Equal(new[] { "060A010601", "060B000500", "060C010802" }, Stub.Sent().Select(l => l.Substring(0, 10)));
            GetKeyCompleteEventArgs key = Stub.Next(events);
            Assert.Equal(IPADStatus.OK, key.OpStatus);
            // Key byte 04 in report 25 maps to KeyMask.Right.
            Assert.Equal(KeyMask.Right, key.Key);
        }

        [Fact]
        public void DisplayShowsTheMessage()
        {
            var events = new BlockingCollection<DisplayCompleteEventArgs>();
            pad.DisplayCompleteEvent += (s, e) => events.Add(e);
            Connected("07 report 27 02");
            pad.Display(5, DisplayMsg.Approved);
            Assert.StartsWith("070501", Stub.Sent().Last());
            // Status byte 02 in report 27 maps to Timeout.
            Assert.Equal(IPADStatus.Timeout, Stub.Next(events).OpStatus);
        }

        [Fact]
        public void SessionCommandsGoOut()
        {
            var events = new BlockingCollection<DeviceStateChangeEventArgs>();
            pad.StateChangedEvent += (s, e) => events.Add(e);
            Connected("08 report 20 03 09 40 01 00");
            pad.GetStatus();
            DeviceStateChangeEventArgs state = Stub.Next(events);
            // Session byte 0x09 maps to AmountSent | CardDataAvailable.
            Assert.Equal(new object[] { DeviceState.WaitForPIN, SessionState.AmountSent | SessionState.CardDataAvailable, DeviceStatus.NotAuth },
                         new object[] { state.State, state.Session, state.Status });
            pad.CancelOperation();
            pad.EndSession();
            pad.EndSession(3);
            pad.SendSpecialCmd(new byte[] { 0x11, 0x22 });
            // EndSession() sends 0200 and EndSession(3) sends 0203; SendSpecialCmd sends its bytes
            // unchanged.
            Assert.Equal(new[] { "0800", "0500", "0200", "0203", "1122" }, Stub.Sent().Select(l => l.Substring(0, 4)));
        }

        [Fact]
        public void TransactionDataGoesOut()
        {
            Connected();
            pad.SendPAN("4111111111111111");
            pad.SendAmount(AmountType.Credit, "1234");
            pad.SendAmount(AmountType.Debit, "99");
            // The PAN goes out with 01, its length 0x10 = 16, the ASCII and a 00; the amounts with
            // 00, their length (4, then 2), a byte that differs for Credit and Debit, the ASCII
            // and a 00. The prefixes are 6 + 32 + 2 = 40, 8 + 8 + 2 = 18 and 8 + 4 + 2 = 14 hex
            // digits.
            Assert.Equal(new[] { "0D0110" + Stub.Hex("4111111111111111") + "00", "0D000467" + Stub.Hex("1234") + "00", "0D000268" + Stub.Hex("99") + "00" },
                         Stub.Sent().Select((l, i) => l.Substring(0, new[] { 40, 18, 14 }[i])));
        }

        [Fact]
        public void BlocksGoOutInPackets()
        {
            Connected();
            byte[] block = Enumerable.Range(0, 130).Select(i => (byte)i).ToArray();
            pad.SendBitmap(2, 1, block);
            pad.SendCert(3, new byte[] { 0xAA });
            string[] sent = Stub.Sent();
            // The 130-byte block goes out as 10 0C packets: packet 0 gives the total 0x82 = 130,
            // then 0x3C + 0x3C + 0x0A = 60 + 60 + 10 bytes, each packet starting at data byte
            // 0x00, 0x3C and 0x78. The one-byte cert goes the same way under 58.
            Assert.Equal(new[] { "100C008200", "100C013C00", "100C023C3C", "100C030A78", "0C0101", "1058000100", "10580101AA", "580103" },
                         sent.Select(l => l.Substring(0, l.StartsWith("10") ? 10 : 6)));
            // The last packet carries block bytes 120 to 129, as 20 hex digits after its 8-digit
            // header.
            Assert.Equal(BitConverter.ToString(block, 120).Replace("-", ""), sent[3].Substring(8, 20));
        }

        [Fact]
        public void DataBlocksComeBackWhole()
        {
            var events = new BlockingCollection<DataBlockCompleteEventArgs>();
            pad.DataBlockRcvdEvent += (s, e) => events.Add(e);
            // Block type 07 states a total of 0x0A = 10, then packets of 6 and 4 bytes follow; the
            // event carries them joined.
            Connected("open report 29 07 00 00 0A 00", "open report 29 07 01 06 010203040506", "open report 29 07 02 04 0708090A",
                      "open report 29 07 63", "open report 29 08 00 83");
            DataBlockCompleteEventArgs block = Stub.Next(events);
            Assert.Equal("01-02-03-04-05-06-07-08-09-0A", BitConverter.ToString(block.Data));
            Assert.Equal(new object[] { IPADStatus.OK, (byte)7 }, new object[] { block.OpStatus, block.DataType });
            block = Stub.Next(events);
            // A block ending in status 83 gives Err_Length and empty data, not null.
            Assert.Equal(new object[] { IPADStatus.Err_Length, (byte)8, 0 }, new object[] { block.OpStatus, block.DataType, block.Data.Length });
        }

        [Fact]
        public void ReadsTakeWhatThePadAnswers()
        {
            Connected("open feature 09 01 02 03 04 05 06 07 08",
                      "open feature 13 00 00 00" + string.Concat(Enumerable.Repeat("5A", 48)),
                      "0E feature 0E 02 01 05" + Stub.Hex("KEY01"),
                      "0B feature 0B 00 1112131415161718191A1B1C",
                      "58 feature 0E 00 00 00 34 12");
            Assert.Equal("09-01-02-03-04-05-06-07-08", BitConverter.ToString(pad.GetUserConfig()));
            // GetRandom gives the 48 bytes after the three leading bytes of its answer.
            Assert.Equal(Enumerable.Repeat((byte)0x5A, 48), pad.GetRandom());
            Assert.Equal("KEY01", pad.GetKeyInfo(2));
            Assert.Equal(Stub.Hex("KEY01"), BitConverter.ToString(pad.GetBinInfo(2)).Replace("-", ""));
            Assert.Equal("0D-00-11-12-13-14-15-16-17-18-19-1A-1B-1C", BitConverter.ToString(pad.GetChallenge(5)));
            byte[] token = pad.GetAuthToken();
            Assert.Equal("11-12-13-14-15-16-17-18", BitConverter.ToString(token));
            pad.Authenticate(token);
            // A token sends 0F01 followed by its bytes; null sends 0F00 alone.
            pad.Authenticate(null);
            // The last two answer bytes are read little-endian: 34 12 gives 0x1234.
            Assert.Equal(0x1234, pad.InjectKey(new byte[] { 0x01 }));
            string[] sent = Stub.Sent();
            Assert.Equal(new[] { "0E02", "0E02", "0B05", "0B63", "0F011112131415161718", "0F00", "105800", "105801", "580115" },
                         sent.Select(l => l.Substring(0, l.StartsWith("0F01") ? 20 : l.StartsWith("5") || l.StartsWith("1") ? 6 : 4)));
        }

        [Fact]
        public void ARefusedCommandThrows()
        {
            Connected("04 status 81");
            IPADException error = Assert.Throws<IPADException>(() => pad.RequestPIN(15, PinMsg.EnterPin, 4, 12, Buzzer.None, 0));
            // A status answer of 0x81 makes the command throw with the code in the message, and
            // the pad still takes GetStatus afterwards.
            Assert.Contains("0x81", error.Message);
            pad.GetStatus();
        }
    }
}
