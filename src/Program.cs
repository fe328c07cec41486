using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SmartClass_Student_AGENT
{
    /// <summary>
    /// Without arguments the service manager runs the service. "/finishupdate" comes from the
    /// updater after it replaced the EXE. Any other start is the installer.
    /// </summary>
    internal static class Program
    {
        private const string INSTALL_DIRECTORY = @"C:\ProgramData\SmartClass-Student-Agent";
        private const string INSTALL_LOG_FILE_NAME = "SmartClass_Student_AGENT_Install.log";
        private const string INSTALLED_EXE_FILE_NAME = "SmartClass_Student_AGENT.exe";
        private const string REGISTRY_KEY_PATH = "SOFTWARE\\SmartClass_Student_AGENT";
        private const string FINISH_UPDATE_ARGUMENT = "/finishupdate";

        /// <summary>
        /// Installer argument prefixes and the registry values they are stored in. The secret ones
        /// are also listed in SECRET_ARGUMENT_PREFIXES.
        /// </summary>
        private static readonly string[,] SETTING_ARGUMENTS =
        {
            { "/key=", "CommandKey" },
            { "/server=", "ServerUrl" },
            { "/apikey=", "ApiKey" }
        };

        private static readonly string[] SECRET_ARGUMENT_PREFIXES = { "/key=", "/apikey=" };

        private static void Main(string[] args)
        {
            // The service manager starts the EXE without arguments and non-interactively. A
            // double-click without arguments is interactive and goes to the installer.
            if (args.Length == 0 && !Environment.UserInteractive)
            {
                ServiceBase.Run(new AgentService());
                return;
            }

            // Only the first argument is checked, ignoring case.
            if (args.Length > 0 && string.Equals(args[0], FINISH_UPDATE_ARGUMENT, StringComparison.OrdinalIgnoreCase))
            {
                LogInstall("FINISH UPDATE | Exe=" + Application.ExecutablePath);
                try
                {
                    ServiceManager.Start();
                }
                catch (Exception ex)
                {
                    LogInstall("FINISH UPDATE FAILED: " + ex.Message);
                }
                return;
            }

            RunInstaller(args);
        }

        private static void RunInstaller(string[] args)
        {
            LogInstall("INSTALL START | Exe=" + Application.ExecutablePath + " | Arguments=" + AdminHelper.BuildLogCommandLineArguments(args));

            AdminHelper.EnsureAdministrator(args);

            try
            {
                // Settings are stored before the service is installed, so its first start reads
                // them.
                StoreSettings(args);

                string installedExePath = Path.Combine(INSTALL_DIRECTORY, INSTALLED_EXE_FILE_NAME);
                Directory.CreateDirectory(INSTALL_DIRECTORY);
                File.Copy(Application.ExecutablePath, installedExePath, true);
                LogInstallFileInfo("Copied EXE info", installedExePath);

                // An existing service is removed and installed again, so it runs from
                // installedExePath.
                if (ServiceManager.IsInstalled())
                {
                    ServiceManager.Stop();
                    ServiceManager.Uninstall();
                }

                ServiceManager.Install(installedExePath);
                // Waits for the registration so that Start does not run before it.
                ServiceManager.WaitForInstalled();
                ServiceManager.Start();
                LogInstall("INSTALL DONE");
            }
            catch (Exception ex)
            {
                LogInstall("INSTALL FAILED: " + ex);
            }
        }

        private static void StoreSettings(string[] args)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = baseKey.CreateSubKey(REGISTRY_KEY_PATH))
            {
                // Arguments without a known prefix are ignored. A repeated prefix stores its last
                // value. An empty value is stored as "", which rejects every command for
                // CommandKey and turns check-in off for ServerUrl.
                foreach (string argument in args)
                {
                    for (int i = 0; i < SETTING_ARGUMENTS.GetLength(0); i++)
                    {
                        string prefix = SETTING_ARGUMENTS[i, 0];
                        // The prefix ignores case, so "/KEY=abc" stores "abc".
                        if (argument.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        {
                            key.SetValue(SETTING_ARGUMENTS[i, 1], argument.Substring(prefix.Length), RegistryValueKind.String);
                            LogInstall("SETTING STORED | " + SETTING_ARGUMENTS[i, 1] + " | " + GetLogSafeArgument(argument));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// "/key=secret" is logged as "/key=***". Every other argument is returned unchanged.
        /// </summary>
        public static string GetLogSafeArgument(string argument)
        {
            // null stays null.
            if (argument == null)
            {
                return null;
            }

            foreach (string prefix in SECRET_ARGUMENT_PREFIXES)
            {
                if (argument.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    // Keeps the prefix as written: "/ApiKey=abc" gives "/ApiKey=***".
                    return argument.Substring(0, prefix.Length) + "***";
                }
            }

            return argument;
        }

        /// <summary>
        /// Never throws, so a logging failure cannot stop the installer.
        /// </summary>
        public static void LogInstall(string text)
        {
            try
            {
                string logPath = Path.Combine(INSTALL_DIRECTORY, "Logs", INSTALL_LOG_FILE_NAME);
                // The Logs folder is created on every call, so logging works before anything is
                // installed.
                Directory.CreateDirectory(Path.GetDirectoryName(logPath));
                File.AppendAllText(
                    logPath,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | " + text + Environment.NewLine,
                    Encoding.UTF8);
            }
            catch
            {
            }
        }

        public static void LogInstallFileInfo(string label, string path)
        {
            try
            {
                FileInfo info = new FileInfo(path);
                // Size and LastWrite are added only when the file exists.
                LogInstall(label + " | Path=" + path + " | Exists=" + info.Exists
                    + (info.Exists ? " | Size=" + info.Length + " | LastWrite=" + info.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss") : ""));
            }
            catch (Exception ex)
            {
                LogInstall(label + " | Path=" + path + " | ERROR " + ex.Message);
            }
        }

        /// <summary>
        /// Runs the program hidden and waits for it. Returns its exit code, or -1 when it could not
        /// be started.
        /// </summary>
        public static int RunProcess(string fileName, string arguments)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = fileName;
                psi.Arguments = arguments;
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;

                using (Process process = Process.Start(psi))
                {
                    // Both streams are read to the end before the wait. Error output is appended
                    // after standard output.
                    string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    LogInstall("RUN " + fileName + " " + arguments + " | ExitCode=" + process.ExitCode + " | Output=" + output.Trim());
                    return process.ExitCode;
                }
            }
            catch (Exception ex)
            {
                LogInstall("RUN " + fileName + " " + arguments + " | FAILED: " + ex.Message);
                // A program that exits with -1 itself cannot be told apart from one that failed to
                // start.
                return -1;
            }
        }
    }
}
