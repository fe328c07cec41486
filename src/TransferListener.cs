using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SmartClass_Student_AGENT
{
    /// <summary>
    /// The one TCP exchange that goes with a READY reply. The port is bound before READY is sent,
    /// except for logs download, which sends READY first and leaves the console to retry its
    /// connection. One connection is taken on a background thread within 60 s, and the port is
    /// closed again.
    /// </summary>
    internal static class TransferListener
    {
        private const int ACCEPT_TIMEOUT_MS = 60000;
        private const int POLL_INTERVAL_MS = 100;

        /// <summary>
        /// True once the port listens, false when the bind fails. With a collector address, a
        /// connection from any other address is refused and the wait goes on.
        /// </summary>
        public static bool Start(string area, int port, IPAddress collectorAddress, Action<NetworkStream> exchange)
        {
            TcpListener listener = new TcpListener(IPAddress.Any, port);

            try
            {
                listener.Start();
            }
            catch (Exception ex)
            {
                AgentLogger.Log(area + " LISTEN FAILED : port " + port + " | " + ex.Message);
                return false;
            }

            AgentLogger.Log(area + " LISTENING : port " + port);

            Thread thread = new Thread(() => Serve(area, listener, collectorAddress, exchange));
            thread.IsBackground = true;
            thread.Start();
            return true;
        }

        /// <summary>
        /// Writes everything the collector sends, until it closes its side, into the folder.
        /// </summary>
        public static string ReceiveFile(string area, Stream source, string directory, string fileName)
        {
            Directory.CreateDirectory(directory);
            string path = Path.Combine(directory, fileName);
            using (FileStream file = File.Create(path))
            {
                source.CopyTo(file);
                AgentLogger.Log(area + " RECEIVED : " + file.Length + " bytes | " + path);
            }

            return path;
        }

        private static void Serve(string area, TcpListener listener, IPAddress collectorAddress, Action<NetworkStream> exchange)
        {
            try
            {
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(ACCEPT_TIMEOUT_MS);

                while (DateTime.UtcNow < deadline)
                {
                    if (!listener.Pending())
                    {
                        Thread.Sleep(POLL_INTERVAL_MS);
                        continue;
                    }

                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        IPAddress remote = ((IPEndPoint)client.Client.RemoteEndPoint).Address;
                        if (collectorAddress != null && !remote.Equals(collectorAddress))
                        {
                            AgentLogger.Log(area + " CONNECTION REFUSED : " + remote);
                            continue;
                        }

                        AgentLogger.Log(area + " CONNECTED : " + remote);
                        exchange(client.GetStream());
                        AgentLogger.Log(area + " DONE");
                        return;
                    }
                }

                AgentLogger.Log(area + " TIMEOUT : no connection within " + (ACCEPT_TIMEOUT_MS / 1000) + "s");
            }
            catch (Exception ex)
            {
                AgentLogger.Log(area + " ERROR : " + ex.Message);
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
