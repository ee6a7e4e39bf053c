namespace usb_desk_check_in_cs
{
    /// <summary>
    /// Layout passed to the Win32 GetLastInputInfo call; field order and sizes must stay.
    /// </summary>
    internal struct LASTINPUTINFO
    {
        // The size of the structure, in bytes.
        public int cbSize;
        // The tick count when the last input event was received.
        public int dwTime;
    }
}
