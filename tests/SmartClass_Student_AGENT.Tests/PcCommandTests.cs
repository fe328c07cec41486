using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace SmartClass_Student_AGENT.Tests
{
    [Collection("Agent")]
    public class PcCommandTests
    {
        private const string WINLOGON = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";

        private readonly AgentFixture _agent;

        public PcCommandTests(AgentFixture agent)
        {
            _agent = agent;
        }

        private static object Value(string keyPath, string name)
        {
            using (RegistryKey key = AgentFixture.Key(keyPath))
            {
                return key.GetValue(name);
            }
        }

        [Fact]
        public void RdpEnableClearsDenyConnectionsAndOpensFirewallGroup()
        {
            const string TERMINAL_SERVER = @"SYSTEM\CurrentControlSet\Control\Terminal Server";
            using (RegistryKey key = AgentFixture.Key(TERMINAL_SERVER))
            {
                // Starts from denied so the change to 0 is observable.
                key.SetValue("fDenyTSConnections", 1, RegistryValueKind.DWord);
            }

            _agent.ClearStubsLog();

            Assert.Equal("SMARTCLASS_STUDENT_RDP_OK", AgentFixture.Send("SMARTCLASS_STUDENT_RDP_ENABLE"));
            Assert.Equal(0, Value(TERMINAL_SERVER, "fDenyTSConnections"));
            Assert.Contains("netsh advfirewall firewall set rule group=remote desktop new enable=Yes", _agent.StubsLog());
        }

        [Fact]
        public void LoginConfiguresAutoLoginRestartsAndMasksPassword()
        {
            _agent.ClearStubsLog();

            // No reply arrives within 500 ms, so the answer is null. Registry values are checked
            // only after the restart stub has run.
            Assert.Null(AgentFixture.Send("SMARTCLASS_STUDENT_LOGIN§pupil1§Secret-Pw-7431§SCHOOL", 500));

            AgentFixture.WaitUntil(() => _agent.StubsLog().Contains("shutdown /r /t 0"), "the restart");
            Assert.Equal("1", Value(WINLOGON, "AutoAdminLogon"));
            Assert.Equal("pupil1", Value(WINLOGON, "DefaultUserName"));
            Assert.Equal("Secret-Pw-7431", Value(WINLOGON, "DefaultPassword"));
            Assert.Equal("SCHOOL", Value(WINLOGON, "DefaultDomainName"));
            string log = AgentFixture.RuntimeLog();
            // The password is masked in the logged command, and only its presence is logged.
            Assert.Contains("SMARTCLASS_STUDENT_LOGIN§pupil1§***§SCHOOL", log);
            Assert.Contains("DefaultPassword=set", log);
            Assert.DoesNotContain("Secret-Pw-7431", log);

            // Without a domain field, DefaultDomainName falls back to the machine name.
            AgentFixture.Send("SMARTCLASS_STUDENT_LOGIN§pupil2§pw2", 500);

            // Applied asynchronously, so the test waits for the new user name.
            AgentFixture.WaitUntil(() => "pupil2".Equals(Value(WINLOGON, "DefaultUserName")), "the second login");
            Assert.Equal(Environment.MachineName, Value(WINLOGON, "DefaultDomainName"));
        }

        [Fact]
        public void RunOnceRegistersScriptFromTempOnly()
        {
            Directory.CreateDirectory(AgentFixture.TEMP);
            File.WriteAllText(Path.Combine(AgentFixture.TEMP, "setup.cmd"), "echo hi");

            // The name is resolved under Temp. The RunOnce value is SmartClass_ plus the name,
            // with the quoted path run through cmd /c.
            Assert.Equal("SMARTCLASS_STUDENT_RUNONCE_SCRIPT_OK", AgentFixture.Send("SMARTCLASS_STUDENT_RUNONCE_SCRIPT§setup.cmd"));
            string command = (string)Value(@"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce", "SmartClass_setup.cmd");
            Assert.StartsWith("cmd /c \"", command);
            Assert.EndsWith("setup.cmd\"", command);

            // A script not present in Temp is refused.
            Assert.Equal("SMARTCLASS_STUDENT_RUNONCE_SCRIPT_FAIL", AgentFixture.Send("SMARTCLASS_STUDENT_RUNONCE_SCRIPT§missing.ps1"));
        }

        [Fact]
        public void SyncClockRejectsBadTimestamps()
        {
            // Text that is not a number fails parsing, while long.MaxValue parses but falls
            // outside the DateTimeOffset range.
            Assert.Equal("SMARTCLASS_STUDENT_SYNC_CLOCK_FAIL§Neplatny timestamp", AgentFixture.Send("SMARTCLASS_STUDENT_SYNC_CLOCK§soon"));
            Assert.Equal("SMARTCLASS_STUDENT_SYNC_CLOCK_FAIL§Timestamp mimo rozsah", AgentFixture.Send("SMARTCLASS_STUDENT_SYNC_CLOCK§" + long.MaxValue));
        }

        [Fact]
        public void PowerCommandsRunShutdownStandIn()
        {
            _agent.ClearStubsLog();

            // OK comes back before the stub runs, which is why the shutdown stub is awaited below.
            Assert.Equal("SMARTCLASS_STUDENT_PC_RESTART_OK", AgentFixture.Send("SMARTCLASS_STUDENT_PC_RESTART"));
            Assert.Equal("SMARTCLASS_STUDENT_PC_SHUTDOWN_OK", AgentFixture.Send("SMARTCLASS_STUDENT_PC_SHUTDOWN"));
            // The console session logoff goes through wtsapi32, which only Windows has.
            Assert.Equal("SMARTCLASS_STUDENT_PC_LOGOFF_FAIL", AgentFixture.Send("SMARTCLASS_STUDENT_PC_LOGOFF"));

            AgentFixture.WaitUntil(() => _agent.StubsLog().Contains("shutdown /s /t 0"), "the shutdown");
            Assert.Contains("shutdown /r /t 0", _agent.StubsLog());
        }

        [Fact]
        public void WolCheckAnswersFiveFields()
        {
            string[] fields = AgentFixture.Send("SMARTCLASS_STUDENT_WOL_CHECK").Split('§');

            Assert.Equal(5, fields.Length);
            Assert.Equal("SMARTCLASS_STUDENT_WOL_CHECK_RESULT", fields[0]);
            // Loopback faces no adapter, so the result cannot be decided.
            Assert.Equal("UNKNOWN", fields[1]);
        }

        [Fact]
        public void TeamViewerIdComesFromRegistry()
        {
            using (RegistryKey key = AgentFixture.Key(@"SOFTWARE\TeamViewer"))
            {
                // The DWORD ClientID is answered in decimal.
                key.SetValue("ClientID", 123456789, RegistryValueKind.DWord);
            }

            Assert.Equal("SMARTCLASS_STUDENT_TV_ID_RESULT§123456789", AgentFixture.Send("SMARTCLASS_STUDENT_TV_ID_REQUEST"));

            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\TeamViewer");
            // Without the TeamViewer key, the field after the separator is empty.
            Assert.Equal("SMARTCLASS_STUDENT_TV_ID_RESULT§", AgentFixture.Send("SMARTCLASS_STUDENT_TV_ID_REQUEST"));
        }

        [Fact]
        public void LogsClearRemovesLogFilesOnly()
        {
            // Only .log files are removed, from both Logs and Update, and other files stay.
            File.WriteAllText(Path.Combine(AgentFixture.LOGS, "old.log"), "x");
            File.WriteAllText(Path.Combine(AgentFixture.UPDATE, "updater.log"), "x");
            File.WriteAllText(Path.Combine(AgentFixture.UPDATE, "keep.zip"), "x");

            Assert.Equal("SMARTCLASS_STUDENT_LOGS_CLEAR_OK", AgentFixture.Send("SMARTCLASS_STUDENT_LOGS_CLEAR"));
            Assert.False(File.Exists(Path.Combine(AgentFixture.LOGS, "old.log")));
            Assert.False(File.Exists(Path.Combine(AgentFixture.UPDATE, "updater.log")));
            Assert.True(File.Exists(Path.Combine(AgentFixture.UPDATE, "keep.zip")));
        }

        [Fact]
        public void TempClearEmptiesTempFolder()
        {
            Directory.CreateDirectory(Path.Combine(AgentFixture.TEMP, "sub"));
            File.WriteAllText(Path.Combine(AgentFixture.TEMP, "sub", "a.txt"), "x");
            File.WriteAllText(Path.Combine(AgentFixture.TEMP, "b.txt"), "x");

            Assert.Equal("SMARTCLASS_STUDENT_TEMP_CLEAR_OK", AgentFixture.Send("SMARTCLASS_STUDENT_TEMP_CLEAR"));
            // Subfolders are removed too, not only files.
            Assert.Empty(Directory.GetFileSystemEntries(AgentFixture.TEMP));
        }
    }
}
