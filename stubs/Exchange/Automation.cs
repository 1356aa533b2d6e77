// Stand-in for System.Management.Automation (not the real library): a remote runspace runs the Exchange cmdlets on the store's settings file (ExchangeStore.cs).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation.Runspaces;
using System.Security;
using Exchange;

namespace System.Management.Automation
{
    public class PSCredential
    {
        internal readonly string userName;
        internal readonly SecureString password;

        public PSCredential(string userName, SecureString password)
        {
            this.userName = userName;
            this.password = password;
        }
    }

    public class PSPropertyInfo
    {
        public object Value { get; internal set; }
    }

    public class PSObject
    {
        public Dictionary<string, PSPropertyInfo> Properties { get; } = new Dictionary<string, PSPropertyInfo>(StringComparer.OrdinalIgnoreCase);
        public object BaseObject { get; }

        public PSObject(object obj)
        {
            BaseObject = obj;
            foreach (var property in obj.GetType().GetProperties())
            {
                Properties[property.Name] = new PSPropertyInfo { Value = property.GetValue(obj) };
            }
        }
    }

    public class ErrorRecord
    {
        public Exception Exception { get; }

        public ErrorRecord(Exception exception)
        {
            Exception = exception;
        }
    }

    public class PSDataStreams
    {
        public List<ErrorRecord> Error { get; } = new List<ErrorRecord>();
        public List<object> Warning { get; } = new List<object>();
    }

    public enum PSInvocationState { NotStarted }

    public class PSInvocationStateInfo
    {
        /// <summary>
        /// Always NotStarted here. In the real library the state changes as the invocation runs.
        /// </summary>
        public PSInvocationState State { get; } = PSInvocationState.NotStarted;
    }

    // local scripts are not stood in for: they can't run here
    public class PowerShell : IDisposable
    {
        public Runspace Runspace { get; set; }
        public PSDataStreams Streams { get; } = new PSDataStreams();
        public PSInvocationStateInfo InvocationStateInfo { get; } = new PSInvocationStateInfo();

        public static PowerShell Create() => new PowerShell();
        public PowerShell AddCommand(string command) => this;
        public PowerShell AddParameter(string name, object value) => this;
        public PowerShell AddScript(string script) => this;
        public IAsyncResult BeginInvoke() => throw new NotSupportedException("The System.Management.Automation stand-in does not run local PowerShell scripts.");
        public Collection<PSObject> EndInvoke(IAsyncResult asyncResult) => throw new NotSupportedException("The System.Management.Automation stand-in does not run local PowerShell scripts.");
        public void Dispose() { }
    }
}

namespace System.Management.Automation.Language
{
    public static class CodeGeneration
    {
        /// <summary>
        /// Only the ASCII apostrophe is doubled here. The real method also doubles the typographic
        /// single-quote characters.
        /// </summary>
        public static string EscapeSingleQuotedStringContent(string value) => value.Replace("'", "''");
    }
}

namespace System.Management.Automation.Runspaces
{
    public enum AuthenticationMechanism { Basic, Kerberos }

    public class WSManConnectionInfo
    {
        internal readonly Uri uri;
        internal readonly PSCredential credential;

        public AuthenticationMechanism AuthenticationMechanism { get; set; }
        public int MaximumConnectionRedirectionCount { get; set; }

        /// <summary>
        /// shellUri is ignored in this stub.
        /// </summary>
        public WSManConnectionInfo(Uri uri, string shellUri, PSCredential credential)
        {
            this.uri = uri;
            this.credential = credential;
        }
    }

    public class InitialSessionState
    {
        public static InitialSessionState CreateDefault() => new InitialSessionState();
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(WSManConnectionInfo connectionInfo) => new Runspace { connectionInfo = connectionInfo };
        public static Runspace CreateRunspace(InitialSessionState initialSessionState) => new Runspace();
    }

    public class Runspace : IDisposable
    {
        internal WSManConnectionInfo connectionInfo;

        public void Open()
        {
            if (connectionInfo != null)
            {
                string password = new System.Net.NetworkCredential("", connectionInfo.credential.password).Password;
                if (!Organization.Load().CheckCredential(connectionInfo.credential.userName, password))
                {
                    throw new Exception("Connecting to remote server " + connectionInfo.uri.Host + " failed with the following error message : Access is denied.");
                }
            }
        }

        /// <summary>
        /// Close does nothing here. In the real library it closes the runspace, and a pipeline
        /// cannot be created on it afterwards.
        /// </summary>
        public void Close() { }
        public void Dispose() { }
        public Pipeline CreatePipeline() => new Pipeline();
    }

