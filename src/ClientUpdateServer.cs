using System.IO;
using System.IO.Compression;
using System.Net;

namespace SmartClass_Student_AGENT
{
    /// <summary>
    /// Receives a zip of the classroom client from the collector and extracts it over the client
    /// folder, overwriting the files it holds.
    /// </summary>
    public static class ClientUpdateServer
    {
        private const int CLIENT_UPDATE_PORT = 45004;
        private const string UPDATE_DIRECTORY = @"C:\ProgramData\SmartClass-Student-Agent\Update";
        private const string CLIENT_DIRECTORY = @"C:\SmartClass-Student";

        public static bool Start(IPAddress collectorAddress, string fileName)
        {
            return TransferListener.Start("CLIENT UPDATE", CLIENT_UPDATE_PORT, collectorAddress, stream =>
            {
                string zipPath = TransferListener.ReceiveFile("CLIENT UPDATE", stream, UPDATE_DIRECTORY, fileName);

                // Counts files only. Folder entries are not counted.
                int extracted = 0;
                using (ZipArchive archive = ZipFile.OpenRead(zipPath))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // The archive's folder structure is kept under the client folder.
                        string target = Path.Combine(CLIENT_DIRECTORY, entry.FullName);
                        // Entries without a name are folders.
                        if (string.IsNullOrEmpty(entry.Name))
                        {
                            Directory.CreateDirectory(target);
                            continue;
                        }

                        // An archive may list a file without a folder entry for it, so the parent
                        // folder is created first.
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        // Existing client files are overwritten. Files that are not in the archive
                        // are left as they are.
                        entry.ExtractToFile(target, true);
                        extracted++;
                    }
                }

                AgentLogger.Log("CLIENT UPDATE EXTRACTED : " + extracted + " files into " + CLIENT_DIRECTORY);
            });
        }
    }
}
