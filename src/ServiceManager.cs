/*
 * Manages the agent's Windows service under its fixed name. Creating and deleting the service go
 * through sc.exe via Program.RunProcess, while status checks, start and stop use ServiceController
 * with a 30-second wait. Every step is logged through Program.LogInstall. Start rethrows after
 * logging; IsInstalled, Uninstall, Stop and LogStatus swallow their exceptions. WaitForInstalled
 * polls IsInstalled until the service exists or the timeout expires.
 */
using System;
using System.ServiceProcess;
using System.Threading;

namespace SmartClass_Student_AGENT
{
    internal static class ServiceManager
    {
        /// <summary>
        /// Shared by Start, Stop and WaitForInstalled.
        /// </summary>
        private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);

        public static bool IsInstalled()
        {
            try
            {
                using (ServiceController sc = new ServiceController("SmartClass Student Agent"))
                {
                    // Reading Status is what detects existence: it throws for an unknown service
                    // name, and any other exception is also reported as not installed.
                    ServiceControllerStatus status = sc.Status;
                    Program.LogInstall("Service exists, status: " + status);
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        public static void Install(string exePath)
        {
            Program.LogInstall("Installing service from: " + exePath);
            Program.LogInstallFileInfo("Install EXE info", exePath);

            // sc.exe expects a space after each "option=". The service is created as its own
            // process, starts automatically and runs as LocalSystem, and exePath is quoted so
            // paths with spaces survive.
            Program.RunProcess(
                "sc.exe",
                "create \"SmartClass Student Agent\" type= own binPath= \"" + exePath + "\" start= auto obj= LocalSystem DisplayName= \"SmartClass Student Agent\""
            );
        }

        public static void Uninstall()
        {
            try
            {
                Program.LogInstall("Deleting service");
                LogStatus("Service status before delete");
                Program.RunProcess("sc.exe", "delete \"SmartClass Student Agent\"");
            }
            catch
            {
            }
        }

        public static void Start()
        {
            Program.LogInstall("Starting service");

            try
            {
                using (ServiceController sc = new ServiceController("SmartClass Student Agent"))
                {
                    sc.Refresh();
                    Program.LogInstall("Service status before start: " + sc.Status);

                    // A running service is left alone and a StartPending one is only waited for,
                    // so calling Start twice does not send a second start command.
                    if (sc.Status == ServiceControllerStatus.Running)
                    {
                        Program.LogInstall("Service already running");
                        return;
                    }

                    if (sc.Status == ServiceControllerStatus.StartPending)
                    {
                        Program.LogInstall("Service is StartPending, waiting for Running");
                        sc.WaitForStatus(ServiceControllerStatus.Running, DefaultTimeout);
                        sc.Refresh();
                        Program.LogInstall("Service status after StartPending wait: " + sc.Status);
                        return;
                    }

                    sc.Start();
                    Program.LogInstall("Service start command sent");

                    // WaitForStatus throws System.ServiceProcess.TimeoutException after 30 s; the
                    // catch below logs it along with the current status and rethrows.
                    sc.WaitForStatus(ServiceControllerStatus.Running, DefaultTimeout);
                    sc.Refresh();
                    Program.LogInstall("Service status after start: " + sc.Status);
                }
            }
            catch (Exception ex)
            {
                Program.LogInstall("Start service failed: " + ex);
                LogStatus("Service status after start failure");
                throw;
            }
        }

        public static void Stop()
        {
            try
            {
                using (ServiceController sc = new ServiceController("SmartClass Student Agent"))
                {
                    sc.Refresh();
                    Program.LogInstall("Service status before stop: " + sc.Status);

                    // The stop command is sent only when the service is neither stopped nor
                    // stopping; in StopPending there is no wait for Stopped.
                    if (sc.Status != ServiceControllerStatus.Stopped &&
                        sc.Status != ServiceControllerStatus.StopPending)
                    {
                        sc.Stop();
                        Program.LogInstall("Service stop command sent");
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, DefaultTimeout);
                    }

                    sc.Refresh();
                    Program.LogInstall("Service status after stop: " + sc.Status);
                }
            }
            catch (Exception ex)
            {
                // Errors, including a stop timeout, are logged only, so callers continue as if the
                // service had stopped.
                Program.LogInstall("Stop service skipped/failed: " + ex);
            }
        }

        public static void WaitForInstalled()
        {
            DateTime started = DateTime.Now;

            // Polls about every 500 ms, roughly 60 times, measured on the local clock; throws
            // System.TimeoutException if the service never appears.
            while (DateTime.Now - started < DefaultTimeout)
            {
                if (IsInstalled())
                {
                    Program.LogInstall("Service installed");
                    return;
                }

                Thread.Sleep(500);
            }

            throw new System.TimeoutException("Service was not installed within timeout");
        }

        /// <summary>
        /// Diagnostic only: any failure is written into the log line instead of being thrown.
        /// </summary>
        public static void LogStatus(string prefix)
        {
            try
            {
                using (ServiceController sc = new ServiceController("SmartClass Student Agent"))
                {
                    sc.Refresh();
                    Program.LogInstall(prefix + ": " + sc.Status + " | CanStop=" + sc.CanStop + " | ServiceType=" + sc.ServiceType);
                }
            }
            catch (Exception ex)
            {
                Program.LogInstall(prefix + ": unavailable | " + ex.Message);
            }
        }
    }
}
