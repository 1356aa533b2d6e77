namespace Dorletia.Tests
{
    public class StartTests
    {
        [Fact]
        public void RightCallerRunsTheCommandAndWritesStatusAndLog()
        {
            DorletiaRun run = new DorletiaRun();
            IniFile status = run.Run("TEST", "-region");    // the last parameter with no value
            Assert.Equal("TEST", status.IniReadValue("STATUS", "Command"));
            Assert.NotEqual("", status.IniReadValue("STATUS", "Start application"));
            Assert.NotEqual("", status.IniReadValue("STATUS", "Stop application"));
            Assert.Equal("F", status.IniReadValue("STATUS", "Status"));
            Assert.Equal("O", status.IniReadValue("STATUS", "Result"));
            Assert.Contains("AVVIO", File.ReadAllText(run.LogFile));
        }

        [Fact]
        public void WrongCallerOrUnknownCommandDoesNothing()
        {
            DorletiaRun run = new DorletiaRun();
            // The source was made for LIST, so a TEST run must end without writing a status file.
            run.Start(DorletiaRun.Source("admin@contoso.com", "LIST"), "admin@contoso.com", "P@ssw0rd", "TEST");
            Assert.False(File.Exists(run.StatusFile));
            // An unknown command writes nothing even with a matching source.
            run.Start(DorletiaRun.Source("admin@contoso.com", "DELETE"), "admin@contoso.com", "P@ssw0rd", "DELETE");
            Assert.False(File.Exists(run.StatusFile));
        }
    }
}
