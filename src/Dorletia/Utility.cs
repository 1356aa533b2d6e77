using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Exchange.WebServices.Data;

namespace Dorletia
{
    public static class Utility
    {
        private static readonly object logLock = new object();

        public static void log(string message)
        {
            string line = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss.fff") + " " + message;
            string logfilename = CommandLine.Parameters != null ? CommandLine.Parameters.Logfilename : "";
            lock (logLock)
            {
                if (logfilename != "")
                {
                    File.AppendAllText(logfilename, line + Environment.NewLine);
                }
                else
                {
                    Console.WriteLine(line);
                }
            }
        }

        public static string HashMD5(string input)
        {
            byte[] hash = MD5.HashData(Encoding.UTF8.GetBytes(input));
            return Convert.ToHexString(hash).ToLower();
        }

        public static string GetServiceUrl(string isExchange365, string servername, string domain)
        {
            if (isExchange365.ToUpper() == "YES")
            {
                return "https://outlook.office365.com/EWS/Exchange.asmx";
            }
            return "https://" + servername + "." + domain + "/EWS/Exchange.asmx";
        }

        public static string GetPowershellUrl(string isExchange365, string servername, string domain, string region)
        {
            if (isExchange365.ToUpper() == "YES")
            {
                return "https://outlook.office365.com/powershell-liveid/";
            }
            return "http://" + servername + "." + domain + "/powershell";
        }

        public static string Truncate(string value, int maxLength)
        {
            return value.Length <= maxLength ? value : value.Substring(0, maxLength);
        }

        // drops the characters that a Windows folder name can't hold
        public static string RemoveSpecialCharacters(string name)
        {
            return new string(name.Where(c => c >= ' ' && "\\/:*?\"<>|".IndexOf(c) < 0).ToArray());
        }

        public static string GetExchangeFolderName(WellKnownFolderName folderName)
        {
            return folderName.ToString();
        }

        // n parts in order, the empty ones last
        public static List<T>[] Partition<T>(List<T> list, int n)
        {
            List<T>[] parts = new List<T>[n];
            int size = (list.Count + n - 1) / n;
            for (int i = 0; i < n; i++)
            {
                parts[i] = list.Skip(i * size).Take(size).ToList();
            }
            return parts;
        }
    }
}
