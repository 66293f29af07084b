/*
 * Subclasses a window supplied by the caller to watch WM_DEVICECHANGE, and raises attach and
 * remove events for HID interfaces whose name contains the same vid/pid string that DeviceManager
 * searches for. RegisterForEvents stores the window handle, registers that window for HID-class
 * notifications through NativeWin32, and turns on Enabled, which attaches this NativeWindow so
 * messages reach WndProc. Enabled only switches the subclassing on or off and leaves the
 * registration in place; Dispose turns it off and unregisters. COM clients receive the events
 * through DeviceMonitorEvents.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace IPADLib
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(DeviceMonitorEvents))]	
    public class DeviceMonitor : NativeWindow, DeviceMonitorInterface
    {
        /// <summary>
        /// Values are the DBT_ event codes that arrive in WParam of WM_DEVICECHANGE.
        /// </summary>
        public enum DeviceEvent
        {
            Arrival = 0x8000, 
            QueryRemove = 0x8001,
            QueryRemoveFailed = 0x8002,
            RemovePending = 0x8003,
            RemoveComplete = 0x8004,
            Specific = 0x8005,
            Custom = 0x8006,	
        }

        /// <summary>
        /// Values are the DBT_DEVTYP_ codes found in the device type field of the broadcast header.
        /// </summary>
        public enum DeviceType
        {
            OEM = 0,
            DeviceNode = 1,
            Volume = 2,
            Port = 3,
            Net = 4,
            Interface = 5,
        }

        private const int WM_DEVICECHANGE = 0x0219;
        public event DeviceAttachedEventHandler DeviceAttachedEvent;
        public event DeviceRemovedEventHandler DeviceRemovedEvent;

        /// <summary>
        /// fHandle is the window passed to RegisterForEvents; fNotifyHandle is the registration
        /// handle that must be passed back to unregister.
        /// </summary>
        private IntPtr fHandle;
        private IntPtr fNotifyHandle;
        private bool fDisposed = false;
        private bool fEnabled = false;
        /// <summary>
        /// Acts only on a change of value, so setting the value it already has does nothing.
        /// </summary>
        public bool Enabled
        {
            get
            {
                return fEnabled;
            }

            set
            {
                if (!fEnabled && value)
                {
                    // Handle is NativeWindow's current attachment; checking it avoids attaching
                    // twice or releasing a window that isn't attached.
                    if (Handle == IntPtr.Zero)
                        AssignHandle(fHandle);

                    fEnabled = true;
                }

                else if (fEnabled && !value)
                {
                    if (Handle != IntPtr.Zero)
                        ReleaseHandle();

                    fEnabled = false;
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Unregisters once; fNotifyHandle is still zero if RegisterForEvents never ran, so the
        /// unregister call then gets a zero handle.
        /// </summary>
        protected virtual void Dispose(bool aDisposing)
        {
            // Disabling first releases the window subclass before the notification registration is
            // dropped.
            if (!fDisposed)
            {
                Enabled = false;
                NativeWin32.UnregisterForUsbEvents( fNotifyHandle );
            }
            fDisposed = true;
        }

        public DeviceMonitor()
        {
        }

        /// <summary>
        /// Dispose(bool) never reads its argument, so finalization does the same work as Dispose().
        /// </summary>
        ~DeviceMonitor()
        {
            Dispose(false);
        }

        public void RegisterForEvents(IntPtr aHandle)
        {
            // A zero handle throws before any state changes.
            if (aHandle != IntPtr.Zero)
                fHandle = aHandle;
            else
                throw new DeviceMonitorException("Invalid handle!");

            // Clearing the disposed flag lets a monitor that was disposed be registered again.
            fDisposed = false;
            fNotifyHandle = NativeWin32.RegisterForUsbEvents( fHandle, NativeWin32.HIDGuid );
            Enabled = true;
        }

        protected override void WndProc(ref Message aMessage)
        {
            // The base handler runs first, so the window keeps its normal processing and events
            // are raised afterwards.
            base.WndProc(ref aMessage);

            if (aMessage.Msg == WM_DEVICECHANGE)
            {
                DeviceEvent lEvent = (DeviceEvent)(int)aMessage.WParam;

                if (lEvent == DeviceEvent.Arrival || lEvent == DeviceEvent.RemoveComplete)
                {
                    // Offset 4 skips the DWORD size field of DEV_BROADCAST_HDR and reads its
                    // device type field.
                    int lDevType = 
                        Marshal.ReadInt32(aMessage.LParam, 4);

                    if (lDevType == (int)DeviceType.Interface)
                    {
                        // Only for the interface type does LParam point at a
                        // DEV_BROADCAST_DEVICEINTERFACE whose Name is the interface path.
                        NativeWin32.DeviceBroadcastInterface lInterface = (NativeWin32.DeviceBroadcastInterface)
                        Marshal.PtrToStructure(aMessage.LParam, typeof(NativeWin32.DeviceBroadcastInterface));

                        // Lowering the case lets the lowercase-hex vid/pid string match whatever
                        // case the system reports the name in.
                        string lName = lInterface.Name.ToLower();
                        string usbString = String.Format("vid_{0:x4}&pid_{1:x4}", 0x0801, 0x3004);
                        if (lName.Contains(usbString))
                        {
                            DeviceMonitorEventArgs e = new DeviceMonitorEventArgs(lName); 
                            if (lEvent == DeviceEvent.Arrival)
                            {
                                if (DeviceAttachedEvent != null) DeviceAttachedEvent(this, e);
                            }
                            else
                            {
                                if (DeviceRemovedEvent != null) DeviceRemovedEvent(this, e);
                            }
                        }
											
                    }

                }
            }
        }

    }
}
