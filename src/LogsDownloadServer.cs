using System.IO;
using System.IO.Compression;

namespace SmartClass_Student_AGENT
{
    /// <summary>
    /// Sends the collector one zip of the log folder's files and the update logs.
    /// </summary>
    public static class LogsDownloadServer
    {
        private const int LOGS_DOWNLOAD_PORT = 45005;
        private const string LOGS_DIRECTORY = @"C:\ProgramData\SmartClass-Student-Agent\Logs";
        private const string UPDATE_DIRECTORY = @"C:\ProgramData\SmartClass-Student-Agent\Update";

        public static bool Start()
        {
            return TransferListener.Start("LOGS DOWNLOAD", LOGS_DOWNLOAD_PORT, null, stream =>
            {
                using (MemoryStream zip = new MemoryStream())
                {
                    // leaveOpen keeps the MemoryStream alive when the archive is disposed.
                    // Disposing writes the zip's central directory, so the zip is only complete
                    // after this block.
                    using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                    {
                        AddFiles(archive, LOGS_DIRECTORY, "*", "");
                        // Only .log files are taken from the update folder. The "Update/" prefix
                        // keeps their names apart from the log folder's files.
                        AddFiles(archive, UPDATE_DIRECTORY, "*.log", "Update/");
                    }

                    // Rewinds after writing. Without it, CopyTo would send nothing.
                    zip.Position = 0;
                    zip.CopyTo(stream);
                    AgentLogger.Log("LOGS DOWNLOAD SENT : " + zip.Length + " bytes");
                }
            });
        }

        private static void AddFiles(ZipArchive archive, string directory, string pattern, string entryPrefix)
        {
            // A missing folder adds nothing, and the zip is still sent.
            if (!Directory.Exists(directory))
            {
                return;
            }

            // Only the top level is read. Subfolders are not included.
            foreach (string file in Directory.GetFiles(directory, pattern))
            {
                // The runtime log is opened for writing by every log call, so it is read shared.
                using (FileStream source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (Stream entry = archive.CreateEntry(entryPrefix + Path.GetFileName(file)).Open())
                {
                    source.CopyTo(entry);
                }
            }
        }
    }
}
