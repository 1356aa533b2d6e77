namespace Dorletia.Tests
{
    public class RestoreTests
    {
        /// <summary>
        /// Only these properties are compared between an original card and its restored copy.
        /// </summary>
        private static readonly string[] CardFields = { "FN", "N", "ORG", "EMAIL", "TEL", "ADR" };

        // (name, value) of a vCard's name, company, e-mail, phone and address lines
        private static string[] Card(string file)
        {
            // The name ends at the first ';' or ':', so "TEL;TYPE=CELL:123" gives TEL:123 and
            // parameters are ignored; lines without ':' are skipped.
            return File.ReadAllLines(file).Where(l => l.Contains(':'))
                .Select(l => (Name: l.Substring(0, l.IndexOfAny(new[] { ';', ':' })), Value: l.Substring(l.IndexOf(':') + 1)))
                .Where(f => CardFields.Contains(f.Name)).Select(f => f.Name + ":" + f.Value).Order().ToArray();
        }

        private static byte[][] Contents(string dir, string pattern)
        {
            // Ordering by content compares the files as a set of contents, independent of file
            // names and listing order.
            return Directory.GetFiles(dir, pattern, SearchOption.AllDirectories).Select(File.ReadAllBytes).OrderBy(Convert.ToBase64String).ToArray();
        }

        private static DorletiaRun BackedUp(out string backup)
        {
            DorletiaRun run = new DorletiaRun();
            backup = Path.Combine(run.Dir, "backup");
            // TEST grants the admin the rights the backup and restores rely on.
            run.Run("TEST");
            Assert.Equal("O", run.Run("BACKUP", "-accounts", "alice@contoso.com,bruno@contoso.com", "-folder", backup).IniReadValue("STATUS", "Result"));
            return run;
        }

        [Fact]
        public void SingleRestorePutsOneMailboxIntoAnother()
        {
            DorletiaRun run = BackedUp(out string backup);
            string alice = run.Mailbox("alice@contoso.com");
            string bruno = run.Mailbox("bruno@contoso.com");
            string[] brunoOwn = Directory.GetFiles(bruno, "*", SearchOption.AllDirectories);
            IniFile status = run.Run("SINGLERESTORE", "-accounts", "bruno@contoso.com", "-folder", Path.Combine(backup, "alice@contoso.com"), "-restorefolder", "Restored");
            Assert.Equal("O", status.IniReadValue("STATUS", "Result"));

            string restored = Path.Combine(bruno, "Restored");
            foreach (string folder in Directory.GetDirectories(alice, "*", SearchOption.AllDirectories))
                Assert.True(Directory.Exists(Path.Combine(restored, Path.GetRelativePath(alice, folder))), folder);
            Assert.Equal(Contents(alice, "*.eml"), Contents(restored, "*.eml"));
            Assert.Equal(Contents(Path.Combine(alice, "Calendar"), "*.ics"), Contents(Path.Combine(restored, "Calendar"), "*.ics"));
            string[][] restoredCards = Directory.GetFiles(Path.Combine(restored, "Contacts")).Select(Card).ToArray();
            // Cards are matched by their first sorted line, since restored files need not keep the
            // original names.
            Assert.Equal(Directory.GetFiles(Path.Combine(alice, "Contacts")).Select(Card).OrderBy(c => c[0]), restoredCards.OrderBy(c => c[0]));
            // The restore may only add below Restored; every other file of bruno's mailbox must be
            // left as it was.
            Assert.Equal(brunoOwn, Directory.GetFiles(bruno, "*", SearchOption.AllDirectories).Where(f => !f.StartsWith(restored)));
        }

        [Fact]
        public void OverwriteUpdatesTheOriginalContactsAndAppointments()
        {
            DorletiaRun run = BackedUp(out string backup);
            string alice = run.Mailbox("alice@contoso.com");
            string card = Path.Combine(alice, "Contacts", "k1.vcf");
            string appointment = Path.Combine(alice, "Calendar", "c1.ics");
            string[] original = Card(card);
            byte[] originalAppointment = File.ReadAllBytes(appointment);
            // Both originals are changed so that restoring with -overwrite must replace them in
            // place rather than add copies.
            File.WriteAllText(card, "BEGIN:VCARD\r\nVERSION:3.0\r\nFN:Changed\r\nEND:VCARD\r\n");
            File.WriteAllText(appointment, "changed");

            IniFile status = run.Run("SINGLERESTORE", "-accounts", "alice@contoso.com", "-folder", Path.Combine(backup, "alice@contoso.com"), "-restorefolder", "Restored", "-overwrite", "YES");
            Assert.Equal("O", status.IniReadValue("STATUS", "Result"));
            Assert.Equal(2, Directory.GetFiles(Path.Combine(alice, "Contacts")).Length);
            Assert.Equal(2, Directory.GetFiles(Path.Combine(alice, "Calendar")).Length);
            Assert.Equal(original, Card(card));
            Assert.Equal(originalAppointment, File.ReadAllBytes(appointment));
        }

        [Fact]
        public void MultiRestorePutsEveryMailboxBackIntoItsOwn()
        {
            DorletiaRun run = BackedUp(out string backup);
            string[] mailboxes = { "alice@contoso.com", "bruno@contoso.com" };
            byte[][][] mails = mailboxes.Select(m => Contents(run.Mailbox(m), "*.eml")).ToArray();
            // With no -accounts, every mailbox directory in the backup goes back into the mailbox
            // of the same name.
            IniFile status = run.Run("MULTIRESTORE", "-folder", backup, "-restorefolder", "Restored");
            Assert.Equal("O", status.IniReadValue("STATUS", "Result"));
            for (int i = 0; i < mailboxes.Length; i++)
                Assert.Equal(mails[i], Contents(Path.Combine(run.Mailbox(mailboxes[i]), "Restored"), "*.eml"));
        }

        [Fact]
        public void RestoreStopsWhenTheMasterAborts()
        {
            DorletiaRun run = BackedUp(out string backup);
            new IniFile(run.StatusFile).IniWriteValue("STATUS", "action", "AB");
            IniFile status = run.Run("SINGLERESTORE", "-accounts", "bruno@contoso.com", "-folder", Path.Combine(backup, "alice@contoso.com"), "-restorefolder", "Restored");
            Assert.Equal("A", status.IniReadValue("STATUS", "Result"));
            // GetFiles throws on a missing directory, so this also requires the aborted run to
            // have created Restored, but with no files in it.
            Assert.Empty(Directory.GetFiles(Path.Combine(run.Mailbox("bruno@contoso.com"), "Restored"), "*", SearchOption.AllDirectories));
        }

        [Fact]
        public void RestoreIntoAnExistingFolderFails()
        {
            DorletiaRun run = BackedUp(out string backup);
            // A restore folder name with a space; restoring into it a second time must fail rather
            // than merge.
            string[] args = { "-accounts", "bruno@contoso.com", "-folder", Path.Combine(backup, "bruno@contoso.com"), "-restorefolder", "Restored mail" };
            Assert.Equal("O", run.Run("SINGLERESTORE", args).IniReadValue("STATUS", "Result"));
            Assert.True(Directory.Exists(Path.Combine(run.Mailbox("bruno@contoso.com"), "Restored mail", "Inbox")));
            IniFile status = run.Run("SINGLERESTORE", args);
            Assert.Equal("E", status.IniReadValue("STATUS", "Result"));
            Assert.Contains("already exists", status.IniReadValue("STATUS", "Error"));
        }
    }
}
