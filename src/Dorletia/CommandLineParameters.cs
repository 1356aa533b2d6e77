using System;

namespace Dorletia
{
    internal class CommandLineParameters
    {
        public string Source { get; set; }
        public string Command { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        public string Logging { get; set; }
        public string ServiceUrl { get; set; }
        public string RestoreFolder { get; set; }
        public string Folder { get; set; }
        public string ExchangeVersion { get; set; }
        public string Logfilename { get; set; }
        public string Statusfilename { get; set; }
        public string Show { get; set; }
        public string ServerName { get; set; }
        public string Domain { get; set; }
        public string IsExchange365 { get; set; }
        public string Region { get; set; }
        public string Host { get; set; }
        public string Outputfile { get; set; }
        public string NETusername { get; set; }
        public string NETpassword { get; set; }
        public string TempFolder { get; set; }
        public string Accounts { get; set; }
        public string Overwrite { get; set; }
        public string Buffer { get; set; }
        public string NumThreads { get; set; }
        public string UseTracing { get; set; }
    }

}
