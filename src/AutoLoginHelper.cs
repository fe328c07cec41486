using System;
using Microsoft.Win32;

namespace SmartClass_Student_AGENT
{
    public static class AutoLoginHelper
    {
        private const string WINLOGON_KEY_PATH = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";

        /// <summary>
        /// Makes Windows log this account on at the next start. True when all values were written.
        /// </summary>
        public static bool ConfigureLogin(string userName, string password, string domain)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = baseKey.CreateSubKey(WINLOGON_KEY_PATH))
                {
                    // The values are written one by one. A failure partway leaves the earlier ones
                    // set and returns false.
                    key.SetValue("AutoAdminLogon", "1", RegistryValueKind.String);
                    // A null argument makes SetValue throw, which ends in false.
                    key.SetValue("DefaultUserName", userName, RegistryValueKind.String);
                    key.SetValue("DefaultPassword", password, RegistryValueKind.String);
                    key.SetValue("DefaultDomainName", domain, RegistryValueKind.String);
                }

                return true;
            }
            catch (Exception ex)
            {
                AgentLogger.Log("AUTOLOGIN CONFIGURE ERROR : " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The Winlogon values for the log. The password is only reported as set or not set.
        /// </summary>
        public static string GetAutoLoginDebugInfo()
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = baseKey.OpenSubKey(WINLOGON_KEY_PATH))
                {
                    if (key == null)
                    {
                        return "Winlogon key not found";
                    }

                    // Missing values come back null and show as nothing in the text.
                    return "AutoAdminLogon=" + key.GetValue("AutoAdminLogon")
                        + " | DefaultUserName=" + key.GetValue("DefaultUserName")
                        + " | DefaultDomainName=" + key.GetValue("DefaultDomainName")
                        + " | DefaultPassword=" + (string.IsNullOrEmpty(key.GetValue("DefaultPassword") as string) ? "not set" : "set");
                }
            }
            catch (Exception ex)
            {
                return "error: " + ex.Message;
            }
        }
    }
}
