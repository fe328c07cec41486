/*
 * Runs the agent's online self-update. After a check-in, HandleAgentUpdateIfNeeded screens the
 * offered update: the URL must be HTTPS, a SHA-256 checksum must be present, a downgrade is
 * refused, and the version must be newer unless ForceReinstall is set. DownloadAndUpdate then
 * downloads the file to a temp folder, verifies its hash, backs up the running executable, stages
 * the new binary, records pending state under HKLM and hands off to AgentUpdater. On the next
 * service start, CheckUpdateResultOnStartup reads that registry state, deletes the backup and
 * classifies the outcome; the pending values stay until ClearUpdatePendingState runs. A separate
 * one-shot registry flag with a 30-minute lifetime is written by MarkSkipNextOnlineUpdate and
 * read-and-deleted by ConsumeSkipNextOnlineUpdateFlag.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace SmartClass_Student_AGENT
{
    /// <summary>
    /// All persistent state lives in values under REGISTRY_KEY_PATH in the 64-bit view of HKLM,
    /// plus the in-memory LastUpdateAttemptFailed property; the methods take no locks.
    /// </summary>
    public static class ServerUpdateHandler
    {
        private const string INSTALL_DIRECTORY = @"C:\ProgramData\SmartClass-Student-Agent";
        private const string REGISTRY_KEY_PATH = @"SOFTWARE\SmartClass_Student_AGENT";
        /// <summary>
        /// Downloads land in the Online subfolder, while the staged executable and the backup go
        /// one level up, into INSTALL_DIRECTORY\Update.
        /// </summary>
        private const string DOWNLOAD_TEMP_DIRECTORY = @"C:\ProgramData\SmartClass-Student-Agent\Update\Online";
        private const string BACKUP_FILE_NAME = "SmartClass_Student_AGENT.backup.exe";
        /// <summary>
        /// 300000 ms is the five minutes DownloadFile waits for the whole download;
        /// CancelGracePeriodMs is the extra 5 s it waits after cancelling.
        /// </summary>
        private const int DownloadTimeoutMs = 300000;
        private const int CancelGracePeriodMs = 5000;

        // Agent Guard flag — set to true if the last check-in update attempt failed.
        public static bool LastUpdateAttemptFailed { get; private set; }

        /// <summary>
        /// Volá se po každém úspěšném server check-inu.
        /// Pokud server hlásí novější verzi agenta: stáhne, ověří checksum, provede update.
        /// </summary>
        public static bool HandleAgentUpdateIfNeeded(ServerCheckinResponse response)
        {
            // Reset on every call so the flag describes only this attempt. Only DownloadAndUpdate
            // sets it to true, so every rejection before the download leaves it false.
            LastUpdateAttemptFailed = false;

            if (response == null || response.AgentUpdate == null)
                return false;

            var update = response.AgentUpdate;

            // With no version or no URL there is nothing to install, and the method returns false
            // without logging.
            if (string.IsNullOrWhiteSpace(update.Version) || string.IsNullOrWhiteSpace(update.Url))
                return false;

            // Bezpečnost: URL musí být HTTPS
            if (!update.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                OnlineLogger.Log("AGENT UPDATE REJECTED : url není https:// | url=" + update.Url);
                return false;
            }

            // Bezpečnost: checksum povinný
            if (string.IsNullOrWhiteSpace(update.ChecksumSha256))
            {
                OnlineLogger.Log("AGENT UPDATE REJECTED : chybí checksum_sha256");
                return false;
            }

            string currentVersion = AgentInfo.GetAgentVersion();

            // IsOlderVersion returns false when either string fails to parse, so an unparsable
            // server version is not treated as a downgrade. IsNewerVersion also returns false for
            // it, so such an update is installed only when ForceReinstall is set.
            if (IsOlderVersion(update.Version, currentVersion))
            {
                OnlineLogger.Log("AGENT UPDATE REJECTED : downgrade pokus | current=" + currentVersion + " | server=" + update.Version);
                return false;
            }

            if (!IsNewerVersion(update.Version, currentVersion) && !update.ForceReinstall)
            {
                OnlineLogger.Log("AGENT UPDATE : no update needed | current=" + currentVersion + " | server=" + update.Version);
                return false;
            }

            OnlineLogger.Log("AGENT UPDATE AVAILABLE : " + currentVersion + " → " + update.Version + " | url=" + update.Url);

            // True here means the updater process was started, not that the update completed.
            return DownloadAndUpdate(update);
        }

        /// <summary>
        /// Volá se při startu služby. Načte příznak z registry a vrátí výsledek updatu.
        /// </summary>
        public static UpdateStartupResult CheckUpdateResultOnStartup()
        {
            try
            {
                // The explicit 64-bit view matches every writer in this class, so a 32-bit process
                // reads the same values they wrote.
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = baseKey.OpenSubKey(REGISTRY_KEY_PATH, true))
                {
                    // A missing key, or a pending value other than the string "1", means no update
                    // was staged, and the start is reported as a plain "startup".
                    if (key == null)
                        return new UpdateStartupResult { Reason = "startup" };

                    object pendingValue = key.GetValue("OnlineUpdatePending");
                    if (pendingValue == null || pendingValue.ToString() != "1")
                        return new UpdateStartupResult { Reason = "startup" };

                    // A missing backup path becomes "", and the backup-delete step below is then
                    // skipped.
                    string backupPath = key.GetValue("OnlineUpdateBackupPath")?.ToString() ?? "";
                    OnlineLogger.Log("UPDATE STARTUP CHECK : pending flag found | backup=" + backupPath);

                    // Načteme checksum uložený před spuštěním updateru
                    string expectedChecksum = key.GetValue("OnlineLastUpdateChecksum")?.ToString() ?? "";

                    // Odstraní backup soubor (úspěch i rollback)
                    if (!string.IsNullOrEmpty(backupPath) && File.Exists(backupPath))
                    {
                        // The backup is removed whatever the outcome; a delete error is only
                        // logged and does not change the result.
                        try
                        {
                            File.Delete(backupPath);
                            OnlineLogger.Log("UPDATE BACKUP DELETED : " + backupPath);
                        }
                        catch (Exception del)
                        {
                            OnlineLogger.Log("UPDATE BACKUP DELETE ERROR : " + del.Message);
                        }
                    }

                    // Porovnáváme runtime checksum EXE, verze je jen záloha
                    string currentVersion = AgentInfo.GetAgentVersion();
                    string expectedVersion = key.GetValue("OnlineLastUpdateVersion")?.ToString() ?? "";
                    string currentChecksum = AgentInfo.GetAgentExeChecksum();
                    // DetermineUpdateResult uses the checksum when both checksums are non-blank
                    // and falls back to comparing versions otherwise.
                    string result = DetermineUpdateResult(currentVersion, expectedVersion, currentChecksum, expectedChecksum);
                    // The checksum-match part of the log reads "n/a" when no expected checksum was
                    // stored, which is the case when the version fallback decided the result.
                    OnlineLogger.Log("UPDATE RESULT : " + result
                        + " | running=" + currentVersion
                        + " | expected=" + expectedVersion
                        + " | checksum match=" + (!string.IsNullOrEmpty(expectedChecksum)
                            ? string.Equals(currentChecksum, expectedChecksum, StringComparison.OrdinalIgnoreCase).ToString()
                            : "n/a"));

                    // NEMAŽEME pending state tady.

                    return new UpdateStartupResult
                    {
                        Reason = "post_update",
                        AgentVersion = currentVersion,
                        BackupPath = backupPath,
                        Result = result
                    };
                }
            }
            catch (Exception ex)
            {
                // Any registry or file error downgrades the outcome to a plain "startup" result,
                // with no post_update details.
                OnlineLogger.Log("UPDATE STARTUP CHECK ERROR : " + ex.Message);
                return new UpdateStartupResult { Reason = "startup" };
            }
        }

        /// <summary>
        /// Smaže pending flag, takže příští restart už není považován za neúspěšný update.
        /// </summary>
        internal static void ClearUpdatePendingState()
        {
            // Removes the three values CheckUpdateResultOnStartup depends on. Until this runs,
            // every service start takes the post_update path again. OnlineLastUpdateVersion and
            // OnlineLastUpdateTime are kept.
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = baseKey.OpenSubKey(REGISTRY_KEY_PATH, true))
                {
                    // With no key there is nothing to clear, and no log line is written.
                    if (key == null) return;
                    key.DeleteValue("OnlineUpdatePending", false);
                    key.DeleteValue("OnlineUpdateBackupPath", false);
                    key.DeleteValue("OnlineLastUpdateChecksum", false);
                }
                OnlineLogger.Log("UPDATE PENDING STATE CLEARED (post_update checkin confirmed)");
            }
            catch (Exception ex)
            {
                OnlineLogger.Log("UPDATE PENDING STATE CLEAR ERROR : " + ex.Message);
            }
        }

        /// <summary>
        /// The steps run in a fixed order: download, hash check, backup, staging, pending flag,
        /// last-update info, updater start, service stop. The registry state is written before the
        /// updater starts so the next service start can find it. Any exception is logged, sets
        /// LastUpdateAttemptFailed and returns false.
        /// </summary>
        private static bool DownloadAndUpdate(AgentUpdateInfo update)
        {
            try
            {
                Directory.CreateDirectory(DOWNLOAD_TEMP_DIRECTORY);

                // The dots in the version are replaced, so version 2.1.0 downloads to
                // "SmartClass_Student_AGENT_2_1_0.exe" and the name keeps a single extension.
                string tempDownloadPath = Path.Combine(
                    DOWNLOAD_TEMP_DIRECTORY,
                    "SmartClass_Student_AGENT_" + update.Version.Replace(".", "_") + ".exe"
                );

                OnlineLogger.Log("AGENT UPDATE DOWNLOAD START : " + update.Url);

                if (!DownloadFile(update.Url, tempDownloadPath))
                {
                    OnlineLogger.Log("AGENT UPDATE DOWNLOAD FAILED");
                    LastUpdateAttemptFailed = true;
                    return false;
                }

                OnlineLogger.Log("AGENT UPDATE DOWNLOAD OK : size=" + new FileInfo(tempDownloadPath).Length);

                // The hash is checked before anything in the Update folder is touched, and a
                // mismatching download is deleted.
                if (!VerifyChecksum(tempDownloadPath, update.ChecksumSha256))
                {
                    OnlineLogger.Log("AGENT UPDATE CHECKSUM FAILED - ABORT");
                    TryDeleteFile(tempDownloadPath);
                    LastUpdateAttemptFailed = true;
                    return false;
                }

                OnlineLogger.Log("AGENT UPDATE CHECKSUM OK");

                // Záloha aktuální EXE
                string backupPath = CreateBackup();
                OnlineLogger.Log("AGENT UPDATE BACKUP : " + backupPath);

                // The staged file always has the same name, and File.Copy with overwrite set
                // replaces any earlier staged copy.
                string updateExePath = Path.Combine(INSTALL_DIRECTORY, "Update", "SmartClass_Student_AGENT.exe");

                Directory.CreateDirectory(Path.GetDirectoryName(updateExePath));
                File.Copy(tempDownloadPath, updateExePath, true);
                TryDeleteFile(tempDownloadPath);

                OnlineLogger.Log("AGENT UPDATE FILE READY : " + updateExePath + " | version=" + update.Version);

                // CreateBackup returns "" when its copy failed, and that empty path is what gets
                // stored here.
                SetUpdatePendingFlag(backupPath);

                // Uložíme checksum aktualizované binárky — po restartu se
                // porovná skutečný checksum EXE s touto hodnotou
                string expectedChecksum = (update.ChecksumSha256 ?? "")
                    .Replace("sha256:", "").Trim().ToLowerInvariant();
                // The checksum is normalized as in VerifyChecksum (the "sha256:" prefix is
                // dropped, whitespace trimmed, letters lowercased), so the stored value is the
                // same hex string that matched the download.
                SetLastUpdateInfo(update.Version, expectedChecksum);

                OnlineLogger.Log("AGENT UPDATE LAUNCHING UPDATER");
                AgentUpdater.StartUpdater();
                // Updater se spousti PRED zastavenim sluzby Agenta.
                if (!AgentUpdater.StopAgentService())
                {
                    // A failed stop is only logged; the method still returns true because the
                    // updater is already running.
                    OnlineLogger.Log("WARNING : SERVICE STOP FAILED BEFORE UPDATER HANDOFF (online path)");
                }
                return true;
            }
            catch (Exception ex)
            {
                OnlineLogger.Log("AGENT UPDATE ERROR : " + ex);
                LastUpdateAttemptFailed = true;
                return false;
            }
        }

        private static bool DownloadFile(string url, string targetPath)
        {
            try
            {
                // This assignment is process-wide and leaves TLS 1.2 as the only enabled protocol
                // for later ServicePointManager connections in the process.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                using (WebClient client = new WebClient())
                using (ManualResetEventSlim doneEvent = new ManualResetEventSlim(false))
                {
                    client.Headers.Add("X-SC-Key", ServerConfig.API_KEY);
                    client.Headers.Add("X-SC-Protocol", OnlineCheckin.PROTOCOL_VERSION);

                    // Written by the completion handler on the WebClient's thread and read only
                    // after doneEvent has been set.
                    bool hadError = false;

                    client.DownloadFileCompleted += (s, e) =>
                    {
                        // Cancelled completions do not set hadError; the timeout path below
                        // returns false on its own.
                        if (e.Error != null && !e.Cancelled)
                        {
                            hadError = true;
                            OnlineLogger.Log("DOWNLOAD ERROR : " + e.Error.Message);
                        }
                        doneEvent.Set();
                    };

                    // Non-blocking + explicitní timeout
                    client.DownloadFileAsync(new Uri(url), targetPath);

                    // Wait blocks the calling thread for up to five minutes. After a timeout,
                    // CancelAsync is called and the completion callback gets up to 5 s to run
                    // before the using blocks dispose the client and the event.
                    if (!doneEvent.Wait(DownloadTimeoutMs))
                    {
                        client.CancelAsync();
                        doneEvent.Wait(CancelGracePeriodMs);
                        OnlineLogger.Log("DOWNLOAD ERROR : timeout po " + (DownloadTimeoutMs / 1000) + "s");
                        return false;
                    }

                    if (hadError) return false;
                }

                // Success also requires a non-empty file, so an empty download counts as a
                // failure.
                return File.Exists(targetPath) && new FileInfo(targetPath).Length > 0;
            }
            catch (Exception ex)
            {
                OnlineLogger.Log("DOWNLOAD ERROR : " + ex.Message);
                return false;
            }
        }

        private static bool VerifyChecksum(string filePath, string expectedChecksum)
        {
            try
            {
                // For example, "sha256:AB12  " becomes "ab12". A null expected value throws here,
                // is caught and returns false.
                string expected = expectedChecksum.Replace("sha256:", "").Trim().ToLowerInvariant();
                string actual = ComputeSha256(filePath);

                OnlineLogger.Log("CHECKSUM expected=" + expected + " | actual=" + actual);

                return string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                OnlineLogger.Log("CHECKSUM ERROR : " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Produces 64 lowercase hex characters, two per byte through "x2" (byte 0x0A gives "0a");
        /// file errors propagate to the caller.
        /// </summary>
        private static string ComputeSha256(string filePath)
        {
            using (SHA256 sha256 = SHA256.Create())
            using (FileStream stream = File.OpenRead(filePath))
            {
                byte[] hash = sha256.ComputeHash(stream);
                StringBuilder sb = new StringBuilder();

                foreach (byte b in hash)
                    sb.Append(b.ToString("x2"));

                return sb.ToString();
            }
        }

        private static string CreateBackup()
        {
            try
            {
                // Copies the running executable, as reported by Application.ExecutablePath,
                // overwriting any earlier backup. Any error is logged and "" is returned.
                string currentExe = System.Windows.Forms.Application.ExecutablePath;
                string backupPath = Path.Combine(INSTALL_DIRECTORY, "Update", BACKUP_FILE_NAME);

                Directory.CreateDirectory(Path.GetDirectoryName(backupPath));
                File.Copy(currentExe, backupPath, true);

                return backupPath;
            }
            catch (Exception ex)
            {
                OnlineLogger.Log("BACKUP ERROR : " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// CreateSubKey opens or creates the key. The time is written in local time as "yyyy-MM-dd
        /// HH:mm:ss". When checksum is left at "" the startup check has to fall back to version
        /// comparison.
        /// </summary>
        internal static void SetLastUpdateInfo(string version, string checksum = "")
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = baseKey.CreateSubKey(REGISTRY_KEY_PATH))
                {
                    key.SetValue("OnlineLastUpdateTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), RegistryValueKind.String);
                    key.SetValue("OnlineLastUpdateVersion", version, RegistryValueKind.String);
                    key.SetValue("OnlineLastUpdateChecksum", checksum ?? "", RegistryValueKind.String);
                }
                OnlineLogger.Log("LAST UPDATE INFO SET : " + version + " | checksum=" + checksum);
            }
            catch (Exception ex)
            {
                OnlineLogger.Log("LAST UPDATE INFO ERROR : " + ex.Message);
            }
        }

        /// <summary>
        /// The flag is written as the REG_SZ string "1" because CheckUpdateResultOnStartup compares
        /// ToString() to "1".
        /// </summary>
        internal static void SetUpdatePendingFlag(string backupPath)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = baseKey.CreateSubKey(REGISTRY_KEY_PATH))
                {
                    key.SetValue("OnlineUpdatePending", "1", RegistryValueKind.String);
                    key.SetValue("OnlineUpdateBackupPath", backupPath, RegistryValueKind.String);
                }
            }
            catch (Exception ex)
            {
                OnlineLogger.Log("UPDATE PENDING FLAG ERROR : " + ex.Message);
            }
        }

        // ---------- Skip-next-online-update flag ----------
        //
        // Flag skipne právě JEDEN další online update check, pak se sám smaže.
        // Soubor: HKLM\SOFTWARE\SmartClass_Student_AGENT\SkipNextOnlineUpdateOnce (REG_SZ "1")

        /// <summary>
        /// Nastaví jednorázový skip flag pro další online agent update check.
        /// </summary>
        public static void MarkSkipNextOnlineUpdate()
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = baseKey.CreateSubKey(REGISTRY_KEY_PATH))
                {
                    // The timestamp uses the "o" round-trip format in UTC, which
                    // ConsumeSkipNextOnlineUpdateFlag parses back with RoundtripKind.
                    key.SetValue("SkipNextOnlineUpdateOnce", "1", RegistryValueKind.String);
                    key.SetValue("SkipNextOnlineUpdateSetAtUtc",
                        DateTime.UtcNow.ToString("o"),
                        RegistryValueKind.String);
                }
                AgentLogger.Log("SKIP NEXT ONLINE UPDATE FLAG SET (collector update)");
            }
            catch (Exception ex)
            {
                AgentLogger.Log("SKIP NEXT ONLINE UPDATE FLAG SET ERROR : " + ex.Message);
            }
        }

        /// <summary>
        /// Atomicky načte + smaže jednorázový flag. Vrací true jen pokud flag existoval
        /// A je čerstvý (&lt; 30 min od set), jinak false (a flag se i tak smaže).
        /// </summary>
        public static bool ConsumeSkipNextOnlineUpdateFlag()
        {
            // The flag and its timestamp are deleted before the timestamp is checked, so a stale
            // or malformed flag is still consumed and a second call returns false.
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = baseKey.OpenSubKey(REGISTRY_KEY_PATH, true))
                {
                    if (key == null) return false;

                    object flag = key.GetValue("SkipNextOnlineUpdateOnce");
                    if (flag == null || flag.ToString() != "1") return false;

                    // Smaž flag okamžitě — atomic consume.
                    key.DeleteValue("SkipNextOnlineUpdateOnce", false);

                    object setUtcVal = key.GetValue("SkipNextOnlineUpdateSetAtUtc");
                    key.DeleteValue("SkipNextOnlineUpdateSetAtUtc", false);

                    DateTime setUtc;
                    if (setUtcVal == null
                        || !DateTime.TryParse(setUtcVal.ToString(), null,
                            System.Globalization.DateTimeStyles.RoundtripKind, out setUtc))
                    {
                        OnlineLogger.Log("SKIP NEXT ONLINE UPDATE FLAG IGNORED : missing/invalid timestamp");
                        return false;
                    }

                    // The flag is accepted for ages from 0 to 30 minutes inclusive. For example,
                    // set at 10:00 UTC and read at 10:31 gives an age of 31 and returns false; a
                    // timestamp in the future gives a negative age and is rejected as well.
                    double ageMin = (DateTime.UtcNow - setUtc.ToUniversalTime()).TotalMinutes;
                    if (ageMin < 0 || ageMin > 30)
                    {
                        OnlineLogger.Log("SKIP NEXT ONLINE UPDATE FLAG IGNORED : expired | age_minutes=" + ageMin.ToString("0.0"));
                        return false;
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                OnlineLogger.Log("SKIP NEXT ONLINE UPDATE FLAG READ ERROR : " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Uses System.Version ordering, so components compare numerically ("1.10" is newer than
        /// "1.9") and a missing component sorts lower ("1.2.0" is newer than "1.2"). Null or
        /// unparsable input returns false.
        /// </summary>
        public static bool IsNewerVersion(string serverVersion, string currentVersion)
        {
            try
            {
                Version server = new Version(serverVersion.Trim());
                Version current = new Version(currentVersion.Trim());
                return server > current;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Matching checksums give "success" and differing ones give "rollback". Without both
        /// checksums, versions decide: running 1.9.5 against expected 2.0.0 gives "rollback", and a
        /// blank or unparsable version gives "unknown".
        /// </summary>
        private static string DetermineUpdateResult(string currentVersion, string expectedVersion, string currentChecksum, string expectedChecksum)
        {
            // Primární porovnání: checksum EXE na disku vs očekávaný checksum z check-inu.
            if (!string.IsNullOrWhiteSpace(expectedChecksum) && !string.IsNullOrWhiteSpace(currentChecksum))
            {
                if (!string.Equals(currentChecksum, expectedChecksum, StringComparison.OrdinalIgnoreCase))
                    return "rollback"; // checksum nesedí
                return "success";     // checksum sedí
            }

            // Fallback pro případ, kdy checksum není k dispozici
            if (string.IsNullOrWhiteSpace(expectedVersion))
                return "unknown";
            try
            {
                Version current = new Version(currentVersion.Trim());
                Version expected = new Version(expectedVersion.Trim());
                return current >= expected ? "success" : "rollback";
            }
            catch
            {
                return "unknown";
            }
        }

        /// <summary>
        /// Mirror of IsNewerVersion with the same parsing rules: it returns false on null or
        /// unparsable input, so only a parsable, strictly lower server version counts as a
        /// downgrade.
        /// </summary>
        public static bool IsOlderVersion(string serverVersion, string currentVersion)
        {
            try
            {
                Version server = new Version(serverVersion.Trim());
                Version current = new Version(currentVersion.Trim());
                return server < current;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Ignores every error, so callers continue even if the temp file cannot be removed.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Reason is "startup" or "post_update". AgentVersion, BackupPath and Result are filled only
    /// for post_update, where Result is "success", "rollback" or "unknown".
    /// </summary>
    public class UpdateStartupResult
    {
        public string Reason { get; set; }
        public string AgentVersion { get; set; }
        public string BackupPath { get; set; }
        public string Result { get; set; }
    }
}
