// Stand-in for the Exchange server (not the real one): the organization settings file and the mailboxes
// of the local store folder named by the environment variable EXCHANGE_STORE. No network.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Exchange.WebServices.Data;

namespace Exchange
{
    public class StoreUser
    {
        public string Name { get; set; }
        public string Alias { get; set; }
        public string DisplayName { get; set; }
        public string PrimarySmtpAddress { get; set; }
        public string Password { get; set; }
    }

    public class OrganizationConfig
    {
        public bool IsDehydrated { get; set; }
    }

    public class RoleAssignment
    {
        public string Identity { get; set; }
        public string Role { get; set; }
        public string EffectiveUserName { get; set; }
    }

    public class MailboxDatabase
    {
        public string Name { get; set; }
        public string Server { get; set; }
        public string EdbFilePath { get; set; }
        public string LogFolderPath { get; set; }
    }

    public class ExchangeServerSettings
    {
        public string Identity { get; set; }
        public Guid Guid { get; set; }
        public string Name { get; set; }
        public string Id { get; set; }
        public string Domain { get; set; }
        public string Fqdn { get; set; }
        public string AdminDisplayVersion { get; set; }
        public string Site { get; set; }
        public string ServerRole { get; set; }
        public string DataPath { get; set; }
        public string Edition { get; set; }
    }

    public class Organization
    {
        public List<StoreUser> Users { get; set; }
        public OrganizationConfig OrganizationConfig { get; set; }
        public Dictionary<string, List<string>> RoleGroups { get; set; }
        public List<RoleAssignment> ManagementRoleAssignments { get; set; }
        public List<MailboxDatabase> MailboxDatabases { get; set; }
        public List<ExchangeServerSettings> ExchangeServers { get; set; }
        public ExchangeServerInfo ServerVersion { get; set; }

        private static readonly object fileLock = new object();
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, WriteIndented = true };

        public static string StorePath
        {
            get { return Environment.GetEnvironmentVariable("EXCHANGE_STORE"); }
        }

        public static string MailboxesPath
        {
            get { return Path.Combine(StorePath, "mailboxes"); }
        }

        public static Organization Load()
        {
            lock (fileLock)
            {
                return JsonSerializer.Deserialize<Organization>(File.ReadAllText(Path.Combine(StorePath, "organization.json")), options);
            }
        }

        public void Save()
        {
            lock (fileLock)
            {
                File.WriteAllText(Path.Combine(StorePath, "organization.json"), JsonSerializer.Serialize(this, options));
            }
        }

        // a user by its address, alias or name
        public StoreUser FindUser(string identity)
        {
            return Users.FirstOrDefault(u => string.Equals(u.PrimarySmtpAddress, identity, StringComparison.OrdinalIgnoreCase)
                                          || string.Equals(u.Alias, identity, StringComparison.OrdinalIgnoreCase)
                                          || string.Equals(u.Name, identity, StringComparison.OrdinalIgnoreCase));
        }

        public bool CheckCredential(string userName, string password)
        {
            StoreUser user = FindUser(userName);
            return user != null && user.Password == password;
        }

        public bool HasRole(string userName, string role)
        {
            StoreUser user = FindUser(userName);
            return ManagementRoleAssignments.Any(a => string.Equals(a.Role, role, StringComparison.OrdinalIgnoreCase) && FindUser(a.EffectiveUserName) == user);
        }
    }
}
