/*
 * Sends desk check-ins to the server as JSON over HTTP and looks up desk names by dongle ID. Both
 * calls go through createRequest, which sets the JSON content type, optional Basic authentication
 * and a User-Agent taken from ProgramConfig. A check-in turns the caller's DeskStatus into a
 * DeskCheckIn data contract, posts it, and maps the HTTP outcome to an ActivityUpdateResponse; a
 * 200 reply carries an AlreadyClaimedResult body. Network and URL errors are logged and returned
 * as a plain failure, not thrown to the caller.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using log4net;

namespace usb_desk_check_in_cs
{
    class MeltadexServerConnection : ServerConnection
    {
        private static ILog LOG = LogManager.GetLogger(typeof(MeltadexServerConnection));
        private readonly string serverUrl;

        public MeltadexServerConnection(string serverUrl)
        {
            this.serverUrl = serverUrl;
        }

        public string getServerUrl()
        {
            return serverUrl;
        }

        /// <summary>
        /// A 201 or 204 reply is success. A 200 reply means someone else holds the desk, as
        /// described in the JSON body. Any other status, a serialization failure, a WebException or
        /// a UriFormatException yields createFailure.
        /// </summary>
        public ActivityUpdateResponse userActivityUpdate(DeskStatus deskStatus)
        {
            string callUrl = serverUrl + ProgramConfig.DESK_UPDATE_PATH;
            string json = null;
            DeskCheckIn checkIn = new DeskCheckIn(deskStatus.getUsername(), deskStatus.getDongle(), deskStatus.getIdlesec(), deskStatus.getComputer(), deskStatus.getLastKnownDongle());
            try
            {
                HttpWebRequest request = createRequest("POST", callUrl);
                // The request stream is opened before serializing, so the JSON is written straight
                // into the request body; Close ends the body so that GetResponse can send it.
                using (StreamWriter streamWriter = new StreamWriter(request.GetRequestStream()))
                {
                    json = Serialize(checkIn);
                    // Serialize returns an empty string when it fails, so an empty result aborts
                    // before anything is sent to the server.
                    if(json == null || json.Equals(""))
                    {
                        LOG.Warn("Unable to serialize desk check in to JSON. Aborting check in HTTP request.");
                        return ActivityUpdateResponse.createFailure();
                    }

                    streamWriter.Write(json);
                    streamWriter.Flush();
                    streamWriter.Close();

                    // HttpWebRequest.GetResponse throws WebException for error status codes, so
                    // the checks below only see codes the request did not treat as errors.
                    using (var httpResponse = (HttpWebResponse)request.GetResponse())
                    {
                        HttpStatusCode status = httpResponse.StatusCode;
                        if (status == HttpStatusCode.Created || status == HttpStatusCode.NoContent)
                        {
                            LOG.Debug("Check in request accepted by server (" + status + "). Details: "
                                      + checkIn.ToString());
                            return ActivityUpdateResponse.createSuccess();
                        }

                        if (status == HttpStatusCode.OK)
                        {
                            LOG.Debug("Check in request accepted but with message from server (" + status + "). Details: " + checkIn.ToString());

                            try
                            {
                                // The body is expected to match the AlreadyClaimedResult contract;
                                // a missing or malformed body throws here and is turned into a
                                // plain failure.
                                var result =
                                    new DataContractJsonSerializer(typeof(AlreadyClaimedResult))
                                            .ReadObject(httpResponse.GetResponseStream()) as AlreadyClaimedResult;

                                return ActivityUpdateResponse.createAlreadyClaimedFailure(result.alreadyClaimedBy, result.localizedMessage);
                            } catch (Exception e)
                            {
                                LOG.Warn("Unable to deserialize json to AlreadyClaimedResult. Message: " + e.Message);
                                return ActivityUpdateResponse.createFailure();
                            }
                        }

                        LOG.Debug("Unable to report desk check-in to server: " + callUrl +
                                  ". Response code: " + status + ", Check in data: " + checkIn.ToString() + ", JSON: " + json);
                    }
                }
            }
            catch (WebException e)
            {
                LOG.Warn("Unable to report desk check-in to server: " + callUrl + ". Error: " + e.Message + ", Details: " + checkIn.ToString() + ", JSON: " + json);
                // For HTTP error statuses, the server's response body is logged to help explain
                // the rejection, and then the response is closed.
                if (e.Response != null)
                {
                    String responseBody = new StreamReader(e.Response.GetResponseStream()).ReadToEnd();
                    LOG.Warn(responseBody);
                    e.Response.Close();
                }
            } catch (UriFormatException ex)
            {
                LOG.Error("URI Format exception. Unable to report desk check-in to server: " + callUrl + ". Error: " + ex.Message + ", Details: " + checkIn.ToString() + ", JSON: " + json);
            }


            return ActivityUpdateResponse.createFailure();
        }

        /// <summary>
        /// new Uri throws UriFormatException for a malformed server URL, and both callers catch it.
        /// </summary>
        private HttpWebRequest createRequest(string method, string callUrl)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(callUrl));
            request.ContentType = "application/json; charset=utf-8";
            request.Method = method;

            setBasicAuthParams(request);
            setAppVersion(request);
            return request;
        }

        private void setBasicAuthParams(HttpWebRequest request)
        {
            if (ProgramConfig.BASIC_AUTH_ENABLED)
            {
                // Basic credentials are user:password encoded as ISO-8859-1 bytes and then Base64;
                // for example, user ab and password cd give the header value Basic YWI6Y2Q=.
                string svcCredentials =
                    Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1")
                        .GetBytes(ProgramConfig.BASIC_AUTH_USER + ":" + ProgramConfig.BASIC_AUTH_PASS));
                request.Headers.Add("Authorization", "Basic " + svcCredentials);
            }
        }

        private void setAppVersion(HttpWebRequest request)
        {
            // Sends a User-Agent of the form name/version.
            request.UserAgent = ProgramConfig.APP_NAME + "/" + ProgramConfig.APP_VERSION;
        }

        /// <summary>
        /// Serializes using the object's runtime type and returns the JSON as UTF-8 text; any error
        /// is logged and turned into an empty string.
        /// </summary>
        private static String Serialize<T>(T obj)
        {
            try
            {
                var serializer = new DataContractJsonSerializer(obj.GetType());
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    serializer.WriteObject(memoryStream, obj);
                    return Encoding.UTF8.GetString(memoryStream.ToArray());
                }
            }
            catch (Exception ex)
            {
                LOG.Error(ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Returns the response body as the desk name only on a 200 reply; every other outcome
        /// returns N/A. The dongle ID is appended to the lookup path as it is.
        /// </summary>
        public string getDeskNameByDongleId(String dongleId)
        {
            string callUrl = serverUrl + ProgramConfig.DESK_NAME_LOOKUP_PATH + dongleId;

            try
            {
                HttpWebRequest request = createRequest("GET", callUrl);
                using (var response = request.GetResponse())
                {
                    var response_body = new StreamReader(response.GetResponseStream()).ReadToEnd();

                    HttpStatusCode status = ((HttpWebResponse)response).StatusCode;
                    if (status == HttpStatusCode.OK)
                    {
                        return response_body;
                    }

                    LOG.Warn("Unable to get desk name from server: " + callUrl +
                              ". Response code: " + status);
                }
            }
            catch (WebException ex)
            {
                LOG.Warn("Unable to get desk name from server: " + callUrl + ". Error: " + ex.Message + ", Dongle ID: " + dongleId);
                if (ex.Response != null)
                {
                    String responseBody = new StreamReader(ex.Response.GetResponseStream()).ReadToEnd();
                    LOG.Warn(responseBody);
                    ex.Response.Close();
                }
            }
            catch (UriFormatException ex)
            {
                LOG.Error("Unable to get desk name from server: " + callUrl + ". Error: " + ex.Message + ", Dongle ID: " + dongleId);
            }

            return "N/A";
        }
    }

    /// <summary>
    /// Request body of a check-in. Null string fields are left out of the JSON because
    /// EmitDefaultValue is false, so a check-in without a dongle simply has no dongle key. idlesec
    /// is always written, even when it is 0.
    /// </summary>
    [DataContract]
    class DeskCheckIn
    {

        [DataMember(Name = "username", EmitDefaultValue = false, IsRequired = false)]
        public string username { get; set; }

        [DataMember(Name = "dongle", EmitDefaultValue = false, IsRequired =  false)]
        public string dongle { get; set; }

        [DataMember(Name = "idlesec", EmitDefaultValue = true, IsRequired = false)]
        public long idlesec { get; set; }

        [DataMember(Name = "computer", EmitDefaultValue = false, IsRequired = false)]
        public string computer { get; set; }

        [DataMember(Name = "lastKnownDongle", EmitDefaultValue = false, IsRequired = false)]
        public string lastKnownDongle { get; set; }

        public DeskCheckIn(string username, string dongle, long idlesec, string computer, string lastKnownDongle)
        {
            this.username = username;
            this.dongle = dongle;
            this.idlesec = idlesec;
            this.computer = computer;
            this.lastKnownDongle = lastKnownDongle;
        }

        /// <summary>
        /// Used in log lines, so every field is listed; null fields appear as empty values.
        /// </summary>
        public override string ToString()
        {
            return "username=" + username + ", dongle=" + dongle + ", idlesec=" + idlesec
                + ", computer=" + computer
                + ", lastKnownDongle=" + lastKnownDongle;
        }

    }

    /// <summary>
    /// Body of a 200 check-in reply, naming who holds the desk and giving a message for the user.
    /// </summary>
    [DataContract]
    class AlreadyClaimedResult
    {
        [DataMember(Name="alreadyClaimedBy")]
        public string alreadyClaimedBy { get; set; }
        [DataMember(Name = "localizedMessage")]
        public string localizedMessage { get; set; }
        public override string ToString()
        {
            return "alreadyClaimedBy=" + alreadyClaimedBy + ", localizedMessage=" + localizedMessage;
        }
    }
}
