/*
 * Declares the delegate types for DeviceMonitor's attach and remove events, the IDispatch source
 * interface that COM clients sink those events through, and the interface DeviceMonitor exposes to
 * COM callers.
 */
using System;
using System.Runtime.InteropServices;

namespace IPADLib
{
    public delegate void DeviceAttachedEventHandler(object sender, DeviceMonitorEventArgs e);

    public delegate void DeviceRemovedEventHandler(object sender, DeviceMonitorEventArgs e);

    /// <summary>
    /// COM connection points map events by name, so these method names must stay the same as the
    /// event names on DeviceMonitor.
    /// </summary>
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface DeviceMonitorEvents
    {
        void DeviceAttachedEvent(object sender, DeviceMonitorEventArgs e);
        void DeviceRemovedEvent(object sender, DeviceMonitorEventArgs e);
    }

    public interface DeviceMonitorInterface
    {
        void RegisterForEvents(IntPtr aHandle);
        void Dispose();
    }
}
