using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using SmartClass_Student_AGENT;
using Xunit;

namespace SmartClass_Student_AGENT.Tests
{
    /// <summary>
    /// Starts the service once, as the service manager would, on a fresh drive folder laid out by
    /// stubs/drive-layout.sh: stubs/bin first on PATH, the registry in the drive folder. The tests
    /// share its ports, so they run one at a time.
    /// </summary>
    public sealed class AgentFixture : IDisposable
    {
        public const string COMMAND_KEY = "test-command-key";
        public const string AGENT_KEY_PATH = @"SOFTWARE\SmartClass_Student_AGENT";
        public const string LOGS = @"C:\ProgramData\SmartClass-Student-Agent\Logs";
        public const string UPDATE = @"C:\ProgramData\SmartClass-Student-Agent\Update";
        public const string TEMP = @"C:\ProgramData\SmartClass-Student-Agent\Temp";
        public const string SCVER = @"C:\SmartClass-Student\Media-Student\SCVER.txt";
        public const string DB_INFO = @"C:\SmartClass-Student\Media-Student\3737.009";

        private readonly TestAgentService _service = new TestAgentService();
        private readonly string _stubsLog;

        public AgentFixture()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the build output to the folder holding stubs/drive-layout.sh. If no
            // such folder exists, GetDirectoryName ends in null and Path.Combine throws.
            while (!File.Exists(Path.Combine(root, "stubs", "drive-layout.sh")))
            {
                root = Path.GetDirectoryName(root);
            }

            // Every fixture gets a new folder, so no registry or log state carries over between
            // runs.
            string drive = Path.Combine(Path.GetTempPath(), "smartclass-agent-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(drive);
            _stubsLog = Path.Combine(drive, "stubs.log");
            // The stubs folder goes first so shutdown, netsh, sc.exe and msiexec resolve to stubs
            // that append their command lines to STUBS_LOG. The ':' separator is the Unix path
            // list form.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
            // Points Mono's registry emulation into the drive folder, so every registry write here
            // stays inside it.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(drive, "registry"));
            Environment.SetEnvironmentVariable("STUBS_LOG", _stubsLog);
            // The layout script must finish before the working directory changes and the service
            // starts.
            Process.Start("bash", "\"" + Path.Combine(root, "stubs", "drive-layout.sh") + "\" \"" + drive + "\"").WaitForExit();
            Environment.CurrentDirectory = drive;

            // Stored before the service starts so signed commands verify from the first request.
            SetAgentValue("CommandKey", COMMAND_KEY);
            StartService();
        }

        public void Dispose()
        {
            _service.End();
        }

        public void RestartService()
        {
            _service.End();
            StartService();
        }

        /// <summary>
        /// The listener binds its port on its own thread, so discovery is repeated until it answers.
        /// </summary>
        private void StartService()
        {
            _service.Begin();
            // Each discovery try waits 500 ms. WaitUntil repeats it for up to 15 s.
            WaitUntil(() => SendRaw("SMARTCLASS_STUDENT_DISCOVER_V1_LANRIBEX", 500) != null, "the listener");
        }

        public static RegistryKey Key(string path)
        {
            // CreateSubKey opens or creates the key, so a read of an absent value returns null
            // instead of throwing.
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).CreateSubKey(path);
        }

        public static void SetAgentValue(string name, string value)
        {
            using (RegistryKey key = Key(AGENT_KEY_PATH))
            {
                key.SetValue(name, value);
            }
        }

        public static object GetAgentValue(string name)
        {
            using (RegistryKey key = Key(AGENT_KEY_PATH))
            {
                return key.GetValue(name);
            }
        }

        /// <summary>
        /// The format is marker§hex§command. The hex is the lowercase HMAC-SHA256 of the UTF-8
        /// command under the UTF-8 key, so 32 bytes become 64 characters. Passing another key
        /// yields a signature the agent must reject.
        /// </summary>
        public static string Envelope(string command, string key = COMMAND_KEY)
        {
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
            {
                string hex = BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(command))).Replace("-", "").ToLowerInvariant();
                return "SMARTCLASS_HMAC_V1§" + hex + "§" + command;
            }
        }

        /// <summary>
        /// Sends the datagram to the agent and returns its reply, or null when none came in time.
        /// </summary>
        public static string SendRaw(string datagram, int timeoutMs = 5000)
        {
            // Bound to an ephemeral loopback port so the agent's reply to the sender returns to
            // this socket.
            using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // An expired receive throws SocketException, which becomes the null result.
                udp.Client.ReceiveTimeout = timeoutMs;
                byte[] data = Encoding.UTF8.GetBytes(datagram);
                udp.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, 45001));
                try
                {
                    IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                    return Encoding.UTF8.GetString(udp.Receive(ref remote));
                }
                catch (SocketException)
                {
                    return null;
                }
            }
        }

        public static string Send(string command, int timeoutMs = 5000)
        {
            return SendRaw(Envelope(command), timeoutMs);
        }

        public static void Upload(int port, byte[] data)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", port))
            {
                NetworkStream stream = client.GetStream();
                stream.Write(data, 0, data.Length);
                // Shutting down the send side marks end of data for the receiver. ReadByte then
                // blocks until the agent closes, so Upload returns only after the agent is done.
                client.Client.Shutdown(SocketShutdown.Send);
                stream.ReadByte();
            }
        }

        /// <summary>
        /// Connects as the console does: a refused connection is retried until the port listens,
        /// because logs download sends READY before it binds.
        /// </summary>
        public static byte[] Download(int port)
        {
            TcpClient connected = null;
            // The connection from the successful attempt is kept and used below.
            WaitUntil(() =>
            {
                try
                {
                    connected = new TcpClient("127.0.0.1", port);
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            }, "port " + port + " to listen");

            using (TcpClient client = connected)
            using (MemoryStream received = new MemoryStream())
            {
                // Reads until the agent closes the connection.
                client.GetStream().CopyTo(received);
                return received.ToArray();
            }
        }

        public static void WaitUntil(Func<bool> condition, string what)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(15);
            while (!condition())
            {
                // Polls every 100 ms and fails the test after 15 s.
                Assert.True(DateTime.UtcNow < deadline, "timed out waiting for " + what);
                Thread.Sleep(100);
            }
        }

        public void ClearStubsLog()
        {
            // Emptied rather than deleted. StubsLog also returns "" when the file is missing.
            File.WriteAllText(_stubsLog, "");
        }

        public string StubsLog()
        {
            return File.Exists(_stubsLog) ? File.ReadAllText(_stubsLog) : "";
        }

        public static string RuntimeLog()
        {
            return File.ReadAllText(Path.Combine(LOGS, "SmartClass_Student_AGENT.log"));
        }

        /// <summary>
        /// Exposes the protected OnStart and OnStop so the service runs in the test process.
        /// </summary>
        private sealed class TestAgentService : AgentService
        {
            public void Begin()
            {
                OnStart(new string[0]);
            }

            public void End()
            {
                OnStop();
            }
        }
    }

    /// <summary>
    /// All "Agent" tests share one fixture, and xUnit runs the tests of one collection one at a
    /// time.
    /// </summary>
    [CollectionDefinition("Agent")]
    public class AgentCollection : ICollectionFixture<AgentFixture>
    {
    }
}
