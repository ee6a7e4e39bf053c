/*
 * Finds a connected USB dongle by querying WMI's Win32_PnPEntity for device IDs that match
 * configured vendor and product IDs, and can check whether a dongle found earlier is still
 * attached. Each match is wrapped in a USBDeviceInfo, which parses out the serial used as the
 * dongle ID.
 */
using System.Collections.Generic;
using System.Linq;
using System.Management;
using log4net;

namespace usb_desk_check_in_cs
{
    internal class USBDeviceLocator
    {
        private static ILog LOG = LogManager.GetLogger(typeof(USBDeviceLocator));

        private readonly List<string> vIds;
        private readonly List<string> pIds;

        /// <summary>
        /// Both arguments are comma-separated and paired by position: 1234,5678 with AAAA,BBBB
        /// means VID 1234 with PID AAAA, then VID 5678 with PID BBBB. Entries are not trimmed, and
        /// there must be at least as many PIDs as VIDs.
        /// </summary>
        internal USBDeviceLocator(string vIds, string pIds)
        {
            this.vIds = parseIds(vIds);
            this.pIds = parseIds(pIds);
        }

        private List<string> parseIds(string idString)
        {
            return idString.Split(',').ToList();
        }

        internal USBDeviceInfo FindConnectedDongle()
        {
             return getUSBDevice();            
        }

        internal bool isDeviceAttached(USBDeviceInfo usbDeviceInfo)
        {
            return getUSBDevice(usbDeviceInfo) != null;
        }

        private USBDeviceInfo getUSBDevice()
        {

            for (int i = 0; i < vIds.Count; i++)
            {
                // The C# literal puts a doubled backslash into the WQL string, which LIKE reads as
                // one backslash, and the trailing % matches any serial. Pairs are tried in order,
                // and the first pair with a match wins.
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("select DeviceID from Win32_PnPEntity Where DeviceID Like 'USB\\\\VID_" + vIds[i] + "&PID_" + pIds[i] + "%'"))
                {

                    var devices = searcher.Get();
                    if (devices.Count > 0)
                    {
                        // pick first USB entry in the list of devices
                        ManagementObject device = devices.OfType<ManagementObject>().First();

                        string deviceId = device["DeviceID"].ToString();
                        LOG.Debug("Found device with correct VID/PID: " + deviceId);

                        USBDeviceInfo usbDeviceInfo = new USBDeviceInfo(deviceId);

                        device.Dispose();
                        devices.Dispose();

                        return usbDeviceInfo;
                    }
                    devices.Dispose();
                }                
            }

            return null;
        }

        private USBDeviceInfo getUSBDevice(USBDeviceInfo device)
        {
            // Matches the earlier device's VID, PID and serial anywhere in a device ID. A match
            // yields a newly parsed USBDeviceInfo, and no match yields null.
            string query = "'%VID_" + device.VID + "&PID_" + device.PID + "\\\\" + device.SerialNo + "%'";

            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("select DeviceID from Win32_PnPEntity Where DeviceID Like " + query))
            {
                var devices = searcher.Get();
                if (devices.Count > 0)
                {

                    // pick first USB entry in the list of devices
                    ManagementObject found = devices.OfType<ManagementObject>().First();
                    string deviceId = found["DeviceID"].ToString();
                    LOG.Debug("Found device with correct VID/PID: " + deviceId);

                    USBDeviceInfo usbDevice = new USBDeviceInfo(deviceId);

                    found.Dispose();
                    devices.Dispose();                                        

                    return usbDevice;
                }
                devices.Dispose();
            }

            return null;
        }
    }
}
