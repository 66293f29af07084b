/*
 * Drives a PIN pad over HID feature reports. Each request method packs a command byte, from frep
 * or a literal, and its parameters into a byte array and passes it to SendCommand, which sends it
 * and then reads the msgack report; if the device didn't accept that command, it throws. Results
 * arrive later as asynchronous input reports, which HandleAsyncInputReport turns into .NET events
 * by report type. The card field holds card data between its two reports, and the bigbuf fields
 * collect a multi-packet data block across 0x29 reports. Query methods follow a command with
 * GetFeature to read the reply.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Permissions;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace IPADLib
{
    public enum FunctionKey : byte
    {
        Left = 0x71,
        Middle = 0x72,
        Right = 0x74,
        Enter = 0x78
    };

    public enum DeviceState : byte
    {
        Idle = 0,
        Session = 1,
        WaitForCard = 2,
        WaitForPIN = 3,
        WaitForSelection = 4,
        DisplayingMsg = 5,
        TestMode = 6
    };

    [Flags]
    public enum SessionState : byte
    {
        AmountSent = 0x01,
        ExtPANSent = 0x02,
        PANParsedFromCard = 0x04,
        CardDataAvailable = 0x08,
        PwrChg = 0x80
    };

    [Flags]
    public enum KeyMask : byte
    {
        Left = 0x01,
        Middle = 0x02,
        Right = 0x04,
        Enter = 0x08
    };

    public enum CardMsg : byte
    {
        SwipeCardIdle = 0,
        SwipeCard = 1,
        PleaseSwipeCard = 2,
        PleaseSwipeAgain = 3
    };

    public enum PinMsg : byte
    {
        EnterPin = 0,
        EnterPinAmt = 1,
        ReenterPINAmt = 2,
        ReenterPIN = 3,
        VerifyPIN = 4
    };

    public enum ResponseMsg : byte
    {
        TransactionType = 0,
        AmountOk = 1
    };

    public enum DisplayMsg : byte
    {
        Blank = 0,
        Approved = 1,
        Declined = 2,
        Cancelled = 3,
        ThankYou = 4,
        PINInvalid = 5,
        Processing = 6,
        PleaseWait = 7,
        HandsOff = 8
    };

    public enum Buzzer : byte
    {
        None = 0,
        SingleBeep = 1,
        DoubleBeep = 2
    }

    public enum AmountType : byte
    {
        Credit = 0,
        Debit = 1
    }

    public enum CardType : byte
    {
        Other = 0,
        Financial = 1,
        AAMVA = 2,
        Unknown = 3
    }

    public enum CardStatus : byte
    {
        OK = 0,
        Err_Trk1 = 0x02,
        Err_Trk2 = 0x04,
        Err_Trk3 = 0x08
    }

    public enum IPADStatus : byte
    {
        OK = 0,
        UserCancel = 1,
        Timeout = 2,
        HostCancel = 3,
        VerifyFail = 4,
        KBSecurity = 5,

        Err_Security = 0x80,
        Err_NotIdle = 0x81,
        Err_Data = 0x82,
        Err_Length = 0x83,
        Err_PANExists = 0x84
    }

    [Flags]
    public enum DeviceStatus : byte
    {
        NotAuth = 0x40,
        Tamper = 0x10,
        /// <summary>
        /// PINKey and MSRKey each cover two bits (0x03 and 0x0C), so test them with a mask rather
        /// than as single flags.
        /// </summary>
        PINKey = 0x03,
        MSRKey = 0x0c
    }

    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComSourceInterfaces(typeof(IPADEvents))]
    public class IPAD : HIDDevice
    {
        /// <summary>
        /// Hides the Status member inherited from HIDDevice.
        /// </summary>
        public new enum Status : byte
        {
            OK = 0,
            UserCancel = 1,
            Timeout = 2,
            HostCancel = 3,

            Err_Security = 0x80,
            Err_NotIdle = 0x81,
            Err_NotValidParam = 0x82
        } ;

        /// <summary>
        /// Each value is the report ID placed in byte 0 of a command, and msgack is also the ID of
        /// the acknowledgement report that SendCommand reads.
        /// </summary>
        protected enum frep : byte
        {
            msgack = 0x01,
            endsession = 0x02,
            startmsr = 0x03,
            getpin = 0x04,
            cancel = 0x05,
            getsel = 0x06,
            dspmsg = 0x07,
            getsts = 0x08,
            getdevinfo = 0x09,
            getmsrdata = 0x0A,
            startsig = 0x0B,
            sendtrandata = 0x0D
        } ;

        // Events
        public event PINRequestCompleteEventHandler PINRequestCompleteEvent;
        public event CardRequestCompleteEventHandler CardRequestCompleteEvent;
        public event GetKeyCompleteEventHandler GetKeyCompleteEvent;
        public event DisplayCompleteEventHandler DisplayCompleteEvent;
        public event DeviceStateChangedEventHandler StateChangedEvent;
        public event DataBlockEventHandler DataBlockRcvdEvent;

        /// <summary>
        /// Created by a 0x22 report and completed by a later 0x23 report for the same swipe.
        /// </summary>
        private CardData card;
        /// <summary>
        /// State of the 0x29 block transfer: the payload stream, its status, its type, and the
        /// length declared in the header packet.
        /// </summary>
        private System.IO.MemoryStream bigbuf;
        private byte bigbufsts;
        private byte bigbuftype;
        private int bigbuflen;

        public void Close()
        {
            Dispose();
        }

        public void Connect(string path)
        {
            // A null path throws here, before base.Connect is tried.
            if (path == null)
            {
                throw new System.ArgumentNullException();
            }

            // Any failure in base.Connect is replaced by a generic exception, and the original
            // exception's details are not passed on.
            try
            {
                base.Connect(path);
            }
            catch
            {
                throw new Exception("Could not find IPAD.");
            }            
        }

        protected override void HandleAsyncInputReport(byte[] data)
        {
            // Byte 0 is the input report ID; report types not listed here are ignored.
            byte type = data[0];
            switch (type)
            {
                case 0x20:	// SET_DEV_STS_EVENT Input Report
                    // Bytes 1 through 5 go to DeviceStateChangeEventArgs in order.
                    if (StateChangedEvent != null) StateChangedEvent(this, new DeviceStateChangeEventArgs(data[1],data[2],data[3],data[4],data[5]));
                    break;

                case 0x22:	// SET_CARD_DATA_EVENT input report
                    {
                        byte track1 = data[1];
                        byte track2 = data[2];
                        byte track3 = data[3];

                        // Each 0x22 report replaces the card object kept from the previous swipe.
                        this.card = new CardData(track1, track2, track3);
                        this.card.ParseData(data);

                        // no card swiped. we must manually ack this report.
                        if (track1 == 0 && track2 == 0)
                        {
                            // Sending getmsrdata with a zero parameter acknowledges the report; no
                            // event is raised in this case.
                            byte[] tempData = new byte[2];
                            tempData[0] = (byte)frep.getmsrdata;
                            SendCommand(tempData);
                        }

                        else
                        {
                            if (CardRequestCompleteEvent != null)
                            {
                                CardRequestCompleteEventArgs e = new CardRequestCompleteEventArgs(this.card);
                                CardRequestCompleteEvent(this, e);
                            }
                        }
                    }
                    break;

                case 0x23:	// SET_TRACK3_DATA_EVENT input report
                    // Adds track 3 data to the card built from the preceding 0x22 report;
                    // CardRequestCompleteEvent fires again only when ParseData returns true.
                    if (card.ParseData(data))
                    {
                        if (CardRequestCompleteEvent != null)
                        {
                            CardRequestCompleteEventArgs e = new CardRequestCompleteEventArgs(card);
                            CardRequestCompleteEvent(this, e);
                        }
                    }
                    break;

                case 0x24:	// SET_PIN_EVENT input report
                    if (PINRequestCompleteEvent != null)
                    {
                        PINRequestCompleteEventArgs e = new PINRequestCompleteEventArgs(data);
                        PINRequestCompleteEvent(this, e);
                    }
                    break;

                case 0x25:	// SET_SELECTION_EVENT input report
                    byte reason = data[1];
                    byte mask = data[2];

                    if (GetKeyCompleteEvent != null)
                    {
                        GetKeyCompleteEventArgs e = new GetKeyCompleteEventArgs(reason, mask);
                        GetKeyCompleteEvent(this, e);
                    }
                    break;

                case 0x27:	// SET_DISPLAY_EVENT input report
                    byte displayReason = data[1];

                    if (this.DisplayCompleteEvent != null)
                    {
                        DisplayCompleteEventArgs e = new DisplayCompleteEventArgs(displayReason);
                        this.DisplayCompleteEvent(this, e);
                    }
                    break;

                case 0x29:	// SET_TRAN_DATA_EVENT input report
                    // Byte 2 is the packet status: 0x00 marks a header packet, 0x63 marks the end,
                    // and any other value marks a data packet whose length is in byte 3 and whose
                    // payload starts at byte 4.
                    byte packetStatus = data[2];

                    if (packetStatus == 0x63)
                    {
                        DataBlockCompleteEventArgs e =
                        new DataBlockCompleteEventArgs(0, this.bigbuftype, this.bigbuf.ToArray());
                        if (DataBlockRcvdEvent != null) DataBlockRcvdEvent(this, e);
                        this.bigbuf.Close();
                    }

                    else if (packetStatus == 0x00)
                    {
                        bigbuftype = data[1];
                        bigbufsts = data[3];

                        if (bigbufsts == 0x00)
                        {
                            // The length is little-endian; for example, data[4] = 0x10 and data[5]
                            // = 0x02 give 0x0210 = 528, which is used as the stream's starting
                            // capacity.
                            bigbuflen = data[4] + (data[5] << 8);
                            bigbuf = new System.IO.MemoryStream(bigbuflen);
                        }

                        else
                        {
                            // A nonzero header status is reported at once with an empty payload,
                            // and no stream is created.
                            bigbuflen = 0;

                            DataBlockCompleteEventArgs e =
                            new DataBlockCompleteEventArgs(this.bigbufsts, this.bigbuftype, new byte[0]);
                            if (DataBlockRcvdEvent != null) DataBlockRcvdEvent(this, e);
                        }
                    }

                    else
                    {
                        byte dlen = data[3];
                        // Packets are appended in the order they arrive; their packet numbers are
                        // not checked.
                        this.bigbuf.Write(data, 4, dlen);
                    }
                    break;
            }
        }

        // see USB IPAD ICD v1.14 for the following parameter details!
        public void RequestPIN(byte waitTime, PinMsg pinMsg, byte min, byte max, Buzzer tones, byte options)
        {
            // Max goes in the high nibble and min in the low nibble: min 4 and max 12 give 0xC4.
            // Both must fit in four bits, because higher bits of max are dropped by the cast and
            // higher bits of min spill into max's nibble.
            byte lrange = (byte)((max << 4) | min);

            byte[] data = new byte[6];
            data[0] = (byte)frep.getpin;
            data[1] = waitTime;
            data[2] = (byte)pinMsg;
            data[3] = lrange;
            data[4] = (byte)tones;
            data[5] = options;
            SendCommand(data);
        }

        public void RequestCard(byte waitTime, CardMsg cardMsg, Buzzer tones)
        {
            byte[] data = new byte[4];
            data[0] = (byte)frep.startmsr;
            data[1] = waitTime;
            data[2] = (byte)cardMsg;
            data[3] = (byte)tones;
            SendCommand(data);
        }

        public void ConfirmAmount(byte waitTime, Buzzer tones)
        {
            // Allows the Middle and Right keys (mask 0x06); the other bytes are waitTime and
            // tones, filled in below.
            byte[] data = { (byte)frep.getsel, 0, (byte)ResponseMsg.AmountOk, (byte)(KeyMask.Middle | KeyMask.Right), 0 };
            data[1] = waitTime;
            data[4] = (byte)tones;
            SendCommand(data);
        }

        public void SelectCreditDebit(byte waitTime, Buzzer tones)
        {
            byte[] data = new byte[5];
            data[0] = (byte)(frep.getsel);
            data[1] = waitTime;
            data[2] = (byte)(ResponseMsg.TransactionType);
            // Allows only the Left and Right keys (mask 0x05).
            data[3] = (byte)(KeyMask.Left | KeyMask.Right);
            data[4] = (byte)(tones);
            SendCommand(data);
        }

        public void GetResponse(byte waitTime, ResponseMsg selectMsg, KeyMask mask, Buzzer tones)
        {
            byte[] data = new byte[5];
            data[0] = (byte)(frep.getsel);
            data[1] = waitTime;
            data[2] = (byte)selectMsg;
            data[3] = (byte)mask;
            data[4] = (byte)tones;
            SendCommand(data);
        }

        public void Display(byte waitTime, DisplayMsg message)
        {
            // A 20-byte report whose bytes after index 2 stay zero.
            byte[] data = new byte[20];
            data[0] = (byte)frep.dspmsg;
            data[1] = waitTime;
            data[2] = (byte)message;
            SendCommand(data);
        }

        public void CancelOperation()
        {
            byte[] data = new byte[2];
            data[0] = (byte)frep.cancel;
            SendCommand(data);
        }

        public void GetStatus()
        {
            byte[] data = new byte[2];
            data[0] = (byte)frep.getsts;
            SendCommand(data);
        }

        public void EndSession()
        {
            byte[] data = new byte[2];
            data[0] = (byte)frep.endsession;
            SendCommand(data);
        }

        /// <summary>
        /// Sends idlemsg in byte 1; the overload without a parameter leaves that byte zero.
        /// </summary>
        public void EndSession(byte idlemsg)
        {
            byte[] data = new byte[2];
            data[0] = (byte)frep.endsession;
            data[1] = idlemsg;
            SendCommand(data);
        }

        public void SendPAN(string AcctNum)
        {
            if (AcctNum == null)
            {
                throw new System.ArgumentNullException();
            }

            if (AcctNum.Length == 0)
            {
                throw new System.ArgumentException("No value is specified", "AcctNum");
            }

            // Byte 2 holds the length and the ASCII text starts at byte 3, so room is left for 22
            // characters; a longer number makes GetBytes throw, and characters outside ASCII are
            // encoded as '?'.
            byte[] data = new byte[25];
            ASCIIEncoding enc = new ASCIIEncoding();

            data[0] = (byte)frep.sendtrandata;
            data[1] = 0x01;
            data[2] = (byte)AcctNum.Length;
            enc.GetBytes(AcctNum, 0, AcctNum.Length, data, 3);
            SendCommand(data);
        }

        public void SendAmount(AmountType amountType, string amount)
        {
            if (amount == null)
            {
                throw new System.ArgumentNullException();
            }

            if (amount.Length == 0)
            {
                throw new System.ArgumentException("amount: No value is specified", "amount");
            }

            // Eleven characters after the 4-byte header fit easily in the 25-byte report.
            if (amount.Length > 11)
            {
                throw new System.ArgumentException("amount: The value length cannot be greater than 11 characters", "amount");
            }

            byte[] data = new byte[25];
            ASCIIEncoding enc = new ASCIIEncoding();

            data[0] = (byte)frep.sendtrandata;
            data[1] = 0x00;
            data[2] = (byte)amount.Length;

            // Credit is sent as 0x67 and Debit as 0x68; any other AmountType value is sent as its
            // own byte.
            if (amountType == AmountType.Credit)
            {
                data[3] = 0x67;
            }
            else if (amountType == AmountType.Debit)
            {
                data[3] = 0x68;
            }
            else
            {
                data[3] = (byte)amountType;
            }

            enc.GetBytes(amount, 0, amount.Length, data, 4);
            SendCommand(data);
        }

        // see USB IPAD ICD for the following parameter details!
        public void SendMultiData(byte cmd, byte[] block)
        {
            // Sends a header packet (number 0) with the total length in little-endian order, then
            // numbered packets of up to 60 bytes each starting at offset 4. For example, 130 bytes
            // go as packets 1 and 2 with 60 bytes each and packet 3 with 10 bytes; the loop stops
            // because 10 < 60. For 120 bytes, the third read returns 0 and nothing more is sent.
            // An empty block sends only the header. The packet number is a byte, so it wraps after
            // 255.
            byte[] data = new byte[64];

            // Initial packet with size of data
            data[0] = 0x10;
            data[1] = cmd;
            data[2] = 0x00;
            data[3] = (byte)(block.Length & 0xFF);
            data[4] = (byte)(block.Length >> 8);
            SendCommand(data);

            int pktnum = 1;
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream(block))
            {
                int rdlen;
                do
                {
                    // The same buffer is reused for every packet, so bytes past rdlen in a short
                    // final packet keep what the previous packet held.
                    data[2] = (byte)pktnum++;
                    rdlen = stream.Read(data, 4, 60);
                    data[3] = (byte)rdlen;
                    if (rdlen > 0) SendCommand(data);
                } while (rdlen == 60);
            }
        }

        public void SendBitmap(int slot, byte flag, byte[] data)
        {
            // A flag of zero skips the upload and sends only the slot command; the slot is 1-based
            // and is sent 0-based, so slot 1 goes out as 0.
            if (flag > 0) SendMultiData(0x0C, data);

            byte[] cmd = new byte[3];
            cmd[0] = 0x0C;
            cmd[1] = (byte)(slot - 1);
            cmd[2] = flag;
            SendCommand(cmd);
        }

        public void SendCert(byte certnum, byte[] data)
        {
            // Uploads the certificate as multi-packet data under command 0x58, then sends a 0x58
            // command that carries certnum.
            SendMultiData(0x58, data);

            byte[] param = new byte[3];
            param[0] = 0x58;
            param[1] = 0x01;
            param[2] = certnum;
            SendCommand(param);
        }

        public void SendSpecialCmd(byte[] data)
        {
            SendCommand(data);
        }

        public byte[] GetUserConfig()
        {
            byte[] data = new byte[9];

            // Reads the reply straight from a getdevinfo feature report, without sending a command
            // first.
            data[0] = (byte)frep.getdevinfo;
            GetFeature(ref data);
            return data;
        }


        public byte[] GetChallenge(byte id)
        {
            // The startsig reply is read into the same 14-byte buffer, and byte 0 is overwritten
            // with the sendtrandata value before the buffer is returned.
            byte[] data = new byte[14];
            data[0] = (byte)(frep.startsig);
            data[1] = id;
            SendCommand(data);
            GetFeature(ref data);

            data[0] = (byte)(frep.sendtrandata);
            return data;
        }

        public byte[] GetAuthToken()
        {
            byte[] buf = GetChallenge(0x63);
            byte[] token = new byte[0x08];
            // The token is bytes 2 through 9 of the challenge reply for id 0x63.
            Buffer.BlockCopy(buf, 2, token, 0, 0x08);
            return token;
        }

        public void Authenticate(byte[] token)
        {
            byte[] data = new byte[20];

            data[0] = 0x0F;
            // A missing token, or one that isn't exactly 8 bytes, sends flag 0 with no token
            // bytes.
            if (token == null || token.Length != 8) data[1] = 0x00;

            else
            {
                data[1] = 0x01;
                Buffer.BlockCopy(token, 0, data, 2, 0x08);
            }

            SendCommand(data);
        }

        public string GetKeyInfo(byte id)
        {
            ASCIIEncoding enc = new ASCIIEncoding();

            byte[] data = new byte[IPAD.FeatureReportLength + 1];
            data[0] = 0x0E;
            data[1] = id;
            SendCommand(data);
            GetFeature(ref data);

            // Byte 2 is nonzero when the item is present, byte 3 gives its length and the data
            // starts at byte 4; GetBinInfo reads the same 0x0E reply as raw bytes.
            if (data[2] != 0)
            {
                return enc.GetString(data, 4, data[3]);
            }

            else return String.Empty;
        }

        public byte[] GetBinInfo(byte id)
        {
            byte[] data = new byte[IPAD.FeatureReportLength + 1];
            data[0] = 0x0E;
            data[1] = id;
            SendCommand(data);
            GetFeature(ref data);

            if (data[2] != 0)
            {
                byte[] retbuf = new byte[data[3]];
                Buffer.BlockCopy(data, 4, retbuf, 0, retbuf.Length);
                return retbuf;
            }
            else return new byte[0];
        }


        public byte[] GetRandom()
        {
            byte[] data = new byte[IPAD.FeatureReportLength + 1];

            data[0] = 0x13;
            GetFeature(ref data);
            // Copies 48 bytes starting at offset 4, so FeatureReportLength + 1 must be at least
            // 52.
            byte[] rnd = new byte[48];
            Buffer.BlockCopy(data, 0x04, rnd, 0, rnd.Length);
            return rnd;
        }

        public ushort InjectKey(byte[] msg)
        {
            // Uploads the key message through SendCert with number 0x15, then reads the 0x0E
            // feature report for the result.
            SendCert(0x15, msg);

            byte[] data = new byte[IPAD.FeatureReportLength + 1];
            data[0] = 0x0E;
            GetFeature(ref data);
            // BitConverter reads bytes 4 and 5 in the machine's byte order, which is low byte
            // first on little-endian systems.
            return BitConverter.ToUInt16(data, 0x04);
        }

        /// <summary>
        /// Sends the feature report and then reads msgack: byte 1 is the device error and byte 2
        /// echoes the command ID. For example, sending getpin (0x04) with the ack 01 00 04 passes,
        /// while the ack 01 82 04 throws "IPAD Command 4 failed with device error = 0x82".
        /// </summary>
        protected void SendCommand(byte[] data)
        {
            try
            {
                SendFeature(data);
            }
            catch (Exception ex)
            {
                // Send failures are rethrown as IPADException carrying only the original message.
                throw new IPADException(ex.Message);
            }

            byte[] buf = new byte[FeatureReportLength + 1];
            buf[0] = (byte)frep.msgack;
            
            GetFeature(ref buf);
            if (buf[1] != 0x00 || buf[2] != data[0])
                throw new IPADException(String.Format("IPAD Command {0} failed with device error = 0x{1:X2}", buf[2], buf[1]));
        }

        protected override void Dispose(bool bDisposing)
        {
            base.Dispose(bDisposing);
        }

    }
}
