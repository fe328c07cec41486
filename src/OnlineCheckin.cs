using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace SmartClass_Student_AGENT
{
    /// <summary>
    /// Checks in with the online server at the start and then every hour. The answer brings the
    /// agent token, the restart gap and possibly a newer agent build.
    /// </summary>
    public static class OnlineCheckin
    {
        private const int PERIODIC_CHECKIN_MINUTES = 60;
        private const int REQUEST_TIMEOUT_MS = 30000;
        /// <summary>
        /// Sent as the X-SC-Protocol header.
        /// </summary>
        internal const string PROTOCOL_VERSION = "2";
        private const string REASON_POST_UPDATE = "post_update";
        private const string REASON_PERIODIC = "periodic";

        private static Thread _thread;
        private static ManualResetEvent _stopEvent;

        public static void Start()
        {
            // SERVER_URL is read from the registry here. Without it no thread starts, and Stop
            // then returns at once.
            if (string.IsNullOrWhiteSpace(ServerConfig.SERVER_URL))
            {
                OnlineLogger.Log("CHECKIN DISABLED : no ServerUrl");
                return;
            }

            _stopEvent = new ManualResetEvent(false);
            _thread = new Thread(CheckinLoop);
            // A background thread does not keep the process alive if Stop is never called.
            _thread.IsBackground = true;
            _thread.Start();
        }

        public static void Stop()
        {
            if (_thread == null)
            {
                return;
            }

            // Set wakes any pending WaitOne at once. Join waits at most 5 s, and a thread still
            // busy in a request is left running.
            _stopEvent.Set();
            _thread.Join(5000);
            _thread = null;
        }

        private static void CheckinLoop()
        {
            try
            {
                UpdateStartupResult startup = ServerUpdateHandler.CheckUpdateResultOnStartup();

                // After an update the report goes out at once, with no gap or throttle, so the
                // server gets the result.
                if (startup.Reason == REASON_POST_UPDATE)
                {
                    Checkin(startup.Reason, startup.Result);
                }
                else if (IsWithinRestartGap())
                {
                    OnlineLogger.Log("CHECKIN SKIPPED : last check-in is within the restart gap");
                }
                else
                {
                    // Spreads the check-ins of a classroom that starts at once over ten minutes.
                    int offsetSeconds = AgentIdentity.GetThrottleOffsetSeconds(AgentIdentity.GetOrCreateAgentId());
                    OnlineLogger.Log("CHECKIN THROTTLE : " + offsetSeconds + "s");
                    // True means Stop was called during the throttle wait, so the thread ends
                    // without checking in.
                    if (_stopEvent.WaitOne(TimeSpan.FromSeconds(offsetSeconds)))
                    {
                        return;
                    }

                    Checkin(startup.Reason, startup.Result);
                }

                // Each wait starts after the previous check-in ends, so the interval is 60 minutes
                // plus the request time.
                while (!_stopEvent.WaitOne(TimeSpan.FromMinutes(PERIODIC_CHECKIN_MINUTES)))
                {
                    Checkin(REASON_PERIODIC, null);
                }
            }
            catch (Exception ex)
            {
                OnlineLogger.Log("CHECKIN LOOP ERROR : " + ex);
            }
        }

        private static bool IsWithinRestartGap()
        {
            DateTime? lastCheckin = AgentIdentity.GetLastCheckinAt();
            int gapMinutes = AgentIdentity.GetRestartCheckinGapMinutes();
            // Example: gap 30, last check-in at 10:00, now 10:20, so 20 < 30 and the check-in is
            // skipped. A last check-in in the future gives a negative difference and counts as
            // within the gap.
            return lastCheckin.HasValue && DateTime.Now - lastCheckin.Value < TimeSpan.FromMinutes(gapMinutes);
        }

        private static void Checkin(string reason, string updateResult)
        {
            try
            {
                Dictionary<string, object> body = new Dictionary<string, object>();
                body["agent_id"] = AgentIdentity.GetOrCreateAgentId();
                body["machine_name"] = Environment.MachineName;
                body["domain"] = AgentIdentity.GetDomainOrWorkgroup();
                body["os_version"] = AgentIdentity.GetOsVersion();
                body["agent_version"] = AgentInfo.GetAgentVersion();
                body["agent_checksum"] = AgentInfo.GetAgentExeChecksum();
                body["client_version"] = AgentInfo.GetClientVersion();
                body["db_info"] = AgentInfo.GetDatabaseAndLanguageInfo();
                body["logged_user"] = ComputerStateInfo.GetLoggedUser();
                body["mac_address"] = AgentIdentity.GetPrimaryMacAddress();
                body["teamviewer_id"] = AgentIdentity.GetTeamViewerClientId();
                body["network_adapters"] = AgentIdentity.GetNetworkAdapters();
                body["reason"] = reason;
                // Null unless this is the post-update report. It is serialized as JSON null.
                body["update_result"] = updateResult;
                body["last_update_failed"] = ServerUpdateHandler.LastUpdateAttemptFailed;

                byte[] data = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ServerConfig.SERVER_URL);
                request.Method = "POST";
                request.ContentType = "application/json";
                request.Timeout = REQUEST_TIMEOUT_MS;
                request.Headers.Add("X-SC-Key", ServerConfig.API_KEY);
                request.Headers.Add("X-SC-Protocol", PROTOCOL_VERSION);

                // No token is stored on the first check-in or after a 401. The header is then left
                // out, and the answer may bring a new token.
                string token = AgentIdentity.GetAgentToken();
                if (!string.IsNullOrEmpty(token))
                {
                    request.Headers.Add("X-SC-Token", token);
                }

                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(data, 0, data.Length);
                }

                string answer;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    answer = reader.ReadToEnd();
                }

                OnlineLogger.Log("CHECKIN OK : reason=" + reason);
                // ApplyAnswer runs only after a successful response. Invalid JSON throws here,
                // after the OK line, and ends as CHECKIN ERROR with nothing saved.
                ApplyAnswer(reason, ServerCheckinResponse.FromJson(answer));
            }
            catch (WebException ex)
            {
                HttpWebResponse failed = ex.Response as HttpWebResponse;
                // Only a 401 clears the token. Other failures keep it for the next try.
                if (failed != null && failed.StatusCode == HttpStatusCode.Unauthorized)
                {
                    OnlineLogger.Log("CHECKIN UNAUTHORIZED : token cleared");
                    AgentIdentity.ClearAgentToken();
                }
                else
                {
                    OnlineLogger.Log("CHECKIN FAILED : " + ex.Message);
                }
            }
            catch (Exception ex)
            {
                OnlineLogger.Log("CHECKIN ERROR : " + ex.Message);
            }
        }

        private static void ApplyAnswer(string reason, ServerCheckinResponse answer)
        {
            if (!string.IsNullOrWhiteSpace(answer.AgentToken))
            {
                AgentIdentity.SaveAgentToken(answer.AgentToken);
            }

            if (answer.RestartCheckinGapMinutes.HasValue)
            {
                AgentIdentity.SaveRestartCheckinGapMinutes(answer.RestartCheckinGapMinutes.Value);
            }

            // Saved only after a successful check-in, so failed attempts do not start the restart
            // gap.
            AgentIdentity.SaveLastCheckinAt(DateTime.Now);

            if (reason == REASON_POST_UPDATE)
            {
                // The pending update state is cleared only once the server has taken the
                // post-update report. A failed report leaves it set.
                ServerUpdateHandler.ClearUpdatePendingState();
            }

            // When this flag is set, this answer's update offer is ignored.
            if (ServerUpdateHandler.ConsumeSkipNextOnlineUpdateFlag())
            {
                OnlineLogger.Log("AGENT UPDATE SKIPPED : the collector has just updated the agent");
                return;
            }

            ServerUpdateHandler.HandleAgentUpdateIfNeeded(answer);
        }
    }
}
