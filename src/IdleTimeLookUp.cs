/*
 * Reports how long the user has been idle, using the Win32 GetLastInputInfo call, which gives the
 * system tick count at the last input event.
 */
using System;
using System.Runtime.InteropServices;

namespace usb_desk_check_in_cs
{
    static class IdleTimeLookUp
    {
        public static Int32 getIdleTime()
        {
            LASTINPUTINFO plii = new LASTINPUTINFO();
            // GetLastInputInfo requires cbSize to be set to the structure size before the call.
            plii.cbSize = Marshal.SizeOf(plii);
            GetLastInputInfo(ref plii);

            // Milliseconds since the last input, truncated to whole seconds: a TickCount of 125000
            // and a dwTime of 95500 give 29500 ms, so 29.
            return (Environment.TickCount - plii.dwTime) / 1000;
        }

        public static long GetLastInputTime()
        {
            LASTINPUTINFO plii = new LASTINPUTINFO();
            plii.cbSize = Marshal.SizeOf(plii);
            if (!GetLastInputInfo(ref plii))
                throw new Exception(GetLastError().ToString());

            return plii.dwTime;
        }

        [DllImport("User32.dll")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        [DllImport("Kernel32.dll")]
        private static extern uint GetLastError();
    }
}
