using System.IO;
using System.Reflection;
using SmartClass_Student_AGENT;
using Xunit;

namespace SmartClass_Student_AGENT.Tests
{
    [Collection("Agent")]
    public class InstallerTests
    {
        private const string INSTALL_LOG = @"C:\ProgramData\SmartClass-Student-Agent/Logs/SmartClass_Student_AGENT_Install.log";

        private readonly AgentFixture _agent;

        public InstallerTests(AgentFixture agent)
        {
            _agent = agent;
        }

        private static void RunMain(params string[] args)
        {
            // Runs the agent's Main in this process through the assembly entry point.
            typeof(AgentService).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        [Fact]
        public void InstallerStoresSettingsMasksSecretsAndCreatesService()
        {
            _agent.ClearStubsLog();

            RunMain("/key=" + AgentFixture.COMMAND_KEY, "/server=https://localhost:1/checkin", "/apikey=api-secret-1");
            // Cleared again so the unreachable install URL is not left configured for later tests.
            AgentFixture.SetAgentValue("ServerUrl", "");

            Assert.Equal(AgentFixture.COMMAND_KEY, AgentFixture.GetAgentValue("CommandKey"));
            Assert.Equal("api-secret-1", AgentFixture.GetAgentValue("ApiKey"));
            Assert.Contains("sc.exe create SmartClass Student Agent type= own binPath= ", _agent.StubsLog());
            string log = File.ReadAllText(INSTALL_LOG);
            // Arguments are logged quoted, with the /key and /apikey values replaced by *** and
            // /server left as given.
            Assert.Contains("\"/key=***\" \"/server=https://localhost:1/checkin\" \"/apikey=***\"", log);
            Assert.DoesNotContain(AgentFixture.COMMAND_KEY, log);
            Assert.DoesNotContain("api-secret-1", log);
        }

        [Fact]
        public void FinishUpdateStartsTheServiceInsteadOfInstalling()
        {
            _agent.ClearStubsLog();
            // Deleted so the assertions see only this run's lines.
            File.Delete(INSTALL_LOG);

            RunMain("/finishupdate");

            string log = File.ReadAllText(INSTALL_LOG);
            Assert.Contains("FINISH UPDATE", log);
            Assert.Contains("Starting service", log);
            // An empty stubs log means the finish path invoked no stub, sc.exe included.
            Assert.Equal("", _agent.StubsLog());
        }
    }
}
