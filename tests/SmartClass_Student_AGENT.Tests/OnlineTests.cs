using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using SmartClass_Student_AGENT;
using Xunit;

namespace SmartClass_Student_AGENT.Tests
{
    [Collection("Agent")]
    public class OnlineTests
    {
        private const string SERVER_PREFIX = "http://localhost:45090/checkin/";

        public OnlineTests(AgentFixture agent)
        {
        }

        private static void SetPendingUpdate(string checksum)
        {
            // The stored checksum decides the result: the running exe's checksum means success,
            // anything else means rollback.
            AgentFixture.SetAgentValue("OnlineUpdatePending", "1");
            AgentFixture.SetAgentValue("OnlineLastUpdateVersion", AgentInfo.GetAgentVersion());
            AgentFixture.SetAgentValue("OnlineLastUpdateChecksum", checksum);
        }

        /// <summary>
        /// Starts the check-in, as the service does, against a local listener that answers the
        /// first request with the given status and body. Returns that request's headers and body.
        /// </summary>
        private static KeyValuePair<WebHeaderCollection, Dictionary<string, object>> CheckinAgainst(int status, string answer)
        {
            AgentFixture.SetAgentValue("ServerUrl", SERVER_PREFIX);
            AgentFixture.SetAgentValue("ApiKey", "api-key-1");

            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add(SERVER_PREFIX);
                // The listener must be up before the check-in starts, or the first request would
                // find no server.
                listener.Start();
                OnlineCheckin.Start();
                try
                {
                    IAsyncResult pending = listener.BeginGetContext(null, null);
                    // Allows 15 s for the first check-in to arrive.
                    Assert.True(pending.AsyncWaitHandle.WaitOne(15000), "no check-in arrived");
                    HttpListenerContext context = listener.EndGetContext(pending);
                    string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();

                    context.Response.StatusCode = status;
                    byte[] data = Encoding.UTF8.GetBytes(answer);
                    context.Response.OutputStream.Write(data, 0, data.Length);
                    context.Response.Close();

                    return new KeyValuePair<WebHeaderCollection, Dictionary<string, object>>(
                        (WebHeaderCollection)context.Request.Headers,
                        (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(body));
                }
                finally
                {
                    // Stopped and cleared in finally, so a failed assert leaves no check-in aimed
                    // at this prefix.
                    OnlineCheckin.Stop();
                    AgentFixture.SetAgentValue("ServerUrl", "");
                }
            }
        }

        [Fact]
        public void PostUpdateCheckinReportsResultAndSavesAnswer()
        {
            AgentIdentity.ClearAgentToken();
            // The checksum matches the running exe, so update_result must be "success".
            SetPendingUpdate(AgentInfo.GetAgentExeChecksum());

            KeyValuePair<WebHeaderCollection, Dictionary<string, object>> request =
                CheckinAgainst(200, "{\"agent_token\":\"token-1\",\"restart_checkin_gap_minutes\":15}");

            Assert.Equal("api-key-1", request.Key["X-SC-Key"]);
            Assert.Equal("2", request.Key["X-SC-Protocol"]);
            // The token was cleared first, so the header is absent and the indexer gives null.
            Assert.Null(request.Key["X-SC-Token"]);
            Assert.Equal(AgentIdentity.GetOrCreateAgentId(), request.Value["agent_id"]);
            Assert.Equal(Environment.MachineName, request.Value["machine_name"]);
            Assert.Equal("post_update", request.Value["reason"]);
            Assert.Equal("success", request.Value["update_result"]);

            Assert.Equal("token-1", AgentIdentity.GetAgentToken());
            // The stored token opens only for the agent's own account, not for any account on the PC.
            byte[] stored = Convert.FromBase64String((string)AgentFixture.GetAgentValue("AgentToken"));
            Assert.Throws<CryptographicException>(() => ProtectedData.Unprotect(stored, null, DataProtectionScope.LocalMachine));
            Assert.Equal(15, AgentIdentity.GetRestartCheckinGapMinutes());
            Assert.NotNull(AgentIdentity.GetLastCheckinAt());
            // A successful post-update check-in removes the pending value.
            Assert.Null(AgentFixture.GetAgentValue("OnlineUpdatePending"));
        }

