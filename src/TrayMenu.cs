/*
 * Hosts the application's notification-area icon and its context menu in a form that never shows
 * itself. The first two menu items are status lines. Each click on the icon asks the controller
 * for the current desk name and last sync time and replaces those lines. The other items open the
 * settings, link-account and about dialogs, or ask the controller to exit.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using log4net;

namespace usb_desk_check_in_cs
{
    class TrayMenu : Form
    {
        private readonly ProgramController controller;

        /// <summary>
        /// Read once when the class is first used, in the culture that is set at that time.
        /// </summary>
        private static readonly String NOT_CHECKED_IN_MSG = Properties.lang.txt_NotCheckedIn;
        private static readonly String LAST_SYNCED_MSG = Properties.lang.txt_LastSync;

        private NotifyIcon trayIcon;
        private ContextMenu trayMenu;
        
        public TrayMenu(ProgramController controller)
        {
            this.controller = controller;
            createContextMenu();
        }

        private void createContextMenu()
        {
            trayMenu = new ContextMenu();
            // Items 0 and 1 are the status lines that OnTrayIconClick replaces, so they must stay
            // first in the menu.
            trayMenu.MenuItems.Add(NOT_CHECKED_IN_MSG);
            trayMenu.MenuItems.Add(LAST_SYNCED_MSG + "N/A");
            trayMenu.MenuItems.Add("-");
            trayMenu.MenuItems.Add(Properties.lang.lbl_SettingsForm + "...", OnSettings);
            trayMenu.MenuItems.Add(Properties.lang.txt_UserAccountMenu, OnLinkAccount);
            trayMenu.MenuItems.Add(Properties.lang.txt_AboutMenuItem, OnAbout);
            trayMenu.MenuItems.Add("-");
            trayMenu.MenuItems.Add(Properties.lang.txt_ExitMenuItem, OnExit);
            
            // Create the NotifyIcon.
            trayIcon = new NotifyIcon();
            trayIcon.Text = Properties.lang.lbl_TrayMenuHeader;

            trayIcon.Icon = new Icon(Properties.Resources.logo_small, 40, 40);
            trayIcon.Click += OnTrayIconClick;
            trayIcon.ContextMenu = trayMenu;
            trayIcon.Visible = true;
        }

        private void OnTrayIconClick(object sender, EventArgs e){

            // update tray menu item dynamically, so the check in location is refreshed
            String lastSync = controller.getLastSuccessfulSync();
            String deskName = controller.getDeskName();

            // Removing index 0 twice drops both status lines; fresh ones are then inserted at the
            // same positions.
            trayMenu.MenuItems.RemoveAt(0);
            trayMenu.MenuItems.RemoveAt(0);

            trayMenu.MenuItems.Add(0, new MenuItem(buildDeskNameLabel(deskName)));
            trayMenu.MenuItems.Add(1, new MenuItem(buildLastSyncLabel(lastSync)));
        }

        /// <summary>
        /// A null desk name means the user is not checked in, so the not-checked-in text is shown.
        /// </summary>
        private String buildDeskNameLabel(String deskName) {
            if(deskName == null) {
                return NOT_CHECKED_IN_MSG;
            }
            return Properties.lang.lbl_CheckedInLocation + deskName;
        }

        private String buildLastSyncLabel(String lastSync) {
            if (lastSync == null) {
                return LAST_SYNCED_MSG + "N/A";
            }
            return LAST_SYNCED_MSG + lastSync;
        }

        private void OnSettings(object sender, EventArgs e)
        {
            // A form shown with ShowDialog is not disposed when it closes, so it is disposed here
            // after the modal dialog returns.
            SettingsForm settingsForm = new SettingsForm(controller);
            settingsForm.ShowDialog();
            settingsForm.Dispose();
        }

        private void OnLinkAccount(object sender, EventArgs e)
        {
            LinkAccountForm accountForm = new LinkAccountForm(controller);
            accountForm.ShowDialog();
            accountForm.Dispose();
        }

        private void OnAbout(object sender, EventArgs e)
        {
            
            string msg = ProgramConfig.APP_NAME + "," + Properties.lang.txt_Version + ProgramConfig.APP_VERSION;

            // The product version is appended on a new line only when it is non-empty.
            string fullVersion = Application.ProductVersion;
            if ( fullVersion != null && fullVersion.Equals("") == false ) {
                msg = msg + "\n" + fullVersion;
            }

            MessageBox.Show(msg, Properties.lang.txt_AboutMenuItem);

        }

        protected override void OnLoad(EventArgs e)
        {
            // Hides the form on load so that only the tray icon is visible; otherwise
            // Application.Run would show it.
            Visible = false;       // Hide form window.
            ShowInTaskbar = false; // Remove from taskbar.
            
            base.OnLoad(e);
        }

        private void OnExit(object sender, EventArgs e)
        {
            controller.exitApplication();
        }

        protected override void Dispose(bool disposing)
        {
            // Disposing the NotifyIcon removes it from the notification area.
            if (disposing) trayIcon.Dispose();
            base.Dispose(disposing);
        }

    }
}
