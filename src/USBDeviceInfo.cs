/*
 * Splits a USB Plug and Play device ID of the form USB\VID_xxxx&PID_yyyy\serial into its parts;
 * for USB\VID_1234&PID_ABCD\SER01 it gives VID 1234, PID ABCD and serial SER01. A part that cannot
 * be found becomes N/A.
 */
using System;
using System.Management;
using log4net;

namespace usb_desk_check_in_cs
{
    class USBDeviceInfo
    {
        public readonly String DeviceId;
        public readonly String VID;
        public readonly String PID;
        public readonly String SerialNo;


        public USBDeviceInfo(String deviceId)
        {
            DeviceId = deviceId;
            VID = GetIdentifierPart("VID_");
            PID = GetIdentifierPart("PID_");

            SerialNo = parseSerialNo();
        }

        private String GetIdentifierPart(String identifier)
        {
            int identifierIndex = DeviceId.IndexOf(identifier, StringComparison.Ordinal);
            if (identifierIndex < 0)
            {
                return "N/A";
            }
            // Skips the four-character prefix and takes the next four characters; Substring throws
            // when fewer than four follow.
            return DeviceId.Substring(identifierIndex + 4).Substring(0, 4);
        }

        private String parseSerialNo()
        {

            // The serial is everything after the last backslash.
            int serNoIndex = DeviceId.LastIndexOf("\\", StringComparison.Ordinal);
            if(serNoIndex < 0)
            {
                return "N/A";
            }
            return DeviceId.Substring(serNoIndex + 1);

        }
    }
}
