/*
 * Exception that DeviceMonitor throws from RegisterForEvents when it is given a zero window
 * handle.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace IPADLib
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class DeviceMonitorException : ApplicationException
    {
        public DeviceMonitorException(string aMessage)
            : base(aMessage)
        {
        }
    }
}
