/*
 * Carries the lowercased interface name of an attached or removed device to DeviceMonitor
 * handlers; only code in this assembly can create one.
 */
using System;
using System.Runtime.InteropServices;

namespace IPADLib
{

    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class DeviceMonitorEventArgs : EventArgs
    {
        public readonly string device;
       
        internal DeviceMonitorEventArgs(string s)
        {
            device = s;
        }
    }
}
