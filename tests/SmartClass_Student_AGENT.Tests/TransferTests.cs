using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using Xunit;

namespace SmartClass_Student_AGENT.Tests
{
    /// <summary>
    /// xUnit runs tests in one collection one after another, so these tests share one agent fixture
    /// and its ports.
    /// </summary>
    [Collection("Agent")]
    public class TransferTests
    {
        private readonly AgentFixture _agent;

        public TransferTests(AgentFixture agent)
        {
            _agent = agent;
        }

        [Fact]
        public void UpdateReceivesBuildAndSetsSkipFlag()
        {
            // Resetting the flag first means the later check can only pass if the update handler
            // sets it.
            AgentFixture.SetAgentValue("SkipNextOnlineUpdateOnce", "0");
            byte[] build = Encoding.ASCII.GetBytes("new agent build");

            Assert.Equal("SMARTCLASS_STUDENT_UPDATE_READY", AgentFixture.Send("SMARTCLASS_STUDENT_UPDATE"));
            AgentFixture.Upload(45002, build);

            Assert.Equal("1", AgentFixture.GetAgentValue("SkipNextOnlineUpdateOnce"));
            Assert.Equal(build, File.ReadAllBytes(@"C:\ProgramData\SmartClass-Student-Agent\Update\SmartClass_Student_AGENT.exe"));
        }

        [Fact]
        public void TvInstallTakesOneUploadAndRunsMsiexec()
        {
            // Clearing the log first means the msiexec match only sees commands run by this test.
            _agent.ClearStubsLog();

            Assert.Equal("SMARTCLASS_STUDENT_TV_INSTALL_READY", AgentFixture.Send("SMARTCLASS_STUDENT_TV_INSTALL"));
            // A second request before the first upload arrives is refused, so the install accepts
            // only one upload at a time.
            Assert.Equal("SMARTCLASS_STUDENT_TV_INSTALL_FAIL", AgentFixture.Send("SMARTCLASS_STUDENT_TV_INSTALL"));

            // A status other than 2xx throws.
            using (WebClient http = new WebClient())
            {
                http.UploadData("http://127.0.0.1:45003/", "PUT", new byte[] { 1, 2, 3 });
            }

            Assert.Matches("msiexec /i .*TeamViewer_Host.msi /qn", _agent.StubsLog());
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(AgentFixture.TEMP, "TeamViewer_Host.msi")));
        }

        [Fact]
        public void ClientUpdateExtractsZipOverClientFolder()
        {
            File.WriteAllText(AgentFixture.SCVER, "1.0");
            byte[] zip;
            using (MemoryStream buffer = new MemoryStream())
            {
                // leaveOpen is true so the buffer stays readable. The archive must be disposed
                // before ToArray so the finished zip, including its central directory, is in the
                // buffer.
                using (ZipArchive archive = new ZipArchive(buffer, ZipArchiveMode.Create, true))
                using (StreamWriter entry = new StreamWriter(archive.CreateEntry("Media-Student/SCVER.txt").Open()))
                {
                    entry.Write("2.5");
                }

                zip = buffer.ToArray();
            }

            Assert.Equal("SMARTCLASS_STUDENT_CLIENT_UPDATE_READY", AgentFixture.Send("SMARTCLASS_STUDENT_CLIENT_UPDATE§client.zip"));
            AgentFixture.Upload(45004, zip);

            // The third §-separated field of the discovery reply must now match the version inside
            // the zip, not the 1.0 written above.
            Assert.Equal("2.5", AgentFixture.SendRaw("SMARTCLASS_STUDENT_DISCOVER_V1_LANRIBEX").Split('§')[2]);
        }

        [Fact]
        public void LogsDownloadSendsZipOfLogs()
        {
            File.WriteAllText(Path.Combine(AgentFixture.UPDATE, "updater.log"), "updated");

            Assert.Equal("SMARTCLASS_STUDENT_LOGS_READY", AgentFixture.Send("SMARTCLASS_STUDENT_LOGS_DOWNLOAD"));
            byte[] zip = AgentFixture.Download(45005);

            using (ZipArchive archive = new ZipArchive(new MemoryStream(zip)))
            {
                string[] names = archive.Entries.Select(entry => entry.FullName).ToArray();
                Assert.Contains("SmartClass_Student_AGENT.log", names);
                Assert.Contains("Update/updater.log", names);
            }
        }

        [Fact]
        public void FileSendStoresUploadInTemp()
        {
            // Non-ASCII text checks that the bytes are stored unchanged.
            byte[] content = Encoding.UTF8.GetBytes("příloha");

            Assert.Equal("SMARTCLASS_STUDENT_FILE_SEND_READY", AgentFixture.Send("SMARTCLASS_STUDENT_FILE_SEND§a.txt"));
            AgentFixture.Upload(45006, content);

            Assert.Equal(content, File.ReadAllBytes(Path.Combine(AgentFixture.TEMP, "a.txt")));
        }
    }
}
