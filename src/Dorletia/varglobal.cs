using Microsoft.Exchange.WebServices.Data;
using System.Management.Automation.Runspaces;

namespace Dorletia
{
    public static class varglobal
    {
        public static IniFile ini;
        public static string program_version = "";
        public static string default_status_filename = "Dorletia_status.ini";
        public static string tracingLogPath = "";
        public static string buffersize = "";
        public static string status = "F";
        public static string Risultato = "E";
        public static string ErrorID = "";
        public static string Error = "";
        public static string statesess = "";
        public static string sessavail = "";
        public static string IsOMmember = "";
        public static string IsDMmember = "";
        public static string HasAIrole = "";

        public static bool useTracing;
        public static bool Sflag;
        public static bool SessLogWrite;
        public static bool check;
        public static bool IfErr;
        public static bool WrongSessParam;
        public static bool statusflag;

        public static int numthreads;
        public static int numberOfThread;
        public static int processed_items;
        public static int processed_itemsT1;
        public static int processed_itemsT2;
        public static int processed_itemsT3;
        public static int total_items;
        public static int total_email_items;
        public static int folder_progress;

        public static long T1_current_mailbox_size;
        public static long T2_current_mailbox_size;
        public static long T3_current_mailbox_size;

        public static bool[] T_status = new bool[3];

        public static string[] accepted_command = { "TEST", "LIST", "BACKUP", "SINGLERESTORE", "MULTIRESTORE" };

        public static Runspace remoteRunspace;
        public static ExchangeService service;
        public static ExchangeService service2;
        public static ExchangeService service3;
        public static DorletiaSession currentDorletiasession;
    }
}
