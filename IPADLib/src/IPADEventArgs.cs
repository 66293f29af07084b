using System;
using System.Runtime.InteropServices;

namespace IPADLib
{
    /// <summary>
    /// Report 0x24: byte 1 the status, bytes 2 to 11 the KSN, bytes 12 to 19 the encrypted PIN
    /// block.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class PINRequestCompleteEventArgs : EventArgs
    {
        public readonly IPADStatus OpStatus;
        public readonly byte[] KSN = new byte[10];
        public readonly byte[] EPB = new byte[8];

        internal PINRequestCompleteEventArgs(byte[] data)
        {
            OpStatus = (IPADStatus)data[1];
            Buffer.BlockCopy(data, 2, KSN, 0, KSN.Length);
            Buffer.BlockCopy(data, 12, EPB, 0, EPB.Length);
        }
    }

    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class CardRequestCompleteEventArgs : EventArgs
    {
        public readonly IPADStatus OpStatus;
        public readonly CardStatus CardStatus;
        public readonly CardData card;

        internal CardRequestCompleteEventArgs(CardData c)
        {
            card = c;
            OpStatus = c.OpStatus;
            CardStatus = c.CardStatus;
        }
    }

    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class GetKeyCompleteEventArgs : EventArgs
    {
        public readonly IPADStatus OpStatus;
        public readonly KeyMask Key;

        internal GetKeyCompleteEventArgs(byte reason, byte mask)
        {
            OpStatus = (IPADStatus)reason;
            Key = (KeyMask)mask;
        }
    }

    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class DisplayCompleteEventArgs : EventArgs
    {
        public readonly IPADStatus OpStatus;

        internal DisplayCompleteEventArgs(byte reason)
        {
            OpStatus = (IPADStatus)reason;
        }
    }

    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class DeviceStateChangeEventArgs : EventArgs
    {
        public readonly DeviceState State;
        public readonly SessionState Session;
        public readonly DeviceStatus Status;
        public readonly CardType CardType;
        public readonly byte Reserved;

        internal DeviceStateChangeEventArgs(byte state, byte session, byte status, byte cardType, byte reserved)
        {
            State = (DeviceState)state;
            Session = (SessionState)session;
            Status = (DeviceStatus)status;
            CardType = (CardType)cardType;
            Reserved = reserved;
        }
    }

    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class DataBlockCompleteEventArgs : EventArgs
    {
        public readonly IPADStatus OpStatus;
        public readonly byte DataType;
        public readonly byte[] Data;

        internal DataBlockCompleteEventArgs(byte status, byte type, byte[] data)
        {
            OpStatus = (IPADStatus)status;
            DataType = type;
            Data = data;
        }
    }
}
