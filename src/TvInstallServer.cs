using System;
using System.IO;
using System.Net;
using System.Threading;

namespace SmartClass_Student_AGENT
{
    /// <summary>
    /// Takes the TeamViewer Host installer from the collector by HTTP PUT or POST and installs it
    /// silently. The answer is 200 when msiexec exits 0, else 500.
    /// </summary>
    public static class TvInstallServer
    {
        private const string LISTEN_PREFIX = "http://+:45003/";
        private const string TEMP_DIRECTORY = @"C:\ProgramData\SmartClass-Student-Agent\Temp";
        private const string INSTALLER_FILE_NAME = "TeamViewer_Host.msi";
        private const int REQUEST_TIMEOUT_MS = 60000;

        /// <summary>
        /// Returns false when the listener cannot start. Otherwise a background thread serves one
        /// accepted upload and then closes the listener.
        /// </summary>
        public static bool Start(IPAddress collectorAddress)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(LISTEN_PREFIX);

            try
            {
                listener.Start();
            }
            catch (Exception ex)
            {
                AgentLogger.Log("TV INSTALL LISTEN FAILED : " + ex.Message);
                listener.Close();
                return false;
            }

            AgentLogger.Log("TV INSTALL LISTENING : " + LISTEN_PREFIX);

            Thread thread = new Thread(() => Serve(listener, collectorAddress));
            thread.IsBackground = true;
            thread.Start();
            return true;
        }

        private static void Serve(HttpListener listener, IPAddress collectorAddress)
        {
            try
            {
                // The deadline is fixed once for the whole session, so refused requests do not
                // extend the 60 s window.
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(REQUEST_TIMEOUT_MS);

                while (true)
                {
                    TimeSpan remaining = deadline - DateTime.UtcNow;
                    IAsyncResult pending = listener.BeginGetContext(null, null);
                    // When time runs out, the pending get is abandoned and the finally block
                    // closes the listener.
                    if (remaining <= TimeSpan.Zero || !pending.AsyncWaitHandle.WaitOne(remaining))
                    {
                        AgentLogger.Log("TV INSTALL TIMEOUT : no upload within " + (REQUEST_TIMEOUT_MS / 1000) + "s");
                        return;
                    }

                    HttpListenerContext context = listener.EndGetContext(pending);
                    IPAddress remote = context.Request.RemoteEndPoint.Address;
                    string method = context.Request.HttpMethod;

                    // Only the collector address passed to Start may upload, and only with PUT or
                    // POST. Any other request gets 403 and the loop keeps waiting.
                    if (!remote.Equals(collectorAddress) || (method != "PUT" && method != "POST"))
                    {
                        AgentLogger.Log("TV INSTALL REQUEST REFUSED : " + method + " from " + remote);
                        context.Response.StatusCode = 403;
                        context.Response.Close();
                        continue;
                    }

                    string installerPath = Path.GetFullPath(
                        TransferListener.ReceiveFile("TV INSTALL", context.Request.InputStream, TEMP_DIRECTORY, INSTALLER_FILE_NAME));

                    // The full path is quoted for msiexec, and /qn installs with no UI.
                    int exitCode = Program.RunProcess("msiexec", "/i \"" + installerPath + "\" /qn");
                    AgentLogger.Log("TV INSTALL MSIEXEC : exit=" + exitCode);

                    context.Response.StatusCode = exitCode == 0 ? 200 : 500;
                    context.Response.Close();
                    // Only one accepted upload is handled per Start. The listener is closed in the
                    // finally block either way.
                    return;
                }
            }
            catch (Exception ex)
            {
                AgentLogger.Log("TV INSTALL ERROR : " + ex.Message);
            }
            finally
            {
                listener.Close();
            }
        }
    }
}
