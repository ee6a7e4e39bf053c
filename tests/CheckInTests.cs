/*
 * Checks the check-in cycle end to end. ServerUpdates is stepped by hand through its update
 * method, invoked by name, while dongles are plugged and unplugged; after each step the test
 * compares the desk name, the holder of the desk on the server and the number of reports sent. The
 * other tests call MeltadexServerConnection directly for an unknown dongle and for basic auth, and
 * open the tray menu of a ProgramController. Each test starts its own server and stops it at the
 * end. The constructor calls plug() with no devices, so every test begins with no dongle found.
 */
using System;
using System.Windows.Forms;
using Xunit;
using static usb_desk_check_in_cs.TestSupport;

namespace usb_desk_check_in_cs
{
    public class CheckInTests
    {
        public CheckInTests()
        {
            plug();
        }

        /// <summary>
        /// Wraps a real MeltadexServerConnection and counts userActivityUpdate calls, failed or
        /// not, so the test can tell whether ServerUpdates sent a report or skipped one; the other
        /// two methods pass straight through.
        /// </summary>
        private class CountingConnection : ServerConnection
        {
            internal readonly MeltadexServerConnection server;
            internal int updates;

            internal CountingConnection(string url)
            {
                server = new MeltadexServerConnection(url);
            }

            public ActivityUpdateResponse userActivityUpdate(DeskStatus deskStatus)
            {
                updates++;
                return server.userActivityUpdate(deskStatus);
            }

            public string getDeskNameByDongleId(string dongleId) { return server.getDeskNameByDongleId(dongleId); }

            public string getServerUrl() { return server.getServerUrl(); }
        }

        [Fact]
        public void checkInLoopClaimsNamesAndReleasesTheDesk()
        {
            // The port is chosen before any server runs, so the connection points at it while
            // nothing listens yet and the first update has nothing to reach.
            int port = (int)call(new LinkAccountHttpListener(), "getRandomUnusedPort");
            string url = "http://localhost:" + port;
            var connection = new CountingConnection(url);
            var deskStatus = new DeskStatus("user", "pc");
            var updates = new ServerUpdates(deskStatus, connection,
                new DongleReader(new USBDeviceLocator(ProgramConfig.VID, ProgramConfig.PID)), new CountingCallback());

            // The first report fails while the server is down; the next one succeeds and looks up the desk name.
            plug(DONGLE_1);
            call(updates, "update");
            Assert.Null(deskStatus.getDeskName());
            // startServer gets the same port, so the connection made above now reaches this
            // server.
            var server = startServer(out url, port: port);
            call(updates, "update");
            Assert.Equal("Desk 1", deskStatus.getDeskName());
            Assert.Equal("user", claimedBy(url, "SERIAL1"));
            // Only the second update can have set a sync time within the last minute.
            Assert.True(updates.getLastSuccessfulSync() > DateTime.Now.AddMinutes(-1));

            // Within the interval and on the same dongle nothing is sent.
            call(updates, "update");
            // 2 = the failed first report plus the successful second one; the third update added
            // none.
            Assert.Equal(2, connection.updates);

            // Another dongle in its place is reported at once, with its own desk name.
            plug(DONGLE_2);
            call(updates, "update");
            Assert.Equal("Desk 2", deskStatus.getDeskName());

            // A removal is reported once; the desk name is reset and the desk is free again.
            plug();
            call(updates, "update");
            call(updates, "update");
            // 4 = the two above, one for DONGLE_2 and one for the removal; the second update after
            // plug() sent nothing.
            Assert.Equal(4, connection.updates);
            Assert.Null(deskStatus.getDeskName());
            Assert.Null(deskStatus.getLastKnownDongle());
            Assert.Null(claimedBy(url, "SERIAL2"));
            server.stop();
        }

        [Fact]
        public void unknownDongleIsAFailureAndHasNoDeskName()
        {
            string url;
            var server = startServer(out url);
            var deskStatus = new DeskStatus("user", "pc");
            deskStatus.setDongle("UNKNOWN");
            var connection = new MeltadexServerConnection(url);
            Assert.False(connection.userActivityUpdate(deskStatus).isSuccess());
            Assert.Equal("N/A", connection.getDeskNameByDongleId("UNKNOWN"));
            server.stop();
        }

        [Fact]
        public void basicAuthHeaderCarriesTheConfiguredUser()
        {
            string url;
            // Only the configured user and password are accepted here, so both calls succeed only
            // if the connection sends that pair; the second server expects another password, and
            // the same update must fail.
            var server = startServer(out url, ProgramConfig.BASIC_AUTH_USER + ":" + ProgramConfig.BASIC_AUTH_PASS);
            var deskStatus = new DeskStatus("user", "pc");
            deskStatus.setDongle("SERIAL1");
            Assert.True(new MeltadexServerConnection(url).userActivityUpdate(deskStatus).isSuccess());
            Assert.Equal("Desk 1", new MeltadexServerConnection(url).getDeskNameByDongleId("SERIAL1"));
            server.stop();

            server = startServer(out url, ProgramConfig.BASIC_AUTH_USER + ":another-password");
            Assert.False(new MeltadexServerConnection(url).userActivityUpdate(deskStatus).isSuccess());
            server.stop();
        }

        [Fact]
        public void trayClickShowsDeskNameAndLastSync()
        {
            string url;
            var server = startServer(out url);
            plug(DONGLE_1);
            var controller = new ProgramController(new MeltadexServerConnection(url), new CountingCallback());
            // The controller checks in on its own; waiting for the desk name ensures the menu has
            // a name to show.
            waitFor(() => controller.getDeskName() != null);
            using (var tray = new TrayMenu(controller))
            {
                call(tray, "OnTrayIconClick", null, EventArgs.Empty);
                var items = field<ContextMenu>(tray, "trayMenu").MenuItems;
                Assert.Equal("Checked in on location:Desk 1", items[0].Text);
                Assert.Equal("Last sync:" + controller.getLastSuccessfulSync(), items[1].Text);
                // The sync time is digits in year-month-day hour:minute:second order, with no
                // fraction of a second.
                Assert.Matches(@"^Last sync:\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$", items[1].Text);
                // 8 = the two status lines plus the six fixed entries that ProgramTests lists.
                Assert.Equal(8, items.Count);
            }
            server.stop();
        }
    }
}
