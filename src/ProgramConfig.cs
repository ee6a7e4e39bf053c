/*
 * Collects settings that are read once from the app's configuration, together with fixed server
 * paths, all initialized when the class is first used.
 */
using System;
using System.Configuration;
using System.Reflection;

namespace usb_desk_check_in_cs
{
    static class ProgramConfig
    {
        internal const string BASIC_AUTH_USER = "meltadex";
        internal const string BASIC_AUTH_PASS = "<basic-auth-password>";

        internal static readonly string APP_VERSION = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        internal static readonly string APP_NAME = Assembly.GetExecutingAssembly().GetName().Name;

        /// <summary>
        /// Null when serverUrl is absent. Link URLs are built by plain concatenation with the paths
        /// below.
        /// </summary>
        internal static readonly string SERVER_CONNECTION_URL = ConfigurationManager.AppSettings["serverUrl"];
        internal static readonly string DESK_UPDATE_PATH = "/argus/rest/v1/external/desk/update/";
        /// <summary>
        /// Fixed here, so this field does not read the deskNameLookUpPath setting that the
        /// installer adds.
        /// </summary>
        internal static readonly string DESK_NAME_LOOKUP_PATH = "/argus/rest/v1/external/desk/deskByDongle/";
        internal static readonly string LINK_ACCOUNT_PATH = "/argus/public/login/desk-check-in/link-account";

        /// <summary>
        /// Parsed during type initialization. A missing or non-numeric value throws there, and
        /// every later access to the class fails as well.
        /// </summary>
        internal static readonly int SERVER_UPDATE_INTERVAL_SEC = int.Parse(ConfigurationManager.AppSettings["serverUpdateIntervalSec"]);
        internal static readonly string VID = ConfigurationManager.AppSettings["USBDongleVID"];
        internal static readonly string PID = ConfigurationManager.AppSettings["USBDonglePID"];
        internal static readonly bool BASIC_AUTH_ENABLED = bool.Parse(ConfigurationManager.AppSettings["basicAuthEnabled"]);
        internal static readonly bool LINK_POPUP_ENABLED = bool.Parse(ConfigurationManager.AppSettings["linkPopupEnabled"]);
        /// <summary>
        /// Unlike the other parsed settings, a missing value falls back to 120 minutes.
        /// </summary>
        internal static readonly int LINK_POPUP_INTERVAL_MIN = int.Parse(ConfigurationManager.AppSettings["linkPopupIntervalMin"] ?? "120");
    }
}
