using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using IPADLib;
using Xunit;

namespace Tests
{
    public class DeviceMonitorTests : IDisposable
    {
        /// <summary>
        /// Upper-case here, while the events must report the name lower-cased.
        /// </summary>
        const string PadName = @"\\?\HID#VID_0801&PID_3004#7&1A2B&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}";
        readonly Form form = new Form();
        readonly DeviceMonitor monitor = new DeviceMonitor();
        readonly List<string> events = new List<string>();

        public DeviceMonitorTests()
        {
            // Gives the stub an empty device list and clears its log, so the last test sees only
            // this fixture's register calls.
            Stub.Attach();
            monitor.DeviceAttachedEvent += (s, e) => events.Add("attached " + e.device);
            monitor.DeviceRemovedEvent += (s, e) => events.Add("removed " + e.device);
            // Registration needs a real window handle, so the form's handle is created here.
            monitor.RegisterForEvents(form.Handle);
        }

        public void Dispose()
        {
            monitor.Dispose();
            form.Dispose();
        }

        /// <summary>
        /// Does what Windows does: sends the window WM_DEVICECHANGE with a device broadcast.
        /// </summary>
        void Broadcast(int deviceEvent, int deviceType, string name)
        {
            NativeWin32.DeviceBroadcastInterface broadcast = new NativeWin32.DeviceBroadcastInterface();
            // Size must be set before allocating, so the block holds the whole marshalled
            // structure.
            broadcast.Size = Marshal.SizeOf(broadcast);
            broadcast.DeviceType = deviceType;
            broadcast.Name = name;
            IntPtr data = Marshal.AllocHGlobal(broadcast.Size);
            Marshal.StructureToPtr(broadcast, data, false);
            // XplatUI and Msg are not public, so SendMessage is reached by reflection.
            Type xplat = typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUI");
            Type msg = typeof(Form).Assembly.GetType("System.Windows.Forms.Msg");
            xplat.GetMethod("SendMessage", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public, null,
                            new[] { typeof(IntPtr), msg, typeof(IntPtr), typeof(IntPtr) }, null)
                 .Invoke(null, new object[] { form.Handle, Enum.ToObject(msg, 0x0219), (IntPtr)deviceEvent, data });
            // Freed only after SendMessage returns, because the handler reads the broadcast from
            // this block.
            Marshal.FreeHGlobal(data);
        }

        [Fact]
        public void ThePadAttachedAndRemovedRaisesEvents()
        {
            Broadcast(0x8000, 5, PadName);
            Broadcast(0x8004, 5, PadName);
            Assert.Equal(new[] { "attached " + PadName.ToLower(), "removed " + PadName.ToLower() }, events);
        }

        [Fact]
        public void OtherDevicesAndNoticesRaiseNothing()
        {
            // A PID of 3005, device type 2 and notice 0x8001 must all be ignored; only 0x8000 and
            // 0x8004 for the pad with type 5 raise events.
            Broadcast(0x8000, 5, PadName.Replace("3004", "3005"));
            Broadcast(0x8000, 2, PadName);
            Broadcast(0x8001, 5, PadName);
            Assert.Empty(events);
        }

        [Fact]
        public void EnabledStopsAndRestartsTheEvents()
        {
            // Notices while disabled are dropped, not queued: re-enabling gives only the later
            // one.
            monitor.Enabled = false;
            Broadcast(0x8000, 5, PadName);
            Assert.Empty(events);
            monitor.Enabled = true;
            Broadcast(0x8000, 5, PadName);
            Assert.Single(events);
        }

        [Fact]
        public void AZeroHandleThrowsAndDisposeUnregisters()
        {
            DeviceMonitor unregistered = new DeviceMonitor();
            // A zero handle throws, yet Dispose still logs an unregister with handle 0.
            Assert.Throws<DeviceMonitorException>(() => unregistered.RegisterForEvents(IntPtr.Zero));
            unregistered.Dispose();
            monitor.Dispose();
            string[] sent = Stub.Sent();
            // The first log line is the fixture's register; after it come the failed monitor's
            // "unregister 0", then the matching unregister of the fixture's monitor, which the
            // fixture disposes a second time afterwards.
            Assert.Equal(new[] { "unregister 0", sent[0].Replace("register", "unregister") }, sent.Skip(1));
        }
    }
}
