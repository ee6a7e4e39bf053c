/*
 * Test helpers that point the app's device list and linked-account storage at a fresh temporary
 * folder, run a booking server on a background thread, and drive WinForms dialogs. Tests simulate
 * attached dongles by rewriting the device file with plug, then ask who holds a desk through
 * claimedBy, using the URL that startServer returns. The reflection helpers reach non-public
 * methods and fields. waitFor polls while pumping messages, and openForm and close both rely on
 * it.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The tests share the process-wide dongle file, the linked account folder and the forms, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace usb_desk_check_in_cs
{
    static class TestSupport
    {
        /// <summary>
        /// The serial parts SERIAL1 and SERIAL2 match the keys written to desks.txt.
        /// </summary>
        internal const string DONGLE_1 = "USB\\VID_1234&PID_5678\\SERIAL1";
        internal const string DONGLE_2 = "USB\\VID_1234&PID_5678\\SERIAL2";
        /// <summary>
        /// A new GUID per run keeps separate runs from sharing files.
        /// </summary>
        internal static readonly string dataFolder = Path.Combine(Path.GetTempPath(), "desk-check-in-tests-" + Guid.NewGuid());

        /// <summary>
        /// The language runs this before any member of the class is used, so the environment
        /// variables are set before any helper is called.
        /// </summary>
        static TestSupport()
        {
            Directory.CreateDirectory(dataFolder);
            // The WMI stand-in reads the attached devices from this file; the linked account is kept under XDG_DATA_HOME.
            Environment.SetEnvironmentVariable("USB_DEVICES_FILE", Path.Combine(dataFolder, "usb-devices.txt"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataFolder);
            File.WriteAllText(Path.Combine(dataFolder, "desks.txt"), "SERIAL1=Desk 1\nSERIAL2=Desk 2\n");
        }

        /// <summary>
        /// Overwrites the file with one device ID per line; calling it with no arguments leaves the
        /// file empty.
        /// </summary>
        internal static void plug(params string[] deviceIds)
        {
            File.WriteAllLines(Environment.GetEnvironmentVariable("USB_DEVICES_FILE"), deviceIds);
        }

        /// <summary>Starts the booking server stand-in; its URL is http://localhost:{port}.</summary>
        internal static BookingServer.BookingServer startServer(out string url, string basicAuth = null, int port = 0)
        {
            // Port 0 means pick one: the listener's getRandomUnusedPort is called through
            // reflection.
            if (port == 0)
            {
                port = (int)call(new LinkAccountHttpListener(), "getRandomUnusedPort");
            }
            var server = new BookingServer.BookingServer(Path.Combine(dataFolder, "desks.txt"), port, basicAuth);
            // As a background thread it does not keep the test process alive after the tests end.
            new Thread(server.serve) { IsBackground = true }.Start();
            url = "http://localhost:" + port;
            return server;
        }

        /// <summary>Who holds the desk of this dongle, asked as another user (who claims it when it is free).</summary>
        internal static string claimedBy(string url, string dongle)
        {
            var probe = new DeskStatus("probe-user", "probe-pc");
            probe.setDongle(dongle);
            return new MeltadexServerConnection(url).userActivityUpdate(probe).getAlreadyClaimedBy();
        }

        internal static object call(object target, string method, params object[] args)
        {
            // If target is a Type, the method is looked up on it and invoked as static with a null
            // instance.
            var type = target as Type ?? target.GetType();
            return type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                .Invoke(target is Type ? null : target, args);
        }

        internal static T field<T>(object target, string name)
        {
            var type = target as Type ?? target.GetType();
            return (T)type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
                .GetValue(target is Type ? null : target);
        }

        /// <summary>Waits for the condition, pumping this thread's messages meanwhile.</summary>
        internal static void waitFor(Func<bool> condition, int seconds = 15)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                // The assertion is checked before each pump, so a timeout fails the test instead
                // of looping forever.
                Assert.True(DateTime.Now < end, "Timed out waiting");
                Application.DoEvents();
                Thread.Sleep(50);
            }
        }

        internal static Form openForm(string typeName)
        {
            Form form = null;
            // The lambda stores the match in form, and the first open form whose simple type name
            // equals typeName is returned.
            waitFor(() => (form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == typeName)) != null);
            return form;
        }

        internal static void close(Form form, DialogResult result = DialogResult.OK)
        {
            // Invoke runs the assignment on the form's own UI thread.
            form.Invoke(new MethodInvoker(() => form.DialogResult = result));
            waitFor(() => !Application.OpenForms.Cast<Form>().Contains(form));
        }

        internal class CountingCallback : ServerUpdates.ServerUpdatesErrorCallback
        {
            internal int count;
            internal ServerUpdates.ServerUpdatesErrorCallback next;

            /// <summary>
            /// Counts first, then forwards to next only when one is set.
            /// </summary>
            public void alreadyClaimed(string alreadyClaimedBy, string i18nMessage)
            {
                count++;
                next?.alreadyClaimed(alreadyClaimedBy, i18nMessage);
            }
        }
    }
}
