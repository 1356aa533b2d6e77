using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security.Cryptography.X509Certificates;
using Exception = System.Exception;

namespace Dorletia
{
    public class ExchangeOnPremisesFunctions
    {
        /// <summary>
        /// Writes the databases of one server to the LIST section of the INI file.
        /// </summary>
        internal static void GetMailboxDatabase(Runspace remoteRunspace, string nomeserver)
        {
            Utility.log("Listing Mailboxes databases");
            //get all mailboxes databases
            var command = new Command("Get-MailboxDatabase");
            command.Parameters.Add("server", nomeserver);
            using var pip = remoteRunspace.CreatePipeline();
            pip.Commands.Add(command);
            var result = pip.Invoke();
            var errCount = pip.Error.Count;
            if (errCount == 0)
            {
                //list of mailbox databases
                var list = new List<Infrastructure.ExchangeDatabase>();

                //iterate all databases found
                foreach (var obj in result)
                {
                    // Uses the explicit conversion from the pipeline object.
                    list.Add((Infrastructure.ExchangeDatabase)obj);
                }

                // Log folder paths are joined with ",", but EDB paths with "|". Readers must split
                // each key by its own separator.
                varglobal.ini.IniWriteValue("LIST", "DatabaseLogFolderPath", string.Join(",", list.Select(m => m.logfolderpath)));
                varglobal.ini.IniWriteValue("LIST", "EdbFilePath", string.Join("|", list.Select(m => m.edbfilepath)));
                varglobal.ini.IniWriteValue("LIST", "DatabaseNumber", list.Count.ToString());
            }
            else
            {
                // However many errors there are, only the first record is read and its exception
                // thrown. Nothing is written to the INI file in that case.
                var err = new Collection<ErrorRecord>();
                if (errCount == 1)
                {
                    err.Add((ErrorRecord)((PSObject)pip.Error.Read()).BaseObject);
                    throw err.First().Exception;
                }
                else
                {
                    err.Add((ErrorRecord)((PSObject)pip.Error.Read()).BaseObject);
                    throw err.First().Exception;
                }
            }
        }

        /// <summary>
        /// Writes the first server returned to the SERVER section of the INI file.
        /// </summary>
        internal static void GetExchangeServer(Runspace remoteRunspace, string servername)
        {
            //get exchange server attributes
            var command = new Command("Get-ExchangeServer");
            command.Parameters.Add("Identity", servername);
            using var pip = remoteRunspace.CreatePipeline();
            pip.Commands.Add(command);
            var result = pip.Invoke();
            var errCount = pip.Error.Count;
            if (errCount == 0)
            {
                var list = new List<ExchangeServer>();
                //iterate all servers found
                foreach (var obj in result)
                {
                    list.Add((ExchangeServer)obj);
                }
                // Expects at least one result. With none, FirstOrDefault yields null and the
                // property access throws.
                varglobal.ini.IniWriteValue("SERVER", "ExchangeServerName", list.FirstOrDefault().name);
                varglobal.ini.IniWriteValue("SERVER", "ExchangeSiteName", list.FirstOrDefault().site);
                varglobal.ini.IniWriteValue("SERVER", "ExchangeServerRole", list.FirstOrDefault().serverrole);
                varglobal.ini.IniWriteValue("SERVER", "ExchangeEdition", list.FirstOrDefault().edition);
                varglobal.ini.IniWriteValue("SERVER", "ExchangeVersion", list.FirstOrDefault().admindisplayversion);
            }
            else
            {
                var err = new Collection<ErrorRecord>();
                if (errCount == 1)
                {
                    err.Add((ErrorRecord)((PSObject)pip.Error.Read()).BaseObject);
                    throw err.First().Exception;
                }
                else
                {
                    err.Add((ErrorRecord)((PSObject)pip.Error.Read()).BaseObject);
                    throw err.First().Exception;
                }
            }
        }
    }

    public class ExchangeServer
    {
        public string identity { get; set; }
        public string name { get; set; }
        public Guid guid { get; set; }
        public string id { get; set; }
        public string domain { get; set; }
        public string fqdn { get; set; }
        public string admindisplayversion { get; set; }
        public string site { get; set; }
        public string serverrole { get; set; }
        public string datapath { get; set; }
        public string edition { get; set; }

        /// <summary>
        /// Every listed property must exist on the object, and "guid" must hold a Guid, or the
        /// conversion throws.
        /// </summary>
        public static explicit operator ExchangeServer(PSObject p)
        {

            return new ExchangeServer
            {
                identity = (string)p.Properties["identity"].Value,
                guid = (Guid)p.Properties["guid"].Value,
                name = (string)p.Properties["name"].Value,
                id = (string)p.Properties["id"].Value,
                domain = (string)p.Properties["domain"].Value,
                fqdn = (string)p.Properties["fqdn"].Value,
                admindisplayversion = (string)p.Properties["admindisplayversion"].Value,
                site = (string)p.Properties["site"].Value,
                serverrole = (string)p.Properties["serverrole"].Value,
                datapath = (string)p.Properties["datapath"].Value,
                edition = (string)p.Properties["edition"].Value
            };
        }
    }
}
