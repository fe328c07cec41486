using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace SmartClass_Student_AGENT
{
    /// <summary>
    /// The server's answer to a check-in. Every field is optional.
    /// </summary>
    public class ServerCheckinResponse
    {
        public string AgentToken { get; set; }
        public int? RestartCheckinGapMinutes { get; set; }
        public AgentUpdateInfo AgentUpdate { get; set; }

        /// <summary>
        /// Maps {"agent_token", "restart_checkin_gap_minutes", "agent_update": {"version", "url",
        /// "checksum_sha256", "force_reinstall"}}.
        /// </summary>
        public static ServerCheckinResponse FromJson(string json)
        {
            // A JSON value that is not an object, such as an array or null, gives an empty
            // dictionary, and every field stays null.
            Dictionary<string, object> root = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>
                ?? new Dictionary<string, object>();

            ServerCheckinResponse response = new ServerCheckinResponse();
            response.AgentToken = GetString(root, "agent_token");

            object gap;
            if (root.TryGetValue("restart_checkin_gap_minutes", out gap) && gap != null)
            {
                // Accepts numbers and numeric strings, and 30.6 becomes 31. A JSON null leaves the
                // property null, so the stored gap is kept.
                response.RestartCheckinGapMinutes = Convert.ToInt32(gap);
            }

            object updateValue;
            // An agent_update that is not an object counts as absent.
            Dictionary<string, object> update = root.TryGetValue("agent_update", out updateValue)
                ? updateValue as Dictionary<string, object>
                : null;
            if (update != null)
            {
                object force;
                response.AgentUpdate = new AgentUpdateInfo
                {
                    Version = GetString(update, "version"),
                    Url = GetString(update, "url"),
                    ChecksumSha256 = GetString(update, "checksum_sha256"),
                    ForceReinstall = update.TryGetValue("force_reinstall", out force) && force != null && Convert.ToBoolean(force)
                };
            }

            return response;
        }

        private static string GetString(Dictionary<string, object> values, string name)
        {
            object value;
            // Non-string values become text, e.g. 5 becomes "5".
            return values.TryGetValue(name, out value) && value != null ? value.ToString() : null;
        }
    }

    public class AgentUpdateInfo
    {
        public string Version { get; set; }
        public string Url { get; set; }
        public string ChecksumSha256 { get; set; }
        public bool ForceReinstall { get; set; }
    }
}
