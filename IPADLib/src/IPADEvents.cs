/*
 * Declares the delegate types for IPAD's events and the IDispatch source interface that COM
 * clients implement to receive them. COM maps events by name, so the interface's methods must
 * match IPAD's event names. The interface has no member for DataBlockRcvdEvent, so that event
 * reaches .NET subscribers only.
 */
using System.Runtime.InteropServices;

namespace IPADLib
{
    public delegate void PINRequestCompleteEventHandler(object sender, PINRequestCompleteEventArgs e);

    public delegate void CardRequestCompleteEventHandler(object sender, CardRequestCompleteEventArgs e);

    public delegate void GetKeyCompleteEventHandler(object sender, GetKeyCompleteEventArgs e);

    public delegate void DisplayCompleteEventHandler(object sender, DisplayCompleteEventArgs e);

    public delegate void DeviceStateChangedEventHandler(object sender, DeviceStateChangeEventArgs e);

    /// <summary>
    /// Used only by IPAD's DataBlockRcvdEvent, which the COM source interface below doesn't list.
    /// </summary>
    public delegate void DataBlockEventHandler(object sender, DataBlockCompleteEventArgs e);

    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IPADEvents
    {
        void PINRequestCompleteEvent(object sender, PINRequestCompleteEventArgs e);
        void CardRequestCompleteEvent(object sender, CardRequestCompleteEventArgs e);
        void GetKeyCompleteEvent(object sender, GetKeyCompleteEventArgs e);
        void DisplayCompleteEvent(object sender, DisplayCompleteEventArgs e);
        void StateChangedEvent(object sender, DeviceStateChangeEventArgs e);
    }
}
