/*
 * Declares the calls through which desk activity is reported and desk names are looked up.
 */
namespace usb_desk_check_in_cs
{
    public interface ServerConnection
    {
        ActivityUpdateResponse userActivityUpdate(DeskStatus deskStatus);
        string getDeskNameByDongleId(string dongleId);
        string getServerUrl();
    }
}
