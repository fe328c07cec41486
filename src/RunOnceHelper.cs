using System;
using System.IO;
using Microsoft.Win32;

namespace SmartClass_Student_AGENT
{
    public static class RunOnceHelper
    {
        private const string TEMP_DIRECTORY = @"C:\ProgramData\SmartClass-Student-Agent\Temp";
        private const string RUN_ONCE_KEY_PATH = @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce";
        private const string VALUE_NAME_PREFIX = "SmartClass_";

        /// <summary>
        /// Registers a script that FILE_SEND put into the Temp folder to run once at the next
        /// logon. A file that is not there gives false.
        /// </summary>
        public static bool RegisterScript(string fileName)
        {
            try
            {
                // GetFullPath normalizes the combined path, and the same path is used in the
                // registered command.
                string scriptPath = Path.GetFullPath(Path.Combine(TEMP_DIRECTORY, fileName));
                if (!File.Exists(scriptPath))
                {
                    AgentLogger.Log("RUNONCE SCRIPT NOT FOUND : " + scriptPath);
                    return false;
                }

                // The extension is lowered, so ".PS1" or ".CMD" match too.
                string extension = Path.GetExtension(scriptPath).ToLowerInvariant();
                string command;
                if (extension == ".ps1")
                {
                    // The path is quoted so spaces in it survive. The policy is bypassed for this
                    // one run only.
                    command = "powershell -ExecutionPolicy Bypass -File \"" + scriptPath + "\"";
                }
                else if (extension == ".bat" || extension == ".cmd")
                {
                    command = "cmd /c \"" + scriptPath + "\"";
                }
                else
                {
                    // Any other file, such as an .exe, is started directly.
                    command = "\"" + scriptPath + "\"";
                }

                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = baseKey.CreateSubKey(RUN_ONCE_KEY_PATH))
                {
                    // One value per file name, so registering the same name again replaces the
                    // entry. Windows deletes a RunOnce value when it runs it, so the script runs
                    // one time.
                    key.SetValue(VALUE_NAME_PREFIX + fileName, command, RegistryValueKind.String);
                }

                AgentLogger.Log("RUNONCE SCRIPT REGISTERED : " + command);
                return true;
            }
            catch (Exception ex)
            {
                AgentLogger.Log("RUNONCE SCRIPT ERROR : " + ex.Message);
                return false;
            }
        }
    }
}
