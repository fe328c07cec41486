using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace SmartClass_Student_AGENT
{
    /// <summary>
    /// Commands arrive as SMARTCLASS_HMAC_V1§hex HMAC-SHA256§command. The HMAC is computed over the
    /// command's UTF-8 bytes with the CommandKey setting. There is no time window, so a clock sync
    /// still works on a PC whose clock is wrong.
    /// </summary>
    public static class AgentSecurity
    {
        private const string ENVELOPE_PREFIX = "SMARTCLASS_HMAC_V1§";
        private const char FIELD_SEPARATOR = '§';
        private const string REGISTRY_KEY_PATH = "SOFTWARE\\SmartClass_Student_AGENT";
        private const string REGISTRY_COMMAND_KEY_VALUE = "CommandKey";

        public static bool IsEnvelope(string message)
        {
            return message != null && message.StartsWith(ENVELOPE_PREFIX, StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns false on every failure, a null message included, because the exception is
        /// caught. command stays null unless the signature matches.
        /// </summary>
        public static bool TryVerify(string message, out string command)
        {
            command = null;

            try
            {
                // Split stops at three parts, so a separator inside the command stays in it: for
                // "SMARTCLASS_HMAC_V1§ab12§run§x" the command is "run§x".
                string[] parts = message.Split(new char[] { FIELD_SEPARATOR }, 3);
                if (parts.Length != 3)
                {
                    AgentLogger.Log("HMAC VERIFY FAILED : malformed envelope");
                    return false;
                }

                // The key is read on every call, so a changed CommandKey applies without a
                // restart. A missing or empty key rejects every command.
                string key = GetCommandKey();
                if (string.IsNullOrEmpty(key))
                {
                    AgentLogger.Log("HMAC VERIFY FAILED : no CommandKey configured");
                    return false;
                }

                string expected;
                using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
                {
                    // This gives 64 uppercase hex characters without dashes. The received
                    // signature is trimmed and compared ignoring case.
                    expected = BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(parts[2]))).Replace("-", "");
                }

                if (!string.Equals(expected, parts[1].Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    AgentLogger.Log("HMAC VERIFY FAILED : signature mismatch");
                    return false;
                }

                command = parts[2];
                return true;
            }
            catch (Exception ex)
            {
                AgentLogger.Log("HMAC VERIFY ERROR : " + ex.Message);
                return false;
            }
        }

        private static string GetCommandKey()
        {
            // The 64-bit view is the one the installer writes to, so a 32-bit process reads the
            // same value.
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = baseKey.OpenSubKey(REGISTRY_KEY_PATH))
            {
                return key == null ? null : key.GetValue(REGISTRY_COMMAND_KEY_VALUE) as string;
            }
        }
    }
}
