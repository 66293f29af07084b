/*
 * Finds attached HID interfaces whose path contains "vid_0801&pid_3004" and opens each one briefly
 * to read its product string, serial string and HID attributes into a USBDevInfo. CreateList calls
 * FindHIDDevices, which walks the interfaces by index, turns each into a path with GetDevicePath
 * and calls GetDeviceInfo on paths that match. The list it builds replaces the public USBDevices
 * list. FindIPAD rebuilds that list and returns the first entry's path, so its answer follows the
 * order in which the system enumerates interfaces.
 */
using System;
using Microsoft.Win32.SafeHandles;
using System.Text;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace IPADLib
{
    [ClassInterface(ClassInterfaceType.AutoDual)]
	public  class DeviceManager : NativeWin32
	{
        /// <summary>
        /// Stays null until CreateList first runs; after that, each CreateList call assigns a new
        /// list.
        /// </summary>
        public List<USBDevInfo> USBDevices;

		public DeviceManager()
		{
        }

        /// <summary>
        /// Returns null only when the device can't be opened; if a string or attribute query fails,
        /// the record still comes back with that field left null or zero. The share mode is 0, so
        /// the open can fail while another handle to the device is held.
        /// </summary>
        public USBDevInfo GetDeviceInfo(string devPath)
        {
            // One buffer serves both string queries; each value is copied out with ToString before
            // the buffer is used again.
            StringBuilder lUsbInfo = new StringBuilder(128);
            USBDevInfo dev = new USBDevInfo(devPath);
            IntPtr hidHandle = CreateFile(devPath,GENERIC_READ | GENERIC_WRITE,0,IntPtr.Zero,OPEN_EXISTING,FILE_FLAG_OVERLAPPED,IntPtr.Zero);
            if (hidHandle != InvalidHandleValue)
            {
                if (HidD_GetProductString(hidHandle, lUsbInfo, lUsbInfo.Capacity + 1))
                {
                    dev.SetModel(lUsbInfo.ToString());
                }
                if (HidD_GetSerialNumberString(hidHandle, lUsbInfo, lUsbInfo.Capacity + 1))
                {
                    dev.SetSerial(lUsbInfo.ToString());
                }
                HidAttributes lAttrib;
                if (HidD_GetAttributes(hidHandle, out lAttrib))
                {
                    dev.SetVersion(lAttrib.VersionNumber);
                    dev.SetPID(lAttrib.ProductID);
                    dev.SetVID(lAttrib.VendorID);
                }
                // The handle is closed at once, so the record keeps only the path; a later Connect
                // has to reopen the device by that path.
                CloseHandle(hidHandle);
                hidHandle = IntPtr.Zero;
                return dev;
            }
            else
            {
                return null;
            }
            
        }

        /// <summary>
        /// Uses the two-call SetupAPI pattern: the first call, with no buffer, fails and reports
        /// the size it needs, and the second fills the detail struct. Returns null if the first
        /// call succeeds or the second one fails.
        /// </summary>
        private string GetDevicePath(IntPtr hInfoSet, ref DeviceInterfaceData oInterface)
        {
            UInt32 lRequiredSize = 0;
            // Get the required size to populate the interface data
            if (!SetupDiGetDeviceInterfaceDetail(hInfoSet, ref oInterface, IntPtr.Zero, 0, ref lRequiredSize, IntPtr.Zero))
            {
                DeviceInterfaceDetailData oDetail = new DeviceInterfaceDetailData();

                // Size is the fixed header size that SetupAPI checks for this struct, not the size
                // of the whole buffer, and it differs with pointer width.
                if (IntPtr.Size == 8) // for 64 bit operating systems
                    oDetail.Size = 8;
                else // for 32 bit systems
                    oDetail.Size = 5;

                if (SetupDiGetDeviceInterfaceDetail(hInfoSet, ref oInterface, ref oDetail, lRequiredSize, ref lRequiredSize, IntPtr.Zero))
                    return oDetail.DevicePath;
            }

            return null;
        }

        public void CreateList()
        {
            // Clearing empties the old list object in place, so a caller still holding the
            // previous USBDevices reference sees it become empty.
            if (USBDevices != null && USBDevices.Count != 0)
            {
                USBDevices.Clear();
            }

            USBDevices = FindHIDDevices(0x0801, 0x3004);
        }

        private List<USBDevInfo> FindHIDDevices(int nVid, int nPid)
        {
            List<USBDevInfo> retList = new List<USBDevInfo>();
            // For example, 0x0801 and 0x3004 give "vid_0801&pid_3004". The IndexOf match below is
            // case-sensitive, so a path must contain these lowercase hex digits to match.
            string strPath = String.Format("vid_{0:x4}&pid_{1:x4}", nVid, nPid);

            // Use the HID class guid in the search.
            // This Guid should be defined in hidclass.h but is not.
            Guid lhidguid = HIDGuid;

            // DIGCF_PRESENT limits the set to devices attached right now, and
            // DIGCF_INTERFACEDEVICE lists interfaces of the HID class guid rather than device
            // nodes.
            IntPtr hInfoSet = SetupDiGetClassDevs(ref lhidguid,null, IntPtr.Zero, DIGCF_INTERFACEDEVICE | DIGCF_PRESENT);
            try
            {
                DeviceInterfaceData oInterface = new DeviceInterfaceData();
                // SetupAPI checks this Size field against the struct size it expects before it
                // fills the struct.
                oInterface.Size = Marshal.SizeOf(oInterface);
                // The loop ends the first time enumeration returns false, which happens after the
                // last index or on any enumeration error.
                for (int device = 0; SetupDiEnumDeviceInterfaces(hInfoSet, 0, ref lhidguid, (UInt32)device, ref oInterface); device++)
                {
                    string devicePath = GetDevicePath(hInfoSet, ref oInterface);

                    // An interface whose path can't be read (null) is skipped.
                    if (devicePath != null && (devicePath.IndexOf(strPath) >= 0))
                    {
                        USBDevInfo dev = GetDeviceInfo(devicePath);
                        if (dev != null)
                        {
                            retList.Add(dev);
                        }
                    }
                }// End of for loop

            }// End of try
            catch (Exception e)
            {
                // The wrapped message is the exception's full ToString text, stack trace included;
                // the finally block still frees the info set.
                throw IPADException.GenerateError( e.ToString() );
            }
            finally
            {
                SetupDiDestroyDeviceInfoList(hInfoSet);
            }

            return retList;
        }

        /// <summary>
        /// Returns null when no matching device is attached; when several are attached, only the
        /// first path is returned.
        /// </summary>
        public string FindIPAD()
        {
            CreateList();
            if (USBDevices.Count > 0)
            {
                return (USBDevices[0]).Path;
            }
            return null;
        }

        /// <summary>
        /// Filled only through internal setters, so code outside the assembly can only read it.
        /// </summary>
        public class USBDevInfo
        {
            private string devpath;
            private string usbProduct;
            private string usbSerial;
            private ushort version;
            private ushort pid;
            private ushort vid;

            internal USBDevInfo(string dpath)
            {
                this.devpath = dpath;
            }

            internal void SetModel(string value)
            {
                usbProduct = value;
            }

            internal void SetSerial(string value)
            {
                usbSerial = value;
            }

            internal void SetVID(ushort value)
            {
                vid = value;
            }

            internal void SetPID(ushort value)
            {
                pid = value;
            }

            internal void SetVersion(ushort value)
            {
                version = value;
            }


            public string Choose
            {
                get
                {
                    // A missing part turns into an empty string, so a device with no serial reads
                    // as "Model - ".
                    return usbProduct + " - " + usbSerial;
                }

            }

            public string Serial
            {
                get { return usbSerial; }
            }

            public string Model
            {
                get { return usbProduct; }
            }

            public string Path
            {
                get { return devpath; }
            }

            public ushort VID
            {
                get { return vid; }
            }

            public ushort PID
            {
                get { return pid; }
            }

            public ushort Version
            {
                get { return version; }
            }
        }
	}
}
