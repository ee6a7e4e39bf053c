/*
 * Starts the tray application. It sets the thread culture, connects a controller to the server
 * connection and to an already-claimed handler, and runs the hidden tray form's message loop on
 * the STA main thread. Two helpers run on their own threads and use Invoke to show dialogs on that
 * form: the already-claimed handler and, when enabled and no account is linked, a periodic
 * link-account popup.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Threading;
using log4net;

namespace usb_desk_check_in_cs
{
    public class Program
    {
        private static ILog LOG = LogManager.GetLogger(typeof(Program));

        private static TrayMenu view;

        [STAThread]
        static void Main(string[] args)
        {
            // A specific culture built from the current culture name is set as both the culture
            // and the UI culture, so formatting and localized resources agree.
            CultureInfo currentCultureInfo = CultureInfo.CreateSpecificCulture(Thread.CurrentThread.CurrentCulture.Name);
            
            Thread.CurrentThread.CurrentCulture = currentCultureInfo;
            Thread.CurrentThread.CurrentUICulture = currentCultureInfo;

            ServerUpdates.ServerUpdatesErrorCallback errorCallback = new ServerUpdatesErrorHandler();

            ProgramController controller = new ProgramController(setUpServerConnection(), errorCallback);
            
            view = new TrayMenu(controller);

            // The popup loop starts only when it is configured and no account is linked yet; the
            // loop itself stops once an account is linked.
            if (ProgramConfig.LINK_POPUP_ENABLED && controller.getLinkedAccount() == null)
            {
                autoPopup(controller);
            }

            System.Windows.Forms.Application.Run(view);
        }

        private class ServerUpdatesErrorHandler : ServerUpdates.ServerUpdatesErrorCallback
        {
            public void alreadyClaimed(string alreadyClaimedBy, string i18nMessage)
            {
                LOG.Info("Got already claimed message: " + i18nMessage);

                // The handler is called from a non-UI thread; Invoke moves dialog creation onto
                // the tray form's UI thread. The first check-in can answer before Main has set the
                // view and Application.Run has created its handle, so the thread waits for both.
                new Thread(() =>
                {
                    while (view == null || !view.IsHandleCreated) Thread.Sleep(100);
                    // An empty or missing server message falls back to a default text.
                    String message = String.IsNullOrEmpty(i18nMessage) ? "This desk is booked by someone else. Please select another desk." : i18nMessage;
                    view.Invoke(new System.Windows.Forms.MethodInvoker(() => {

                        AlreadyClaimedForm alreadyClaimedForm = new AlreadyClaimedForm(message);
                        alreadyClaimedForm.TopMost = true;
                        alreadyClaimedForm.ShowDialog();
                    }));                

                }).Start();
            }
        }

        
        private static void autoPopup(ProgramController controller) {
            LOG.Info("Link account auto popup enabled at interval of " + ProgramConfig.LINK_POPUP_INTERVAL_MIN + " minutes.");
            new Thread(() =>
            {
                // Starting at zero makes the first check pass, unless the interval is larger than
                // the number of minutes since 1970.
                long latestPopupMinute = 0;
                // Waits five seconds before the first check, then checks once per minute.
                Thread.Sleep(5000);
                while (controller.getLinkedAccount() == null)
                {
                    try
                    {
                        long currentMinute = GetCurrentMinute();
                        
                        if (isTimeForPopup(currentMinute, latestPopupMinute)
                            && controller.getDongle() != null)
                        {
                            LOG.Info("Trigger link account auto popup. Minutes since last: " + (currentMinute - latestPopupMinute));
                            // Invoke runs the modal dialog on the UI thread and blocks this thread
                            // until the dialog closes, so this loop never opens a second popup
                            // while one is shown.
                            view.Invoke(new System.Windows.Forms.MethodInvoker(() => {

                                LinkAccountForm accountForm = new LinkAccountForm(controller);
                                accountForm.ShowDialog();
                            }));
                            // The interval is counted from the moment the popup was triggered, not
                            // from when it was closed.
                            latestPopupMinute = currentMinute;
                        }
                    } catch (Exception ex)
                    {
                        // Any error, such as one from the dongle lookup, is logged and the loop
                        // keeps going.
                        LOG.Warn("Unable to check if dongle was connected. Msg: " + ex.Message);
                    }
                    Thread.Sleep(60 * 1000);
                }
                
            }) { IsBackground = true }.Start();
        }
        
        /// <summary>
        /// Example: with an interval of 30 and the last popup at minute 970, minute 1000 gives 30,
        /// so a popup is due; minute 999 gives 29, so it is not.
        /// </summary>
        private static bool isTimeForPopup(long currentMinute, long latestPopupMinute)
        {
            return currentMinute - latestPopupMinute >= ProgramConfig.LINK_POPUP_INTERVAL_MIN;
        }

        /// <summary>
        /// Whole minutes since the Unix epoch in UTC, truncated, so the value does not shift with
        /// the time zone or daylight-saving changes.
        /// </summary>
        private static long GetCurrentMinute()
        {
           return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMinutes;
        }

        private static ServerConnection setUpServerConnection()
        {
            LOG.Info("Using remote server URL: " + ProgramConfig.SERVER_CONNECTION_URL);
            return new MeltadexServerConnection(ProgramConfig.SERVER_CONNECTION_URL);
        }
    }
}
