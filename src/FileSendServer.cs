using System.IO;

namespace SmartClass_Student_AGENT
{
    /// <summary>
    /// Receives one file from the collector into the Temp folder.
    /// </summary>
    public static class FileSendServer
    {
        private const int FILE_SEND_PORT = 45006;
        private const string TEMP_DIRECTORY = @"C:\ProgramData\SmartClass-Student-Agent\Temp";

        public static bool Start(string fileName)
        {
            return TransferListener.Start("FILE SEND", FILE_SEND_PORT, null, stream =>
            {
                Directory.CreateDirectory(TEMP_DIRECTORY);
                string path = Path.Combine(TEMP_DIRECTORY, fileName);
                using (FileStream file = File.Create(path))
                {
                    stream.CopyTo(file);
                    AgentLogger.Log("FILE SEND RECEIVED : " + file.Length + " bytes | " + path);
                }
            });
        }
    }
}
