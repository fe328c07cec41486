using System;
using Microsoft.Win32;

namespace SmartClass_Student_AGENT
{
    /// <summary>
    /// The online server settings that the installer stores. An empty SERVER_URL turns the
    /// check-in off.
    /// </summary>
    public static class ServerConfig
    {
        private const string REGISTRY_KEY_PATH = "SOFTWARE\\SmartClass_Student_AGENT";

        /// <summary>
        /// Each access reads the registry again, so a changed setting applies without a restart.
        /// The result is never null.
        /// </summary>
        public static string SERVER_URL
        {
            get { return ReadSetting("ServerUrl"); }
        }

        public static string API_KEY
        {
            get { return ReadSetting("ApiKey"); }
        }

        private static string ReadSetting(string valueName)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = baseKey.OpenSubKey(REGISTRY_KEY_PATH))
                {
                    object value = key == null ? null : key.GetValue(valueName);
                    // A missing key or value gives "". Whitespace around the value is removed.
                    return value == null ? "" : value.ToString().Trim();
                }
            }
            catch (Exception ex)
            {
                // A read error is treated like a missing value, so an unreadable ServerUrl turns
                // check-in off.
                OnlineLogger.Log("SERVER CONFIG READ ERROR : " + valueName + " | " + ex.Message);
                return "";
            }
        }
    }
}
