/*
 * Connects to Exchange remote PowerShell and checks or grants the Exchange roles an account needs,
 * recording the outcome in an INI store (varglobal.ini) and in static fields of varglobal.
 * ConnectToPS opens a remote runspace that the caller passes to the single-command helpers. Each
 * helper runs one Exchange cmdlet and writes a PERMISSIONS key named after the role or role group
 * with its spaces removed. CheckAdminRoles and CheckRoles take a different route. They run one
 * script in a local runspace that opens, imports and removes its own PSSession, and they poll the
 * varglobal fields the script sets while it runs asynchronously.
 */
using System;
using System.Linq;

using System.Management.Automation.Runspaces;
using System.Management.Automation;
using System.Management.Automation.Language;
using System.Collections.ObjectModel;
using Microsoft.Win32;


using Dorletia;
using System.Security;
using System.IO;

namespace Dorletia
{
    /// <summary>
    /// Holds only static members; state shared between calls lives in varglobal statics and in the
    /// INI file written through varglobal.ini.
    /// </summary>
    public class PowershellFunctions
    {
        /// <summary>
        /// Returns an opened runspace that the caller owns and must dispose. IsOutlook365 is
        /// upper-cased before comparing with "YES", so "yes" or "Yes" also selects the URL from
        /// Utility.GetPowershellUrl and Basic authentication. Any other value selects the
        /// on-premises URL with Kerberos. regione reaches only the Office 365 branch.
        /// </summary>
        internal static Runspace ConnectToPS(string user, string pass, string nomeserver, string nomedominio, string IsOutlook365, string regione)
        {
            // Declared outside the try so the catch can dispose a runspace that was created but
            // failed to open.
            Runspace remoteRunspace = null;
            try
            {
                string rootUrl;
                
                if (IsOutlook365.ToUpper() == "YES")
                {
                    rootUrl = Utility.GetPowershellUrl(IsOutlook365, nomeserver, nomedominio, regione);
                } else
                {
                    rootUrl = "http://" + nomeserver + "." + nomedominio + "/powershell";
                }
                // PSCredential takes its password as a SecureString, so the plain string is
                // appended one character at a time.
                SecureString securePassword = new SecureString();

                foreach (char c in pass)
                    securePassword.AppendChar(c);

                PSCredential credential = new PSCredential(user, securePassword);

                // Selects the Exchange session configuration on the remote endpoint instead of the
                // default PowerShell one.
                string shellUri = "http://schemas.microsoft.com/powershell/Microsoft.Exchange";

                WSManConnectionInfo connectionInfo =
                    new WSManConnectionInfo(new Uri(rootUrl), shellUri, credential);
                
                // Same YES test as above, so the URL and the authentication mechanism are always
                // chosen together.
                if (IsOutlook365.ToUpper() == "YES")
                {
                    connectionInfo.AuthenticationMechanism = AuthenticationMechanism.Basic;
                }
                else
                {
                    connectionInfo.AuthenticationMechanism = AuthenticationMechanism.Kerberos;
                }

                // Lets the WS-Man client follow up to five redirections before the connection
                // fails.
                connectionInfo.MaximumConnectionRedirectionCount = 5;

                remoteRunspace = RunspaceFactory.CreateRunspace(connectionInfo);
                
                // Open blocks until the remote session exists; any failure from here or earlier is
                // handled by the catch.
                remoteRunspace.Open();
                return remoteRunspace;

            }
            catch (Exception Exc)
            {
                // Releases a runspace that was created, sets CONNECTION/Powershell to False in the
                // INI store, then rethrows the exception to the caller.
                if (remoteRunspace != null) remoteRunspace.Dispose();
                varglobal.ini.IniWriteValue("CONNECTION", "Powershell", "False");
                throw Exc;
            }

       }
        /// <summary>
        /// Runs Enable-OrganizationCustomization with Confirm false so no prompt is raised in the
        /// remote pipeline; neither its output nor the pipeline's error stream is read.
        /// </summary>
        internal static void EnableOrganizationCustomization(Runspace remoteRunspace)
        {
            Command cmd = new Command("Enable-OrganizationCustomization");
            cmd.Parameters.Add("Confirm", false);

            using Pipeline pipeLine = remoteRunspace.CreatePipeline();
            pipeLine.Commands.Add(cmd);

            pipeLine.Invoke();
        }
        /// <summary>
        /// Takes the first object returned by Get-OrganizationConfig and returns its isdehydrated
        /// property; the value is cast directly to bool, so the property must hold a boolean.
        /// </summary>
        internal static bool GetOrganizationConfig(Runspace remoteRunspace)
        {
            Command cmd = new Command("Get-OrganizationConfig");

            using Pipeline pipeLine = remoteRunspace.CreatePipeline();
            pipeLine.Commands.Add(cmd);

            PSObject result = pipeLine.Invoke().FirstOrDefault();

            if ((bool)result.Properties["isdehydrated"].Value) {
                return true;
            }

            return false;
        }
        /// <summary>
        /// Looks for an existing assignment of role. A match is an EffectiveUserName equal to
        /// username, or an Identity equal to assignment_name, both compared after upper-casing. The
        /// first match writes PERMISSIONS/&lt;role without spaces&gt;=True, logs and returns true.
        /// If nothing matches it returns false without writing the INI. Example: role "Application
        /// Impersonation" writes key ApplicationImpersonation.
        /// </summary>
        internal static bool GetManagementRoleAssignment(Runspace remoteRunspace, string username, string role, string assignment_name)
        {
            Command cmd = new Command("Get-ManagementRoleAssignment");
            cmd.Parameters.Add("Role", role);

            using Pipeline pipeLine = remoteRunspace.CreatePipeline();
            pipeLine.Commands.Add(cmd);

            Collection<PSObject> roles = pipeLine.Invoke();

            foreach(var assignment in roles) {
                // Both values are cast to string and then upper-cased directly below, without
                // null-conditional calls.
                string eff_username = (string)assignment.Properties["EffectiveUserName"].Value;
                string name = (string)assignment.Properties["Identity"].Value;
                if(eff_username.ToUpper() == username.ToUpper()) {
                    varglobal.ini.IniWriteValue("PERMISSIONS", role.Replace(" ", ""), "True");
                    Utility.log("Role " + role.Replace(" ", "") + " already set as for user " + username);
                    return true;
                } else if(name.ToUpper() == assignment_name.ToUpper())
                {
                    varglobal.ini.IniWriteValue("PERMISSIONS", role.Replace(" ", ""), "True");
                    Utility.log("Role " + role.Replace(" ", "") + " already set as " + assignment_name);
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Creates the assignment under the upper-cased assignment_name, which
        /// GetManagementRoleAssignment later matches case-insensitively. Success is judged from the
        /// pipeline's error stream, not from exceptions. With no errors, the method writes True,
        /// logs and returns true.
        /// </summary>
        internal static bool SetManagementRoleAssignment(Runspace remoteRunspace, string username, string role, string assignment_name)
        {
            Command cmd = new Command("New-ManagementRoleAssignment");
            cmd.Parameters.Add("Role", role);
            cmd.Parameters.Add("User", username);
            cmd.Parameters.Add("Name", assignment_name.ToUpper());

            using Pipeline pipeLine = remoteRunspace.CreatePipeline();
            pipeLine.Commands.Add(cmd);

            pipeLine.Invoke();

            // Non-terminating cmdlet errors do not make Invoke throw; they collect in
            // pipeLine.Error and are counted here.
            int errcount = pipeLine.Error.Count;

            if(errcount == 0)
            {
                varglobal.ini.IniWriteValue("PERMISSIONS", role.Replace(" ", ""), "True");
                Utility.log("Role " + role.Replace(" ", "") + " set as " + assignment_name.ToUpper());
                return true;
            } else
            {
                Collection<ErrorRecord> err = new Collection<ErrorRecord>();
                // With one error or several, the key is set to False, only the first record is
                // read from the error stream and its Exception is thrown; any further records stay
                // unread.
                if (errcount == 1)
                {
                    varglobal.ini.IniWriteValue("PERMISSIONS", role.Replace(" ", ""), "False");
                    // Each error-stream item is a PSObject wrapping an ErrorRecord, so BaseObject
                    // is unwrapped before the cast.
                    err.Add((ErrorRecord)((PSObject)pipeLine.Error.Read()).BaseObject);
                    throw err.First().Exception;
                } else
                {
                    varglobal.ini.IniWriteValue("PERMISSIONS", role.Replace(" ", ""), "False");
                    err.Add((ErrorRecord)((PSObject)pipeLine.Error.Read()).BaseObject);
                    throw err.First().Exception;
                }
            }
        }
        /// <summary>
        /// Checks whether username belongs to rolegroup by comparing it, upper-cased, with each
        /// member's PrimarySMTPaddress, name, displayname and alias. Unlike
        /// GetManagementRoleAssignment, a miss also writes PERMISSIONS/&lt;group without
        /// spaces&gt;=False, so the key is set on both outcomes.
        /// </summary>
        internal static bool GetRoleGroupMember(Runspace remoteRunspace, string username, string rolegroup)
        {
            Command cmd = new Command("Get-RoleGroupMember");
            cmd.Parameters.Add("identity", rolegroup);

            using Pipeline pipeLine = remoteRunspace.CreatePipeline();
            pipeLine.Commands.Add(cmd);

            Collection<PSObject> members = pipeLine.Invoke();

            foreach (var member in members)
            {
                string membersmail = (string)member.Properties["PrimarySMTPaddress"].Value;
                string membersname = (string)member.Properties["name"].Value;
                string membersdisplayname = (string)member.Properties["displayname"].Value;
                string membersalias = (string)member.Properties["alias"].Value;


                // The null-conditional call makes a member with no SMTP address compare as null
                // and fall through to the other fields. A username that differs from the address
                // only in letter case still matches.
                if (membersmail?.ToUpper() == username.ToUpper())
                {
                    varglobal.ini.IniWriteValue("PERMISSIONS", rolegroup.Replace(" ", ""), "True");
                    Utility.log("User " + username + " is already member of " + rolegroup);
                    return true;
                }
                else if (membersname?.ToUpper() == username.ToUpper() || membersdisplayname?.ToUpper()==username.ToUpper() || membersalias?.ToUpper()==username.ToUpper())
                {
                    varglobal.ini.IniWriteValue("PERMISSIONS", rolegroup.Replace(" ", ""), "True");
                    Utility.log("User " + username + " is already member of " + rolegroup);
                    return true;
                }
            }
            // Reached only when no member matched on any of the four fields, including when the
            // group has no members.
            varglobal.ini.IniWriteValue("PERMISSIONS", rolegroup.Replace(" ", ""), "False");
            return false;
        }
        /// <summary>
        /// Adds username to rolegroup with confirmation suppressed. Results are judged from the
        /// error stream as in SetManagementRoleAssignment: True and true when there are no errors;
        /// otherwise False, and the first record's exception is thrown.
        /// </summary>
        internal static bool AddRoleGroupMember(Runspace remoteRunspace, string username, string rolegroup)
        {
            Command cmd = new Command("Add-RoleGroupMember");
            cmd.Parameters.Add("identity", rolegroup);
            cmd.Parameters.Add("member", username);
            cmd.Parameters.Add("confirm", false);

            using Pipeline pipeLine = remoteRunspace.CreatePipeline();
            pipeLine.Commands.Add(cmd);

            pipeLine.Invoke();

            // Count of non-terminating errors left by Add-RoleGroupMember; Invoke does not throw
            // for these.
            int errcount = pipeLine.Error.Count;

            if (errcount == 0)
            {
                varglobal.ini.IniWriteValue("PERMISSIONS", rolegroup.Replace(" ", ""), "True");
                Utility.log("User " + username + " is now member of " + rolegroup);
                return true;
            }
            else
            {
                Collection<ErrorRecord> err = new Collection<ErrorRecord>();
                // Both branches write False, read only the first error record and throw its
                // exception.
                if (errcount == 1)
                {
                    varglobal.ini.IniWriteValue("PERMISSIONS", rolegroup.Replace(" ", ""), "False");
                    err.Add((ErrorRecord)((PSObject)pipeLine.Error.Read()).BaseObject);
                    throw err.First().Exception;
                }
                else
                {
                    varglobal.ini.IniWriteValue("PERMISSIONS", rolegroup.Replace(" ", ""), "False");
                    err.Add((ErrorRecord)((PSObject)pipeLine.Error.Read()).BaseObject);
                    throw err.First().Exception;
                }
            }
        }

        /// <summary>
        /// Runs the whole check-and-grant sequence as one PowerShell script instead of through the
        /// helpers above. The script reports through varglobal fields it assigns directly as
        /// [Dorletia.varglobal]. Unlike ConnectToPS, the URL comes from Utility.GetPowershellUrl
        /// for on-premises as well. The method blocks until the script ends, then sets
        /// varglobal.status, Risultato and ErrorID from those fields and the error stream.
        /// </summary>
        internal static void CheckAdminRoles(string username, string password, string servername, string domain, string isExchange365, string region)
        {
            string rootUrl = Utility.GetPowershellUrl(isExchange365, servername, domain, region);
            SecureString securePassword = new SecureString();

            foreach (char c in password)
                securePassword.AppendChar(c);

            PSCredential credential = new PSCredential(username, securePassword);

            string authtype = "Kerberos";
            // Resets the session fields to placeholder text so the polling loop cannot read
            // "Opened"/"Available" left from an earlier call; the script overwrites them once
            // New-PSSession succeeds.
            varglobal.statesess = "Closed - To Initialize";
            varglobal.sessavail = "Not Available - To Initialize";
            // The chosen word is spliced unquoted into the script as the -Authentication argument
            // of New-PSSession.
            if (isExchange365.ToUpper() == "YES")
            {
                authtype = "Basic";
            }
            else
            {
                authtype = "Kerberos";
            }

            using Runspace runspace = RunspaceFactory.CreateRunspace(InitialSessionState.CreateDefault());

            // This local default runspace only hosts the script; the Exchange cmdlets become
            // available inside it after the script's Import-PSSession.
            runspace.Open();

            Utility.log("Creazione e apertura Runspace");


            using PowerShell PowerShellInstance = PowerShell.Create();
            PowerShellInstance.Runspace = runspace;
            Utility.log("Creazione Powershell");

            PowerShellInstance.Streams.Error.Clear();
            PowerShellInstance.Streams.Warning.Clear();

            // Set-Variable is the first command in the pipeline and defines $credenziali from the
            // PSCredential object, so the script passes it to -Credential without the password
            // appearing in the script text.
            PowerShellInstance.AddCommand("Set-Variable");
            PowerShellInstance.AddParameter("Name", "credenziali");
            PowerShellInstance.AddParameter("Value", credential);

            // EscapeSingleQuotedStringContent doubles quote characters inside the value before it
            // is wrapped in single quotes, so it stays one literal. Example: ab'c becomes 'ab''c'.
            string quotedUrl = "'" + CodeGeneration.EscapeSingleQuotedStringContent(rootUrl) + "'";
            string quotedUser = "'" + CodeGeneration.EscapeSingleQuotedStringContent(username) + "'";

            // WrongSessParam starts true and is cleared only after New-PSSession succeeds, marking
            // whether a failure came before the session opened. State and Availability are then
            // published for the polling loop. With ErrorActionPreference Stop, any failing cmdlet
            // jumps to catch. The catch clears statusflag and passes the de-duplicated $Error
            // details to ErrorLogIniWrite.WriteError as parallel arrays of length $ErrN. Group
            // membership is tested by PrimarySMTPAddress only and added when absent. An
            // ApplicationImpersonation assignment is created when none has this EffectiveUserName.
            String script = "$Error.Clear()" + Environment.NewLine +
                            "[Dorletia.varglobal]::WrongSessParam = $true" + Environment.NewLine +
                            "try {Set-ExecutionPolicy RemoteSigned -Confirm:$false" + Environment.NewLine +
                            "[void]($Sm = New-PSSession -Name multiplebackup -ConfigurationName Microsoft.Exchange -ConnectionUri " + quotedUrl + " -Authentication " + authtype + " -Credential $credenziali -ErrorAction Stop)" + Environment.NewLine +
                            "[Dorletia.varglobal]::WrongSessParam = $false" + Environment.NewLine +
                            "[Dorletia.varglobal]::statesess = $Sm.State" + Environment.NewLine +
                            "[Dorletia.varglobal]::sessavail = $Sm.Availability" + Environment.NewLine +
                            "[void](Import-PSSession $Sm -AllowClobber -ErrorAction Stop)" + Environment.NewLine +
                            "$Global:ErrorActionPreference = \"Stop\"" + Environment.NewLine +
                            "$OM_members = Get-RoleGroupMember -Identity \"Organization Management\"" + Environment.NewLine +
                            "$IsOMmember = $OM_members.PrimarySMTPAddress -Contains " + quotedUser + Environment.NewLine +
                            "[Dorletia.varglobal]::IsOMmember = $IsOMmember -as [string]" + Environment.NewLine +
                            "if ($IsOMmember) {}" + Environment.NewLine +
                            "else {Add-RoleGroupMember \"Organization Management\" -Member " + quotedUser + " -Confirm:$false}" + Environment.NewLine +
                            "$DM_members = Get-RoleGroupMember -Identity \"Discovery Management\"" + Environment.NewLine +
                            "$IsDMmember = $DM_members.PrimarySMTPAddress -Contains " + quotedUser + Environment.NewLine +
                            "[Dorletia.varglobal]::IsDMmember = $IsDMmember -as [string]" + Environment.NewLine +
                            "if ($IsDMmember) {}" + Environment.NewLine +
                            "else {Add-RoleGroupMember \"Discovery Management\" -Member " + quotedUser + " -Confirm:$false}" + Environment.NewLine +
                            "$AI_Role = Get-ManagementRoleAssignment -Role \"ApplicationImpersonation\" | Where-Object {$_.EffectiveUserName -eq " + quotedUser + "}" + Environment.NewLine + 
                            "if ($AI_Role -ne $null) {[Dorletia.varglobal]::HasAIrole = \"True\"}" + Environment.NewLine + 
                            "else {New-ManagementRoleAssignment –Role:ApplicationImpersonation –User:" + quotedUser + "}" + Environment.NewLine +
                            "Remove-PSSession $Sm -ErrorAction stop}" + Environment.NewLine +
                            "catch {\"ERRORE\"; [Dorletia.varglobal]::statusflag = $FALSE; $Err = ($Error | select -unique); $ErrN = $Err.Count;" + Environment.NewLine +
                            "$cat=new-object string[] $ErrN; $act=new-object string[] $ErrN; $Reas=new-object string[] $ErrN;$TargetN=new-object string[] $ErrN; $TargetT=new-object string[] $ErrN;$invkInfo=new-object string[] $ErrN; $ExceptMess=new-object string[] $ErrN;" + Environment.NewLine +
                            "for ($i=0; $i -lt $ErrN ; $i++) {$cat[$i] = $Err.categoryinfo[$i].category.ToString();$act[$i]=$Err.categoryinfo[$i].Activity.ToString();$Reas[$i]=$Err.categoryinfo[$i].Reason.ToString();$TargetN[$i]=$Err.categoryinfo[$i].TargetName;$TargetT[$i]=$Err.categoryinfo[$i].TargetType;$invkInfo[$i]=$Err.invocationinfo[$i].positionmessage;$ExceptMess[$i]=$Err.exception[$i].message} ;" + Environment.NewLine +
                            "[Dorletia.ErrorLogIniWrite]::WriteError($ErrN, $cat, $act, $Reas, $TargetN, $TargetT, $invkInfo, $ExceptMess)}";

            Utility.log("Caricamento Script");
            PowerShellInstance.AddScript(script);
            Utility.log("Script Caricato");
            // begin invoke execution on the pipeline


            Utility.log("Avvio Istruzione Powershell Invoke");
            // BeginInvoke runs the pipeline on another thread, leaving this thread free to watch
            // the varglobal fields the script writes.
            IAsyncResult asyncResult = PowerShellInstance.BeginInvoke();
            Utility.log("Powershell Invoke Avviato");

            // Time of the last STATUS/LastWrite heartbeat written to the INI store.
            DateTime logWriteTime = DateTime.Now;

            // Sflag keeps change logging active until the session is first seen opened;
            // SessLogWrite makes the opened-state message appear once.
            varglobal.Sflag = true;
            varglobal.SessLogWrite = true;
            string prevstatesess = varglobal.statesess;
            string prevsessavail = varglobal.sessavail;

            // The loop has no delay; each pass checks the heartbeat and then the session fields.
            while (!asyncResult.IsCompleted)
            {
                DateTime checkstatustime = DateTime.Now;
                TimeSpan diff = checkstatustime - logWriteTime;
                // Seconds is the seconds component of the span, ranging 0 to 59. Example: 35 s
                // after the last write, delta is 35 and the heartbeat is written.
                int delta = diff.Seconds;

                if (delta > 30)
                {
                    // Writes the current local time as 14 digits, year through second.
                    varglobal.ini.IniWriteValue("STATUS", "LastWrite", System.DateTime.Now.ToString("yyyyMMddHHmmss"));
                    logWriteTime = checkstatustime;
                }

                // Once the script reports an opened and available session, the state is logged
                // once and Sflag is cleared, which ends the change logging below.
                if (varglobal.statesess == "Opened" && varglobal.sessavail == "Available" && varglobal.SessLogWrite == true)
                {
                    Utility.log("STATO SESSIONE: " + varglobal.statesess);
                    Utility.log("DISPONIBILITA' SESSIONE: " + varglobal.sessavail);
                    varglobal.Sflag = false;
                    varglobal.check = false;
                    varglobal.SessLogWrite = false;
                }
                // While Sflag is set, a change in either value since the previous pass sets check.
                // The values are then logged on the following pass, giving one log per transition.
                if (varglobal.Sflag == true)
                {
                    if (varglobal.check == true)
                    {
                        Utility.log("STATO SESSIONE: " + varglobal.statesess);
                        Utility.log("DISPONIBILITA' SESSIONE: " + varglobal.sessavail);
                    }
                    if (varglobal.statesess == prevstatesess && varglobal.sessavail == prevsessavail)
                    {
                        varglobal.check = false;
                    }
                    else
                    {
                        varglobal.check = true;
                    }
                    prevstatesess = varglobal.statesess;
                    prevsessavail = varglobal.sessavail;
                }
            }

            // The script sets these fields only along the paths it reaches; HasAIrole is set only
            // when an ApplicationImpersonation assignment already existed.
            Utility.log("Discovery Management Member: " + varglobal.IsDMmember.ToString());
            Utility.log("Organization Management Member: " + varglobal.IsOMmember.ToString());
            Utility.log("Application Impersonation Role: " + varglobal.HasAIrole);

            // Success requires IfErr false, an opened and available session and an empty error
            // stream, and gives result O. IfErr true with WrongSessParam still true means
            // New-PSSession never succeeded: WRONG_SESS_PARAM, result E. Any other outcome leaves
            // status and Risultato unchanged.
            if (varglobal.IfErr == false && varglobal.statesess == "Opened" && varglobal.sessavail == "Available" && PowerShellInstance.Streams.Error.Count() == 0)
            {
                Utility.log("Execution has stopped. The pipeline state: " + PowerShellInstance.InvocationStateInfo.State);
                varglobal.status = "F";
                varglobal.Risultato = "O";        //esito
            } else if (varglobal.IfErr == true && varglobal.WrongSessParam == true)
            {
                Utility.log("Session not opened. Please check credentials");
                Utility.log("Execution has stopped. The pipeline state: " + PowerShellInstance.InvocationStateInfo.State);
                varglobal.status = "F";
                varglobal.ErrorID = "WRONG_SESS_PARAM";
                varglobal.Risultato = "E";
            }
            
            // Every record is logged, but each overwrites ErrorID and Error, so afterwards they
            // hold the last one.
            if (PowerShellInstance.Streams.Error.Count() != 0)
            {
                varglobal.Sflag = false;
                foreach (var item in PowerShellInstance.Streams.Error)
                {
                   
                    varglobal.ErrorID = "EXCEXPT. ERR";
                    varglobal.Error = item.ToString();
                    
                    Utility.log(varglobal.ErrorID + ": " + varglobal.Error);
                }
            }
            
            // EndInvoke finishes the asynchronous call and rethrows a terminating pipeline
            // failure; the using declarations dispose the PowerShell instance and runspace when
            // the method returns.
            PowerShellInstance.EndInvoke(asyncResult);
            Utility.log("Chiusura Invoke Powershell");
            runspace.Close();
        }
        /// <summary>
        /// Runs the same script, polling loop and result mapping as CheckAdminRoles and writes the
        /// same varglobal fields; a change to one needs the matching change in the other to keep
        /// their results the same.
        /// </summary>
        internal static void CheckRoles(string username, string password, string servername, string domain, string isExchange365, string region)
        {
            string rootUrl = Utility.GetPowershellUrl(isExchange365, servername, domain, region);

            SecureString securePassword = new SecureString();

            foreach (char c in password)
                securePassword.AppendChar(c);

            PSCredential credential = new PSCredential(username, securePassword);

            string authtype = "Kerberos";
            // Placeholders reset for the same reason as in CheckAdminRoles: stale
            // "Opened"/"Available" values would end the change logging early.
            varglobal.statesess = "Closed - To Initialize";
            varglobal.sessavail = "Not Available - To Initialize";
            if (isExchange365.ToUpper() == "YES")
            {
                authtype = "Basic";
            }
            else
            {
                authtype = "Kerberos";
            }

            using Runspace runspace = RunspaceFactory.CreateRunspace(InitialSessionState.CreateDefault());

            runspace.Open();

            Utility.log("Creazione e apertura Runspace");


            using PowerShell PowerShellInstance = PowerShell.Create();
            PowerShellInstance.Runspace = runspace;
            Utility.log("Creazione Powershell");

            PowerShellInstance.Streams.Error.Clear();
            PowerShellInstance.Streams.Warning.Clear();

            PowerShellInstance.AddCommand("Set-Variable");
            PowerShellInstance.AddParameter("Name", "credenziali");
            PowerShellInstance.AddParameter("Value", credential);

            // Same quoting as in CheckAdminRoles: embedded quotes are doubled, then the value is
            // wrapped in single quotes.
            string quotedUrl = "'" + CodeGeneration.EscapeSingleQuotedStringContent(rootUrl) + "'";
            string quotedUser = "'" + CodeGeneration.EscapeSingleQuotedStringContent(username) + "'";

            // Identical script text to CheckAdminRoles, including the grants of both role-group
            // memberships and the ApplicationImpersonation assignment when they are missing.
            String script = "$Error.Clear()" + Environment.NewLine +
                            "[Dorletia.varglobal]::WrongSessParam = $true" + Environment.NewLine +
                            "try {Set-ExecutionPolicy RemoteSigned -Confirm:$false" + Environment.NewLine +
                            "[void]($Sm = New-PSSession -Name multiplebackup -ConfigurationName Microsoft.Exchange -ConnectionUri " + quotedUrl + " -Authentication " + authtype + " -Credential $credenziali -ErrorAction Stop)" + Environment.NewLine +
                            "[Dorletia.varglobal]::WrongSessParam = $false" + Environment.NewLine +
                            "[Dorletia.varglobal]::statesess = $Sm.State" + Environment.NewLine +
                            "[Dorletia.varglobal]::sessavail = $Sm.Availability" + Environment.NewLine +
                            "[void](Import-PSSession $Sm -AllowClobber -ErrorAction Stop)" + Environment.NewLine +
                            "$Global:ErrorActionPreference = \"Stop\"" + Environment.NewLine +
                            "$OM_members = Get-RoleGroupMember -Identity \"Organization Management\"" + Environment.NewLine +
                            "$IsOMmember = $OM_members.PrimarySMTPAddress -Contains " + quotedUser + Environment.NewLine +
                            "[Dorletia.varglobal]::IsOMmember = $IsOMmember -as [string]" + Environment.NewLine +
                            "if ($IsOMmember) {}" + Environment.NewLine +
                            "else {Add-RoleGroupMember \"Organization Management\" -Member " + quotedUser + " -Confirm:$false}" + Environment.NewLine +
                            "$DM_members = Get-RoleGroupMember -Identity \"Discovery Management\"" + Environment.NewLine +
                            "$IsDMmember = $DM_members.PrimarySMTPAddress -Contains " + quotedUser + Environment.NewLine +
                            "[Dorletia.varglobal]::IsDMmember = $IsDMmember -as [string]" + Environment.NewLine +
                            "if ($IsDMmember) {}" + Environment.NewLine +
                            "else {Add-RoleGroupMember \"Discovery Management\" -Member " + quotedUser + " -Confirm:$false}" + Environment.NewLine +
                            "$AI_Role = Get-ManagementRoleAssignment -Role \"ApplicationImpersonation\" | Where-Object {$_.EffectiveUserName -eq " + quotedUser + "}" + Environment.NewLine + 
                            "if ($AI_Role -ne $null) {[Dorletia.varglobal]::HasAIrole = \"True\"}" + Environment.NewLine + 
                            "else {New-ManagementRoleAssignment –Role:ApplicationImpersonation –User:" + quotedUser + "}" + Environment.NewLine +
                            "Remove-PSSession $Sm -ErrorAction stop}" + Environment.NewLine +
                            "catch {\"ERRORE\"; [Dorletia.varglobal]::statusflag = $FALSE; $Err = ($Error | select -unique); $ErrN = $Err.Count;" + Environment.NewLine +
                            "$cat=new-object string[] $ErrN; $act=new-object string[] $ErrN; $Reas=new-object string[] $ErrN;$TargetN=new-object string[] $ErrN; $TargetT=new-object string[] $ErrN;$invkInfo=new-object string[] $ErrN; $ExceptMess=new-object string[] $ErrN;" + Environment.NewLine +
                            "for ($i=0; $i -lt $ErrN ; $i++) {$cat[$i] = $Err.categoryinfo[$i].category.ToString();$act[$i]=$Err.categoryinfo[$i].Activity.ToString();$Reas[$i]=$Err.categoryinfo[$i].Reason.ToString();$TargetN[$i]=$Err.categoryinfo[$i].TargetName;$TargetT[$i]=$Err.categoryinfo[$i].TargetType;$invkInfo[$i]=$Err.invocationinfo[$i].positionmessage;$ExceptMess[$i]=$Err.exception[$i].message} ;" + Environment.NewLine +
                            "[Dorletia.ErrorLogIniWrite]::WriteError($ErrN, $cat, $act, $Reas, $TargetN, $TargetT, $invkInfo, $ExceptMess)}";

            Utility.log("Caricamento Script");
            PowerShellInstance.AddScript(script);
            Utility.log("Script Caricato");
            // begin invoke execution on the pipeline


            Utility.log("Avvio Istruzione Powershell Invoke");
            // The script runs on another thread while the loop below reads the varglobal fields it
            // sets.
            IAsyncResult asyncResult = PowerShellInstance.BeginInvoke();
            Utility.log("Powershell Invoke Avviato");

            DateTime logWriteTime = DateTime.Now;

            varglobal.Sflag = true;
            varglobal.SessLogWrite = true;
            string prevstatesess = varglobal.statesess;
            string prevsessavail = varglobal.sessavail;

            while (!asyncResult.IsCompleted)
            {
                DateTime checkstatustime = DateTime.Now;
                TimeSpan diff = checkstatustime - logWriteTime;
                // Seconds component of the span (0 to 59), compared with 30 to decide when to
                // write the heartbeat.
                int delta = diff.Seconds;

                if (delta > 30)
                {
                    varglobal.ini.IniWriteValue("STATUS", "LastWrite", System.DateTime.Now.ToString("yyyyMMddHHmmss"));
                    logWriteTime = checkstatustime;
                }

                // The first pass that sees an opened and available session logs it and stops the
                // change logging.
                if (varglobal.statesess == "Opened" && varglobal.sessavail == "Available" && varglobal.SessLogWrite == true)
                {
                    Utility.log("STATO SESSIONE: " + varglobal.statesess);
                    Utility.log("DISPONIBILITA' SESSIONE: " + varglobal.sessavail);
                    varglobal.Sflag = false;
                    varglobal.check = false;
                    varglobal.SessLogWrite = false;
                }
                if (varglobal.Sflag == true)
                {
                    if (varglobal.check == true)
                    {
                        Utility.log("STATO SESSIONE: " + varglobal.statesess);
                        Utility.log("DISPONIBILITA' SESSIONE: " + varglobal.sessavail);
                    }
                    if (varglobal.statesess == prevstatesess && varglobal.sessavail == prevsessavail)
                    {
                        varglobal.check = false;
                    }
                    else
                    {
                        varglobal.check = true;
                    }
                    prevstatesess = varglobal.statesess;
                    prevsessavail = varglobal.sessavail;
                }
            }

            Utility.log("Discovery Management Member: " + varglobal.IsDMmember.ToString());
            Utility.log("Organization Management Member: " + varglobal.IsOMmember.ToString());
            Utility.log("Application Impersonation Role: " + varglobal.HasAIrole);

            // Same outcome mapping as CheckAdminRoles: O on a clean run, E with WRONG_SESS_PARAM
            // when the session never opened, otherwise unchanged.
            if (varglobal.IfErr == false && varglobal.statesess == "Opened" && varglobal.sessavail == "Available" && PowerShellInstance.Streams.Error.Count() == 0)
            {
                Utility.log("Execution has stopped. The pipeline state: " + PowerShellInstance.InvocationStateInfo.State);
                varglobal.status = "F";
                varglobal.Risultato = "O";        //esito
            } else if (varglobal.IfErr == true && varglobal.WrongSessParam == true)
            {
                Utility.log("Session not opened. Please check credentials");
                Utility.log("Execution has stopped. The pipeline state: " + PowerShellInstance.InvocationStateInfo.State);
                varglobal.status = "F";
                varglobal.ErrorID = "WRONG_SESS_PARAM";
                varglobal.Risultato = "E";
            }
            
            // Logs each error record; ErrorID and Error end up holding the last one.
            if (PowerShellInstance.Streams.Error.Count() != 0)
            {
                varglobal.Sflag = false;
                foreach (var item in PowerShellInstance.Streams.Error)
                {
                   
                    varglobal.ErrorID = "EXCEXPT. ERR";
                    varglobal.Error = item.ToString();
                    
                    Utility.log(varglobal.ErrorID + ": " + varglobal.Error);
                }
            }
            
            // Rethrows a terminating failure, if any, after the fields above have already been
            // set.
            PowerShellInstance.EndInvoke(asyncResult);
            Utility.log("Chiusura Invoke Powershell");
            runspace.Close();
        }
    }
}
