// Stand-in for the desk booking server, which is not to be had here: a small working replacement
// that keeps desks and their claims in memory and serves the paths the program calls, plus a
// plain form in place of the sign-in page for linking an account. It logs each request and its
// answer on stdout.
//   BookingServer.exe <desks file> [port, default 8080] [user:password for basic auth]
// The desks file has one DONGLE_SERIAL=Desk name a line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace BookingServer
{
    public class BookingServer
    {
        private const string DESK_UPDATE_PATH = "/argus/rest/v1/external/desk/update/";
        private const string DESK_NAME_LOOKUP_PATH = "/argus/rest/v1/external/desk/deskByDongle/";
        private const string LINK_ACCOUNT_PATH = "/argus/public/login/desk-check-in/link-account";

        private readonly Dictionary<string, string> deskNames;
        private readonly Dictionary<string, string> claims = new Dictionary<string, string>();
        private readonly string authorization;
        private readonly HttpListener listener = new HttpListener();

        public static void Main(string[] args)
        {
            int port = args.Length > 1 ? int.Parse(args[1]) : 8080;
            var server = new BookingServer(args[0], port, args.Length > 2 ? args[2] : null);
            Console.WriteLine("Booking server stand-in listening on http://localhost:" + port + "/");
            server.serve();
        }

        public BookingServer(string desksFile, int port, string basicAuth)
        {
            deskNames = File.ReadAllLines(desksFile)
                .Where(line => line.Contains("="))
                .Select(line => line.Split(new[] { '=' }, 2))
                .ToDictionary(parts => parts[0].Trim(), parts => parts[1].Trim());
            if (basicAuth != null)
            {
                authorization = "Basic " + Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(basicAuth));
            }
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
        }

        public void serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (HttpListenerException)
                {
                    return;
                }
                handle(context.Request, context.Response);
            }
        }

        public void stop()
        {
            listener.Close();
        }

        private void handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = request.Url.AbsolutePath;
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            int status;
            string answer = "";
            if (authorization != null && request.Headers["Authorization"] != authorization)
            {
                status = 401;
                response.AddHeader("WWW-Authenticate", "Basic");
            }
            else if (request.HttpMethod == "POST" && path == DESK_UPDATE_PATH)
            {
                status = update(body, out answer);
            }
            else if (request.HttpMethod == "GET" && path.StartsWith(DESK_NAME_LOOKUP_PATH))
            {
                string dongle = Uri.UnescapeDataString(path.Substring(DESK_NAME_LOOKUP_PATH.Length));
                status = deskNames.TryGetValue(dongle, out answer) ? 200 : 404;
                answer = answer ?? "";
            }
            else if (request.HttpMethod == "GET" && path == LINK_ACCOUNT_PATH)
            {
                status = linkAccount(request, response, out answer);
            }
            else
            {
                status = 404;
            }
            Console.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery + " " + body + " -> " + status + " " + answer);

            response.StatusCode = status;
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            response.ContentType = answer.StartsWith("{") ? "application/json; charset=utf-8"
                : answer.StartsWith("<") ? "text/html; charset=utf-8" : "text/plain; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        private int update(string body, out string answer)
        {
            answer = "";
            DeskCheckIn checkIn;
            try
            {
                checkIn = (DeskCheckIn)new DataContractJsonSerializer(typeof(DeskCheckIn))
                    .ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(body)));
            }
            catch (SerializationException)
            {
                return 400;
            }
            string dongle = checkIn.dongle ?? checkIn.lastKnownDongle;
            if (checkIn.username == null || dongle == null)
            {
                return 400;
            }
            if (!deskNames.ContainsKey(dongle))
            {
                return 404;
            }
            string holder;
            claims.TryGetValue(dongle, out holder);
            if (checkIn.dongle == null)
            {
                if (holder == checkIn.username)
                {
                    claims.Remove(dongle);
                }
                return 204;
            }
            if (holder != null && holder != checkIn.username)
            {
                var claimed = new AlreadyClaimed
                {
                    alreadyClaimedBy = holder,
                    localizedMessage = deskNames[dongle] + " is already checked in by " + holder + ". Please select another desk."
                };
                var json = new MemoryStream();
                new DataContractJsonSerializer(typeof(AlreadyClaimed)).WriteObject(json, claimed);
                answer = Encoding.UTF8.GetString(json.ToArray());
                return 200;
            }
            claims[dongle] = checkIn.username;
            return 201;
        }

        private int linkAccount(HttpListenerRequest request, HttpListenerResponse response, out string answer)
        {
            string desktopUrl = request.QueryString["desktopUrl"] ?? "";
            string userId = request.QueryString["userId"];
            if (string.IsNullOrEmpty(userId))
            {
                answer = "<html><body><form method=\"get\" action=\"" + LINK_ACCOUNT_PATH + "\">"
                    + "<input type=\"hidden\" name=\"desktopUrl\" value=\"" + WebUtility.HtmlEncode(desktopUrl) + "\">"
                    + "<p>User ID: <input name=\"userId\"></p><p>Display name: <input name=\"displayName\"></p>"
                    + "<p><input type=\"submit\" value=\"Sign in\"></p></form></body></html>";
                return 200;
            }
            answer = desktopUrl + (desktopUrl.Contains("?") ? "&" : "?")
                + "userId=" + Uri.EscapeDataString(userId)
                + "&displayName=" + Uri.EscapeDataString(request.QueryString["displayName"] ?? "");
            response.RedirectLocation = answer;
            return 302;
        }
    }

    [DataContract]
    class DeskCheckIn
    {
        [DataMember] public string username { get; set; }
        [DataMember] public string dongle { get; set; }
        [DataMember] public string lastKnownDongle { get; set; }
    }

    [DataContract]
    class AlreadyClaimed
    {
        [DataMember] public string alreadyClaimedBy { get; set; }
        [DataMember] public string localizedMessage { get; set; }
    }
}
