using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dorletia;

namespace Dorletia.Tests
{
    // Starts the built program, as the backup master does, on a fresh copy of the sample store.
    public class DorletiaRun
    {
        /// <summary>
        /// A separate temporary directory per instance keeps store, status and log apart between
        /// tests.
        /// </summary>
        public string Dir = Directory.CreateTempSubdirectory("dorletia").FullName;
        public string Store;
        public string StatusFile;
        public string LogFile;

        public DorletiaRun()
        {
            Store = Path.Combine(Dir, "store");
            StatusFile = Path.Combine(Dir, "status.ini");
            LogFile = Path.Combine(Dir, "dorletia.log");
            string sample = AppContext.BaseDirectory;
            // Walks up from the output directory; if no ancestor has the sample store,
            // GetDirectoryName ends at null and Path.Combine throws.
            while (!Directory.Exists(Path.Combine(sample, "stubs", "Exchange", "store")))
                sample = Path.GetDirectoryName(sample);
            CopyTree(Path.Combine(sample, "stubs", "Exchange", "store"), Store);
        }

        public static void CopyTree(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(dir.Replace(from, to));
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
                File.Copy(file, file.Replace(from, to));
        }

        public static string Source(string user, string command)
        {
            // The program accepts a run only if -source is the lowercase hex MD5 of "user-command"
            // for the command actually given.
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(user + "-" + command))).ToLower();
        }

        public void Start(string source, string user, string password, string command, params string[] more)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet");
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Dorletia.dll"));
            string[] args = { "-source", source, "-command", command, "-user", user, "-password", password, "-servername", "EXCH01",
                              "-domain", "contoso.com", "-statusfilename", StatusFile, "-logfilename", LogFile };
            foreach (string arg in args.Concat(more))
                info.ArgumentList.Add(arg);
            // The program finds its store through this variable, so it works on this copy only.
            info.Environment["EXCHANGE_STORE"] = Store;
            using Process process = Process.Start(info);
            // After two minutes the process and its children are killed before the assertion
            // fails.
            bool ended = process.WaitForExit(120000);
            if (!ended)
                process.Kill(true);
            Assert.True(ended, "Dorletia did not end");
            // The exit code stays 0 even when the command fails; the outcome is read from the
            // status file.
            Assert.Equal(0, process.ExitCode);
        }

        public IniFile Run(string command, params string[] more)
        {
            return RunAs("admin@contoso.com", "P@ssw0rd", command, more);
        }

        public IniFile RunAs(string user, string password, string command, params string[] more)
        {
            Start(Source(user, command), user, password, command, more);
            return new IniFile(StatusFile);
        }

        public string Mailbox(string address)
        {
            return Path.Combine(Store, "mailboxes", address);
        }

        public JsonElement Settings()
        {
            return JsonDocument.Parse(File.ReadAllText(Path.Combine(Store, "organization.json"))).RootElement;
        }

        public void EditSettings(Action<JsonNode> edit)
        {
            string file = Path.Combine(Store, "organization.json");
            JsonNode settings = JsonNode.Parse(File.ReadAllText(file));
            edit(settings);
            // The settings are written back to the store before a run, because the program reads
            // organization.json from there.
            File.WriteAllText(file, settings.ToJsonString());
        }
    }
}
