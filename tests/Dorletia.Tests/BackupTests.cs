using System.Security.Cryptography;

namespace Dorletia.Tests
{
    /// <summary>
    /// Each test runs the built program as its own process on a fresh copy of the sample store, so
    /// tests share no state.
    /// </summary>
    public class BackupTests
    {
        /// <summary>
        /// Only files with these extensions count as items; any other file in a mailbox folder is
        /// neither compared nor counted.
        /// </summary>
        private static readonly string[] Kinds = { ".eml", ".ics", ".vcf" };

        // relative paths of a tree's files, with the folders' own INI files
        private static string[] Tree(string root)
        {
            // Sorting makes two trees compare equal whatever order the file system lists them in.
            return Directory.GetFiles(root, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(root, f)).Order().ToArray();
        }

        private static DorletiaRun TestedStore()
        {
            DorletiaRun run = new DorletiaRun();
            // The bound is inclusive, so this makes 101 folders, Folder000 to Folder100.
            for (int i = 0; i <= 100; i++)    // more empty folders than one page of FindFolders
                Directory.CreateDirectory(Path.Combine(run.Mailbox("alice@contoso.com"), "Archive", "Folder" + i.ToString("000")));
            // TEST must succeed first: it grants the admin the roles, impersonation among them,
            // that the backup needs.
            Assert.Equal("O", run.Run("TEST").IniReadValue("STATUS", "Result"));
            return run;
        }

        [Fact]
        public void BackupSavesEveryFolderAndItemOnThreeThreadsInPages()
        {
            DorletiaRun run = TestedStore();
            string backup = Path.Combine(run.Dir, "backup");
            // A buffer of one with three threads makes every folder paged and shared out; tracing
            // is read back at the end.
            IniFile status = run.Run("BACKUP", "-accounts", "alice@contoso.com,bruno@contoso.com", "-folder", backup, "-numthreads", "3", "-buffer", "1", "-usetracing", "YES");
            Assert.Equal("O", status.IniReadValue("STATUS", "Result"));

            foreach (string mailbox in new[] { "alice@contoso.com", "bruno@contoso.com" })
            {
                string store = run.Mailbox(mailbox);
                long size = 0;
                int items = 0;
                foreach (string folder in Directory.GetDirectories(store, "*", SearchOption.AllDirectories))
                {
                    // The backup mirrors each mailbox's folder tree under a directory named after
                    // the mailbox, with an INI named after each folder.
                    string saved = Path.Combine(backup, mailbox, Path.GetRelativePath(store, folder));
                    IniFile folderIni = new IniFile(Path.Combine(saved, Path.GetFileName(folder) + ".ini"));
                    Assert.Equal(Path.GetFileName(folder), folderIni.IniReadValue("FOLDER", "Name"));
                    foreach (string item in Directory.GetFiles(folder).Where(f => Kinds.Contains(Path.GetExtension(f))))
                    {
                        string id = Path.GetRelativePath(Path.Combine(run.Store, "mailboxes"), item);
                        // A saved item is named by the lowercase hex MD5 of its path below the
                        // mailboxes root, so the mailbox address is part of the hashed text.
                        string name = Convert.ToHexString(MD5.HashData(System.Text.Encoding.UTF8.GetBytes(id))).ToLower();
                        Assert.Equal(File.ReadAllBytes(item), File.ReadAllBytes(Path.Combine(saved, name + Path.GetExtension(item))));
                        // The folder INI maps each hashed name back to that path.
                        Assert.Equal(id, folderIni.IniReadValue("ITEMS", name));
                        size += new FileInfo(item).Length;
                        items++;
                    }
                }
                Assert.Equal(items.ToString(), status.IniReadValue("TOTAL_ITEMS", mailbox));
                Assert.Equal(size.ToString(), status.IniReadValue("MAILBOX_SIZES", mailbox));
            }
            Assert.Equal("8", status.IniReadValue("PROCESSED_EMAIL_ITEMS", "alice@contoso.com"));
            // Archive holds only empty folders, yet the backup must still create it.
            Assert.True(Directory.Exists(Path.Combine(backup, "alice@contoso.com", "Archive")));
            // The per-thread trace name is the log name without ".log" plus "-BkpTracing1.xml".
            Assert.Contains("<FindItem ", File.ReadAllText(run.LogFile.Replace(".log", "") + "-BkpTracing1.xml"));
        }

        [Fact]
        public void BackupAgainSavesNothingTwiceAndOneThreadGivesTheSameTree()
        {
            DorletiaRun run = TestedStore();
            string backup = Path.Combine(run.Dir, "backup");
            run.Run("BACKUP", "-accounts", "alice@contoso.com", "-folder", backup, "-numthreads", "3", "-buffer", "2");
            string[] first = Tree(backup);
            // A second backup into the same folder must save nothing new: zero items and an
            // unchanged tree.
            IniFile status = run.Run("BACKUP", "-accounts", "alice@contoso.com", "-folder", backup, "-numthreads", "3", "-buffer", "2");
            Assert.Equal("O", status.IniReadValue("STATUS", "Result"));
            Assert.Equal("0", status.IniReadValue("TOTAL_ITEMS", "alice@contoso.com"));
            Assert.Equal(first, Tree(backup));

            string single = Path.Combine(run.Dir, "single");
            // With no -numthreads one thread is used, and the tree must match the three-thread
            // one, so the layout cannot depend on threading.
            status = run.Run("BACKUP", "-accounts", "alice@contoso.com", "-folder", single);
            Assert.Equal("O", status.IniReadValue("STATUS", "Result"));
            Assert.Equal("1", status.IniReadValue("STATUS", "NumThreads"));
            Assert.Equal(first, Tree(single));
        }

        [Fact]
        public void BackupSkipsAMailboxThatDoesNotResolve()
        {
            DorletiaRun run = TestedStore();
            string backup = Path.Combine(run.Dir, "backup");
            IniFile status = run.Run("BACKUP", "-accounts", "nobody@contoso.com,bruno@contoso.com", "-folder", backup);
            Assert.Equal("O", status.IniReadValue("STATUS", "Result"));
            // A mailbox that does not resolve gets no directory and does not fail the run.
            Assert.Equal(new[] { "bruno@contoso.com" }, Directory.GetDirectories(backup).Select(Path.GetFileName));
            Assert.Equal("4", status.IniReadValue("TOTAL_ITEMS", "bruno@contoso.com"));
        }

        [Fact]
        public void BackupWithoutImpersonationFails()
        {
            DorletiaRun run = new DorletiaRun();
            // This fresh store has had no TEST run, so the signed-in user has no impersonation
            // right for another mailbox.
            IniFile status = run.RunAs("alice@contoso.com", "Alice#1", "BACKUP", "-accounts", "bruno@contoso.com", "-folder", Path.Combine(run.Dir, "backup"));
            Assert.Equal("E", status.IniReadValue("STATUS", "Result"));
            Assert.Contains("permission to impersonate", status.IniReadValue("STATUS", "Error"));
        }

        [Fact]
        public void BackupStopsWhenTheMasterAborts()
        {
            DorletiaRun run = TestedStore();
            // The master asks for an abort by writing action=AB into the status file; the run must
            // then end with Result A and create no backup folder.
            new IniFile(run.StatusFile).IniWriteValue("STATUS", "action", "AB");
            string backup = Path.Combine(run.Dir, "backup");
            IniFile status = run.Run("BACKUP", "-accounts", "alice@contoso.com", "-folder", backup);
            Assert.Equal("A", status.IniReadValue("STATUS", "Result"));
            Assert.False(Directory.Exists(backup));
        }
    }
}
