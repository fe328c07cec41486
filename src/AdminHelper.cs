/*
 * Checks whether the process holds the Administrators role and, when it does not, relaunches the
 * same executable through the shell's elevation verb with its original arguments re-quoted, then
 * ends the current process. Each step is written through Program.LogInstall. The logged copy of
 * the arguments passes through Program.GetLogSafeArgument before quoting, while the launched copy
 * does not.
 */
using System;
using System.Diagnostics;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace SmartClass_Student_AGENT
{
    internal static class AdminHelper
    {
        public static bool IsRunningAsAdministrator()
        {
            // Any failure to read the identity counts as not elevated, which sends
            // EnsureAdministrator into a relaunch.
            try
            {
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch
            {
                return false;
            }
        }

        public static void EnsureAdministrator(string[] args)
        {
            bool isAdmin = IsRunningAsAdministrator();

            Program.LogInstall("ADMIN CHECK | IsAdministrator=" + isAdmin + " | User=" + Environment.UserDomainName + "\\" + Environment.UserName);

            if (isAdmin)
            {
                return;
            }

            Program.LogInstall("ADMIN CHECK | Restarting as administrator");
            RestartAsAdministrator(args);
            Program.LogInstall("ADMIN CHECK | Original process exiting");
            // Exit(0) runs whether or not the elevated start succeeded, so a declined elevation
            // prompt still ends this process with no elevated copy running.
            Environment.Exit(0);
        }

        private static void RestartAsAdministrator(string[] args)
        {
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = Application.ExecutablePath;
                startInfo.Arguments = BuildCommandLineArguments(args);
                // The runas verb only takes effect with shell execution; a refused prompt makes
                // Process.Start throw, and the catch below only logs it.
                startInfo.UseShellExecute = true;
                startInfo.Verb = "runas";

                Program.LogInstall("RUNAS START | FileName=" + startInfo.FileName + " | Arguments=" + BuildLogCommandLineArguments(args));
                Process.Start(startInfo);
                Program.LogInstall("RUNAS START OK");
            }
            catch (Exception exception)
            {
                Program.LogInstall("RUNAS START FAILED: " + exception);
            }
        }

        public static string BuildCommandLineArguments(string[] args)
        {
            if (args == null || args.Length == 0)
            {
                return "";
            }

            // Each argument is quoted on its own and joined by single spaces, e.g. ["/x", "a b"]
            // becomes "/x" "a b".
            return string.Join(" ", Array.ConvertAll(args, delegate(string argument) { return QuoteArgument(argument); }));
        }

        public static string BuildLogCommandLineArguments(string[] args)
        {
            if (args == null || args.Length == 0)
            {
                return "";
            }

            return string.Join(" ", Array.ConvertAll(args, delegate(string argument) { return QuoteArgument(Program.GetLogSafeArgument(argument)); }));
        }

        private static string QuoteArgument(string argument)
        {
            if (argument == null)
            {
                // A null argument becomes an empty quoted pair so it still occupies one argument
                // position.
                return "\"\"";
            }

            // Backslashes are literal unless a quote follows them, so a run of them before an
            // inner quote or the closing quote is doubled.
            string escaped = Regex.Replace(argument, "(\\\\*)\"", "$1$1\\\"");
            // Example: C:\dir\ becomes "C:\dir\\" once wrapped, so the final backslash cannot
            // escape the closing quote.
            escaped = Regex.Replace(escaped, "(\\\\+)$", "$1$1");
            return "\"" + escaped + "\"";
        }
    }
}
