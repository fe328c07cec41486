using System;
using Microsoft.Win32;

namespace SmartClass_Student_AGENT
{
    public static class RdpHelper
    {
        private const string TERMINAL_SERVER_KEY_PATH = @"SYSTEM\CurrentControlSet\Control\Terminal Server";
        private const string DENY_CONNECTIONS_VALUE = "fDenyTSConnections";

        /// <summary>
        /// Allows remote desktop connections and opens the firewall rule group. True when the
        /// registry value reads back 0.
        /// </summary>
        public static bool EnableRdp()
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = baseKey.CreateSubKey(TERMINAL_SERVER_KEY_PATH))
                {
                    // 0 allows connections. The value is written as a DWord.
                    key.SetValue(DENY_CONNECTIONS_VALUE, 0, RegistryValueKind.DWord);

                    // The firewall result is only logged and does not change the return value.
                    int exitCode = Program.RunProcess("netsh", "advfirewall firewall set rule group=\"remote desktop\" new enable=Yes");
                    AgentLogger.Log("RDP FIREWALL : exit=" + exitCode);

                    // Read back through the same key. True only says the registry value is 0, not
                    // that the firewall rule was enabled.
                    return Convert.ToInt32(key.GetValue(DENY_CONNECTIONS_VALUE)) == 0;
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Log("RDP ENABLE ERROR : " + ex.Message);
                return false;
            }
        }
    }
}
