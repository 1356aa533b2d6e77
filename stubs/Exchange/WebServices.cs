// Stand-in for Microsoft.Exchange.WebServices.Data (not the real library): the EWS calls that Dorletia makes,
// carried out on the mailboxes of the local store (ExchangeStore.cs). A folder's id and an item's id are their
// paths under mailboxes/; .eml is a mail, .ics an appointment, .vcf a contact, any other file an item.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Exchange;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion { V2015_10_05 }
    [Flags]
    public enum TraceFlags { None = 0, EwsRequest = 1, EwsResponse = 2 }
    public enum ConnectingIdType { SmtpAddress }
    public enum ResolveNameSearchLocation { DirectoryOnly }
    public enum MailboxType { Mailbox }
    public enum BasePropertySet { IdOnly, FirstClassProperties }
    public enum BodyType { HTML, Text }
    public enum MapiPropertyType { Integer }
    public enum ConflictResolutionMode { AlwaysOverwrite }
    public enum EmailAddressKey { EmailAddress1, EmailAddress2, EmailAddress3 }
    public enum PhysicalAddressKey { Business, Home, Other }
    public enum PhoneNumberKey { BusinessPhone, HomePhone, MobilePhone, BusinessFax, HomeFax, OtherFax, Pager, OtherTelephone }
    public enum WellKnownFolderName { MsgFolderRoot, Inbox, Drafts, SentItems, DeletedItems, Outbox, JunkEmail, Calendar, Contacts, Tasks, Notes, Journal }

    public interface ITraceListener
    {
        void Trace(string traceType, string traceMessage);
    }

    public class WebCredentials
    {
        internal string User;
        internal string Password;

        public WebCredentials(string username, string password)
        {
            User = username;
            Password = password;
        }
    }

    public class ImpersonatedUserId
    {
        internal string Id;

        public ImpersonatedUserId(ConnectingIdType idType, string id)
        {
            Id = id;
        }
    }

    public class Mailbox
    {
        public string Address { get; set; }
        public MailboxType? MailboxType { get; set; }

        public Mailbox(string smtpAddress)
        {
            Address = smtpAddress;
        }

        public static implicit operator Mailbox(string smtpAddress)
        {
            return new Mailbox(smtpAddress);
        }
    }

    public class FolderId
    {
        public string UniqueId { get; private set; }
        internal WellKnownFolderName FolderName;
        internal Mailbox Mailbox;

        internal FolderId(string uniqueId)
        {
            UniqueId = uniqueId;
        }

        public FolderId(WellKnownFolderName folderName)
        {
            FolderName = folderName;
        }

        public FolderId(WellKnownFolderName folderName, Mailbox mailbox)
        {
            FolderName = folderName;
            Mailbox = mailbox;
        }
    }

    public class ItemId
    {
        public string UniqueId { get; private set; }

        public ItemId(string uniqueId)
        {
            UniqueId = uniqueId;
        }
    }

    public class PropertyDefinition
    {
        internal string Name;

        internal PropertyDefinition(string name)
        {
            Name = name;
        }
    }

    public class ExtendedPropertyDefinition : PropertyDefinition
    {
        public ExtendedPropertyDefinition(int tag, MapiPropertyType type) : base("0x" + tag.ToString("X4"))
        {
        }
    }

    public static class ItemSchema
    {
        public static readonly PropertyDefinition MimeContent = new PropertyDefinition("MimeContent");
        public static readonly PropertyDefinition Subject = new PropertyDefinition("Subject");
        public static readonly PropertyDefinition Size = new PropertyDefinition("Size");
        public static readonly PropertyDefinition ParentFolderId = new PropertyDefinition("ParentFolderId");
    }

    public class PropertySet
    {
        internal List<PropertyDefinition> Properties;
        public BodyType? RequestedBodyType { get; set; }

        public PropertySet(BasePropertySet basePropertySet, params PropertyDefinition[] properties)
        {
            Properties = properties.ToList();
        }

        public PropertySet(params PropertyDefinition[] properties)
        {
            Properties = properties.ToList();
        }
    }

    public class FolderView
    {
        internal int PageSize;
        public int Offset { get; set; }
        public PropertySet PropertySet { get; set; }

        public FolderView(int pageSize)
        {
            PageSize = pageSize;
        }
    }

    public class ItemView
    {
        internal int PageSize;
        public int Offset { get; set; }
        public PropertySet PropertySet { get; set; }

        public ItemView(int pageSize)
        {
            PageSize = pageSize;
        }
    }

    public class MimeContent
    {
        public string CharacterSet { get; set; }
        public byte[] Content { get; set; }

        public MimeContent(string characterSet, byte[] content)
        {
            CharacterSet = characterSet;
            Content = content;
        }
    }

    public class PhysicalAddressEntry
    {
        public string Street { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string PostalCode { get; set; }
        public string CountryOrRegion { get; set; }
    }

    public class DelegateInformation
    {
    }

    public class SearchableMailbox
    {
        public Guid Guid { get; set; }
        public string SmtpAddress { get; set; }
    }

    public class GetSearchableMailboxesResponse
    {
        public SearchableMailbox[] SearchableMailboxes { get; set; }
    }

    public class NameResolution
    {
        public Mailbox Mailbox { get; set; }
    }

    public class NameResolutionCollection : List<NameResolution>
    {
    }

    public class FindFoldersResults : List<Folder>
    {
        public bool MoreAvailable { get; set; }
    }

    public class FindItemsResults<TItem>
    {
        public Collection<TItem> Items { get; } = new Collection<TItem>();
        public bool MoreAvailable { get; set; }
    }

    public class ExchangeServerInfo
    {
        public int MajorVersion { get; set; }
        public int MinorVersion { get; set; }
        public int MajorBuildNumber { get; set; }
        public int MinorBuildNumber { get; set; }
        public string VersionString { get; set; }
    }

    public class ExchangeService
    {
        public Uri Url { get; set; }
        public WebCredentials Credentials { get; set; }
        public ITraceListener TraceListener { get; set; }
        public TraceFlags TraceFlags { get; set; }
        public bool TraceEnablePrettyPrinting { get; set; }
        public bool TraceEnabled { get; set; }
        public ImpersonatedUserId ImpersonatedUserId { get; set; }
        public Dictionary<string, string> HttpHeaders { get; } = new Dictionary<string, string>();
        public string UserAgent { get; set; }
        public string ClientRequestId { get; set; }
        public bool ReturnClientRequestId { get; set; }

        public ExchangeService(ExchangeVersion version)
        {
        }

        public ExchangeService(ExchangeVersion version, TimeZoneInfo timeZone)
        {
        }

        public ExchangeServerInfo ServerInfo
        {
            get
            {
                return Organization.Load().ServerVersion;
            }
        }

        public DelegateInformation GetDelegates(Mailbox mailbox, bool includePermissions)
        {
            return Call("GetDelegate", mailbox.Address, org =>
            {
                MailboxDir(org, mailbox.Address);
                return new DelegateInformation();
            });
        }

        public GetSearchableMailboxesResponse GetSearchableMailboxes(string searchFilter, bool expandGroupMembership)
        {
            return Call("GetSearchableMailboxes", searchFilter, org => new GetSearchableMailboxesResponse
            {
                SearchableMailboxes = Directory.GetDirectories(Organization.MailboxesPath).Select(Path.GetFileName).OrderBy(a => a)
                    .Select(a => new SearchableMailbox { SmtpAddress = a, Guid = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(a.ToLower()))) }).ToArray()
            });
        }

        public NameResolutionCollection ResolveName(string nameToResolve, ResolveNameSearchLocation location, bool returnContactDetails)
        {
            return Call("ResolveNames", nameToResolve, org =>
            {
                NameResolutionCollection result = new NameResolutionCollection();
                StoreUser user = org.FindUser(nameToResolve);
                if (user != null && Directory.Exists(Path.Combine(Organization.MailboxesPath, user.PrimarySmtpAddress)))
                {
                    result.Add(new NameResolution { Mailbox = new Mailbox(user.PrimarySmtpAddress) { MailboxType = MailboxType.Mailbox } });
                }
                return result;
            });
        }

        public FindFoldersResults FindFolders(FolderId parentFolderId, FolderView view)
        {
            return Call("FindFolder", parentFolderId.UniqueId ?? parentFolderId.FolderName.ToString(), org =>
            {
                string parent = FolderPath(org, parentFolderId);
                bool isRoot = Path.GetFullPath(Path.Combine(parent, "..")) == Path.GetFullPath(Organization.MailboxesPath);
                string[] dirs = Directory.GetDirectories(parent).OrderBy(d => d, StringComparer.Ordinal).ToArray();
                FindFoldersResults result = new FindFoldersResults();
                foreach (string dir in dirs.Skip(view.Offset).Take(view.PageSize))
                {
                    Folder folder = new Folder(this);
                    folder.Id = new FolderId(IdOf(dir));
                    folder.DisplayName = Path.GetFileName(dir);
                    folder.TotalCount = Directory.GetFiles(dir).Length;
                    folder.ChildFolderCount = Directory.GetDirectories(dir).Length;
                    if (isRoot && Enum.GetNames(typeof(WellKnownFolderName)).Contains(folder.DisplayName))
                    {
                        folder.WellKnownFolderName = Enum.Parse<WellKnownFolderName>(folder.DisplayName);
                    }
                    result.Add(folder);
                }
                result.MoreAvailable = view.Offset + result.Count < dirs.Length;
                return result;
            });
        }

        public FindItemsResults<Item> FindItems(FolderId parentFolderId, ItemView view)
        {
            return Call("FindItem", parentFolderId.UniqueId ?? parentFolderId.FolderName.ToString(), org =>
            {
                string[] files = Directory.GetFiles(FolderPath(org, parentFolderId)).OrderBy(f => f, StringComparer.Ordinal).ToArray();
                FindItemsResults<Item> result = new FindItemsResults<Item>();
                foreach (string file in files.Skip(view.Offset).Take(view.PageSize))
                {
                    Item item = Item.OfKind(this, Path.GetExtension(file));
                    item.Id = new ItemId(IdOf(file));
                    result.Items.Add(item);
                }
                result.MoreAvailable = view.Offset + result.Items.Count < files.Length;
                return result;
            });
        }

        public void LoadPropertiesForItems(IEnumerable<Item> items, PropertySet propertySet)
        {
            Call("GetItem", string.Join(",", items.Select(i => i.Id.UniqueId)), org =>
            {
                foreach (Item item in items)
                {
                    byte[] content = File.ReadAllBytes(ItemPath(org, item.Id));
                    string subjectField = item is Appointment ? "SUMMARY" : item is Contact ? "FN" : "Subject";
                    foreach (PropertyDefinition property in propertySet.Properties)
                    {
                        if (property == ItemSchema.MimeContent)
                            item.Loaded[property] = new MimeContent("UTF-8", content);
                        else if (property == ItemSchema.Subject)
                            item.Loaded[property] = FieldOf(Encoding.UTF8.GetString(content), subjectField);
                        else if (property == ItemSchema.Size)
                            item.Loaded[property] = content.Length;
                    }
                }
                return true;
            });
        }

        // the value of the first "name:" or "name;...:" line (a mail header, an iCalendar or vCard property)
        private static string FieldOf(string text, string name)
        {
            foreach (string line in text.Split('\n'))
            {
                if (line.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase) || line.StartsWith(name + ";", StringComparison.OrdinalIgnoreCase))
                    return line.Substring(line.IndexOf(':') + 1).Trim();
                if (line.Trim() == "" && name == "Subject")
                    break;
            }
            return "";
        }

        // one EWS call: credentials checked as the server does, request and response handed to the trace listener
        internal T Call<T>(string operation, string target, Func<Organization, T> work)
        {
            Trace("EwsRequest", new XElement(operation, new XAttribute("Target", target ?? ""), new XAttribute("UserAgent", UserAgent ?? ""),
                new XAttribute("ImpersonatedUser", ImpersonatedUserId != null ? ImpersonatedUserId.Id : "")));
            try
            {
                Organization org = Organization.Load();
                if (Credentials == null || !org.CheckCredential(Credentials.User, Credentials.Password))
                    throw new Exception("The request failed. The remote server returned an error: (401) Unauthorized.");
                T result = work(org);
                Trace("EwsResponse", new XElement(operation + "Response", new XAttribute("ResponseClass", "Success")));
                return result;
            }
            catch (Exception e)
            {
                Trace("EwsResponse", new XElement(operation + "Response", new XAttribute("ResponseClass", "Error"), new XAttribute("MessageText", e.Message)));
                throw;
            }
        }

        private void Trace(string tag, XElement message)
        {
            if (TraceEnabled && TraceListener != null && TraceFlags.HasFlag(tag == "EwsRequest" ? TraceFlags.EwsRequest : TraceFlags.EwsResponse))
            {
                XElement trace = new XElement("Trace", new XAttribute("Tag", tag), new XAttribute("Time", DateTime.UtcNow.ToString("o")), message);
                TraceListener.Trace(tag, trace.ToString(TraceEnablePrettyPrinting ? SaveOptions.None : SaveOptions.DisableFormatting));
            }
        }

        // the mailbox's folder; another user's mailbox needs the ApplicationImpersonation role
        internal string MailboxDir(Organization org, string address)
        {
            string dir = Directory.GetDirectories(Organization.MailboxesPath).FirstOrDefault(d => string.Equals(Path.GetFileName(d), address, StringComparison.OrdinalIgnoreCase));
            if (dir == null)
                throw new Exception("The SMTP address has no mailbox associated with it.");
            if (!string.Equals(org.FindUser(Credentials.User).PrimarySmtpAddress, Path.GetFileName(dir), StringComparison.OrdinalIgnoreCase)
                && !org.HasRole(Credentials.User, "ApplicationImpersonation"))
                throw new Exception("The account does not have permission to impersonate the requested user.");
            return dir;
        }

        internal string FolderPath(Organization org, FolderId id)
        {
            if (id.UniqueId != null)
            {
                MailboxDir(org, id.UniqueId.Split('/')[0]);
                string path = Path.Combine(Organization.MailboxesPath, id.UniqueId);
                if (!Directory.Exists(path))
                    throw new Exception("The specified folder could not be found in the store.");
                return path;
            }
            string address = id.Mailbox != null ? id.Mailbox.Address : ImpersonatedUserId != null ? ImpersonatedUserId.Id : org.FindUser(Credentials.User).PrimarySmtpAddress;
            string mailboxDir = MailboxDir(org, address);
            if (id.FolderName == WellKnownFolderName.MsgFolderRoot)
                return mailboxDir;
            return Directory.CreateDirectory(Path.Combine(mailboxDir, id.FolderName.ToString())).FullName;
        }

        internal string ItemPath(Organization org, ItemId id)
        {
            MailboxDir(org, id.UniqueId.Split('/')[0]);
            string path = Path.Combine(Organization.MailboxesPath, id.UniqueId);
            if (!File.Exists(path))
                throw new Exception("The specified object was not found in the store.");
            return path;
        }

        internal static string IdOf(string path)
        {
            return Path.GetRelativePath(Organization.MailboxesPath, path);
        }
    }

    public class Folder
    {
        private ExchangeService service;
        public FolderId Id { get; internal set; }
        public string DisplayName { get; set; }
        public int TotalCount { get; internal set; }
        public int ChildFolderCount { get; internal set; }
        public WellKnownFolderName? WellKnownFolderName { get; internal set; }

        public Folder(ExchangeService service)
        {
            this.service = service;
        }

        public void Save(FolderId parentFolderId)
        {
            service.Call("CreateFolder", DisplayName, org =>
            {
                string path = Path.Combine(service.FolderPath(org, parentFolderId), DisplayName);
                if (Directory.Exists(path))
                    throw new Exception("A folder with the specified name already exists.");
                Directory.CreateDirectory(path);
                Id = new FolderId(ExchangeService.IdOf(path));
                return true;
            });
        }

        public void Save(WellKnownFolderName parentFolderName)
        {
            Save(new FolderId(parentFolderName));
        }
    }

    public class Item
    {
        protected ExchangeService service;
        protected string extension = "";
        internal Dictionary<PropertyDefinition, object> Loaded = new Dictionary<PropertyDefinition, object>();
        public ItemId Id { get; internal set; }
        public MimeContent MimeContent { get; set; }
        public string Body { get; set; }

        internal Item(ExchangeService service)
        {
            this.service = service;
        }

        internal static Item OfKind(ExchangeService service, string extension)
        {
            switch (extension)
            {
                case ".eml": return new EmailMessage(service);
                case ".ics": return new Appointment(service);
                case ".vcf": return new Contact(service);
                default: return new Item(service);
            }
        }

        public bool TryGetProperty<T>(PropertyDefinition propertyDefinition, out T value)
        {
            object loaded;
            bool found = Loaded.TryGetValue(propertyDefinition, out loaded);
            value = found ? (T)loaded : default(T);
            return found;
        }

        public void SetExtendedProperty(ExtendedPropertyDefinition extendedPropertyDefinition, object value)
        {
            Loaded[extendedPropertyDefinition] = value;
        }

        // the item's file: its MIME content
        internal virtual byte[] FileContent()
        {
            return MimeContent.Content;
        }

        public void Save(FolderId parentFolderId)
        {
            service.Call("CreateItem", parentFolderId.UniqueId ?? parentFolderId.FolderName.ToString(), org =>
            {
                string path = Path.Combine(service.FolderPath(org, parentFolderId), Guid.NewGuid().ToString("N") + extension);
                File.WriteAllBytes(path, FileContent());
                Id = new ItemId(ExchangeService.IdOf(path));
                return true;
            });
        }

        public void Save(WellKnownFolderName parentFolderName)
        {
            Save(new FolderId(parentFolderName));
        }

        public void Update(ConflictResolutionMode conflictResolutionMode)
        {
            service.Call("UpdateItem", Id.UniqueId, org =>
            {
                File.WriteAllBytes(service.ItemPath(org, Id), FileContent());
                return true;
            });
        }

        internal static T Bind<T>(ExchangeService service, ItemId id, T item) where T : Item
        {
            service.Call("GetItem", id.UniqueId, org => service.ItemPath(org, id));
            item.Id = id;
            return item;
        }
    }

    public class EmailMessage : Item
    {
        public EmailMessage(ExchangeService service) : base(service)
        {
            extension = ".eml";
        }
    }

    public class Appointment : Item
    {
        public Appointment(ExchangeService service) : base(service)
        {
            extension = ".ics";
        }

        public static Appointment Bind(ExchangeService service, ItemId id)
        {
            return Bind(service, id, new Appointment(service));
        }
    }

    public class Contact : Item
    {
        public DateTime? WeddingAnniversary { get; set; }
        public DateTime? Birthday { get; set; }
        public string MiddleName { get; set; }
        public string Surname { get; set; }
        public string GivenName { get; set; }
        public string DisplayName { get; set; }
        public string NickName { get; set; }
        public string Department { get; set; }
        public string AssistantName { get; set; }
        public string Manager { get; set; }
        public string JobTitle { get; set; }
        public string CompanyName { get; set; }
        public string OfficeLocation { get; set; }
        public Dictionary<EmailAddressKey, string> EmailAddresses { get; } = new Dictionary<EmailAddressKey, string>();
        public Dictionary<PhysicalAddressKey, PhysicalAddressEntry> PhysicalAddresses { get; } = new Dictionary<PhysicalAddressKey, PhysicalAddressEntry>();
        public Dictionary<PhoneNumberKey, string> PhoneNumbers { get; } = new Dictionary<PhoneNumberKey, string>();

        public Contact(ExchangeService service) : base(service)
        {
            extension = ".vcf";
        }

        public static Contact Bind(ExchangeService service, ItemId id)
        {
            return Bind(service, id, new Contact(service));
        }

        // a contact is stored as a vCard of its properties
        internal override byte[] FileContent()
        {
            StringBuilder card = new StringBuilder("BEGIN:VCARD\r\nVERSION:3.0\r\n");
            card.Append("N:" + Escape(Surname) + ";" + Escape(GivenName) + ";" + Escape(MiddleName) + ";;\r\n");
            card.Append("FN:" + Escape(DisplayName) + "\r\n");
            AppendLine(card, "NICKNAME", Escape(NickName));
            AppendLine(card, "ORG", CompanyName == null && Department == null ? null : Escape(CompanyName) + ";" + Escape(Department));
            AppendLine(card, "TITLE", Escape(JobTitle));
            foreach (string address in EmailAddresses.Values)
                AppendLine(card, "EMAIL;TYPE=INTERNET", Escape(address));
            foreach (KeyValuePair<PhoneNumberKey, string> phone in PhoneNumbers)
                AppendLine(card, "TEL;TYPE=" + PhoneTypes[phone.Key], Escape(phone.Value));
            foreach (KeyValuePair<PhysicalAddressKey, PhysicalAddressEntry> entry in PhysicalAddresses)
            {
                PhysicalAddressEntry a = entry.Value;
                string type = entry.Key == PhysicalAddressKey.Business ? ";TYPE=WORK" : entry.Key == PhysicalAddressKey.Home ? ";TYPE=HOME" : "";
                AppendLine(card, "ADR" + type, ";;" + Escape(a.Street) + ";" + Escape(a.City) + ";" + Escape(a.State) + ";" + Escape(a.PostalCode) + ";" + Escape(a.CountryOrRegion));
            }
            AppendLine(card, "BDAY", Birthday.HasValue ? Birthday.Value.ToString("yyyy-MM-dd") : null);
            AppendLine(card, "ANNIVERSARY", WeddingAnniversary.HasValue ? WeddingAnniversary.Value.ToString("yyyy-MM-dd") : null);
            AppendLine(card, "NOTE", Escape(Body));
            AppendLine(card, "X-MS-ASSISTANT", Escape(AssistantName));
            AppendLine(card, "X-MS-MANAGER", Escape(Manager));
            AppendLine(card, "X-MS-OFFICE", Escape(OfficeLocation));
            card.Append("END:VCARD\r\n");
            return Encoding.UTF8.GetBytes(card.ToString());
        }

        private static readonly Dictionary<PhoneNumberKey, string> PhoneTypes = new Dictionary<PhoneNumberKey, string>
        {
            { PhoneNumberKey.BusinessPhone, "WORK,VOICE" }, { PhoneNumberKey.HomePhone, "HOME,VOICE" }, { PhoneNumberKey.MobilePhone, "CELL" },
            { PhoneNumberKey.BusinessFax, "WORK,FAX" }, { PhoneNumberKey.HomeFax, "HOME,FAX" }, { PhoneNumberKey.OtherFax, "FAX" },
            { PhoneNumberKey.Pager, "PAGER" }, { PhoneNumberKey.OtherTelephone, "VOICE" }
        };

        private static void AppendLine(StringBuilder card, string name, string value)
        {
            if (!string.IsNullOrEmpty(value))
                card.Append(name + ":" + value + "\r\n");
        }

        private static string Escape(string value)
        {
            return value == null ? null : value.Replace("\\", "\\\\").Replace(",", "\\,").Replace(";", "\\;").Replace("\r\n", "\\n").Replace("\n", "\\n");
        }
    }
}
