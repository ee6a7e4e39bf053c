/*
 * Receives the browser request that completes account linking. Start binds an HttpListener to a
 * free localhost port, waits for exactly one request, turns its userId and displayName query
 * values into a result, and then stops listening. Callers read getListenUrl after calling Start,
 * which works because the URI is assigned before the first await.
 */
using log4net;
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace usb_desk_check_in_cs
{
    public class LinkAccountHttpListener
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(LinkAccountHttpListener));

        private string listenerUri;

        public async Task<LinkAccountResult> Start()
        {
            // Assigned before the await below, so it is already set when Start hands its task back
            // to the caller.
            this.listenerUri = String.Format("http://localhost:{0}/", getRandomUnusedPort());
            LOG.Info("Starting HTTP listener at: " + this.listenerUri);
            var listener = new HttpListener();
            listener.Prefixes.Add(this.listenerUri);
            listener.Start();
            // Only the first request is handled; any later request finds the listener stopped.
            var result = Process(await listener.GetContextAsync());
            LOG.Info("Stopping HTTP listener at: " + this.listenerUri);
            listener.Stop();
            return result;
        }

        private int getRandomUnusedPort()
        {
            // Port 0 makes the OS assign a free port. The TCP listener is stopped right away so
            // the HttpListener can bind the same port number.
            var listener = new TcpListener(IPAddress.Any, 0);
            listener.Start();

            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            return port;
        }

        private LinkAccountResult Process(HttpListenerContext context)
        {
            LOG.Info("Process incoming request");

            string linkUserId = EncodeUtf8(context.Request.QueryString.Get("userId"));
            string linkDisplayName = EncodeUtf8(context.Request.QueryString.Get("displayName"));

            // A missing or empty userId answers 400 and yields an unsuccessful result with no
            // account. displayName may still be null.
            if (linkUserId == null || "".Equals(linkUserId))
            {
                LOG.Warn("userId missing from incoming request.");
                setStatusCode(context.Response, 400);
                return new LinkAccountResult(false);
            }

            LOG.Info("Incoming userId: " + linkUserId + ", display name: " + linkDisplayName);

            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(
           "<html><body>Thank you. Your account was linked successfully, you can now close your browser.</body></html>");
            var response = context.Response;
            // The length is set before writing, so the response goes out with a Content-Length
            // header.
            response.ContentLength64 = bytes.Length;
            var output = response.OutputStream;
            output.Write(bytes, 0, bytes.Length);
            output.Close();
            // The status stays at its default of 200: it cannot be set once the body is sent.
            response.Close();

            return new LinkAccountResult(true, new LinkedAccount(linkUserId, linkDisplayName));
        }

        /// <summary>
        /// Turns the string into bytes with the system default code page and decodes those bytes as
        /// UTF-8. Null passes through unchanged.
        /// </summary>
        private string EncodeUtf8(string str)
        {
            if (str == null)
            {
                return null;
            }
            byte[] bytes = Encoding.Default.GetBytes(str);
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Closes the response, so this must be the last thing done with it.
        /// </summary>
        private void setStatusCode(HttpListenerResponse response, int code)
        {
            response.StatusCode = code;
            response.Close();
        }

        internal string getListenUrl()
        {
            return this.listenerUri;
        }

        public class LinkAccountResult
        {
            public readonly bool success;
            public readonly LinkedAccount linkedAccount;

            /// <summary>
            /// Used for failures; linkedAccount stays null.
            /// </summary>
            public LinkAccountResult(bool success)
            {
                this.success = success;
            }

            public LinkAccountResult(bool success, LinkedAccount linkedAccount)
            {
                this.success = success;
                this.linkedAccount = linkedAccount;
            }
        }

        public class LinkedAccount
        {
            public readonly string userId;
            public readonly string displayName;

            public LinkedAccount(string userId, string displayName)
            {
                this.userId = userId;
                this.displayName = displayName;
            }

            /// <summary>
            /// Example: display name "Desk User" and id "u42" give "Desk User (u42)", while a null
            /// name gives just "u42".
            /// </summary>
            internal string ToDisplay()
            {
                if (displayName != null)
                {
                    return displayName + " (" + userId + ")";
                }
                else
                {
                    return userId;
                }
            }
        }
    }
}
