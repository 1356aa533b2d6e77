using System.Text.Json.Nodes;

namespace Dorletia.Tests
{
    public class ExchangeAccessTests
    {
        [Fact]
        public void TestGivesTheRightsOnceAndFindsThemSetOnExchangeOnline()
        {
            DorletiaRun run = new DorletiaRun();
            IniFile status = run.Run("TEST");
            Assert.Equal("O", status.IniReadValue("STATUS", "Result"));
            Assert.Equal("True", status.IniReadValue("CONNECTION", "Powershell"));
            Assert.Equal("True", status.IniReadValue("CONNECTION", "EWS"));
            foreach (string permission in new[] { "OrganizationManagement", "DiscoveryManagement", "ApplicationImpersonation" })
                Assert.Equal("True", status.IniReadValue("PERMISSIONS", permission));
            var settings = run.Settings();
            // The first TEST enables customization; the second run must not log doing so again.
            Assert.False(settings.GetProperty("OrganizationConfig").GetProperty("IsDehydrated").GetBoolean());
            foreach (string group in new[] { "Organization Management", "Discovery Management" })
                Assert.Contains("admin@contoso.com", settings.GetProperty("RoleGroups").GetProperty(group).EnumerateArray().Select(m => m.GetString()));
            var assignment = Assert.Single(settings.GetProperty("ManagementRoleAssignments").EnumerateArray());
            Assert.Equal("IBAI-ADMIN@CONTOSO.COM", assignment.GetProperty("Identity").GetString());

            // The log is removed so the checks below see only the second run.
            File.Delete(run.LogFile);
            status = run.Run("TEST", "-isexchange365", "YES");
            Assert.Equal("O", status.IniReadValue("STATUS", "Result"));
            Assert.Equal("Yes", status.IniReadValue("SERVER", "IsOutlook365"));
            string log = File.ReadAllText(run.LogFile);
            Assert.Contains("is already member of Discovery Management", log);
            Assert.Contains("Role ApplicationImpersonation already set", log);
            Assert.DoesNotContain("customizations will be enabled", log);
            // A repeated TEST must find the rights already set and add no second assignment.
            Assert.Single(run.Settings().GetProperty("ManagementRoleAssignments").EnumerateArray());
        }

        [Fact]
        public void TestEndsOnTheShellsOwnErrorWhenARightCantBeGiven()
        {
            DorletiaRun run = new DorletiaRun();
            run.EditSettings(s =>
            {
                s["Users"][1].AsObject().Remove("Alias");
                s["Users"][1].AsObject().Remove("DisplayName");
                // Without the Discovery Management group the second grant fails after the first
                // one has been reported as given.
                s["RoleGroups"].AsObject().Remove("Discovery Management");
            });
            IniFile status = run.Run("TEST");
            Assert.Equal("E", status.IniReadValue("STATUS", "Result"));
            Assert.Equal("True", status.IniReadValue("PERMISSIONS", "OrganizationManagement"));
            Assert.Contains("'Discovery Management' couldn't be found", status.IniReadValue("STATUS", "Error"));

            run = new DorletiaRun();
            // An existing assignment with the impersonation identity but another role makes
            // creating it fail, and the shell's error text is passed on.
            run.EditSettings(s => s["ManagementRoleAssignments"].AsArray().Add(new JsonObject { ["Identity"] = "IBAI-ADMIN@CONTOSO.COM", ["Role"] = "Mailbox Search", ["EffectiveUserName"] = "admin@contoso.com" }));
            status = run.Run("TEST");
            Assert.Equal("E", status.IniReadValue("STATUS", "Result"));
            Assert.Equal("False", status.IniReadValue("PERMISSIONS", "ApplicationImpersonation"));
            Assert.Contains("'IBAI-ADMIN@CONTOSO.COM' already exists", status.IniReadValue("STATUS", "Error"));
        }

        [Fact]
        public void TestWithAWrongPasswordFailsOnPowershell()
        {
            DorletiaRun run = new DorletiaRun();
            IniFile status = run.RunAs("admin@contoso.com", "wrong", "TEST");
            Assert.Equal("E", status.IniReadValue("STATUS", "Result"));
            Assert.Equal("False", status.IniReadValue("CONNECTION", "Powershell"));
            Assert.Contains("Access is denied", status.IniReadValue("STATUS", "Error"));
            Assert.Contains("Access is denied", File.ReadAllText(run.LogFile));
        }

        [Fact]
        public void ListGivesMailboxesDatabasesAndServerWithTracing()
        {
            DorletiaRun run = new DorletiaRun();
            IniFile status = run.Run("LIST", "-usetracing", "YES");
            Assert.Equal("O", status.IniReadValue("STATUS", "Result"));
            Assert.Equal("admin@contoso.com,alice@contoso.com,bruno@contoso.com", status.IniReadValue("LIST", "MailBoxes"));
            Assert.Equal("1", status.IniReadValue("LIST", "DatabaseNumber"));
            Assert.Equal(@"D:\Databases\DB01\DB01.edb", status.IniReadValue("LIST", "EdbFilePath"));
            Assert.Equal(@"D:\Databases\DB01\Logs", status.IniReadValue("LIST", "DatabaseLogFolderPath"));
            Assert.Equal("EXCH01", status.IniReadValue("SERVER", "ExchangeServerName"));
            Assert.Equal("Version 15.2 (Build 1544.4)", status.IniReadValue("SERVER", "ExchangeVersion"));
            // The major build is the first number after "Build": "Build 1544.4" gives 1544.
            Assert.Equal("1544", status.IniReadValue("SERVER", "MajorBuildNumber"));
            // The trace name is the log name without ".log" plus "-tracing.xml".
            string tracing = File.ReadAllText(run.LogFile.Replace(".log", "") + "-tracing.xml");
            Assert.Contains("<GetSearchableMailboxes ", tracing);
            Assert.Contains("<ResolveNamesResponse ResponseClass=\"Success\"", tracing);
        }

        [Fact]
        public void ListOnAnUnknownServerFails()
        {
            DorletiaRun run = new DorletiaRun();
            // This -servername comes after the default EXCH01, so the later value must win for the
            // run to target EXCH99.
            IniFile status = run.Run("LIST", "-servername", "EXCH99");
            Assert.Equal("E", status.IniReadValue("STATUS", "Result"));
            Assert.Contains("'EXCH99' couldn't be found", status.IniReadValue("STATUS", "Error"));
        }

        [Fact]
        public void ListOnExchangeOnlineListsMailboxesWithoutPowershell()
        {
            DorletiaRun run = new DorletiaRun();
            IniFile status = run.Run("LIST", "-isexchange365", "YES");
            Assert.Equal("O", status.IniReadValue("STATUS", "Result"));
            Assert.Equal("admin@contoso.com,alice@contoso.com,bruno@contoso.com", status.IniReadValue("LIST", "MailBoxes"));
            // Without PowerShell no database data is read, so DatabaseNumber stays empty.
            Assert.Equal("", status.IniReadValue("LIST", "DatabaseNumber"));
            Assert.DoesNotContain("Connecting to Powershell", File.ReadAllText(run.LogFile));
        }
    }
}
