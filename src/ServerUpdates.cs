/*
 * Runs a background loop that every five seconds reads the current dongle id into the shared
 * DeskStatus and reports idle time and status to the server when the dongle changed or the update
 * interval has passed. A successful reply resets the failure state and refreshes or clears the
 * desk name. An "already claimed" reply is passed once to the callback until a later success.
 * Other failures are counted, and from the tenth on, each one pauses the loop for a minute. The
 * loop starts only when scheduleCheckIns is called.
 */
using System;
using System.Threading;
using log4net;

namespace usb_desk_check_in_cs
{
    class ServerUpdates
    {
        private static ILog LOG = LogManager.GetLogger(typeof(ServerUpdates));

        private readonly DeskStatus deskStatus;
        private readonly ServerConnection serverConnection;
        private readonly DongleReader dongleReader;
        private readonly ServerUpdatesErrorCallback errorCallback;

        private readonly int serverUpdateIntervalSec;

        private DateTime lastSuccessfulSync;
        private string lastSyncedDongle;
        private int updateFailCount = 0;
        private bool alreadyClaimedActive = false;

        public interface ServerUpdatesErrorCallback {
            void alreadyClaimed(string alreadyClaimedBy, string i18nMessage);
        }

        public ServerUpdates(DeskStatus deskStatus, ServerConnection serverConnection, DongleReader dongleReader, ServerUpdatesErrorCallback errorCallback)
        {
            this.deskStatus = deskStatus;
            this.serverConnection = serverConnection;
            this.dongleReader = dongleReader;
            this.errorCallback = errorCallback;

            var updateInterval = ProgramConfig.SERVER_UPDATE_INTERVAL_SEC;
            // The interval is clamped to at least 5 seconds, so a configured value of 3 becomes 5
            // and 30 stays 30.
            serverUpdateIntervalSec = updateInterval > 5 ? updateInterval : 5;
        }

        internal void scheduleCheckIns()
        {
            // A background thread does not keep the process alive on exit.
            Thread thread = new Thread(new ThreadStart(this.Run))
            {
                Name = "scheduledServerUpdates",
                IsBackground = true
            };
            thread.Start();
        }

        private void Run()
        {
            // Any exception from update is logged, and the loop keeps polling.
            while (true)
            {
                try
                {
                    update();
                }
                catch (Exception e)
                {
                    LOG.Error("Error during server update", e);
                }

                try
                {
                    Thread.Sleep(5000);
                }
                catch (Exception e)
                {
                    LOG.Error("Sleep was interrupted", e);
                }
            }
        }

        private void update()
        {
            // The previous id is read before it is overwritten, so the change check compares
            // against the last poll.
            var previousDongle = deskStatus.getDongle();
            deskStatus.setDongle(dongleReader.getDongleId());

            LOG.Debug("Server update, current id: " + deskStatus.getDongle() + " previous id: " + previousDongle);

            // Nothing is sent while neither a current nor a last known dongle is present.
            if (isDongleDetached(deskStatus))
            {
                return;
            }

            // lastSuccessfulSync starts at the default DateTime, so the first check always counts
            // as due.
            if (!dongleChanged(previousDongle, deskStatus.getDongle()) && !isTimeForUpdate())
            {
                return;
            }

            deskStatus.setIdlesec(IdleTimeLookUp.getIdleTime());

            var response = serverConnection.userActivityUpdate(deskStatus);
            if (response.isSuccess())
            {
                updateFailCount = 0;
                lastSuccessfulSync = DateTime.Now;
                alreadyClaimedActive = false;
                // When the dongle is gone and the server accepted that state, the last known
                // dongle and desk name are cleared.
                if (deskStatus.getDongle() == null && deskStatus.getLastKnownDongle() != null)
                {
                    deskStatus.setLastKnownDongle(null);
                    deskStatus.setDeskName(null);
                    LOG.Info("Desk name reset to null.");
                }
                else if (deskStatus.getDongle() != null && !String.Equals(deskStatus.getDongle(), lastSyncedDongle))
                {
                    // The desk name is fetched only when the dongle differs from the last
                    // successfully synced one, so periodic updates do not repeat the lookup.
                    var deskName = serverConnection.getDeskNameByDongleId(deskStatus.getDongle());
                    deskStatus.setDeskName(deskName);
                    LOG.Info("Desk name looked up:  " + deskName);
                }
                lastSyncedDongle = deskStatus.getDongle();
            }
            else
            {
                if (response.getAlreadyClaimedBy() != null)
                {
                    // This flag stops the same claim from being reported on every poll, and
                    // success resets it.
                    if (!alreadyClaimedActive)
                    {
                        errorCallback.alreadyClaimed(response.getAlreadyClaimedBy(), response.getI18Message());
                        alreadyClaimedActive = true;
                    }
                }
                else
                {
                    updateFailCount++;
                    // The count resets only on success, so the 10th, 11th and later consecutive
                    // failures each sleep 60 seconds.
                    if (updateFailCount >= 10)
                    {
                        LOG.Warn("Server call fail count reached above 10. Waiting 1 minute before trying again. Count: " + updateFailCount);
                        Thread.Sleep(1000 * 60);
                    }
                }
            }
        }

        private bool dongleChanged(string previousDongle, string currentDongle)
        {
            var isChanged = !String.Equals(previousDongle, currentDongle);
            if (isChanged)
            {
                LOG.Info("Dongle id change: " + previousDongle + " --> " + currentDongle);
            }
            return isChanged;
        }

        private bool isTimeForUpdate()
        {
            var timeDiff = DateTime.Now.Subtract(lastSuccessfulSync);
            // The check is strictly greater, and polls are 5 seconds apart, so with a 5-second
            // interval an update is sent about every other poll.
            return timeDiff.TotalSeconds > serverUpdateIntervalSec;
        }

        private bool isDongleDetached(DeskStatus deskStatus)
        {
            return deskStatus.getDongle() == null && deskStatus.getLastKnownDongle() == null;
        }

        internal DateTime getLastSuccessfulSync()
        {
            return lastSuccessfulSync;
        }
    }
}