        [Fact]
        public void UnauthorizedCheckinClearsToken()
        {
            AgentIdentity.SaveAgentToken("token-old");
            SetPendingUpdate("other");

            // A 401 answer clears the stored token but keeps the update pending.
            KeyValuePair<WebHeaderCollection, Dictionary<string, object>> request = CheckinAgainst(401, "{}");

            Assert.Equal("token-old", request.Key["X-SC-Token"]);
            Assert.Equal("rollback", request.Value["update_result"]);
            Assert.Null(AgentIdentity.GetAgentToken());
            Assert.Equal("1", AgentFixture.GetAgentValue("OnlineUpdatePending"));
            // Clears the pending state so later tests do not report a rollback.
            ServerUpdateHandler.ClearUpdatePendingState();
        }

        [Fact]
        public void StartupResultComesFromPendingFlagAndChecksum()
        {
            string backup = Path.Combine(AgentFixture.UPDATE, "SmartClass_Student_AGENT.backup.exe");
            File.WriteAllText(backup, "old build");
            SetPendingUpdate("other");
            AgentFixture.SetAgentValue("OnlineUpdateBackupPath", backup);

            // Pending with a mismatched checksum means rollback, and the backup file is deleted.
            UpdateStartupResult rollback = ServerUpdateHandler.CheckUpdateResultOnStartup();
            Assert.Equal("post_update", rollback.Reason);
            Assert.Equal("rollback", rollback.Result);
            Assert.False(File.Exists(backup));

            ServerUpdateHandler.ClearUpdatePendingState();
            // With nothing pending, the check-in reason is plain startup.
            Assert.Equal("startup", ServerUpdateHandler.CheckUpdateResultOnStartup().Reason);
        }

        [Fact]
        public void OnlineUpdateIsRefusedBeforeAnyDownload()
        {
            string current = AgentInfo.GetAgentVersion();
            Func<string, string, string, bool, bool> handle = (version, url, checksum, force) =>
                ServerUpdateHandler.HandleAgentUpdateIfNeeded(new ServerCheckinResponse
                {
                    AgentUpdate = new AgentUpdateInfo { Version = version, Url = url, ChecksumSha256 = checksum, ForceReinstall = force }
                });

            // These four are refused by the rules: an http URL, an empty checksum, an older
            // version even with force, and the same version without force.
            Assert.False(handle("99.0", "http://localhost:1/agent.exe", "abc", false));
            Assert.False(handle("99.0", "https://localhost:1/agent.exe", "", false));
            Assert.False(handle("0.1", "https://localhost:1/agent.exe", "abc", true));
            Assert.False(handle(current, "https://localhost:1/agent.exe", "abc", false));
            // No attempt was marked failed, which shows the refusals happened before any download.
            Assert.False(ServerUpdateHandler.LastUpdateAttemptFailed);

            // A newer version passes the rules, so the download is tried, and fails here.
            Assert.False(handle("99.0", "https://localhost:1/agent.exe", "abc", false));
            Assert.True(ServerUpdateHandler.LastUpdateAttemptFailed);
        }

        [Fact]
        public void SkipFlagIsConsumedOnce()
        {
            ServerUpdateHandler.MarkSkipNextOnlineUpdate();

            Assert.True(ServerUpdateHandler.ConsumeSkipNextOnlineUpdateFlag());
            Assert.False(ServerUpdateHandler.ConsumeSkipNextOnlineUpdateFlag());

            ServerUpdateHandler.MarkSkipNextOnlineUpdate();
            // A mark made 31 minutes ago is no longer honoured.
            AgentFixture.SetAgentValue("SkipNextOnlineUpdateSetAtUtc", DateTime.UtcNow.AddMinutes(-31).ToString("o"));
            Assert.False(ServerUpdateHandler.ConsumeSkipNextOnlineUpdateFlag());
        }
    }
}
