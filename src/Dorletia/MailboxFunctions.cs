/*
 * Lists, backs up and restores Exchange mailboxes through the EWS managed API, and uses a remote
 * PowerShell runspace for setup checks and for on-premises server discovery. Each entry point
 * reports through the shared varglobal state and its ini file: status "F" paired with result "O",
 * "E" or "A", LastWrite heartbeats, progress counters and error details. Backup resolves each
 * comma-separated mailbox, impersonates it on up to three ExchangeService instances, and hands the
 * folder tree to the recursive FolderFilesBKP. FolderFilesBKP writes each folder as a directory
 * with an .ini descriptor and splits each page of items among parallel save tasks. The restore
 * entry points first create a named folder under the message root. FolderFilesIMPORT then rebuilds
 * the directory tree as new folders and spreads each directory's files over three load tasks,
 * reading the service fields that its caller must have set in varglobal.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Microsoft.Exchange.WebServices.Data;
using System.Threading.Tasks;

namespace Dorletia
{

    /// <summary>
    /// Holds only static methods and keeps no state of its own: connections, services, counters and
    /// the ini handle all live in varglobal, so these methods affect each other through those
    /// fields.
    /// </summary>
    public class MailboxFunctions
    {
        /////////////////////////////////////////////////////////////////////////////////////
        //   TEST - TEST - TEST - TEST - TEST - TEST - TEST - TEST - TEST - TEST - TEST    //
        /////////////////////////////////////////////////////////////////////////////////////

        internal static void Test(string username, string password, string servername, string domain, string isExchange365,string region)
        {
            // Every failure below, including the explicit throw when no runspace is returned,
            // lands in the catch. The catch records the error in varglobal rather than rethrowing,
            // so the caller sees status "F" with result "E" and no exception.
            try
            {
                // The value is compared upper-cased, so "yes", "Yes" and "YES" all take the cloud
                // branch. Any other value, including an empty string, is treated as on-premises
                // and stores server name and domain instead of region. A null value throws here
                // and goes to the catch.
                if (isExchange365.ToUpper() == "YES")
                {
                    varglobal.ini.IniWriteValue("SERVER", "IsOutlook365", "Yes");
                    varglobal.ini.IniWriteValue("SERVER", "Region", region);
                }
                else
                {
                    varglobal.ini.IniWriteValue("SERVER", "IsOutlook365", "No");
                    varglobal.ini.IniWriteValue("SERVER", "Name", servername);
                    varglobal.ini.IniWriteValue("SERVER", "Domain", domain);
                }
                // CONNECT TO POWERSHELL
                Utility.log("Connecting to Powershell");

                // ConnectToPS gets every connection argument in both branches. The runspace is
                // kept in varglobal.remoteRunspace so the catch can dispose it and the later role
                // checks can use it.
                varglobal.remoteRunspace = PowershellFunctions.ConnectToPS(username, password, servername, domain, isExchange365,region);
                // LastWrite is refreshed after each slow step with a 14-digit local timestamp,
                // running from year down to seconds, so a reader of the ini file can see the
                // method is still making progress.
                varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.Now.ToString("yyyyMMddHHmmss"));
                // A null runspace is recorded as Powershell=False before throwing, so the ini
                // keeps the connection outcome even though the catch writes nothing to the
                // CONNECTION section.
                if (varglobal.remoteRunspace == null)
                {
                    varglobal.ini.IniWriteValue("CONNECTION", "Powershell", "False");
                    throw new Exception("Connection to Powershell failed");
                }
                varglobal.ini.IniWriteValue("CONNECTION", "Powershell", "True");

                // GET ORGANIZATION CONFIGURATION TO CHECK FOR DEHYDRATED MODE
                Utility.log("Checking Organization configuration state");

                // Only a true result from GetOrganizationConfig leads to
                // EnableOrganizationCustomization. Either way, the permission checks that follow
                // run on the same runspace.
                if (PowershellFunctions.GetOrganizationConfig(varglobal.remoteRunspace))
                {
                    //if Organization has been dehydrated, enable customizations
                    Utility.log("Organization is currently dehydrated, customizations will be enabled");

                    PowershellFunctions.EnableOrganizationCustomization(varglobal.remoteRunspace);

                }
                Utility.log("Organization is not dehydrated. Now permissions will be checked");

                Utility.log("Checking Organization Management permission");

                // Organization Management and then Discovery Management are checked separately,
                // and AddRoleGroupMember runs only for a membership that is missing. Repeating
                // Test for a user already in both groups therefore changes nothing here.
                if (!PowershellFunctions.GetRoleGroupMember(varglobal.remoteRunspace, username, "Organization Management"))
                {
                    Utility.log("User does not belong to Organization Management group. Ixlebex will now try to add it");

                    // ADD USER TO ORGANIZATION MANAGEMENT GROUP //
                    PowershellFunctions.AddRoleGroupMember(varglobal.remoteRunspace, username, "Organization Management");

                }
                varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.Now.ToString("yyyyMMddHHmmss"));
                Utility.log("Checking Discovery Management permission");

                if (!PowershellFunctions.GetRoleGroupMember(varglobal.remoteRunspace, username, "Discovery Management"))
                {
                    Utility.log("User does not belong to Discovery Management group. Ixlebex will now try to add it");

                    // ADD USER TO DISCOVERY MANAGEMENT GROUP //
                    PowershellFunctions.AddRoleGroupMember(varglobal.remoteRunspace, username, "Discovery Management");

                }
                varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.Now.ToString("yyyyMMddHHmmss"));
                Utility.log("Checking ApplicationImpersonation role");
                // The assignment name comes only from a fixed prefix and the upper-cased username.
                // The same user thus always maps to the same name, however the username was typed,
                // and GetManagementRoleAssignment can find an assignment made by an earlier run.
                string roleassignmentname = "IBAI-" + username.ToUpper();
                // The prefix takes five characters, so a 59-character username already reaches the
                // limit of 64 passed to Utility.Truncate.
                roleassignmentname = Utility.Truncate(roleassignmentname, 64);
                // The ApplicationImpersonation role is what the later ImpersonatedUserId settings
                // in Backup and the restore methods rely on to act on other mailboxes. It is
                // assigned only when no assignment under the computed name is found.
                if (!PowershellFunctions.GetManagementRoleAssignment(varglobal.remoteRunspace, username, "ApplicationImpersonation", roleassignmentname))
                {
                    Utility.log("User does not own the Application Impersonation role. Ixlebex will now try to add it");

                    // ADD MANAGEMENT ROLE TO USER //

                    PowershellFunctions.SetManagementRoleAssignment(varglobal.remoteRunspace, username, "ApplicationImpersonation", roleassignmentname);

                }

                varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.Now.ToString("yyyyMMddHHmmss"));
                Utility.log("Connecting to EWS");

                // The EWS client uses a fixed schema version. Its URL comes from
                // Utility.GetServiceUrl, which is given the same cloud flag, server and domain
                // that were used for the PowerShell connection.
                ExchangeService dservice = new ExchangeService(ExchangeVersion.V2015_10_05);
                string url = Utility.GetServiceUrl(isExchange365, servername, domain);
                dservice.Url = new Uri(url);

                dservice.Credentials = new WebCredentials(username, password);

                dservice.TraceEnabled = true;

                // This callback is process-wide on ServicePointManager, so it governs every later
                // HTTPS connection in the process, not just this service. It returns true only
                // when SslPolicyErrors is None, so a name mismatch or an untrusted chain fails the
                // request.
                System.Net.ServicePointManager.ServerCertificateValidationCallback =
                        delegate (Object obj, System.Security.Cryptography.X509Certificates.X509Certificate X509certificate, System.Security.Cryptography.X509Certificates.X509Chain chain,
                               System.Net.Security.SslPolicyErrors errors)
                        {
                            return errors == System.Net.Security.SslPolicyErrors.None;
                        };

                // GetDelegates on the user's own mailbox is the one EWS request in Test and works
                // as the connection check. A bad URL, credential or certificate throws into the
                // catch, and a returned DelegateInformation records EWS=True.
                Mailbox tmailbox = new Mailbox(username);

                //List the Emailbox Delegates

                DelegateInformation dinfo = dservice.GetDelegates(tmailbox, true);
                varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.Now.ToString("yyyyMMddHHmmss"));
                // A null result is logged and written as EWS=False without throwing, so execution
                // still reaches the success values below.
                if (dinfo != null)
                {
                    varglobal.ini.IniWriteValue("CONNECTION", "EWS", "True");

                    Utility.log("Connection to EWS completed successfully");
                }
                else
                {
                    varglobal.ini.IniWriteValue("CONNECTION", "EWS", "False");

                    Utility.log("There were problems during the connection to EWS");

                }


                // Status "F" and result "O" are set whenever nothing threw, including when
                // EWS=False was just written. A caller that needs the EWS outcome must read the
                // CONNECTION section.
                varglobal.status = "F";
                varglobal.Risultato = "O";


            }
            catch (Exception ex)
            {

                // The runspace is disposed only on failure. After a successful run it stays open
                // in varglobal.remoteRunspace.
                if(varglobal.remoteRunspace != null)
                {
                    varglobal.remoteRunspace.Dispose();
                }

                // ErrorID receives the full stack trace, and Error receives the message.
                varglobal.ErrorID = ex.StackTrace;
                varglobal.Error = ex.Message;

                // The regex folds CRLF, lone CR and lone LF into single spaces so one log call
                // stays on one line; for example "a\r\nb\nc" becomes "a b c".
                Utility.log(varglobal.ErrorID + ": " + Regex.Replace(varglobal.Error, @"\r\n?|\n", " "));
                varglobal.status = "F";
                varglobal.Risultato = "E";

            }

        }
        /////////////////////////////////////////////////////////////////////////////////////
        //   LIST - LIST - LIST - LIST - LIST - LIST - LIST - LIST - LIST - LIST - LIST    //
        /////////////////////////////////////////////////////////////////////////////////////


        internal static void List(string username, string password, string servername, string domain, string isExchange365, string exchVers, string region, bool useTracing, string tracingLog)
        {
            // Writes the deduplicated list of user mailboxes and the server build numbers to the
            // ini file. On failure the catch fills STATUS and LAST_ERROR instead of rethrowing.
            try
            {
                Utility.log("Listing of the mailboxes called");


                // Unlike Test, the cloud branch opens no PowerShell runspace. Only the on-premises
                // branch connects and gathers database and server details through
                // ExchangeOnPremisesFunctions.
                if (isExchange365.ToUpper() == "YES")
                {
                    varglobal.ini.IniWriteValue("SERVER", "IsOutlook365", "Yes");
                    varglobal.ini.IniWriteValue("SERVER", "Region", region);
                }
                else
                {
                    // CONNECT TO POWERSHELL
                    Utility.log("Connecting to Powershell");

                    varglobal.remoteRunspace = PowershellFunctions.ConnectToPS(username, password, servername, domain, isExchange365, region);
                    varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.Now.ToString("yyyyMMddHHmmss"));
                    if (varglobal.remoteRunspace == null)
                    {
                        Utility.log("Connection to Powershell failed");
                        throw new Exception("Connection to Powershell failed");
                    }
                    Utility.log("Connection to Powershell completed with success");

                    Utility.log("Gathering information about the Exchange server databases");

                    // Database details are gathered first, then server details. If either throws,
                    // the server name and domain are never written and the catch handles the
                    // error.
                    ExchangeOnPremisesFunctions.GetMailboxDatabase(varglobal.remoteRunspace, servername);

                    Utility.log("Gathering information about the Exchange server");

                    ExchangeOnPremisesFunctions.GetExchangeServer(varglobal.remoteRunspace, servername);
                    varglobal.ini.IniWriteValue("SERVER", "IsOutlook365", "No");
                    varglobal.ini.IniWriteValue("SERVER", "Name", servername);
                    varglobal.ini.IniWriteValue("SERVER", "Domain", domain);
                }

                // Passing TimeZoneInfo.Utc makes the service send and read date-time values in UTC
                // rather than the machine's local zone.
                ExchangeService dservice = new ExchangeService(ExchangeVersion.V2015_10_05,TimeZoneInfo.Utc);

                // set the url
                string url =  Utility.GetServiceUrl(isExchange365, servername, domain);
                dservice.Url = new Uri(url);

                dservice.Credentials = new WebCredentials(username, password);

                // With useTracing set, request and response XML goes to a file named tracingLog
                // plus "-tracing.xml". TraceEnabled is also set only inside this branch, so
                // without the flag nothing is traced.
                if (useTracing == true)
                {
                    dservice.TraceListener = new EWSTraceListener(tracingLog + "-tracing.xml");

                    dservice.TraceFlags = TraceFlags.EwsRequest | TraceFlags.EwsResponse;

                dservice.TraceEnabled = true;

                }


                System.Net.ServicePointManager.ServerCertificateValidationCallback =
                        delegate (Object obj, System.Security.Cryptography.X509Certificates.X509Certificate X509certificate, System.Security.Cryptography.X509Certificates.X509Chain chain,
                               System.Net.Security.SslPolicyErrors errors)
                        {
                            return errors == System.Net.Security.SslPolicyErrors.None;
                        };


                Utility.log("Getting Searchable Mailboxes");

                // A null search filter asks for every searchable mailbox, and true expands group
                // membership. Mailboxes reached through groups are therefore included and can
                // appear more than once, which the GroupBy below handles.
                GetSearchableMailboxesResponse response = dservice.GetSearchableMailboxes(null, true);

                Utility.log("Getting Searchable Mailboxes DONE");

                int counter = 0;

                string mboxes = "";
                if (response.SearchableMailboxes.Count() > 0)
                {
                    // GroupBy on Guid followed by First keeps the first entry seen for each
                    // mailbox. Two entries with the same Guid, such as one listed directly and one
                    // reached through an expanded group, give a single pass of the loop.
                    foreach (SearchableMailbox sm in response.SearchableMailboxes.ToList().GroupBy(mbox => mbox.Guid).Select(g => g.First()).ToList())
                    {

                        // Each address is resolved against the directory only. An entry that
                        // resolves to nothing, or whose first match is not MailboxType.Mailbox
                        // (for example a group or a contact), is left out of the list.
                        NameResolutionCollection res =  dservice.ResolveName(sm.SmtpAddress, ResolveNameSearchLocation.DirectoryOnly, true);
                        if (res.Count > 0)
                        {
                            if (res[0].Mailbox.MailboxType == MailboxType.Mailbox)
                            {

                                // counter advances only for kept mailboxes, so the logged indices
                                // run 0, 1, 2 with no gaps even when entries are skipped.
                                Utility.log("MAIL[" + counter + "]=" + sm.SmtpAddress + "|" + sm.Guid.ToString());
                                mboxes += sm.SmtpAddress + ",";
                                counter++;
                            }
                        }

                     
                    }
                }
                else
                {
                    Utility.log("No mailboxes found.");
                }


                // Keeping A and then B builds "A,B,", and TrimEnd turns it into "A,B". With none
                // kept, an empty string is written. Backup splits its mailbox argument on commas,
                // which matches this format.
                varglobal.ini.IniWriteValue("LIST", "MailBoxes", mboxes.TrimEnd(new char[] { ',' }));


                varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.Now.ToString("yyyyMMddHHmmss"));

                //retrieve the server build version
                ExchangeServerInfo serverinfo = dservice.ServerInfo;

                // ServerInfo reflects the version reported in EWS responses, so it is read only
                // after GetSearchableMailboxes has returned. Each build and version number is
                // written as a separate decimal string.
                varglobal.ini.IniWriteValue("SERVER", "MajorBuildNumber", serverinfo.MajorBuildNumber.ToString());
                varglobal.ini.IniWriteValue("SERVER", "MinorBuildNumber", serverinfo.MinorBuildNumber.ToString());
                varglobal.ini.IniWriteValue("SERVER", "MajorVersion", serverinfo.MajorVersion.ToString());
                varglobal.ini.IniWriteValue("SERVER", "MinorVersion", serverinfo.MinorVersion.ToString());
                varglobal.ini.IniWriteValue("SERVER", "Version", serverinfo.VersionString);

                varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.Now.ToString("yyyyMMddHHmmss"));

                // Unlike Test, List writes the final status and result into the ini STATUS section
                // as well as into varglobal.
                varglobal.ini.IniWriteValue("STATUS", "Status", "F");
                varglobal.ini.IniWriteValue("STATUS", "Result", "O");

                varglobal.Risultato = "O";
                varglobal.status = "F";

            }
            catch (Exception ex)
            {

                // The runspace is disposed here only if the on-premises branch opened one. The
                // cloud branch leaves whatever value remoteRunspace already held.
                if (varglobal.remoteRunspace != null)
                {
                    varglobal.remoteRunspace.Dispose();
                }
                varglobal.ErrorID = ex.StackTrace;
                varglobal.Error = ex.Message;

                Utility.log(varglobal.ErrorID + ": " + Regex.Replace(varglobal.Error, @"\r\n?|\n", " "));

                varglobal.status = "F";
                varglobal.Risultato = "E";

                varglobal.ini.IniWriteValue("STATUS", "Status", "F");
                varglobal.ini.IniWriteValue("STATUS", "Result", "E");
                // An HResult of zero is written as an empty value. Any other HResult is written as
                // a signed decimal, so codes with the high bit set appear negative.
                varglobal.ini.IniWriteValue("LAST_ERROR", "HRESULT", ex.HResult == 0 ? "" : ex.HResult.ToString());
                varglobal.ini.IniWriteValue("LAST_ERROR", "DATE", DateTime.Now.ToString("yyyyMMddHHmmss"));
                varglobal.ini.IniWriteValue("LAST_ERROR", "MESSAGE", ex.Message);
                varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.Now.ToString("yyyyMMddHHmmss"));

            }

        }
        /////////////////////////////////////////////////////////////////////////////////////
        //  BACKUP - BACKUP - BACKUP - BACKUP - BACKUP - BACKUP - BACKUP - BACKUP - BACKUP  //
        /////////////////////////////////////////////////////////////////////////////////////
        internal static void Backup(string username, string password, string servername, string domain, string isExchange365, string region, string mailboxToBackup, string destpath,bool useTracing, string tracingLog)
        {
            // Backs up each mailbox named in mailboxToBackup into destpath/<resolved address>. Any
            // exception from setup or from the folder walk ends in this method's catch. That
            // includes the generic exception FolderFilesBKP throws after a task failure, so the
            // mailboxes not yet reached are not attempted.
            try
            {

                Utility.log("Backup of the mailboxes called");
                // processed_items is zeroed here and again for each folder with items in
                // FolderFilesBKP.
                varglobal.processed_items = 0;
                varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.Now.ToString("yyyyMMddHHmmss"));


                if (isExchange365.ToUpper() == "YES")
                {
                    varglobal.ini.IniWriteValue("SERVER", "IsOutlook365", "Yes");
                    varglobal.ini.IniWriteValue("SERVER", "Region", region);

                }
                // This first service is created once and reused for every mailbox; its
                // impersonation and anchor header are switched per mailbox below. service2 and
                // service3 are rebuilt for each mailbox.
                varglobal.service = new ExchangeService(ExchangeVersion.V2015_10_05,TimeZoneInfo.Utc);

                string url = Utility.GetServiceUrl(isExchange365, servername, domain);

                varglobal.service.Url = new Uri(url);
                varglobal.service.Credentials = new WebCredentials(username, password);


                if (useTracing == true)
                {
                    // Each service writes its own trace file with suffix 1, 2 or 3, which matches
                    // the task number that uses that service in FolderFilesBKP.
                    varglobal.service.TraceListener = new EWSTraceListener(tracingLog+ "-BkpTracing1.xml");

                    varglobal.service.TraceFlags = TraceFlags.EwsRequest | TraceFlags.EwsResponse;

                    varglobal.service.TraceEnablePrettyPrinting = true;

                    varglobal.service.TraceEnabled = true;

                }

                System.Net.ServicePointManager.ServerCertificateValidationCallback =
                        delegate (Object obj, System.Security.Cryptography.X509Certificates.X509Certificate X509certificate, System.Security.Cryptography.X509Certificates.X509Chain chain,
                               System.Net.Security.SslPolicyErrors errors)
                        {
                            return errors == System.Net.Security.SslPolicyErrors.None;
                        };
                // The user agent string and a fresh GUID request id tag this service's requests.
                // ReturnClientRequestId asks the server to echo the id in its responses, and the
                // T1, T2 and T3 suffixes tell the three services apart.
                varglobal.service.UserAgent = "IxlebexBackupT1";
                varglobal.service.ClientRequestId = Guid.NewGuid().ToString();
                varglobal.service.ReturnClientRequestId = true;




                // Splitting on ',' keeps spaces and empty entries, so "A, B" yields " B" and a
                // trailing comma yields an empty name. Every entry is still passed to ResolveName,
                // and one that resolves to nothing is logged and skipped.
                var splitted_mbxes = mailboxToBackup.Split(new char[] { ',' }).ToList();

                foreach (string mailbox in splitted_mbxes)
                {

                    Utility.log("Given mailbox name: " + mailbox);
                    string currMailbox = mailbox;

                    FolderId mboxRoot = new FolderId(WellKnownFolderName.MsgFolderRoot);

                    bool resolved = false;
                    // Only the first match is used. Its address replaces the given name for the
                    // directory path, the ini keys and impersonation, so all of these carry the
                    // resolved SMTP address rather than the input text.
                    NameResolutionCollection resolveNames = varglobal.service.ResolveName(mailbox, ResolveNameSearchLocation.DirectoryOnly, true);
                    if(resolveNames.Count > 0)
                    {
                        resolved = true;
                        currMailbox = resolveNames[0].Mailbox.Address;

                        Utility.log("Mailbox name resolved to: " + currMailbox);

                        mboxRoot = new FolderId(WellKnownFolderName.MsgFolderRoot, new Mailbox(resolveNames[0].Mailbox.Address));
                    }
                    else
                    {

                        Utility.log("Mailbox " + currMailbox + " not found");

                        continue;
                    }
                   

                    Utility.log("Now will backup mailbox: " + currMailbox);

                   // reset values

                    varglobal.total_items = 0;
                    // The three per-task size counters and total_items are zeroed before each
                    // mailbox. After the walk they are summed or copied into MAILBOX_SIZES and
                    // TOTAL_ITEMS under the mailbox's key.
                    varglobal.T1_current_mailbox_size = 0;
                    varglobal.T2_current_mailbox_size = 0;
                    varglobal.T3_current_mailbox_size = 0;


                    //Check if the user clicked on the ABORT button
                    if (varglobal.ini.IniReadValue("STATUS", "action","") == "AB")
                    {
                        // The abort flag "AB" is read only once per mailbox, before any work on it
                        // starts, so a request made during a mailbox takes effect when the next
                        // one begins. Result "A" is written to varglobal and the ini, and the
                        // return skips the success writes after the loop.
                        varglobal.Risultato = "A";
                        varglobal.status = "F";
                        Utility.log("Abort was called by the user. Now will exit from the backup function.");

                       
                        varglobal.ini.IniWriteValue("STATUS", "Result", "A");
                        varglobal.ini.IniWriteValue("STATUS", "Status", "F");

                        return;
                    }

                    varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.Now.ToString("yyyyMMddHHmmss"));

                    // X-AnchorMailbox is set to the impersonated address so requests are routed to
                    // that mailbox. HttpHeaders is a dictionary whose Add fails on an existing
                    // key; the header is added for the first mailbox and overwritten for later
                    // ones, because this service is reused.
                    varglobal.service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, currMailbox);
                    if (varglobal.service.HttpHeaders.ContainsKey("X-AnchorMailbox") == false)
                    {
                        varglobal.service.HttpHeaders.Add("X-AnchorMailbox", currMailbox);
                    }
                    else
                    {
                        varglobal.service.HttpHeaders["X-AnchorMailbox"] = currMailbox;
                    }

                    // The session object is stored in shared varglobal state and is built from the
                    // credentials, the URL and the resolved address of the mailbox being
                    // processed.
                    varglobal.currentDorletiasession = new DorletiaSession(username, password, url, currMailbox);

                    // service2 is built only when numthreads is above 1, and service3 only when it
                    // is above 2. Each gets the current mailbox's impersonation, anchor header,
                    // trace file, user agent and request id. Otherwise the fields keep whatever
                    // they held before.
                    if (varglobal.numthreads > 1)
                    {

                        varglobal.service2 = new ExchangeService(ExchangeVersion.V2015_10_05, TimeZoneInfo.Utc);

                        varglobal.service2.Url = new Uri(url);

                        varglobal.service2.Credentials = new WebCredentials(username, password);

                        if (useTracing == true)
                        {
                            varglobal.service2.TraceListener = new EWSTraceListener(tracingLog + "-BkpTracing2.xml");

                            varglobal.service2.TraceFlags = TraceFlags.EwsRequest | TraceFlags.EwsResponse;

                            varglobal.service2.TraceEnablePrettyPrinting = true;

                            varglobal.service2.TraceEnabled = true;
                        }

                        varglobal.service2.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, currMailbox);
                        if (varglobal.service2.HttpHeaders.ContainsKey("X-AnchorMailbox") == false)
                        {
                            varglobal.service2.HttpHeaders.Add("X-AnchorMailbox", currMailbox);
                        }
                        else
                        {
                            varglobal.service2.HttpHeaders["X-AnchorMailbox"] = currMailbox;
                        }


                        varglobal.service2.UserAgent = "IxlebexBackupT2";
                        varglobal.service2.ClientRequestId = Guid.NewGuid().ToString();
                        varglobal.service2.ReturnClientRequestId = true;

                    }
                    if (varglobal.numthreads > 2)
                    {
                        varglobal.service3 = new ExchangeService(ExchangeVersion.V2015_10_05, TimeZoneInfo.Utc);

                        varglobal.service3.Url = new Uri(url);

                        varglobal.service3.Credentials = new WebCredentials(username, password);

                        if (useTracing == true)
                        {
                            varglobal.service3.TraceListener = new EWSTraceListener(tracingLog + "-BkpTracing3.xml");

                            varglobal.service3.TraceFlags = TraceFlags.EwsRequest | TraceFlags.EwsResponse;

                        varglobal.service3.TraceEnabled = true;
                            varglobal.service3.TraceEnablePrettyPrinting = true;

                        }

                        varglobal.service3.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, currMailbox);
                        if (varglobal.service3.HttpHeaders.ContainsKey("X-AnchorMailbox") == false)
                        {
                            varglobal.service3.HttpHeaders.Add("X-AnchorMailbox", currMailbox);
                        }
                        else
                        {
                            varglobal.service3.HttpHeaders["X-AnchorMailbox"] = currMailbox;
                        }
                        varglobal.service3.UserAgent = "IxlebexBackupT3";
                        varglobal.service3.ClientRequestId = Guid.NewGuid().ToString();
                        varglobal.service3.ReturnClientRequestId = true;
                    }


                    // The walk starts at the message folder root of the resolved mailbox. Passing
                    // the mailbox in the FolderId targets it explicitly, in addition to
                    // impersonation.
                    FolderId baseFolder = resolved ? mboxRoot : new FolderId(WellKnownFolderName.MsgFolderRoot);

                    //Start a recursive function to get and save all items of the mailbox

                    varglobal.total_email_items = 0;
                    // The mailbox's PROCESSED_EMAIL_ITEMS entry starts at 0. FolderFilesBKP
                    // rewrites it from total_email_items after each folder that has items.
                    varglobal.ini.IniWriteValue("PROCESSED_EMAIL_ITEMS", currMailbox, varglobal.total_email_items.ToString("d"));

                    // For example, destpath "out" and address A give "out" followed by the
                    // platform separator and A. The folder directories nest beneath that path.
                    string path = destpath + Path.DirectorySeparatorChar + currMailbox;


                    // create_empty_folders is passed as true, so even folders with no items and no
                    // subfolders get a directory and an .ini file.
                    FolderFilesBKP(varglobal.service, varglobal.service2, varglobal.service3, baseFolder, path, currMailbox, true);

                    // The three task counters are added because each task adds only to its own
                    // counter during the walk.
                    long mailbox_size = varglobal.T1_current_mailbox_size + varglobal.T2_current_mailbox_size + varglobal.T3_current_mailbox_size;
                    varglobal.ini.IniWriteValue("MAILBOX_SIZES", currMailbox, mailbox_size.ToString("d"));

                    varglobal.ini.IniWriteValue("TOTAL_ITEMS", currMailbox, varglobal.total_items.ToString("d"));

                }
                if (varglobal.Risultato == "A") return;

                Utility.log("Backup completed successfully.");
                varglobal.ini.IniWriteValue("STATUS", "Status", "F");
                varglobal.ini.IniWriteValue("STATUS", "Result", "O");
                varglobal.Risultato = "O";
                varglobal.status = "F";

            }

            catch (Exception ex)
            {
                varglobal.Error = ex.Message;
                varglobal.status = "F";
                varglobal.Risultato = "E";

                Utility.log(ex.Message);
                Utility.log(ex.StackTrace);
                Utility.log(ex.Source);
                varglobal.ini.IniWriteValue("STATUS", "Status", "F");
                varglobal.ini.IniWriteValue("STATUS", "Result", "E");
                varglobal.ini.IniWriteValue("LAST_ERROR", "HRESULT", ex.HResult == 0 ? "" : ex.HResult.ToString());
                varglobal.ini.IniWriteValue("LAST_ERROR", "DATE", DateTime.Now.ToString("yyyyMMddHHmmss"));
                varglobal.ini.IniWriteValue("LAST_ERROR", "MESSAGE", ex.Message);
                varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.Now.ToString("yyyyMMddHHmmss"));

            }




        }
        /////////////////////////////////////////////////////////////////////////////////////
        // BACKUP FUNCTION - BACKUP FUNCTION - BACKUP FUNCTION - BACKUP FUNCTION          //
        /////////////////////////////////////////////////////////////////////////////////////

        internal static void FolderFilesBKP(ExchangeService service, ExchangeService service2, ExchangeService service3, FolderId folder_id, string path, string MboxName, bool create_empty_folders)
        {
            // Handles one level of folders under folder_id, then recurses into each folder using
            // that folder's directory as the new path, so recursion depth follows the mailbox's
            // folder depth. Every FolderFilesBKP frame shares the three services and the varglobal
            // counters passed down from Backup.
            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.Now.ToString("yyyyMMddHHmmss"));
            // FindFolders returns at most 100 folders per call, and the offset is set to the
            // number already collected. For 230 child folders this makes three calls, at offsets
            // 0, 100 and 200. Only direct children come back, which is why the method recurses.
            FolderView fView = new FolderView(100);
            fView.PropertySet = new PropertySet(BasePropertySet.FirstClassProperties);
            FindFoldersResults findFolderResults = service.FindFolders(folder_id, fView);
            List<Folder> folders = findFolderResults.ToList();
            while (findFolderResults.MoreAvailable)
            {
                fView.Offset = folders.Count;
                findFolderResults = service.FindFolders(folder_id, fView);
                folders.AddRange(findFolderResults);
            }
         
            // The mailbox name is rewritten on every call, including the recursive ones, so the
            // PROGRESS section always names the mailbox being walked.
            varglobal.ini.IniWriteValue("PROGRESS", "current_mailbox", MboxName);

            foreach (Folder f in folders)
            {
             

                Utility.log("Mailbox: " + MboxName + " - Searching inside folder: " + f.DisplayName);

                varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.Now.ToString("yyyyMMddHHmmss"));
                // ChildFolderCount and TotalCount come with the FirstClassProperties requested
                // above. They decide which of the three branches below runs.
                int num_subfolders = f.ChildFolderCount;
                int f_totalcount = f.TotalCount;

                // curr_f_name starts as the sanitized display name and is replaced for well-known
                // folders below. It names the .ini file and the item branch's directory, while
                // folder_path and inner_path use the sanitized display name.
                string curr_f_name = Utility.RemoveSpecialCharacters(f.DisplayName);


                varglobal.folder_progress = 0;
                varglobal.ini.IniWriteValue("PROGRESS", "progress",varglobal.folder_progress.ToString("d"));

                varglobal.ini.IniWriteValue("PROGRESS", "current_folder", curr_f_name);
                varglobal.ini.IniWriteValue("PROGRESS", "total_items", f_totalcount.ToString("d"));

                string folder_path = path + Path.DirectorySeparatorChar + Utility.RemoveSpecialCharacters(f.DisplayName);

                Utility.log("Items will be saved inside " + folder_path);
                // WellKnownFolderName has a value only for folders the service reports as
                // well-known; those take the name from Utility.GetExchangeFolderName instead.
                if (f.WellKnownFolderName != null)
                {
                    curr_f_name = Utility.GetExchangeFolderName(f.WellKnownFolderName.Value);

                }

                // Three branches. No items and no subfolders gives a directory and .ini only when
                // create_empty_folders is set. No items but some subfolders gives a directory, an
                // .ini and a recursive call. Any items are saved first, then the folder is
                // recursed into.
                if (f_totalcount == 0 && num_subfolders == 0)
                {
                    Utility.log("No Items and Folders found.");
                    if (create_empty_folders == true)
                    {
                        //Folder exists but it is empty. Create it anyway

                        Directory.CreateDirectory(folder_path);

                        // The .ini records the folder's name, unique id, item count and child
                        // count. FolderFilesIMPORT later opens the .ini in each directory that has
                        // the directory's own name.
                        IniFile curr_f_ini = new IniFile(folder_path + Path.DirectorySeparatorChar + curr_f_name + ".ini");

           
                        curr_f_ini.IniWriteValue("FOLDER", "Name", curr_f_name);
                        curr_f_ini.IniWriteValue("FOLDER", "Id", f.Id.UniqueId);
                        curr_f_ini.IniWriteValue("FOLDER", "ItemCount", f_totalcount.ToString("d"));
                        curr_f_ini.IniWriteValue("FOLDER", "ChildFolderCount", num_subfolders.ToString("d"));
                    }
                }
                else if (f_totalcount == 0 && num_subfolders != 0)
                {
                    //folder empty but with subfolders. call FolderFilesBKP inside subfolders

                    string inner_path = path + Path.DirectorySeparatorChar + Utility.RemoveSpecialCharacters(f.DisplayName);

                    // CreateDirectory does nothing when the directory already exists, so a second
                    // folder that sanitizes to the same name shares the directory.
                    Directory.CreateDirectory(inner_path);

                    IniFile curr_f_ini = new IniFile(inner_path + Path.DirectorySeparatorChar + curr_f_name + ".ini");
                    curr_f_ini.IniWriteValue("FOLDER", "Name", curr_f_name);
                    curr_f_ini.IniWriteValue("FOLDER", "Id", f.Id.UniqueId);
                    curr_f_ini.IniWriteValue("FOLDER", "ItemCount", f_totalcount.ToString("d"));
                    curr_f_ini.IniWriteValue("FOLDER", "ChildFolderCount", num_subfolders.ToString("d"));
                    varglobal.ini.IniWriteValue("PROGRESS", "total_items", f_totalcount.ToString("d"));

                    // The recursion passes inner_path, so the subfolders' directories nest under
                    // this one.
                    FolderFilesBKP(service, service2, service3, f.Id, inner_path, MboxName, create_empty_folders);
                }
                else if (f_totalcount != 0)
                {
                    // processed_items is reset for each folder that has items, so the PROGRESS
                    // processed_items value counts within the current folder only.
                    varglobal.processed_items = 0;
                    varglobal.ini.IniWriteValue("PROGRESS", "processed_items", varglobal.processed_items.ToString("d"));
                    string curr_path = path + Path.DirectorySeparatorChar + curr_f_name;

                    Directory.CreateDirectory(curr_path);



                    IniFile curr_f_ini = new IniFile(curr_path + Path.DirectorySeparatorChar + curr_f_name + ".ini");
                    curr_f_ini.IniWriteValue("FOLDER", "Name", curr_f_name);
                    curr_f_ini.IniWriteValue("FOLDER", "Id", f.Id.UniqueId);
                    curr_f_ini.IniWriteValue("FOLDER", "ItemCount", f_totalcount.ToString("d"));
                    curr_f_ini.IniWriteValue("FOLDER", "ChildFolderCount", num_subfolders.ToString("d"));



                    bool blnMoreItems = true;

                    int buffer = 100;

                    // TryParse sets buffer to 0 when buffersize does not parse, so 100 is assigned
                    // again after a failed parse.
                    if (!int.TryParse(varglobal.buffersize, out buffer)) buffer = 100;

                    // The page size is buffer times numthreads, so each task's share is about one
                    // buffer. For example, buffersize "50" with 3 threads gives 150 items per
                    // FindItems call.
                    ItemView iv = new ItemView(buffer * varglobal.numthreads);
                    iv.Offset = 0;

                    // The find returns only item ids. The MIME content, subject and size in pSet
                    // below go to each TaskLoad call for the items in its share.
                    iv.PropertySet = new PropertySet(BasePropertySet.IdOnly);

                    iv.PropertySet.RequestedBodyType = BodyType.HTML;





                    // The per-task processed counters are zeroed for each folder. All tasks share
                    // the same curr_f_ini and varglobal fields.
                    varglobal.processed_itemsT1 = 0;
                    varglobal.processed_itemsT2 = 0;
                    varglobal.processed_itemsT3 = 0;

                    PropertySet pSet = new PropertySet(ItemSchema.MimeContent,ItemSchema.Subject, ItemSchema.Size);

                    while (blnMoreItems)
                    {
                        // Paging always uses the first service, whatever the thread count; the
                        // other services are used only inside the tasks.
                        FindItemsResults<Item> result = service.FindItems(f.Id, iv);

                        if (result.Items.Count != 0)
                        {

                            // The page is split into numthreads sublists, and the non-empty ones
                            // are counted. The switch below then starts that many tasks on
                            // sublists 0 to n-1, with task k using service k.
                            var findSplitList = Utility.Partition(result.Items.ToList(), varglobal.numthreads);

                            int actualThreadsToCall = 0;
                            foreach (var item in findSplitList)
                            {
                                if (item.Count > 0)
                                {
                                    actualThreadsToCall++;
                                }
                            }

                            // A count outside 1 to 3 matches no case and starts no task for this
                            // page. Case 2 needs service2 and case 3 needs service3, which Backup
                            // builds only when numthreads is above 1 and above 2.
                            switch (actualThreadsToCall)
                            {
                                case 1:

                                    // Each task receives its number, its service, the shared
                                    // property set, its sublist by reference, the destination
                                    // directory, the folder's .ini and the folder's total item
                                    // count.
                                    Task<bool>[] tasksT1 =
                                    {
                                           Task<bool>.Factory.StartNew(() => SaveItemThread.TaskLoad(1,service, pSet,ref findSplitList[0], curr_path,curr_f_ini, f_totalcount)),

                                       };
                         

                                    try
                                    {
                                        // WaitAll blocks until every task ends. If any task threw,
                                        // WaitAll then raises one AggregateException that holds
                                        // all of their exceptions.
                                        Task.WaitAll(tasksT1);

                                    }
                                    catch (AggregateException ae)
                                    {
                                        // Result "E" is written at once, so readers of the ini see
                                        // the failure before the exception reaches Backup's catch.
                                        varglobal.ini.IniWriteValue("STATUS", "Status", "F");
                                        varglobal.ini.IniWriteValue("STATUS", "Result", "E");
                                        varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.Now.ToString("yyyyMMddHHmmss"));
                                        int i = 0;

                                        // InnerException is the first entry of InnerExceptions, so
                                        // it is logged with the "EXC-" prefix and again as index
                                        // 0. LAST_THREAD_ERROR is overwritten for each exception
                                        // and ends up holding the last one.
                                        if (ae.InnerException != null)
                                        {
                                            varglobal.Error = ae.InnerException.Message;
                                            Utility.log("EXC-" + ae.InnerException.Message);
                                            Utility.log("EXC-" + ae.InnerException.StackTrace);
                                            Utility.log("EXC-" + ae.InnerException.Source);
                                            varglobal.ini.IniWriteValue("LAST_THREAD_ERROR", "HRESULT", ae.InnerException.HResult == 0 ? "" : ae.InnerException.HResult.ToString());

                                            varglobal.ini.IniWriteValue("LAST_THREAD_ERROR", "DATE", DateTime.Now.ToString("yyyyMMddHHmmss"));
                                            varglobal.ini.IniWriteValue("LAST_THREAD_ERROR", "MESSAGE", ae.InnerException.Message);
                                            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.Now.ToString("yyyyMMddHHmmss"));
                                        }

                                        foreach (Exception e in ae.InnerExceptions)
                                        {

                                            varglobal.Error = e.Message;
                                            Utility.log(i + "-" + e.Message);
                                            Utility.log(i + "-" + e.StackTrace);
                                            Utility.log(i + "-" + e.Source);
                                            varglobal.ini.IniWriteValue("LAST_THREAD_ERROR", "HRESULT", e.HResult == 0? "" : e.HResult.ToString());
                                            varglobal.ini.IniWriteValue("LAST_THREAD_ERROR", "DATE", DateTime.Now.ToString("yyyyMMddHHmmss"));
                                            varglobal.ini.IniWriteValue("LAST_THREAD_ERROR", "MESSAGE", e.Message);
                                            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.Now.ToString("yyyyMMddHHmmss"));
                                            i++;

                                        }

                                        // The new generic exception drops the inner details, which
                                        // are already logged. It unwinds through every recursive
                                        // FolderFilesBKP frame to Backup's catch, which ends the
                                        // whole backup.
                                        throw new Exception("One or more errors occured. Please check logs");


                                    }
                                    break;

                                case 2:
                                    // Same as case 1, but thread 2 takes sublist 1 on service2;
                                    // the error handling is repeated unchanged.
                                    Task<bool>[] tasksT2 =
                                    {
                                           Task<bool>.Factory.StartNew(() => SaveItemThread.TaskLoad(1,service, pSet, ref findSplitList[0], curr_path,curr_f_ini, f_totalcount)),
                                           Task<bool>.Factory.StartNew(() => SaveItemThread.TaskLoad(2,service2, pSet,ref findSplitList[1], curr_path,curr_f_ini, f_totalcount))
                                       };

                                    try
                                    {
                                        Task.WaitAll(tasksT2);

                                    }
                                    catch (AggregateException ae)
                                    {
                                        varglobal.ini.IniWriteValue("STATUS", "Status", "F");
                                        varglobal.ini.IniWriteValue("STATUS", "Result", "E");
                                        varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.Now.ToString("yyyyMMddHHmmss"));
                                        int i = 0;

                                        if (ae.InnerException != null)
                                        {
                                            varglobal.Error = ae.InnerException.Message;
                                            Utility.log("EXC-" + ae.InnerException.Message);
                                            Utility.log("EXC-" + ae.InnerException.StackTrace);
                                            Utility.log("EXC-" + ae.InnerException.Source);
                                            varglobal.ini.IniWriteValue("LAST_THREAD_ERROR", "HRESULT", ae.InnerException.HResult == 0 ? "" : ae.InnerException.HResult.ToString());

                                            varglobal.ini.IniWriteValue("LAST_THREAD_ERROR", "DATE", DateTime.Now.ToString("yyyyMMddHHmmss"));
                                            varglobal.ini.IniWriteValue("LAST_THREAD_ERROR", "MESSAGE", ae.InnerException.Message);
                                            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.Now.ToString("yyyyMMddHHmmss"));
                                        }

                                        foreach (Exception e in ae.InnerExceptions)
                                        {

                                            varglobal.Error = e.Message;
                                            Utility.log(i + "-" + e.Message);
                                            Utility.log(i + "-" + e.StackTrace);
                                            Utility.log(i + "-" + e.Source);
                                            varglobal.ini.IniWriteValue("LAST_THREAD_ERROR", "HRESULT",  e.HResult == 0 ? "" : e.HResult.ToString());
                                            varglobal.ini.IniWriteValue("LAST_THREAD_ERROR", "DATE", DateTime.Now.ToString("yyyyMMddHHmmss"));
                                            varglobal.ini.IniWriteValue("LAST_THREAD_ERROR", "MESSAGE", e.Message);
                                            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.Now.ToString("yyyyMMddHHmmss"));
                                            i++;

                                        }

                                        throw new Exception("One or more errors occured. Please check logs");


                                    }

                                    break;

                                case 3:

                                    // Three tasks run on the three services in parallel, and the
                                    // error handling matches the cases above.
                                    Task<bool>[] tasksT3 =
                                        {
                                           Task<bool>.Factory.StartNew(() => SaveItemThread.TaskLoad(1,service, pSet, ref findSplitList[0], curr_path,curr_f_ini, f_totalcount)),
                                           Task<bool>.Factory.StartNew(() => SaveItemThread.TaskLoad(2,service2, pSet, ref findSplitList[1], curr_path,curr_f_ini, f_totalcount)),
                                           Task<bool>.Factory.StartNew(() => SaveItemThread.TaskLoad(3,service3,pSet, ref findSplitList[2], curr_path,curr_f_ini, f_totalcount))
                                       };

                         

                                    try
                                    {
                                        Task.WaitAll(tasksT3);

                                    }
                                    catch (AggregateException ae)
                                    {
                                        varglobal.ini.IniWriteValue("STATUS", "Status", "F");
                                        varglobal.ini.IniWriteValue("STATUS", "Result", "E");
                                        varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.Now.ToString("yyyyMMddHHmmss"));
                                        int i = 0;

                                        if (ae.InnerException != null)
                                        {
                                            varglobal.Error = ae.InnerException.Message;
                                            Utility.log("EXC-" + ae.InnerException.Message);
                                            Utility.log("EXC-" + ae.InnerException.StackTrace);
                                            Utility.log("EXC-" + ae.InnerException.Source);
                                            varglobal.ini.IniWriteValue("LAST_THREAD_ERROR", "HRESULT", ae.InnerException.HResult == 0 ? "" : ae.InnerException.HResult.ToString());

                                            varglobal.ini.IniWriteValue("LAST_THREAD_ERROR", "DATE", DateTime.Now.ToString("yyyyMMddHHmmss"));
                                            varglobal.ini.IniWriteValue("LAST_THREAD_ERROR", "MESSAGE", ae.InnerException.Message);
                                            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.Now.ToString("yyyyMMddHHmmss"));
                                        }

                                        foreach (Exception e in ae.InnerExceptions)
                                        {

                                            varglobal.Error = e.Message;
                                            Utility.log(i + "-" + e.Message);
                                            Utility.log(i + "-" + e.StackTrace);
                                            Utility.log(i + "-" + e.Source);
                                            varglobal.ini.IniWriteValue("LAST_THREAD_ERROR", "HRESULT", e.HResult == 0 ? "" : e.HResult.ToString());
                                            varglobal.ini.IniWriteValue("LAST_THREAD_ERROR", "DATE", DateTime.Now.ToString("yyyyMMddHHmmss"));
                                            varglobal.ini.IniWriteValue("LAST_THREAD_ERROR", "MESSAGE", e.Message);
                                            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.Now.ToString("yyyyMMddHHmmss"));
                                            i++;

                                        }

                                        throw new Exception("One or more errors occured. Please check logs");


                                    }





                                    break;



                            }


                        }
                        // MoreAvailable is followed even when a page came back empty. The offset
                        // grows by the same page size, so a 150-item page reads offsets 0, 150,
                        // 300 and so on.
                        blnMoreItems = result.MoreAvailable;
                        if (blnMoreItems)
                            iv.Offset += buffer*varglobal.numthreads;

                    }

                    varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.Now.ToString("yyyyMMddHHmmss"));


                    // total_email_items is reset only per mailbox in Backup, so this writes the
                    // mailbox's running count after each folder with items.
                    varglobal.ini.IniWriteValue("PROCESSED_EMAIL_ITEMS", MboxName, varglobal.total_email_items.ToString("d"));


                    // The recursion starts only after this folder's items are saved, and uses
                    // curr_path so subfolder directories nest under the item directory.
                    FolderFilesBKP(service, service2, service3, f.Id, curr_path, MboxName, create_empty_folders);

                }
                varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.Now.ToString("yyyyMMddHHmmss"));
                // progress goes to 100 after each folder in the loop, whichever branch ran, and
                // back to 0 when the next folder starts.
                varglobal.folder_progress = 100;
                varglobal.ini.IniWriteValue("PROGRESS", "progress", varglobal.folder_progress.ToString("d"));

            }

        }

        /////////////////////////////////////////////////////////////////////////////////////
        // RESTORE - RESTORE - RESTORE - RESTORE - RESTORE - RESTORE - RESTORE - RESTORE   //
        /////////////////////////////////////////////////////////////////////////////////////
        //
        // Restore one single mailbox
        //

        internal static void SingleRestore(string username, string password, string servername, string domain, string isExchange365, string region, string mailboxToRestore, string sourceMailbox_path, string ow, string restoreFolderName)
        {
          
             // overwrite is true only when ow upper-cases to "YES". Nothing in this method catches
             // exceptions, so any failure, from a null ow to a refused request, goes straight to
             // the caller with no LAST_ERROR written.
             bool overwrite = false;
            if(ow.ToUpper() == "YES")
            {
                overwrite = true;
            }

            Utility.log("Restore of the mailboxes called");
            varglobal.processed_items = 0;
            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.Now.ToString("yyyyMMddHHmmss"));


            if (isExchange365.ToUpper() == "YES")
            {
                varglobal.ini.IniWriteValue("SERVER", "IsOutlook365", "Yes");
                varglobal.ini.IniWriteValue("SERVER", "Region", region);

            }
            // A single mailbox is restored, so impersonation and the anchor header are set once
            // and not switched again.
            varglobal.service = new ExchangeService(ExchangeVersion.V2015_10_05,TimeZoneInfo.Utc);

            string url = Utility.GetServiceUrl(isExchange365, servername, domain);
            varglobal.service.Url = new Uri(url);

            varglobal.service.Credentials = new WebCredentials(username, password);

            varglobal.service.TraceEnabled = true;

            System.Net.ServicePointManager.ServerCertificateValidationCallback =
                    delegate (Object obj, System.Security.Cryptography.X509Certificates.X509Certificate X509certificate, System.Security.Cryptography.X509Certificates.X509Chain chain,
                           System.Net.Security.SslPolicyErrors errors)
                    {
                        return errors == System.Net.Security.SslPolicyErrors.None;
                    };

            //Set the ExchangeService

           varglobal.service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, mailboxToRestore);

            // The header is added if missing and overwritten otherwise, because varglobal.service
            // may already carry one.
            if (varglobal.service.HttpHeaders.ContainsKey("X-AnchorMailbox") == false)
            {
                varglobal.service.HttpHeaders.Add("X-AnchorMailbox", mailboxToRestore);
            }
            else
            {
                varglobal.service.HttpHeaders["X-AnchorMailbox"] = mailboxToRestore;
            }
            
            // The string converts implicitly to a Mailbox, and the result is discarded. The call
            // sends a request as the impersonated mailbox, so refused impersonation or bad
            // credentials throw before any folder is created.
            varglobal.service.GetDelegates(mailboxToRestore, true);


            varglobal.service.UserAgent = "IxlebexBackupT1";
            varglobal.service.ClientRequestId = Guid.NewGuid().ToString();
            varglobal.service.ReturnClientRequestId = true;
            // backmailbox is reused for the GetDelegates calls on all three services, so each one
            // makes a request under impersonation before any import work.
            Mailbox backmailbox = new Mailbox(mailboxToRestore);

            //List the Emailbox Delegates

            varglobal.service.GetDelegates(backmailbox, true);

            //Create the starting folder inside the mailbox
           
                 Folder curr_root_restore = new Folder(varglobal.service);
                curr_root_restore.DisplayName = restoreFolderName;
                // Saving under MsgFolderRoot creates the folder at the top of the impersonated
                // mailbox. The Id it returns becomes the parent of the first level of restored
                // folders.
                curr_root_restore.Save(WellKnownFolderName.MsgFolderRoot);
                var curr_root_restore_Id = curr_root_restore.Id;

            
            Utility.log("Ixlebex will perform restore inside folder: " + restoreFolderName);

            varglobal.total_email_items = 0;
            varglobal.ini.IniWriteValue("PROCESSED_EMAIL_ITEMS", mailboxToRestore, varglobal.total_email_items.ToString("d"));

            // service2 and service3 are always built here, unlike in Backup, because
            // FolderFilesIMPORT always splits files into three lists and reads both fields from
            // varglobal. Unlike the first service, they are created without the UTC zone argument.
            varglobal.service2 = new ExchangeService(ExchangeVersion.V2015_10_05);

            varglobal.service2.Url = new Uri(url);

            varglobal.service2.Credentials = new WebCredentials(username, password);

            varglobal.service2.TraceEnabled = true;

            varglobal.service2.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, mailboxToRestore);

            if (varglobal.service2.HttpHeaders.ContainsKey("X-AnchorMailbox") == false)
            {
                varglobal.service2.HttpHeaders.Add("X-AnchorMailbox", mailboxToRestore);
            }
            else
            {
                varglobal.service2.HttpHeaders["X-AnchorMailbox"] = mailboxToRestore;
            }

            // Each extra service makes its own GetDelegates request, so a failure on either one
            // surfaces before the import starts.
            varglobal.service2.GetDelegates(backmailbox, true);
            varglobal.service2.UserAgent = "IxlebexBackupT2";
            varglobal.service2.ClientRequestId = Guid.NewGuid().ToString();
            varglobal.service2.ReturnClientRequestId = true;


            varglobal.service3 = new ExchangeService(ExchangeVersion.V2015_10_05);

            varglobal.service3.Url = new Uri(url);

            varglobal.service3.Credentials = new WebCredentials(username, password);

            varglobal.service3.TraceEnabled = true;

            varglobal.service3.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, mailboxToRestore);

            if (varglobal.service3.HttpHeaders.ContainsKey("X-AnchorMailbox") == false)
            {
                varglobal.service3.HttpHeaders.Add("X-AnchorMailbox", mailboxToRestore);
            }
            else
            {
                varglobal.service3.HttpHeaders["X-AnchorMailbox"] = mailboxToRestore;
            }

            varglobal.service3.GetDelegates(backmailbox, true);
            varglobal.service3.UserAgent = "IxlebexBackupT3";
            varglobal.service3.ClientRequestId = Guid.NewGuid().ToString();
            varglobal.service3.ReturnClientRequestId = true;


            //Start a recursive function to import all outlook items inside the mailbox



            FolderFilesIMPORT(varglobal.service, curr_root_restore_Id, sourceMailbox_path, mailboxToRestore, overwrite);
            // If Risultato already holds "A" after the import returns, the method stops before
            // writing status "F" and result "O".
            if (varglobal.Risultato == "A") return;



            // Only STATUS is written here. PROCESSED_EMAIL_ITEMS was updated during the walk,
            // keyed by the target mailbox.
            varglobal.ini.IniWriteValue("STATUS", "Status", "F");
            varglobal.ini.IniWriteValue("STATUS", "Result", "O");


            varglobal.Risultato = "O";
            varglobal.status = "F";
            Utility.log("Restore completed with success");

        }
        /////////
        /////////   Restore Mailboxes to a new unique folder (MultiRestore)
        /////////

        internal static void MultiRestore(string username, string password, string servername, string domain, string isExchange365, string region, string sourceMailbox_path, string ow, string restoreFolderName)
        {

            // Same as in SingleRestore, and as there, nothing in this method catches exceptions.
            bool overwrite = false;
            if (ow.ToUpper() == "YES")
            {
                overwrite = true;
            }

            Utility.log("Restore of the mailboxes called");
            varglobal.processed_items = 0;
            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.Now.ToString("yyyyMMddHHmmss"));


            if (isExchange365.ToUpper() == "YES")
            {
                varglobal.ini.IniWriteValue("SERVER", "IsOutlook365", "Yes");
                varglobal.ini.IniWriteValue("SERVER", "Region", region);

            }

            // Each immediate subdirectory name is taken as a mailbox SMTP address, which matches
            // Backup's destpath/<address> layout. Files placed directly in sourceMailbox_path are
            // ignored.
            List<string> dirs = new List<string>();

            foreach (string dir in Directory.GetDirectories(sourceMailbox_path))
            {
                dirs.Add(Path.GetFileName(dir));
            }

            // One service is reused for all mailboxes, with impersonation and the anchor header
            // switched each time, while service2 and service3 are rebuilt per mailbox. Unlike
            // SingleRestore, this first service is created without the UTC zone argument.
            varglobal.service = new ExchangeService(ExchangeVersion.V2015_10_05);

            string url = Utility.GetServiceUrl(isExchange365, servername, domain);
            varglobal.service.Url = new Uri(url);

            varglobal.service.Credentials = new WebCredentials(username, password);

            varglobal.service.TraceEnabled = true;

            System.Net.ServicePointManager.ServerCertificateValidationCallback =
                    delegate (Object obj, System.Security.Cryptography.X509Certificates.X509Certificate X509certificate, System.Security.Cryptography.X509Certificates.X509Chain chain,
                           System.Net.Security.SslPolicyErrors errors)
                    {
                        return errors == System.Net.Security.SslPolicyErrors.None;
                    };
            //Set the ExchangeService

            foreach (string mailbox in dirs)
            {

                Utility.log("Ixlebex will perform restore for email: " + mailbox);

                // Impersonation follows the directory name, so a name that is not a valid address
                // fails at the first request for that mailbox and stops the remaining mailboxes
                // too.
                varglobal.service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, mailbox);
                if (varglobal.service.HttpHeaders.ContainsKey("X-AnchorMailbox") == false)
                {
                    varglobal.service.HttpHeaders.Add("X-AnchorMailbox", mailbox);
                }
                else
                {
                    varglobal.service.HttpHeaders["X-AnchorMailbox"] = mailbox;
                }

                varglobal.service.UserAgent = "IxlebexBackupT1";
                varglobal.service.ClientRequestId = Guid.NewGuid().ToString();
                varglobal.service.ReturnClientRequestId = true;

                //Create the starting folder inside the mailbox

                Mailbox backmailbox = new Mailbox(mailbox);

                //List the Emailbox Delegates

                varglobal.service.GetDelegates(backmailbox, true);


                // Root_Restore is a new folder

                Folder curr_root_restore = new Folder(varglobal.service);
                curr_root_restore.DisplayName = restoreFolderName;
                // Every target mailbox gets its own new folder with the same restoreFolderName at
                // its message root.
                curr_root_restore.Save(WellKnownFolderName.MsgFolderRoot);
                var curr_root_restore_Id = curr_root_restore.Id;

                Utility.log("Ixlebex will perform restore inside folder: " + restoreFolderName);

                varglobal.total_email_items = 0;
                // Each mailbox's processed count starts at 0 under its own key.
                varglobal.ini.IniWriteValue("PROCESSED_EMAIL_ITEMS", mailbox, varglobal.total_email_items.ToString("d"));

                varglobal.service2 = new ExchangeService(ExchangeVersion.V2015_10_05);

                varglobal.service2.Url = new Uri(url);

                varglobal.service2.Credentials = new WebCredentials(username, password);

                varglobal.service2.TraceEnabled = true;

                varglobal.service2.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, mailbox);

                if (varglobal.service2.HttpHeaders.ContainsKey("X-AnchorMailbox") == false)
                {
                    varglobal.service2.HttpHeaders.Add("X-AnchorMailbox", mailbox);
                }
                else
                {
                    varglobal.service2.HttpHeaders["X-AnchorMailbox"] = mailbox;
                }

                varglobal.service2.GetDelegates(backmailbox, true);
                varglobal.service2.UserAgent = "IxlebexBackupT2";
                varglobal.service2.ClientRequestId = Guid.NewGuid().ToString();
                varglobal.service2.ReturnClientRequestId = true;


                varglobal.service3 = new ExchangeService(ExchangeVersion.V2015_10_05);

                varglobal.service3.Url = new Uri(url);

                varglobal.service3.Credentials = new WebCredentials(username, password);

                varglobal.service3.TraceEnabled = true;

                varglobal.service3.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, mailbox);

                if (varglobal.service3.HttpHeaders.ContainsKey("X-AnchorMailbox") == false)
                {
                    varglobal.service3.HttpHeaders.Add("X-AnchorMailbox", mailbox);
                }
                else
                {
                    varglobal.service3.HttpHeaders["X-AnchorMailbox"] = mailbox;
                }

                varglobal.service3.GetDelegates(backmailbox, true);
                varglobal.service3.UserAgent = "IxlebexBackupT3";
                varglobal.service3.ClientRequestId = Guid.NewGuid().ToString();
                varglobal.service3.ReturnClientRequestId = true;


                //Start a recursive function to import all outlook items inside the mailbox



                FolderFilesIMPORT(varglobal.service, curr_root_restore_Id, sourceMailbox_path.TrimEnd(new char[] { Path.DirectorySeparatorChar }) + Path.DirectorySeparatorChar + mailbox, mailbox, overwrite);
                // The source path drops trailing separators before the name is appended, so "root"
                // and "root/" both give "root/A". An "A" result after any mailbox stops the loop
                // and skips the final status writes.
                if (varglobal.Risultato == "A") return;

                Utility.log("Restore of the mailbox " + mailbox + "completed with success");

            }
            // These writes are reached only after every directory has been imported without an
            // exception or an "A" result.
            varglobal.ini.IniWriteValue("STATUS", "Status", "F");
            varglobal.ini.IniWriteValue("STATUS", "Result", "O");


            varglobal.Risultato = "O";
            varglobal.status = "F";
            Utility.log("Restore completed with success");

        }



        /////////////////////////////////////////////////////////////////////////////////////
        // RESTORE FUNCTION - RESTORE FUNCTION - RESTORE FUNCTION - RESTORE FUNCTION      //
        /////////////////////////////////////////////////////////////////////////////////////

        internal static void FolderFilesIMPORT(ExchangeService service, FolderId folder_id, string path,string currentMailbox, bool overwrite)
        {
            
           //Check if there are empty folders

            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.Now.ToString("yyyyMMddHHmmss"));
            
            // Each immediate subdirectory of path becomes a new folder under folder_id, and its
            // files are loaded through up to three tasks before the method recurses into it. There
            // is no catch here, so a failure leaves the restore at that point.
            foreach (string dir in Directory.GetDirectories(path, "*", SearchOption.TopDirectoryOnly))
            {
              
                // The subdirectory and file counts pick the branch below: nothing inside, only
                // subdirectories, or files present.
                int num_subfolders = Directory.GetDirectories(dir, "*", SearchOption.TopDirectoryOnly).Count();

                Utility.log("Processing folder: " + dir);

                // Every file in dir is counted, whatever its extension. The same count becomes
                // total_items and is passed to each LoadItem call.
                string[] currPath_files = Directory.GetFiles(dir, "*", SearchOption.TopDirectoryOnly);

            


                int num_currPath_files = currPath_files.Count();

                varglobal.folder_progress = 0;
                varglobal.ini.IniWriteValue("PROGRESS", "progress", varglobal.folder_progress.ToString("d"));
                // current_folder records path, the parent whose subdirectories are being walked,
                // rather than dir itself.
                varglobal.ini.IniWriteValue("PROGRESS", "current_folder", path);
                varglobal.ini.IniWriteValue("PROGRESS", "total_items", num_currPath_files.ToString("d"));

                string folder_name = Path.GetFileName(dir);
                Folder curr_f = new Folder(service);
                curr_f.DisplayName = folder_name;
                // The folder is created before its contents are checked, so every directory, even
                // an empty one, yields a folder. Its display name is the directory name, which
                // Backup derived from the sanitized or mapped folder name.
                curr_f.Save(folder_id);
                var new_subFolder_Id = curr_f.Id;



                //Empty Folder. Chek if there are Subfolders
                if (num_currPath_files == 0 && num_subfolders == 0)
                {
                    Utility.log("No Exchange objects or Folders found inside: " + folder_name);
                }
                else if (num_currPath_files == 0 && num_subfolders != 0)
                {
                    Utility.log("No Exchange objects found inside: " + folder_name + " . Ixlebex will now search inside other eventual subfolders.");

                    // The recursion uses the new folder's Id as parent, which reproduces the
                    // directory nesting in the mailbox.
                    FolderFilesIMPORT(service, new_subFolder_Id, dir, currentMailbox, overwrite);

                }
                else if (num_currPath_files != 0)
                {
                    Utility.log("Items found inside: " + dir +". Ixlebex will now process all files for restore");

                    // processed_items restarts for each directory with files, matching the
                    // per-folder counting done during backup.
                    varglobal.processed_items = 0;
                    varglobal.ini.IniWriteValue("PROGRESS", "processed_items", varglobal.processed_items.ToString("d"));

                    varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.Now.ToString("yyyyMMddHHmmss"));
                    // The .ini is looked up as dir/<directory name>.ini, the name Backup's item
                    // branch gives it. This one object is shared by all tasks for the directory.
                    IniFile curr_f_ini = new IniFile(dir + Path.DirectorySeparatorChar + folder_name + ".ini");

                    //Threads are distribuited among files in the list

                    var findSplitList = Utility.Partition(Directory.GetFiles(dir).ToList(), 3);


                    // The files are always split into three lists, whatever numthreads is, and the
                    // non-empty lists are counted. Task 1 uses the service parameter, and tasks 2
                    // and 3 read varglobal.service2 and service3, which both restore entry points
                    // set before calling.
                    int actualThreadsToCall = 0;
                    foreach (var item in findSplitList)
                    {
                        if (item.Count > 0)
                        {
                            actualThreadsToCall++;
                        }
                    }

                    // A directory with one or two files gives one or two non-empty lists only if
                    // the partition fills them in order. Whatever the count, each started task
                    // takes the list at its own index.
                    switch (actualThreadsToCall)
                    {
                        case 1:

                            Task<bool>[] tasksT1 =
                            {
                                           Task<bool>.Factory.StartNew(() => RestoreItemThread.LoadItem(1,service, findSplitList[0],curr_f_ini, new_subFolder_Id, num_currPath_files,overwrite)),

                                       };

                            // WaitAll here has no catch. A task failure leaves as an
                            // AggregateException through every recursive frame and the restore
                            // entry point, and nothing is written to the ini on the way.
                            Task.WaitAll(tasksT1);
                            break;

                        case 2:
                            Task<bool>[] tasksT2 =
                            {
                                           Task<bool>.Factory.StartNew(() => RestoreItemThread.LoadItem(1,service,  findSplitList[0],curr_f_ini, new_subFolder_Id, num_currPath_files,overwrite)),
                                           Task<bool>.Factory.StartNew(() => RestoreItemThread.LoadItem(2,varglobal.service2,  findSplitList[1],curr_f_ini, new_subFolder_Id, num_currPath_files,overwrite))
                                       };

                            Task.WaitAll(tasksT2);
                            break;

                        case 3:

                            Task<bool>[] tasksT3 =
                                {
                                           Task<bool>.Factory.StartNew(() => RestoreItemThread.LoadItem(1,service, findSplitList[0], curr_f_ini,new_subFolder_Id, num_currPath_files, overwrite)),
                                           Task<bool>.Factory.StartNew(() => RestoreItemThread.LoadItem(2,varglobal.service2, findSplitList[1], curr_f_ini,new_subFolder_Id, num_currPath_files, overwrite)),
                                           Task<bool>.Factory.StartNew(() => RestoreItemThread.LoadItem(3,varglobal.service3, findSplitList[2], curr_f_ini,new_subFolder_Id,num_currPath_files, overwrite))
                                       };

                            Task.WaitAll(tasksT3);
                            break;



                    }

                    Utility.log("Ixlebex completed to process folder: " + dir);
                   

                    // The mailbox's running total is written after each directory's files finish.
                    // It is reset only by the restore entry point.
                    varglobal.ini.IniWriteValue("PROCESSED_EMAIL_ITEMS", currentMailbox, varglobal.total_email_items.ToString("d"));
                    varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.Now.ToString("yyyyMMddHHmmss"));
                    // Recursion into dir runs even when it has no subdirectories. In that case the
                    // loop body never runs and only the final progress writes happen.
                    FolderFilesIMPORT(service, new_subFolder_Id, dir, currentMailbox, overwrite);

                    
                }
            }
            varglobal.ini.IniWriteValue("STATUS", "LastWrite", DateTime.Now.ToString("yyyyMMddHHmmss"));

            // progress is set to 100 once per call, after all subdirectories at this level are
            // done, so nested calls reach 100 before their parent does.
            varglobal.folder_progress= 100;
            varglobal.ini.IniWriteValue("PROGRESS", "progress", varglobal.folder_progress.ToString("d"));



        }
    }
}
