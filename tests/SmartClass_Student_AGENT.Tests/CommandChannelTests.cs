using System;
using System.IO;
using System.Linq;
using System.Threading;
using SmartClass_Student_AGENT;
using Xunit;

namespace SmartClass_Student_AGENT.Tests
{
    [Collection("Agent")]
    public class CommandChannelTests
    {
        private readonly AgentFixture _agent;

        public CommandChannelTests(AgentFixture agent)
        {
            _agent = agent;
        }

        [Fact]
        public void DiscoveryAnswersPlaintextWithNineFields()
        {
            // The trailing CRLF must not reach the reply.
            File.WriteAllText(AgentFixture.SCVER, "3.1.4\r\n");
            // Each of CR and LF becomes a space, so "DB1\r\nCZ" is answered as "DB1  CZ" with two
            // spaces.
            File.WriteAllText(AgentFixture.DB_INFO, "DB1\r\nCZ");

            // Discovery is sent without an envelope and is still answered.
            string[] fields = AgentFixture.SendRaw("SMARTCLASS_STUDENT_DISCOVER_V1_LANRIBEX").Split('§');

            Assert.Equal(9, fields.Length);
            Assert.Equal("SMARTCLASS_STUDENT_RESPONSE", fields[0]);
            Assert.Equal(Environment.MachineName, fields[1]);
            Assert.Equal("3.1.4", fields[2]);
            Assert.Equal("DB1  CZ", fields[3]);
            Assert.Equal(AgentInfo.GetAgentVersion(), fields[5]);
            Assert.Equal(AgentInfo.GetAgentExeChecksum(), fields[7]);
            Assert.Equal("LITE", fields[8]);
        }

        [Fact]
        public void OnlyVerifiedEnvelopesAreAnswered()
        {
            _agent.ClearStubsLog();

            // A verified but unknown command gets UNSUPPORTED, while unverified datagrams get no
            // reply at all.
            Assert.Equal("SMARTCLASS_STUDENT_COMMAND_UNSUPPORTED", AgentFixture.Send("SMARTCLASS_STUDENT_NO_SUCH_COMMAND"));
            Assert.Null(AgentFixture.SendRaw("SMARTCLASS_STUDENT_PC_RESTART", 1000));
            Assert.Null(AgentFixture.SendRaw(AgentFixture.Envelope("SMARTCLASS_STUDENT_PC_RESTART", "wrong-key"), 1000));
            Assert.Null(AgentFixture.SendRaw("SMARTCLASS_HMAC_V1§SMARTCLASS_STUDENT_PC_RESTART", 1000));

            // With an empty key even a correctly signed envelope is ignored. The key is restored
            // in finally so other tests keep working.
            AgentFixture.SetAgentValue("CommandKey", "");
            try
            {
                Assert.Null(AgentFixture.Send("SMARTCLASS_STUDENT_PC_RESTART", 1000));
            }
            finally
            {
                AgentFixture.SetAgentValue("CommandKey", AgentFixture.COMMAND_KEY);
            }

            // None of the refused restarts reached the shutdown stub.
            Assert.DoesNotContain("shutdown", _agent.StubsLog());
        }

        [Fact]
        public void ServiceStopEndsListeningAndStartResumesIt()
        {
            _agent.RestartService();

            string log = AgentFixture.RuntimeLog();
            // The log grows across tests, so only the last stop and start are compared.
            int stop = log.LastIndexOf("SERVICE STOP");
            Assert.True(stop >= 0 && stop < log.LastIndexOf("SERVICE START"));
            Assert.Contains("UDP listening on port 45001", log.Substring(log.LastIndexOf("SERVICE START")));
            Assert.Contains("netsh advfirewall firewall add rule name=SmartClass Student Agent dir=in action=allow", _agent.StubsLog());
        }

        [Fact]
        public void LinesLoggedByTwoThreadsAtOnceAreAllKept()
        {
            string run = Guid.NewGuid().ToString("N");
            Thread other = new Thread(() => LogLines(run + " A"));
            other.Start();
            LogLines(run + " B");
            other.Join();

            // Two threads of 300 lines each give 600. The run GUID keeps lines from other runs out
            // of the count.
            Assert.Equal(600, AgentFixture.RuntimeLog().Split('\n').Count(line => line.Contains(run)));
        }

        private static void LogLines(string prefix)
        {
            for (int i = 0; i < 300; i++)
            {
                AgentLogger.Log("LOG TEST : " + prefix + " " + i);
            }
        }
    }
}
