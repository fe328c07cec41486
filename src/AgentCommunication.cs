using System;
using System.Text;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.IO;
 using System.IO.Compression;
using Microsoft.Win32;
 using System.ServiceProcess;

namespace SmartClass_Student_AGENT
{
    /// <summary>
    /// Listens on one UDP port, answers discovery in plaintext and runs verified commands, replying
    /// to the sender with a fixed tag per command.
    /// </summary>
    public class AgentCommunication
    {
        /// <summary>
        /// The console must send to this port, and the bind fails if another process holds it.
        /// </summary>
        private const int DISCOVERY_PORT = 45001;

        private const string DISCOVERY_MESSAGE =
            "SMARTCLASS_STUDENT_DISCOVER_V1_LANRIBEX";

        /// <summary>
        /// Non-ASCII, so it takes two bytes in UTF-8. Both directions use UTF-8, so the sender must
        /// encode it the same way.
        /// </summary>
        private const char FIELD_SEPARATOR = '§';

        /// <summary>
        /// SIO_UDP_CONNRESET: Windows reports an ICMP port unreachable for an earlier reply as a
        /// reset on the next Receive unless this is switched off.
        /// </summary>
        private const int SIO_UDP_CONNRESET = -1744830452;

        private Thread _thread;
        private UdpClient _udp;
 
        private bool _running = false;

        // Set by Stop, so the error back-off ends at once.
        private readonly ManualResetEvent _stopEvent = new ManualResetEvent(false);

        public void Start()
        {
            // Repeated calls while running do nothing, so a second listener never tries to bind
            // the same port.
            if (_running)
                return;

            // A firewall setup failure is ignored so the agent still listens.
            try
            {
                FirewallHelper.EnsureRules();
            }
            catch
            {
            }

            _stopEvent.Reset();
            _running = true;

            AgentLogger.Log("Agent START");

            _thread = new Thread(ListenLoop);
            // A background thread, so it does not keep the process alive on exit.
            _thread.IsBackground = true;
            _thread.Start();
        }

        public void Stop()
        {
            _running = false;
            _stopEvent.Set();

            AgentLogger.Log("Agent STOP");

            try
            {
                if (_udp != null)
                    _udp.Close();
            }
            catch { }

            try
            {
                if (_thread != null &&
                    _thread.IsAlive)
                {
                    // Waits at most 5 s. The back-off wait ends at once on _stopEvent, so the
                    // thread is gone before a later Start.
                    _thread.Join(5000);
                }
            }
            catch { }
        }

        /// <summary>
        /// The login layout is prefix§user§password[§domain]. Only field 2 is replaced:
        /// "SMARTCLASS_STUDENT_LOGIN§u1§pw§D1" is logged as "SMARTCLASS_STUDENT_LOGIN§u1§***§D1".
        /// The prefix test must stay identical to the login branch below, or the password reaches
        /// the log.
        /// </summary>
        private static string MaskForLog(string message)
        {
            if (message.StartsWith("SMARTCLASS_STUDENT_LOGIN" + FIELD_SEPARATOR))
            {
                string[] parts = message.Split(FIELD_SEPARATOR);
                if (parts.Length >= 3)
                    parts[2] = "***";
                return string.Join(FIELD_SEPARATOR.ToString(), parts);
            }
            return message;
        }

