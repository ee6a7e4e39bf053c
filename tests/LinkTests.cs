using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using static usb_desk_check_in_cs.TestSupport;

namespace usb_desk_check_in_cs
{
    public class LinkTests
    {
        public LinkTests()
        {
            plug();
        }

        private static Button button(Form form, string name)
        {
            return field<Button>(form, name);
        }

        [Fact]
        public void linkStoresTheAccountUsedForCheckIns()
        {
            // The sign-in page is at the configured serverUrl; the check-ins go to a server of their own.
            string signInUrl, url;
            var signIn = startServer(out signInUrl, port: new Uri(ProgramConfig.SERVER_CONNECTION_URL).Port);
            var server = startServer(out url);
            var controller = new ProgramController(new MeltadexServerConnection(url), new CountingCallback());
            // xdg-open hands the page to $BROWSER; curl signs in as the form would and follows the redirect back.
            Environment.SetEnvironmentVariable("BROWSER", "curl -sL -o /dev/null %s&userId=user-1&displayName=Ann");
            // Mono posts every WinForms continuation to the first UI thread of the process, which in a test
            // run need not be pumping: here the continuations of the Link click run on the thread pool.
            WindowsFormsSynchronizationContext.AutoInstall = false;
            SynchronizationContext.SetSynchronizationContext(null);
            using (var form = new LinkAccountForm(controller))
            {
                form.Show();
                button(form, "linkBtn").PerformClick();
                waitFor(() => button(form, "unLinkBtn").Visible);
                Assert.Equal("Ann (user-1)", controller.getLinkedAccount().ToDisplay());
                Assert.Equal("Connected" + "Ann (user-1)", field<Label>(form, "linkedAccountLbl").Text);
            }
            WindowsFormsSynchronizationContext.AutoInstall = true;
            Assert.Equal("user-1", new LinkedAccountStorage().getLinkedAccount().userId);
            plug(DONGLE_1);
            waitFor(() => controller.getDeskName() != null);
            Assert.Equal("user-1", claimedBy(url, "SERIAL1"));
            controller.clearLinkedAccount();
            signIn.stop();
            server.stop();
        }

        [Fact]
        public void unlinkGoesBackToTheLoggedInUser()
        {
            string url;
            var server = startServer(out url);
            new LinkedAccountStorage().storeLinkedAccount(new LinkAccountHttpListener.LinkedAccount("user-2", "Bo"));
            var controller = new ProgramController(new MeltadexServerConnection(url), new CountingCallback());
            Assert.Equal("user-2", controller.getLinkedAccount().userId);
            using (var form = new LinkAccountForm(controller))
            {
                form.Show();
                Task.Run(() => close(openForm("MessageBoxForm"), DialogResult.Yes));
                button(form, "unLinkBtn").PerformClick();
                Assert.True(button(form, "linkBtn").Visible);
            }
            Assert.Null(controller.getLinkedAccount());
            Assert.Null(new LinkedAccountStorage().getLinkedAccount());
            plug(DONGLE_1);
            waitFor(() => controller.getDeskName() != null);
            Assert.Equal(controller.getLoggedInUser(), claimedBy(url, "SERIAL1"));
            server.stop();
        }

        [Fact]
        public void storedAccountWithAWrongHashIsIgnored()
        {
            var storage = new LinkedAccountStorage();
            storage.storeLinkedAccount(new LinkAccountHttpListener.LinkedAccount("user-3", "Doe, Cy"));
            Assert.Equal("Doe, Cy (user-3)", storage.getLinkedAccount().ToDisplay());

            string file = Path.Combine(dataFolder, "Meltadex", "linked-account.txt");
            File.WriteAllText(file, File.ReadAllText(file).Replace("user-3", "user-4"));
            Assert.Null(storage.getLinkedAccount());
            storage.clearLinkedAccount();
        }

        [Fact]
        public void linkListenerAnswers400WithoutUserId()
        {
            // The listener's continuation must not wait for a UI thread while this one blocks on its result.
            SynchronizationContext.SetSynchronizationContext(null);
            var listener = new LinkAccountHttpListener();
            var result = listener.Start();
            var error = Assert.Throws<WebException>(() => WebRequest.Create(listener.getListenUrl() + "?displayName=Ann").GetResponse());
            Assert.Equal(HttpStatusCode.BadRequest, ((HttpWebResponse)error.Response).StatusCode);
            Assert.False(result.Result.success);
        }
    }
}
