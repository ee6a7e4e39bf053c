/*
 * Wires the check-in application together and serves the UI. The constructor finds the USB dongle
 * through the configured vendor and product ids, decides which user to report, builds the shared
 * DeskStatus and starts scheduled check-ins through ServerUpdates. The UI then reads state through
 * the getters and changes the linked account, which updates both the stored file and the user name
 * in DeskStatus that later check-ins send.
 */
using log4net;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Management;
using System.Net;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace usb_desk_check_in_cs
{
    class ProgramController
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ProgramController));

        private readonly ServerConnection serverConnection;
        private readonly DongleReader dongleReader;
        private readonly USBDeviceLocator deviceLocator;
        private readonly ServerUpdates serverUpdates;
        private readonly DeskStatus deskStatus;
        private readonly LinkedAccountStorage linkedAccountStorage = new LinkedAccountStorage();

        private string loggedInUser;
        private LinkAccountHttpListener.LinkedAccount linkedAccount;

        internal ProgramController(ServerConnection serverConnection, ServerUpdates.ServerUpdatesErrorCallback serverUpdatesErrorCallback)
        {
            this.serverConnection = serverConnection;

            deviceLocator = new USBDeviceLocator(ProgramConfig.VID, ProgramConfig.PID);
            dongleReader = new DongleReader(deviceLocator);

            // Looked up before the linked account is loaded, because this login is the fallback
            // user and the value restored on unlink.
            loggedInUser = lookUpLoggedInUser();

            string computer = Environment.MachineName;
            linkedAccount = linkedAccountStorage.getLinkedAccount();
            // A linked account's id takes precedence over the Windows login as the reported user
            // name.
            string username = linkedAccount == null ? loggedInUser : linkedAccount.userId;

            // OR-ing adds TLS 1.2 to the protocols already enabled. It comes before
            // scheduleCheckIns, so the first server request can use it.
            System.Net.ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            logDetails(loggedInUser, linkedAccount, computer);

            deskStatus = new DeskStatus(username, computer);
            this.serverUpdates = new ServerUpdates(deskStatus, serverConnection, dongleReader, serverUpdatesErrorCallback);
            // Runs last, once all state is ready, since it shares deskStatus with this controller.
            this.serverUpdates.scheduleCheckIns();

            // The handler only logs the power mode change.
            SystemEvents.PowerModeChanged += OnPowerChange;
        }

        internal string getDeskName()
        {
            return deskStatus.getDeskName();
        }

        private void OnPowerChange(object sender, PowerModeChangedEventArgs e)
        {
            switch (e.Mode)
            {
                case PowerModes.Resume:
                    LOG.Debug("Powermode event: Resume");
                    break;
                case PowerModes.Suspend:
                    LOG.Debug("Powermode event: Suspend");
                    break;
                default:
                    LOG.Debug("Powermode event: " + e.Mode);
                    break;
            }
        }

        private void logDetails(string userName, LinkAccountHttpListener.LinkedAccount linkedAccount, string computer)
        {
            LOG.Info("Program running: " + ProgramConfig.APP_NAME + "/" + ProgramConfig.APP_VERSION);
            LOG.Info("Computer name: " + computer);
            LOG.Info("Logged in user: " + userName);
            if (linkedAccount != null)
            {
                LOG.Info("Linked account: " + linkedAccount.ToDisplay());
            }
            else
            {
                LOG.Info("Linked account: N/A");
            }

            LOG.Info("OS: " + Environment.OSVersion.ToString());
            LOG.Info("Basic Auth enabled: " + ProgramConfig.BASIC_AUTH_ENABLED.ToString());
            LOG.Info("App name: " + ProgramConfig.APP_NAME);
            LOG.Info("App version: " + ProgramConfig.APP_VERSION);
            LOG.Info("Enabled HTTPS security protocols: " + ServicePointManager.SecurityProtocol);
        }

        private string lookUpLoggedInUser()
        {
            var wmiQuery = new ManagementObjectSearcher("SELECT UserName FROM Win32_ComputerSystem");
            var results = wmiQuery.Get();
            // First throws if the query returns no rows. UserName can come back null, in which
            // case the process identity below is used.
            var managementObject = results.Cast<ManagementBaseObject>().First();
            string userName = (string)managementObject["UserName"];
            results.Dispose();
            wmiQuery.Dispose();
            LOG.Debug("Local user is: " + userName);

            if (userName == null)
            {
                userName = WindowsIdentity.GetCurrent().Name;
                LOG.Debug("Domain user is: " + userName);
            }

            if (userName != null)
            {
                string pattern = @"^(.*\\)?([^\@]*)(@.*)?$";
                return Regex.Replace(userName, pattern, "$2");
            }
            else
            {
                LOG.Error("Unable to fetch logged in username.");
                return "N/A";
            }
        }

        /// <summary>
        /// The listener is started before the URL is built, because its random port is only known
        /// once Start has run to its first await.
        /// </summary>
        internal Task<LinkAccountHttpListener.LinkAccountResult> LinkAccount()
        {
            LOG.Info("Start linking account...");
            var listener = new LinkAccountHttpListener();
            var task = listener.Start();
            // desktopUrl passes the local listener's address, which is where the linking page has
            // to send the browser back.
            string linkAccountUri = ProgramConfig.SERVER_CONNECTION_URL + ProgramConfig.LINK_ACCOUNT_PATH + "?desktopUrl=" + listener.getListenUrl();
            LOG.Info("Opening browser with URI: " + linkAccountUri);
            // Mono's shell execute does not hand a URL on to xdg-open, so there it is started by name.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                System.Diagnostics.Process.Start("xdg-open", linkAccountUri);
            else
                System.Diagnostics.Process.Start(linkAccountUri);
            // The returned task completes when the browser reaches the local listener, not when
            // the browser is opened.
            return task;
        }

        internal string getLastSuccessfulSync()
        {
            var lastSync = serverUpdates.getLastSuccessfulSync();
            // MinValue means no sync has succeeded yet, which is reported as null.
            if (lastSync == System.DateTime.MinValue)
            {
                return null;
            }
            return lastSync.ToString("yyyy-MM-dd HH:mm:ss");
        }

        internal string getServerUrl()
        {
            return serverConnection.getServerUrl();
        }

        internal string getDongle()
        {
            return dongleReader.getDongleId();
        }

        internal LinkAccountHttpListener.LinkedAccount getLinkedAccount()
        {
            return linkedAccount;
        }

        internal void setLinkedAccount(LinkAccountHttpListener.LinkedAccount linkedAccount)
        {
            // Writes the file first, then updates memory and the user name that the next check-in
            // sends.
            this.linkedAccountStorage.storeLinkedAccount(linkedAccount);
            this.linkedAccount = linkedAccount;
            deskStatus.setUsername(linkedAccount.userId);
        }

        internal void clearLinkedAccount()
        {
            this.linkedAccountStorage.clearLinkedAccount();
            this.linkedAccount = null;
            // Restores the Windows login name looked up at startup.
            deskStatus.setUsername(loggedInUser);
        }

        internal string getLoggedInUser()
        {
            return loggedInUser;
        }

        internal void exitApplication()
        {
            // Ends the Windows Forms message loop; this method does not stop scheduled check-ins.
            Application.Exit();
        }

    }
}
