using System.Windows.Forms;

namespace SmartClass_Student_AGENT
{
    public static class FirewallHelper
    {
        private const string RULE_NAME = "SmartClass Student Agent";

        /// <summary>
        /// Replaces the inbound allow rule for the agent program, so a moved EXE gets a fresh rule.
        /// </summary>
        public static bool EnsureRules()
        {
            string program = Application.ExecutablePath;

            Program.RunProcess("netsh", "advfirewall firewall delete rule name=\"" + RULE_NAME + "\"");
            int exitCode = Program.RunProcess(
                "netsh",
                "advfirewall firewall add rule name=\"" + RULE_NAME + "\" dir=in action=allow program=\"" + program + "\" enable=yes");

            AgentLogger.Log("FIREWALL RULE : program=" + program + " | exit=" + exitCode);
            return exitCode == 0;
        }
    }
}
