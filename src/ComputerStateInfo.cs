using System;
using System.Management;

namespace SmartClass_Student_AGENT
{
    public static class ComputerStateInfo
    {
        /// <summary>
        /// The user at the console as DOMAIN\user, or "" when nobody is logged on or WMI fails.
        /// </summary>
        public static string GetLoggedUser()
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT UserName FROM Win32_ComputerSystem"))
                {
                    // The first instance with a non-null name wins.
                    foreach (ManagementBaseObject computer in searcher.Get())
                    {
                        // UserName is null when nobody is at the console. The loop then falls
                        // through to "".
                        object userName = computer["UserName"];
                        if (userName != null)
                        {
                            return userName.ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Log("LOGGED USER ERROR : " + ex.Message);
            }

            return "";
        }
    }
}
