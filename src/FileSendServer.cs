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
                TransferListener.ReceiveFile("FILE SEND", stream, TEMP_DIRECTORY, fileName));
        }
    }
}
