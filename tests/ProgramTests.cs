/*
 * Starts the whole program once for the test class and checks what a user sees: the tray icon and
 * menu, the link popup at start, the already-claimed message, the About box and exit.
 * ProgramFixture runs Program.Main on an STA background thread and reaches the tray through
 * Program's static view field. All tests share that running program, so ByNameOrderer fixes their
 * order and the exit test runs last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;
using static usb_desk_check_in_cs.TestSupport;

namespace usb_desk_check_in_cs
{
    /// <summary>Runs Program.Main once, with a dongle attached and no linked account, as a user starts it.</summary>
    public class ProgramFixture
    {
        /// <summary>
        /// Set only after openForm has returned the LinkAccountForm shown at start.
        /// </summary>
        internal readonly bool linkPopupShown;

        public ProgramFixture()
        {
            plug(DONGLE_1);
            // WinForms needs an STA thread, and a background thread does not keep the test process
            // alive after the run.
            var mainThread = new Thread(() => call(typeof(Program), "Main", new object[] { new string[0] })) { IsBackground = true };
            mainThread.SetApartmentState(ApartmentState.STA);
            mainThread.Start();
            // Nothing touches the tray until the static view exists and has its window handle.
            waitFor(() => view != null && view.IsHandleCreated);
            Form popup = openForm("LinkAccountForm");
            linkPopupShown = true;
            close(popup);
            // Devices are cleared after start, so the later tests begin with none attached.
            plug();
        }

        internal TrayMenu view
        {
            get { return field<TrayMenu>(typeof(Program), "view"); }
        }
    }

    /// <summary>Runs the tests of a class in the order of their names.</summary>
    public class ByNameOrderer : ITestCaseOrderer
    {
        public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
        {
            // Sorts by method name with the default string comparer, so the test names alone fix
            // the run order.
            return testCases.OrderBy(testCase => testCase.TestMethod.Method.Name);
        }
    }

    // trayExitClosesTheProgram closes every form, so it comes last by name.
    [TestCaseOrderer("usb_desk_check_in_cs.ByNameOrderer", "usb-desk-check-in-cs.Tests")]
    public class ProgramTests : IClassFixture<ProgramFixture>
    {
        private readonly ProgramFixture program;

        public ProgramTests(ProgramFixture program)
        {
            this.program = program;
        }

        [Fact]
        public void startRunsTheTrayIconWithItsMenu()
        {
            var trayIcon = field<NotifyIcon>(program.view, "trayIcon");
            Assert.True(trayIcon.Visible);
            Assert.NotNull(trayIcon.Icon);
            Assert.Equal("Desk Check In", trayIcon.Text);
            var items = field<ContextMenu>(program.view, "trayMenu").MenuItems.Cast<MenuItem>().Select(item => item.Text);
            Assert.Equal(new[] { "<not checked in>", "Last sync:N/A", "-", "Settings...", "Account", "About", "-", "Close" }, items);
        }

        [Fact]
        public void linkPopupOpensWithADongleAndNoLinkedAccount()
        {
            Assert.True(program.linkPopupShown);
        }

        [Fact]
        public void alreadyClaimedDeskShowsTheServersMessageOncePerClaim()
        {
            string url;
            var server = startServer(out url);
            // On a free desk, claimedBy leaves the claim with probe-user, as the expected message
            // below shows; that is how SERIAL1 becomes taken.
            claimedBy(url, "SERIAL1");
            var otherUser = new DeskStatus("other-user", "pc");
            otherUser.setDongle("SERIAL2");
            // other-user takes SERIAL2, so the later move to DONGLE_2 meets a second claim.
            new MeltadexServerConnection(url).userActivityUpdate(otherUser);

            // next is the program's ServerUpdatesErrorHandler, created by reflection because it is
            // a nested non-public type; the AlreadyClaimedForm checked below opens through it.
            var callback = new CountingCallback
            {
                next = (ServerUpdates.ServerUpdatesErrorCallback)Activator.CreateInstance(
                    typeof(Program).GetNestedType("ServerUpdatesErrorHandler", System.Reflection.BindingFlags.NonPublic))
            };
            var updates = new ServerUpdates(new DeskStatus("user", "pc"), new MeltadexServerConnection(url),
                new DongleReader(new USBDeviceLocator(ProgramConfig.VID, ProgramConfig.PID)), callback);
            plug(DONGLE_1);
            call(updates, "update");
            Form form = openForm("AlreadyClaimedForm");
            Assert.Equal("Desk 1 is already checked in by probe-user. Please select another desk.",
                field<Label>(form, "messageLbl").Text);
            close(form);
            call(updates, "update");
            // Still 1 after two updates on the same claimed desk: the warning is given once per
            // claim.
            Assert.Equal(1, callback.count);

            // Once the desk is free the check-in succeeds; a new claim after that warns again.
            var release = new DeskStatus("probe-user", "probe-pc");
            release.setLastKnownDongle("SERIAL1");
            new MeltadexServerConnection(url).userActivityUpdate(release);
            call(updates, "update");
            plug(DONGLE_2);
            call(updates, "update");
            // 2 = the SERIAL1 claim, then other-user's claim on SERIAL2; the successful check-in
            // in between added none.
            Assert.Equal(2, callback.count);
            close(openForm("AlreadyClaimedForm"));
            plug();
            server.stop();
        }

        [Fact]
        public void aboutShowsAppNameAndVersion()
        {
            // OnAbout is queued on the tray's UI thread, so this thread stays free to find and
            // close the box.
            program.view.BeginInvoke(new MethodInvoker(() => call(program.view, "OnAbout", null, EventArgs.Empty)));
            Form about = openForm("MessageBoxForm");
            Assert.Equal("About", about.Text);
            Assert.Equal("usb-desk-check-in-cs,Version: 1.0.0.0\n1.0.0.0", field<string>(about, "msgbox_text"));
            close(about);
        }

        [Fact]
        public void trayExitClosesTheProgram()
        {
            // Under a test run WM_QUIT can reach another thread's loop, so the test looks at the closed tray.
            program.view.Invoke(new MethodInvoker(() => call(program.view, "OnExit", null, EventArgs.Empty)));
            // Invoke waits until OnExit has finished on the UI thread, so these checks see its
            // effect.
            Assert.True(program.view.IsDisposed);
            Assert.Empty(Application.OpenForms);
        }
    }
}
