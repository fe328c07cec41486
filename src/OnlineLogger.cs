namespace SmartClass_Student_AGENT
{
    /// <summary>
    /// The online check-in's log lines, written into the runtime log with their own tag.
    /// </summary>
    public static class OnlineLogger
    {
        public static void Log(string text)
        {
            AgentLogger.Log("ONLINE " + text);
        }
    }
}
