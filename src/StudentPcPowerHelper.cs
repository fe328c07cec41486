/*
 * Runs power actions on this PC. Restart and shutdown launch the Windows shutdown tool with zero
 * delay, and logoff ends the session attached to the physical console through the WTS API. Each
 * method returns a bool and logs exceptions instead of throwing them.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SmartClass_Student_AGENT
{
    public static class StudentPcPowerHelper
    {
        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSLogoffSession(IntPtr hServer, uint sessionId, bool bWait);

        public static bool Restart()
        {
            // True means only that the shutdown process was started, not that the restart took
            // place.
            return StartShutdownCommand("/r /t 0");
        }

        public static bool Shutdown()
        {
            return StartShutdownCommand("/s /t 0");
        }

        public static bool LogoffActiveUser()
        {
            try
            {
                uint sessionId = WTSGetActiveConsoleSessionId();

                // The API returns 0xFFFFFFFF when no session is attached to the console.
                if (sessionId == uint.MaxValue)
                {
                    AgentLogger.Log("PC LOGOFF : no active console session");
                    return false;
                }

                // IntPtr.Zero selects the local server, and bWait=false returns without waiting
                // for the logoff to finish.
                bool ok = WTSLogoffSession(IntPtr.Zero, sessionId, false);

                if (!ok)
                {
                    // The error code is available because the import sets SetLastError=true.
                    AgentLogger.Log("PC LOGOFF WTS ERROR : " + Marshal.GetLastWin32Error());
                }

                return ok;
            }
            catch (Exception ex)
            {
                AgentLogger.Log("PC LOGOFF ERROR : " + ex.Message);
                return false;
            }
        }

        private static bool StartShutdownCommand(string arguments)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "shutdown";
                psi.Arguments = arguments;
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;

                // "/t 0" means no countdown, so the action begins as soon as the process runs.
                Process.Start(psi);
                return true;
            }
            catch (Exception ex)
            {
                AgentLogger.Log("PC POWER COMMAND ERROR : " + ex.Message);
                return false;
            }
        }
    }
}
