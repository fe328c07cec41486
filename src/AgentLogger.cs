/*
 * Appends timestamped lines to the agent's runtime log. The path comes from the RuntimeLogPath
 * registry value or, when that value or its key is missing, a default file under the ProgramData
 * install folder. The path is looked up again on every call, so changing the registry value
 * redirects the next line. Every error is swallowed, so a failed write only loses that line.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace SmartClass_Student_AGENT
{
    public static class AgentLogger
    {
        private const string INSTALL_DIRECTORY = @"C:\ProgramData\SmartClass-Student-Agent";
        private const string RUNTIME_LOG_FILE_NAME = "SmartClass_Student_AGENT.log";
        private const string REGISTRY_KEY_PATH = "SOFTWARE\\SmartClass_Student_AGENT";
        private const string REGISTRY_RUNTIME_LOG_PATH_VALUE = "RuntimeLogPath";

        // The agent's threads log at once; a second open of the file would fail and lose its line.
        private static readonly object LogFileLock = new object();

        public static void Log(string text)
        {
            try
            {
                string logPath = GetRuntimeLogFilePath();
                // A registry value that is present but empty gives an empty path, which turns
                // logging off rather than falling back to the default.
                if (string.IsNullOrEmpty(logPath))
                {
                    return;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(logPath));

                // The exact text SERVICE START gets a dashed line before it, marking each start in
                // the file; every line carries local time and a fixed [LITE] tag.
                string separator = text == "SERVICE START" ? "----------------------" + Environment.NewLine : string.Empty;

                lock (LogFileLock)
                {
                    File.AppendAllText(
                        logPath,
                        separator + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | [LITE] " + text + Environment.NewLine,
                        Encoding.UTF8);
                }
            }
            catch
            {
            }
        }

        private static string GetRuntimeLogFilePath()
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = baseKey.OpenSubKey(REGISTRY_KEY_PATH))
                {
                    if (key == null)
                    {
                        return GetDefaultRuntimeLogFilePath();
                    }

                    object value = key.GetValue(REGISTRY_RUNTIME_LOG_PATH_VALUE);
                    if (value == null)
                    {
                        return GetDefaultRuntimeLogFilePath();
                    }

                    return value.ToString();
                }
            }
            catch
            {
                return GetDefaultRuntimeLogFilePath();
            }
        }

        private static string GetDefaultRuntimeLogFilePath()
        {
            return Path.Combine(INSTALL_DIRECTORY, "Logs", RUNTIME_LOG_FILE_NAME);
        }
    }
}
