/*
 * Carries out the agent's self-update from a staged executable in the ProgramData Update folder.
 * HandleUpdateRequest logs the request and starts TcpUpdateServer, and PrepareUpdate reports
 * whether the staged file exists. StartUpdater launches a copy of the separate updater with the
 * staged file, the running executable and the finish-update flag as arguments. StopAgentService
 * and ReplaceAgentFile stop the named Windows service and overwrite the running executable's file
 * with the staged one. Each step logs progress and file sizes and reports failure as false or a
 * log line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.ServiceProcess;
using System.Windows.Forms;

namespace SmartClass_Student_AGENT
{
    public static class AgentUpdater
    {
        private const string SERVICE_NAME = "SmartClass Student Agent";
        private const string UPDATE_FILE_PATH = @"C:\ProgramData\SmartClass-Student-Agent\Update\SmartClass_Student_AGENT.exe";
        private const string UPDATER_FILE_PATH = @"C:\ProgramData\SmartClass-Student-Agent\Update\SmartClass_Student_UPDATER.exe";
        private const string FINISH_UPDATE_ARGUMENT = "/finishupdate";

        public static bool HandleUpdateRequest(IPAddress collectorIp)
        {
            AgentLogger.Log("UPDATE REQUEST RECEIVED FROM " + collectorIp);
            return TcpUpdateServer.Start();
        }

        public static bool PrepareUpdate()
        {
            AgentLogger.Log("UPDATE PREPARE");
            AgentLogger.Log("CURRENT FILE : " + Application.ExecutablePath);
            AgentLogger.Log("NEW FILE : " + UPDATE_FILE_PATH);

            // Only existence decides the result; the size is logged for diagnosis, and a failed
            // size read changes nothing.
            if (File.Exists(UPDATE_FILE_PATH))
            {
                AgentLogger.Log("UPDATE FILE EXISTS");
                try
                {
                    FileInfo info = new FileInfo(UPDATE_FILE_PATH);
                    AgentLogger.Log("UPDATE FILE SIZE : " + info.Length.ToString());
                }
                catch
                {
                }
                return true;
            }

            AgentLogger.Log("UPDATE FILE NOT FOUND");
            return false;
        }

        public static void StartUpdater()
        {
            AgentLogger.Log("STARTING UPDATER");

            string currentAgentFile = Application.ExecutablePath;

            AgentLogger.Log("UPDATER FILE : " + UPDATER_FILE_PATH);

            // Without the updater nothing is launched, and since the method returns void the
            // caller gets no signal beyond the log line.
            if (!File.Exists(UPDATER_FILE_PATH))
            {
                AgentLogger.Log("UPDATER FILE NOT FOUND");
                return;
            }

            try
            {
                string updaterRunnerFile = CreateUpdaterRunnerFile(UPDATER_FILE_PATH);
                AgentLogger.Log("UPDATER RUNNER FILE : " + updaterRunnerFile);

                if (File.Exists(UPDATE_FILE_PATH))
                {
                    FileInfo sourceInfo = new FileInfo(UPDATE_FILE_PATH);
                    AgentLogger.Log("SOURCE SIZE : " + sourceInfo.Length.ToString());
                }

                if (File.Exists(currentAgentFile))
                {
                    FileInfo targetInfo = new FileInfo(currentAgentFile);
                    AgentLogger.Log("TARGET SIZE : " + targetInfo.Length.ToString());
                }

                // Each argument is wrapped in double quotes so paths with spaces stay whole,
                // giving "staged path" "current path" "/finishupdate".
                string arguments = "\""
                    + UPDATE_FILE_PATH
                    + "\" \""
                    + currentAgentFile
                    + "\" \""
                    + FINISH_UPDATE_ARGUMENT
                    + "\"";

                AgentLogger.Log("UPDATER ARGUMENTS : " + arguments);
                AgentLogger.Log("UPDATER WILL RUN NEW AGENT EXE WITH : " + FINISH_UPDATE_ARGUMENT);

                // Process.Start returns once the runner is launched and does not wait for it to
                // finish.
                Process.Start(updaterRunnerFile, arguments);

                AgentLogger.Log("UPDATER STARTED");
            }
            catch (Exception exception)
            {
                AgentLogger.Log("UPDATER START FAILED : " + exception.ToString());
            }
        }

        /// <summary>
        /// Copies the updater next to itself under a name built from the current process ID and a
        /// millisecond timestamp, e.g. SmartClass_Student_UPDATER_RUN_4312_ followed by 17 digits,
        /// so repeated calls do not collide. The copy is marked hidden and is not deleted here.
        /// </summary>
        private static string CreateUpdaterRunnerFile(string updaterFile)
        {
            string directory = Path.GetDirectoryName(updaterFile);
            if (string.IsNullOrEmpty(directory))
            {
                // GetDirectoryName returns empty for a bare file name, in which case the temp
                // folder is used; with the fixed full path passed in by StartUpdater this branch
                // is not taken.
                directory = Path.GetTempPath();
            }

            string runnerFile = Path.Combine(
                directory,
                "SmartClass_Student_UPDATER_RUN_"
                + Process.GetCurrentProcess().Id.ToString()
                + "_"
                + DateTime.Now.ToString("yyyyMMddHHmmssfff")
                + ".exe");

            File.Copy(updaterFile, runnerFile, true);

            File.SetAttributes(runnerFile, File.GetAttributes(runnerFile) | FileAttributes.Hidden);

            return runnerFile;
        }

        public static bool StopAgentService()
        {
            AgentLogger.Log("SERVICE STOP START");

            try
            {
                using (ServiceController controller = new ServiceController(SERVICE_NAME))
                {
                    AgentLogger.Log("SERVICE STATUS : " + controller.Status.ToString());

                    // An already stopped service is left alone and still counts as success.
                    if (controller.Status != ServiceControllerStatus.Stopped)
                    {
                        controller.Stop();
                        // Waits at most 30 seconds; a timeout throws and is reported as false, as
                        // is a service that is not installed.
                        controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    }

                    AgentLogger.Log("SERVICE STATUS AFTER STOP : " + controller.Status.ToString());
                }

                AgentLogger.Log("SERVICE STOP OK");
                return true;
            }
            catch (Exception exception)
            {
                AgentLogger.Log("SERVICE STOP FAILED : " + exception.ToString());
                return false;
            }
        }

        public static bool ReplaceAgentFile()
        {
            AgentLogger.Log("FILE REPLACE START");

            try
            {
                string currentAgentFile = Application.ExecutablePath;
                string tempFile = currentAgentFile + ".new";

                if (File.Exists(UPDATE_FILE_PATH))
                {
                    FileInfo sourceInfo = new FileInfo(UPDATE_FILE_PATH);
                    AgentLogger.Log("SOURCE SIZE : " + sourceInfo.Length.ToString());
                }

                if (File.Exists(currentAgentFile))
                {
                    FileInfo targetInfoBefore = new FileInfo(currentAgentFile);
                    AgentLogger.Log("TARGET SIZE BEFORE : " + targetInfoBefore.Length.ToString());
                }

                // Copying the staged file beside the target first puts both files on one volume,
                // which File.Replace requires.
                File.Copy(UPDATE_FILE_PATH, tempFile, true);
                // No backup is kept because the backup path is null; File.Replace throws if the
                // current executable is missing, and the .new copy is consumed by the move.
                File.Replace(tempFile, currentAgentFile, null);

                if (File.Exists(currentAgentFile))
                {
                    FileInfo targetInfoAfter = new FileInfo(currentAgentFile);
                    AgentLogger.Log("TARGET SIZE AFTER : " + targetInfoAfter.Length.ToString());
                }

                AgentLogger.Log("FILE REPLACE OK");
                return true;
            }
            catch (Exception exception)
            {
                AgentLogger.Log("FILE REPLACE FAILED : " + exception.ToString());
                return false;
            }
        }
    }
}
