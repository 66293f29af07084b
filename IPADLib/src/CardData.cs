using System;
using System.Runtime.InteropServices;

namespace IPADLib
{
    /// <summary>
    /// A swiped card as the pad reports it. Report 0x22: bytes 1 to 3 are the lengths of tracks 1
    /// to 3, byte 4 the operation status, byte 5 the card status, bytes 6 and 7 the statuses of
    /// tracks 1 and 2, then the bytes of track 1 and of track 2 from offset 8. Report 0x23 brings
    /// track 3: byte 1 its status, its bytes from offset 2.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class CardData
    {
        public IPADStatus OpStatus;
        public CardStatus CardStatus;
        public byte[] Track1;
        public byte[] Track2;
        public byte[] Track3;
        public IPADStatus Track1Status;
        public IPADStatus Track2Status;
        public IPADStatus Track3Status;

        private byte track1Length;
        private byte track2Length;
        private byte track3Length;

        internal CardData(byte track1, byte track2, byte track3)
        {
            track1Length = track1;
            track2Length = track2;
            track3Length = track3;
        }

        /// <summary>
        /// Takes the statuses and track bytes of a 0x22 or 0x23 report; returns false for any
        /// other report.
        /// </summary>
        public bool ParseData(byte[] data)
        {
            if (data[0] == 0x22)
            {
                OpStatus = (IPADStatus)data[4];
                CardStatus = (CardStatus)data[5];
                Track1Status = (IPADStatus)data[6];
                Track2Status = (IPADStatus)data[7];
                Track1 = new byte[track1Length];
                Track2 = new byte[track2Length];
                Buffer.BlockCopy(data, 8, Track1, 0, track1Length);
                Buffer.BlockCopy(data, 8 + track1Length, Track2, 0, track2Length);
                return true;
            }

            if (data[0] == 0x23)
            {
                Track3Status = (IPADStatus)data[1];
                Track3 = new byte[track3Length];
                Buffer.BlockCopy(data, 2, Track3, 0, track3Length);
                return true;
            }

            return false;
        }
    }
}