    public class PipelineReader<T>
    {
        internal readonly Queue<T> items = new Queue<T>();

        public int Count => items.Count;
        public T Read() => items.Count > 0 ? items.Dequeue() : default(T);
    }

    public class Command
    {
        internal readonly string name;

        public Dictionary<string, object> Parameters { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public Command(string name)
        {
            this.name = name;
        }
    }

    // as in the real library, the Error reader gives each ErrorRecord wrapped in a PSObject
    public class Pipeline : IDisposable
    {
        public List<Command> Commands { get; } = new List<Command>();
        public PipelineReader<object> Error { get; } = new PipelineReader<object>();

        public void Dispose() { }

        /// <summary>
        /// Commands are answered from the settings file that Organization.Load() reads, not sent to
        /// a server. The file is written back only when a command changed it.
        /// </summary>
        public Collection<PSObject> Invoke()
        {
            Organization organization = Organization.Load();
            var found = new List<object>();
            bool changed = false;
            foreach (Command command in Commands)
            {
                bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
                string Parameter(string name) => command.Parameters.TryGetValue(name, out object value) ? Convert.ToString(value) : "";
                string identity = Parameter("Identity");
                string group = organization.RoleGroups.Keys.FirstOrDefault(k => Same(k, identity));
                string missing = null;
                switch (command.name.ToLowerInvariant())
                {
                    case "get-organizationconfig":
                        found.Add(organization.OrganizationConfig);
                        break;
                    case "enable-organizationcustomization":
                        organization.OrganizationConfig.IsDehydrated = false;
                        changed = true;
                        break;
                    case "get-rolegroupmember":
                        if (group == null)
                        {
                            missing = identity;
                            break;
                        }
                        found.AddRange(organization.RoleGroups[group].Select(organization.FindUser).Where(u => u != null));
                        break;
                    case "add-rolegroupmember":
                        StoreUser member = organization.FindUser(Parameter("Member"));
                        if (group == null || member == null)
                        {
                            missing = group == null ? identity : Parameter("Member");
                            break;
                        }
                        if (!organization.RoleGroups[group].Any(m => Same(m, member.PrimarySmtpAddress)))
                        {
                            organization.RoleGroups[group].Add(member.PrimarySmtpAddress);
                            changed = true;
                        }
                        break;
                    case "get-managementroleassignment":
                        found.AddRange(organization.ManagementRoleAssignments.Where(a => Same(a.Role, Parameter("Role"))));
                        break;
                    case "new-managementroleassignment":
                        if (organization.FindUser(Parameter("User")) == null)
                        {
                            missing = Parameter("User");
                            break;
                        }
                        if (organization.ManagementRoleAssignments.Any(a => Same(a.Identity, Parameter("Name"))))
                        {
                            Error.items.Enqueue(new PSObject(new ErrorRecord(new Exception("The role assignment '" + Parameter("Name") + "' already exists."))));
                            break;
                        }
                        organization.ManagementRoleAssignments.Add(new RoleAssignment { Identity = Parameter("Name"), Role = Parameter("Role"), EffectiveUserName = Parameter("User") });
                        changed = true;
                        break;
                    case "get-mailboxdatabase":
                        if (!organization.ExchangeServers.Any(s => Same(s.Name, Parameter("Server"))))
                        {
                            missing = Parameter("Server");
                            break;
                        }
                        found.AddRange(organization.MailboxDatabases.Where(d => Same(d.Server, Parameter("Server"))));
                        break;
                    case "get-exchangeserver":
                        ExchangeServerSettings server = organization.ExchangeServers.FirstOrDefault(s => Same(s.Name, identity) || Same(s.Identity, identity) || Same(s.Fqdn, identity));
                        if (server == null)
                        {
                            missing = identity;
                            break;
                        }
                        found.Add(server);
                        break;
                    default:
                        Error.items.Enqueue(new PSObject(new ErrorRecord(new Exception("The term '" + command.name + "' is not recognized as the name of a cmdlet, function, script file, or operable program. Check the spelling of the name, or if a path was included, verify that the path is correct and try again."))));
                        break;
                }
                if (missing != null)
                {
                    string domainController = organization.ExchangeServers.Select(s => s.Fqdn).FirstOrDefault();
                    Error.items.Enqueue(new PSObject(new ErrorRecord(new Exception("The operation couldn't be performed because object '" + missing + "' couldn't be found on '" + domainController + "'."))));
                }
            }
            if (changed)
            {
                organization.Save();
            }
            return new Collection<PSObject>(found.Select(o => new PSObject(o)).ToList());
        }
    }
}
