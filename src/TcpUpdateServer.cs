namespace SmartClass_Student_AGENT
{
    /// <summary>
    /// Receives a new agent build from the collector and hands it to the updater.
    /// </summary>
    public static class TcpUpdateServer
    {
        private const int UPDATE_PORT = 45002;
        private const string UPDATE_DIRECTORY = @"C:\ProgramData\SmartClass-Student-Agent\Update";
        private const string UPDATE_FILE_NAME = "SmartClass_Student_AGENT.exe";

        public static bool Start()
        {
            return TransferListener.Start("UPDATE", UPDATE_PORT, null, stream =>
            {
                TransferListener.ReceiveFile("UPDATE", stream, UPDATE_DIRECTORY, UPDATE_FILE_NAME);

                if (AgentUpdater.PrepareUpdate())
                {
                    // The online check-in must not replace the build the collector just sent.
                    ServerUpdateHandler.MarkSkipNextOnlineUpdate();
                    AgentUpdater.StartUpdater();
                    AgentUpdater.StopAgentService();
                }
            });
        }
    }
}