        private void ListenLoop()
        {
            int consecutiveErrors = 0;
            while (_running)
            {
                try
                {
                    using (UdpClient udp = new UdpClient(DISCOVERY_PORT))
                    {
                        // Published so Stop can close this socket. Closing it makes the blocking
                        // Receive throw, which ends the loop because _running is already false.
                        // The finally block clears it again so Stop never closes a disposed
                        // client.
                        _udp = udp;
                        consecutiveErrors = 0;

                        try
                        {
                            udp.Client.IOControl(SIO_UDP_CONNRESET, new byte[] { 0, 0, 0, 0 }, null);
                        }
                        catch
                        {
                            // Other platforms do not know the code and do not report such resets.
                        }

                        AgentLogger.Log(
                            "UDP listening on port " +
                            DISCOVERY_PORT);

                        while (_running)
                        {
                            IPEndPoint remoteEP =
                                new IPEndPoint(
                                    IPAddress.Any,
                                    0);

                            // Blocks until a datagram arrives. remoteEP is overwritten with the
                            // sender, and every reply goes back to that address and port.
                            byte[] data = udp.Receive(ref remoteEP);

                            // Invalid UTF-8 bytes decode to replacement characters, so such data
                            // matches no command.
                            string message = Encoding.UTF8.GetString(data);

                            // Only the byte count is logged before verification, never the
                            // unverified content.
                            AgentLogger.Log(
                                "RX from " +
                                remoteEP.Address +
                                " : " +
                                data.Length +
                                " bytes");

                            // HMAC-only: envelope musi byt platny, jinak DROP.
                            if (SmartClass_Student_AGENT.AgentSecurity.IsEnvelope(message))
                            {
                                string unwrapped;
                                // A failed check drops the datagram without any reply, so the
                                // sender only sees a timeout. On success the inner text replaces
                                // the message, and all dispatch below works on it.
                                if (!SmartClass_Student_AGENT.AgentSecurity.TryVerify(message, out unwrapped))
                                {
                                    SmartClass_Student_AGENT.AgentLogger.Log("CMD DROPPED from " + remoteEP.Address);
                                    continue;
                                }
                                message = unwrapped;
                            }
                            else
                            {
                                // Plaintext povolen JEN pro UDP discovery.
                                // Vsechny ostatni prikazy plaintext odmitaji.
                                if (message.Trim() != DISCOVERY_MESSAGE)
                                {
                                    // Rejected plaintext also gets no reply, not even
                                    // COMMAND_UNSUPPORTED.
                                    SmartClass_Student_AGENT.AgentLogger.Log("PLAINTEXT REJECTED (HMAC-only) from " + remoteEP.Address);
                                    continue;
                                }
                                // discovery = OK, pokracuj bez HMAC
                            }

                            // Logged only after verification and unwrapping, and masked, so the
                            // login password never appears in the log.
                            AgentLogger.Log(
                                "CMD from " +
                                remoteEP.Address +
                                " : " +
                                MaskForLog(message));

                            // Fixed commands are compared after Trim, but commands with parameters
                            // use StartsWith on the raw text. Leading whitespace therefore breaks
                            // only the parameterised commands.
                            if (message.Trim() ==
                                DISCOVERY_MESSAGE)
                            {
                                string agentVersion =
                                    AgentInfo.GetClientVersion();

                                string dbInfo =
                                    AgentInfo.GetDatabaseAndLanguageInfo();

                                // CR/LF are turned into spaces so the multi-line info stays a
                                // single line inside one field.
                                dbInfo =
                                    dbInfo
                                        .Replace("\r", " ")
                                        .Replace("\n", " ");

                                string loggedUser =
                                    ComputerStateInfo.GetLoggedUser();

                                string realAgentVersion =
                                    AgentInfo.GetAgentVersion();

                                string agentChecksum =
                                    AgentInfo.GetAgentExeChecksum();

                                string macAddress =
                                    AgentIdentity.GetMacAddressForRemote(remoteEP.Address);

                                // The field positions are the reply format. Tag, machine, client
                                // version, db info, user, agent version, MAC, checksum, "LITE".
                                // New fields must be appended, because reordering shifts every
                                // index the receiver reads.
                                string response =
                                    "SMARTCLASS_STUDENT_RESPONSE" +
                                    FIELD_SEPARATOR +
                                    Environment.MachineName +
                                    FIELD_SEPARATOR +
                                    agentVersion +
                                    FIELD_SEPARATOR +
                                    dbInfo +
                                    FIELD_SEPARATOR +
                                    loggedUser +
                                    FIELD_SEPARATOR +
                                    realAgentVersion +
                                    FIELD_SEPARATOR +
                                    macAddress +
                                    FIELD_SEPARATOR +
                                    agentChecksum +
                                    FIELD_SEPARATOR +
                                    "LITE";

                                byte[] responseData =
                                    Encoding.UTF8.GetBytes(response);

                                udp.Send(
                                    responseData,
                                    responseData.Length,
                                    remoteEP);
                            }
                            else if (message.Trim() == "SMARTCLASS_STUDENT_UPDATE")
                            {
                                // READY is sent only when the update started. On false nothing is
                                // sent back.
                                bool started = AgentUpdater.HandleUpdateRequest(remoteEP.Address);

                                if (started)
                                {
                                    string readyResponse = "SMARTCLASS_STUDENT_UPDATE_READY";

                                    byte[] readyData =
                                        Encoding.UTF8.GetBytes(readyResponse);

                                    udp.Send(readyData, readyData.Length, remoteEP);
                                }
                            }
 else if (message.Trim() == "SMARTCLASS_STUDENT_TV_INSTALL")
                            {
                                AgentLogger.Log(
    "TV INSTALL REQUEST FROM " +
    remoteEP.Address);

                                bool httpStarted =
    TvInstallServer.Start(
        remoteEP.Address);

string response =
    httpStarted
    ? "SMARTCLASS_STUDENT_TV_INSTALL_READY"
    : "SMARTCLASS_STUDENT_TV_INSTALL_FAIL";

                                byte[] responseData =
                                    Encoding.UTF8.GetBytes(response);

                                udp.Send(
                                    responseData,
                                    responseData.Length,
                                    remoteEP);

AgentLogger.Log(
    "TV INSTALL RESPONSE : " +
    response);
                            }
                            else if (message.StartsWith("SMARTCLASS_STUDENT_CLIENT_UPDATE" + FIELD_SEPARATOR))
                            {
                                // The count of 2 keeps everything after the first separator as the
                                // file name, so a name may itself contain the separator.
                                string[] cmdParts = message.Split(new char[] { FIELD_SEPARATOR }, 2);
                                if (cmdParts.Length >= 2)
                                {
                                    string fileName = cmdParts[1].Trim();
                                    AgentLogger.Log("CLIENT UPDATE REQUEST FROM " + remoteEP.Address + " | FILE=" + fileName);
                                    bool started = SmartClass_Student_AGENT.ClientUpdateServer.Start(remoteEP.Address, fileName);
                                    string response = started
                                        ? "SMARTCLASS_STUDENT_CLIENT_UPDATE_READY"
                                        : "SMARTCLASS_STUDENT_CLIENT_UPDATE_FAIL";
                                    byte[] rd = Encoding.UTF8.GetBytes(response);
                                    udp.Send(rd, rd.Length, remoteEP);
                                    AgentLogger.Log("CLIENT UPDATE RESPONSE : " + response);
                                }
                            }
                            else if (message.Trim() == "SMARTCLASS_STUDENT_RDP_ENABLE")
                            {
                                AgentLogger.Log("RDP ENABLE REQUEST FROM " + remoteEP.Address);

                                bool rdpOk = RdpHelper.EnableRdp();

                                AgentLogger.Log("RDP ENABLE RESULT : " + rdpOk.ToString());

                                string rRes = rdpOk ? "SMARTCLASS_STUDENT_RDP_OK" : "SMARTCLASS_STUDENT_RDP_FAIL";

                                byte[] rData = Encoding.UTF8.GetBytes(rRes);
                                udp.Send(rData, rData.Length, remoteEP);
                            }
                            else if (message.Trim() == "SMARTCLASS_STUDENT_WOL_CHECK")
                            {
                                AgentLogger.Log("WOL CHECK REQUEST FROM " + remoteEP.Address);

                                WolCheckResult wolCheckResult =
                                    StudentWolCheckHelper.Check(remoteEP.Address);

                                AgentLogger.Log(
                                    "WOL CHECK RESULT : " +
                                    wolCheckResult.Status +
                                    " | MAC=" +
                                    wolCheckResult.MacAddress +
                                    " | Adapter=" +
                                    wolCheckResult.AdapterName +
                                    " | Detail=" +
                                    wolCheckResult.Detail);

                                string response =
                                    "SMARTCLASS_STUDENT_WOL_CHECK_RESULT" +
                                    FIELD_SEPARATOR +
                                    wolCheckResult.Status +
                                    FIELD_SEPARATOR +
                                    wolCheckResult.MacAddress +
                                    FIELD_SEPARATOR +
                                    wolCheckResult.AdapterName +
                                    FIELD_SEPARATOR +
                                    wolCheckResult.Detail;

                                byte[] rData = Encoding.UTF8.GetBytes(response);
                                udp.Send(rData, rData.Length, remoteEP);
                            }
                            else if (message.Trim() == "SMARTCLASS_STUDENT_PC_RESTART")
                            {
                                AgentLogger.Log("PC RESTART REQUEST FROM " + remoteEP.Address);

                                bool ok = StudentPcPowerHelper.Restart();

                                AgentLogger.Log("PC RESTART RESULT : " + ok.ToString());

                                string response = ok
                                    ? "SMARTCLASS_STUDENT_PC_RESTART_OK"
                                    : "SMARTCLASS_STUDENT_PC_RESTART_FAIL";

                                byte[] rData = Encoding.UTF8.GetBytes(response);
                                udp.Send(rData, rData.Length, remoteEP);
                            }
                            else if (message.Trim() == "SMARTCLASS_STUDENT_PC_LOGOFF")
                            {
                                AgentLogger.Log("PC LOGOFF REQUEST FROM " + remoteEP.Address);

                                bool ok = StudentPcPowerHelper.LogoffActiveUser();

                                AgentLogger.Log("PC LOGOFF RESULT : " + ok.ToString());

                                string response = ok
                                    ? "SMARTCLASS_STUDENT_PC_LOGOFF_OK"
                                    : "SMARTCLASS_STUDENT_PC_LOGOFF_FAIL";

                                byte[] rData = Encoding.UTF8.GetBytes(response);
                                udp.Send(rData, rData.Length, remoteEP);
                            }
                            else if (message.Trim() == "SMARTCLASS_STUDENT_PC_SHUTDOWN")
                            {
                                AgentLogger.Log("PC SHUTDOWN REQUEST FROM " + remoteEP.Address);

                                bool ok = StudentPcPowerHelper.Shutdown();

                                AgentLogger.Log("PC SHUTDOWN RESULT : " + ok.ToString());

                                string response = ok
                                    ? "SMARTCLASS_STUDENT_PC_SHUTDOWN_OK"
                                    : "SMARTCLASS_STUDENT_PC_SHUTDOWN_FAIL";

                                byte[] rData = Encoding.UTF8.GetBytes(response);
                                udp.Send(rData, rData.Length, remoteEP);
                            }
                            else if (message.Trim() == "SMARTCLASS_STUDENT_LOGS_DOWNLOAD")
                            {
                                AgentLogger.Log("LOGS DOWNLOAD REQUEST FROM " + remoteEP.Address);

                                // Posli READY odpoved HNED
                                byte[] readyData = Encoding.UTF8.GetBytes("SMARTCLASS_STUDENT_LOGS_READY");
                                udp.Send(readyData, readyData.Length, remoteEP);

                                LogsDownloadServer.Start();
                            }
                            else if (message.Trim() == "SMARTCLASS_STUDENT_LOGS_CLEAR")
                            {
                                AgentLogger.Log("LOGS CLEAR REQUEST FROM " + remoteEP.Address);
                                // Starts as false, so an exception anywhere before the
                                // verification reports FAIL.
                                bool pcLogsOk = false;
                                try
                                {
                                    int deleted = 0;
                                    int failed = 0;

                                    // Master log dir
                                    string masterLogsDir = @"C:\ProgramData\SmartClass-Student-Agent\Logs";
                                    if (System.IO.Directory.Exists(masterLogsDir))
                                    {
                                        // Only the top-level files of the log directory are
                                        // removed, and subdirectories are left alone. In the
                                        // update directory only *.log files are removed.
                                        foreach (string f in System.IO.Directory.GetFiles(masterLogsDir))
                                        {
                                            try { System.IO.File.Delete(f); deleted++; }
                                            catch (Exception ex) { failed++; AgentLogger.Log("LOGS CLEAR FILE FAILED : " + f + " | " + ex.Message); }
                                        }
                                    }
                                    // Update log file
                                    string updateDir = @"C:\ProgramData\SmartClass-Student-Agent\Update";
                                    if (System.IO.Directory.Exists(updateDir))
                                    {
                                        foreach (string f in System.IO.Directory.GetFiles(updateDir, "*.log"))
                                        {
                                            try { System.IO.File.Delete(f); deleted++; }
                                            catch (Exception ex) { failed++; AgentLogger.Log("LOGS CLEAR FILE FAILED : " + f + " | " + ex.Message); }
                                        }
                                    }

                                    // Success is re-checked from disk rather than trusted from the
                                    // counters. A directory that does not exist counts as cleared.
                                    bool masterCleared = (!System.IO.Directory.Exists(masterLogsDir) || System.IO.Directory.GetFiles(masterLogsDir).Length == 0);
                                    bool updateCleared = (!System.IO.Directory.Exists(updateDir) || System.IO.Directory.GetFiles(updateDir, "*.log").Length == 0);
                                    pcLogsOk = failed == 0 && masterCleared && updateCleared;

                                    // Logged after the check, so this entry cannot affect the
                                    // verification result.
                                    AgentLogger.Log("LOGS CLEAR DONE : deleted=" + deleted + " | failed=" + failed + " | verified=" + pcLogsOk.ToString());
                                }
                                catch (Exception ex)
                                {
                                    AgentLogger.Log("LOGS CLEAR ERROR : " + ex.Message);
                                }

                                string clrRes = pcLogsOk
                                    ? "SMARTCLASS_STUDENT_LOGS_CLEAR_OK"
                                    : "SMARTCLASS_STUDENT_LOGS_CLEAR_FAIL";
                                byte[] clrData = Encoding.UTF8.GetBytes(clrRes);
                                udp.Send(clrData, clrData.Length, remoteEP);
                            }
 else if (message.Trim() == "SMARTCLASS_STUDENT_TEMP_CLEAR")
{
    AgentLogger.Log(
        "TEMP CLEAR REQUEST FROM " +
        remoteEP.Address);

    bool tempOk = false;

    try
    {
        string tempDir =
            @"C:\ProgramData\SmartClass-Student-Agent\Temp";

        int deleted = 0;
        int failed = 0;

        if (System.IO.Directory.Exists(tempDir))
        {
            // Files are deleted first throughout the tree, and the top-level subdirectories are
            // removed afterwards. The temp directory itself is kept.
            foreach (string file in
                System.IO.Directory.GetFiles(
                    tempDir,
                    "*",
                    System.IO.SearchOption.AllDirectories))
            {
                try
                {
                    System.IO.File.Delete(file);
                    deleted++;
                }
                catch (Exception ex)
                {
                    failed++;
                    AgentLogger.Log("TEMP CLEAR FILE FAILED : " + file + " | " + ex.Message);
                }
            }

            foreach (string dir in
                System.IO.Directory.GetDirectories(tempDir))
            {
                try
                {
                    System.IO.Directory.Delete(
                        dir,
                        true);
                }
                catch (Exception ex)
                {
                    failed++;
                    AgentLogger.Log("TEMP CLEAR DIR FAILED : " + dir + " | " + ex.Message);
                }
            }
        }

        // Verifikace: temp dir je prazdny (nebo neexistuje)
        bool verified = !System.IO.Directory.Exists(tempDir)
                     || (System.IO.Directory.GetFiles(tempDir, "*", System.IO.SearchOption.AllDirectories).Length == 0
                         && System.IO.Directory.GetDirectories(tempDir).Length == 0);

        tempOk = failed == 0 && verified;

        AgentLogger.Log(
            "TEMP CLEAR DONE : deleted=" +
            deleted +
            " | failed=" +
            failed +
            " | verified=" +
            tempOk);
    }
    catch (Exception ex)
    {
        AgentLogger.Log(
            "TEMP CLEAR ERROR : " +
            ex.Message);
    }

    string tempRes = tempOk
        ? "SMARTCLASS_STUDENT_TEMP_CLEAR_OK"
        : "SMARTCLASS_STUDENT_TEMP_CLEAR_FAIL";

    byte[] tempData =
        Encoding.UTF8.GetBytes(
            tempRes);

    udp.Send(
        tempData,
        tempData.Length,
        remoteEP);
}
                            else if (message.StartsWith("SMARTCLASS_STUDENT_LOGIN" + FIELD_SEPARATOR))
                            {
                                string[] parts = message.Split(FIELD_SEPARATOR);
                                if (parts.Length >= 3)
                                {
                                    string userName = parts[1];
                                    string password = parts[2];
                                    // The fourth field is optional. When it is missing or blank,
                                    // the machine name is used as the domain, which means a local
                                    // account.
                                    string domain = parts.Length >= 4 && !string.IsNullOrWhiteSpace(parts[3])
                                        ? parts[3]
                                        : Environment.MachineName;

                                    AgentLogger.Log("LOGIN : User=" + userName + " | Domain=" + domain + " | CurrentUser=" + ComputerStateInfo.GetLoggedUser());

                                    bool ok = AutoLoginHelper.ConfigureLogin(userName, password, domain);

                                    AgentLogger.Log("LOGIN CONFIGURE RESULT : " + ok.ToString());
                                    AgentLogger.Log("AUTOLOGIN DEBUG : " + AutoLoginHelper.GetAutoLoginDebugInfo());

                                    if (ok)
                                    {
                                        // Restarts immediately with no delay, and only after the
                                        // login was configured. The login branch sends no UDP
                                        // reply either way, and a message with fewer than three
                                        // fields is ignored without a log entry.
                                        Process.Start("shutdown", "/r /t 0");
                                    }
                                }
                            }
else if (message.Trim() == "SMARTCLASS_STUDENT_TV_ID_REQUEST")
{
    AgentLogger.Log(
        "TV ID REQUEST FROM " +
        remoteEP.Address);

    string tvId = null;

    try
    {
        using (Microsoft.Win32.RegistryKey key =
            Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\TeamViewer"))
        {
            if (key != null)
            {
                object value =
                    key.GetValue("ClientID");

                if (value != null)
                {
                    // Converting to Int64 turns a numeric registry value into plain decimal text.
                    // A non-numeric value throws, is logged, and leaves tvId null.
                    tvId =
                        Convert.ToInt64(value)
                        .ToString();
                }
            }
        }
    }
    catch (Exception ex)
    {
        AgentLogger.Log(
            "TV ID REGISTRY ERROR : " +
            ex.Message);
    }

    // A null tvId concatenates as empty text, so "not found" is sent as the tag, the separator and
    // an empty field.
    string response =
        "SMARTCLASS_STUDENT_TV_ID_RESULT" +
        FIELD_SEPARATOR +
        tvId;

    byte[] rData =
        Encoding.UTF8.GetBytes(response);

    udp.Send(
        rData,
        rData.Length,
        remoteEP);

    AgentLogger.Log(
        "TV ID RESPONSE : " +
        (tvId ?? "not found"));
}
                            else if (message.StartsWith("SMARTCLASS_STUDENT_FILE_SEND" + FIELD_SEPARATOR))
                            {
                                string[] parts = message.Split(new char[] { FIELD_SEPARATOR }, 2);
                                string fileName = parts.Length >= 2 ? parts[1].Trim() : "file.bin";

                                AgentLogger.Log("FILE SEND REQUEST FROM " + remoteEP.Address + " | FILE=" + fileName);

                                bool started = FileSendServer.Start(fileName);

                                string response = started
                                    ? "SMARTCLASS_STUDENT_FILE_SEND_READY"
                                    : "SMARTCLASS_STUDENT_FILE_SEND_FAIL";

                                byte[] rData = Encoding.UTF8.GetBytes(response);

                                udp.Send(rData, rData.Length, remoteEP);
                            }
                            else if (message.StartsWith("SMARTCLASS_STUDENT_RUNONCE_SCRIPT" + FIELD_SEPARATOR))
                            {
                                string[] parts = message.Split(new char[] { FIELD_SEPARATOR }, 2);
                                string fileName = parts.Length >= 2 ? parts[1].Trim() : "";

                                AgentLogger.Log("RUNONCE SCRIPT REQUEST FROM " + remoteEP.Address + " | FILE=" + fileName);

                                bool ok = RunOnceHelper.RegisterScript(fileName);

                                string response = ok
                                    ? "SMARTCLASS_STUDENT_RUNONCE_SCRIPT_OK"
                                    : "SMARTCLASS_STUDENT_RUNONCE_SCRIPT_FAIL";

                                byte[] rData = Encoding.UTF8.GetBytes(response);

                                udp.Send(rData, rData.Length, remoteEP);
                            }
                            else if (message.StartsWith("SMARTCLASS_STUDENT_SYNC_CLOCK" + FIELD_SEPARATOR))
                            {
                                string[] parts = message.Split(new char[] { FIELD_SEPARATOR }, 2);
                                long unixTime;
                                // Anything that does not parse as a 64-bit integer gets a FAIL
                                // reply with a fixed reason. A failed set appends the helper's
                                // reason as an extra field.
                                if (parts.Length > 1 && long.TryParse(parts[1], out unixTime))
                                {
                                    string reason;
                                    bool ok = TimeSyncHelper.SetSystemTimeFromUnix(unixTime, out reason);
                                    AgentLogger.Log("SYNC CLOCK: " + (ok ? "OK" : "FAILED - " + reason));
                                    string response = ok ? "SMARTCLASS_STUDENT_SYNC_CLOCK_OK"
                                        : "SMARTCLASS_STUDENT_SYNC_CLOCK_FAIL" + FIELD_SEPARATOR + reason;
                                    byte[] rData = Encoding.UTF8.GetBytes(response);
                                    udp.Send(rData, rData.Length, remoteEP);
                                }
                                else
                                {
                                    AgentLogger.Log("SYNC CLOCK: INVALID TIMESTAMP");
                                    string response = "SMARTCLASS_STUDENT_SYNC_CLOCK_FAIL" + FIELD_SEPARATOR + "Neplatny timestamp";
                                    byte[] rData = Encoding.UTF8.GetBytes(response);
                                    udp.Send(rData, rData.Length, remoteEP);
                                }
                            }
                            else
                            {
                                // Only verified messages reach this branch, because unknown
                                // plaintext was already dropped above.
                                string unsupportedResponse =
                                    "SMARTCLASS_STUDENT_COMMAND_UNSUPPORTED";

                                byte[] unsupportedData =
                                    Encoding.UTF8.GetBytes(unsupportedResponse);

                                udp.Send(
                                    unsupportedData,
                                    unsupportedData.Length,
                                    remoteEP);

                                AgentLogger.Log(
                                    "UNKNOWN COMMAND RESPONSE SENT : " +
                                    message);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (_running)
                    {
                        consecutiveErrors++;
                        // The first ten failures in a row retry after 2 s, and from the eleventh
                        // on after 60 s. The counter resets only when the port binds again. For
                        // example, if the port stays taken by another process, the agent retries
                        // ten times 2 s apart and then once a minute.
                        int sleepMs = consecutiveErrors > 10 ? 60000 : 2000;
                        AgentLogger.Log("ERROR #" + consecutiveErrors + " (next retry in " + (sleepMs / 1000) + "s): " + ex);
                        _stopEvent.WaitOne(sleepMs);
                    }
                }
                finally
                {
                    _udp = null;
                }
            }
        }
    }
}
