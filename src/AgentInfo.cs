/*
 * Reports version facts: two text files under fixed paths are read and trimmed, the executing
 * assembly's version is read, and the assembly file is hashed. The file readers return a fixed
 * marker string when the file is missing, and a fixed prefix plus the exception message when
 * reading fails. They therefore always return text.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace SmartClass_Student_AGENT
{
    public static class AgentInfo
    {
        private const string CLIENT_VERSION_FILE_PATH = @"C:\SmartClass-Student\Media-Student\SCVER.txt";
        private const string DATABASE_AND_LANGUAGE_FILE_PATH = @"C:\SmartClass-Student\Media-Student\3737.009";

        public static string GetClientVersion()
        {
            try
            {
                if (!File.Exists(CLIENT_VERSION_FILE_PATH))
                {
                    return "Nenalezeno";
                }

                return File.ReadAllText(CLIENT_VERSION_FILE_PATH).Trim();
            }
            catch (Exception exception)
            {
                return "Chyba: " + exception.Message;
            }
        }

        public static string GetDatabaseAndLanguageInfo()
        {
            try
            {
                if (!File.Exists(DATABASE_AND_LANGUAGE_FILE_PATH))
                {
                    return "Nenalezeno";
                }

                return File.ReadAllText(DATABASE_AND_LANGUAGE_FILE_PATH).Trim();
            }
            catch (Exception exception)
            {
                return "Chyba: " + exception.Message;
            }
        }

        public static string GetAgentVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        /// <summary>
        /// Returns the SHA-256 of the running assembly file as 64 lowercase hex digits, two per
        /// byte via x2; any error gives an empty string.
        /// </summary>
        public static string GetAgentExeChecksum()
        {
            try
            {
                string path = Assembly.GetExecutingAssembly().Location;
                using (SHA256 sha = SHA256.Create())
                using (FileStream stream = File.OpenRead(path))
                {
                    byte[] hash = sha.ComputeHash(stream);
                    StringBuilder builder = new StringBuilder();
                    foreach (byte b in hash)
                    {
                        builder.Append(b.ToString("x2"));
                    }
                    return builder.ToString();
                }
            }
            catch
            {
                return "";
            }
        }
    }
}
