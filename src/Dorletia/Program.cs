/*
 * Runs one command-line operation against Exchange mailboxes and records how it went in an INI
 * status file. Main reads the program version and validates the parameters. It opens the status
 * file named on the command line, or the default one, and exits early if validation or the command
 * check fails. It then writes start details and dispatches on the command name to the matching
 * MailboxFunctions call. Finally it writes the stop time and the status and result held in
 * varglobal. Any exception is caught and recorded as a failed run, with error details, in the same
 * file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Microsoft.Exchange.WebServices.Data;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using VCardReader;
using System.Net.Mail;

namespace Dorletia
{
    class Program
    {        
        static void Main(string[] args)
        {
            try
            {
                // Cleared first so the catch block can tell whether the status file was opened
                // before a failure; if it is still null there, the default file is opened.
                varglobal.ini = null;
                // Taken from the file version of the running assembly and written later to both
                // the PROGRAM and STATUS sections.
                varglobal.program_version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;

                // The result is held back while the status file is opened below, so the chosen
                // file is set even when the run then exits early.
                bool parametersOk = CommandLine.CheckParameters();

                // An empty Statusfilename means none was given, and the default path is used.
                if (CommandLine.Parameters.Statusfilename != "")
                {
                    varglobal.ini = new IniFile(CommandLine.Parameters.Statusfilename);
                }
                else
                {
                    varglobal.ini = new IniFile(varglobal.default_status_filename);
                }

                if (parametersOk)
                {
                    // The command name is checked only when the parameters passed, so one false
                    // value is enough to stop the run.
                    parametersOk = CommandLine.checkCMD(CommandLine.Parameters.Command);
                }

                if (parametersOk)
                {
                    Utility.log("AVVIO");
                }
                else
                {
                    // Ends the process with code 0 and skips all the status writes below, so an
                    // invalid run leaves no Result or Stop entry.
                    System.Environment.Exit(0);
                }

                // Tracing is off unless the parameter turns it on.
                varglobal.useTracing = false;
                varglobal.tracingLogPath = "";
                // Only the word YES, in any case, enables tracing; any other value, including an
                // empty one, leaves it off.
                if (CommandLine.Parameters.UseTracing.ToUpper() == "YES")
                {
                    varglobal.useTracing = true;
                    // The trace base path is the log file name with ".log" removed, for example
                    // "C:\logs\run.log" becomes "C:\logs\run".
                    varglobal.tracingLogPath = CommandLine.Parameters.Logfilename.Replace(".log", "");
                    Utility.log("Using TraceListener as debug - LogFileBasePath: " + varglobal.tracingLogPath);
                }

                // These are written before dispatch, so the status file shows the version, start
                // time and command even if the command throws.
                varglobal.ini.IniWriteValue("PROGRAM", "Version", varglobal.program_version);
                varglobal.ini.IniWriteValue("STATUS", "Application Version", varglobal.program_version);
                varglobal.ini.IniWriteValue("STATUS", "Start application", DateTime.Now.ToString("dd-MM-yyyy HH:mm:sss.ffff"));
                varglobal.ini.IniWriteValue("STATUS", "Command", CommandLine.Parameters.Command);
                varglobal.ini.IniWriteValue("STATUS", "LastWrite", System.DateTime.Now.ToString("yyyyMMddHHmmss"));
                // Matching ignores case; an unknown command reaches the default case, does
                // nothing, and still gets the stop entries below.
                switch (CommandLine.Parameters.Command.ToUpper())
                {
                    case "TEST":
                        // Check accesso alla mailbox
                        MailboxFunctions.Test( CommandLine.Parameters.User
                                             , CommandLine.Parameters.Password
                                             , CommandLine.Parameters.ServerName
                                             , CommandLine.Parameters.Domain
                                             , CommandLine.Parameters.IsExchange365
                                             , CommandLine.Parameters.Region);
                        break;
                    case "LIST":
                        // LIST passes an empty string in the sixth argument and, like BACKUP,
                        // receives the tracing settings.
                        MailboxFunctions.List( CommandLine.Parameters.User
                                             , CommandLine.Parameters.Password
                                             , CommandLine.Parameters.ServerName
                                             , CommandLine.Parameters.Domain
                                             , CommandLine.Parameters.IsExchange365
                                             , ""
                                             , CommandLine.Parameters.Region
                                             , varglobal.useTracing
                                             , varglobal.tracingLogPath);
                        break;
                    case "BACKUP":
                        varglobal.buffersize = CommandLine.Parameters.Buffer;
                        // On a parse failure TryParse yields 0, which becomes 1 below; values
                        // above 3 are cut to 3. For example "5" gives 3 and "abc" gives 1; a
                        // negative value is left as it is.
                        int.TryParse(CommandLine.Parameters.NumThreads, out varglobal.numthreads);
                        if (varglobal.numthreads > 3) varglobal.numthreads = 3;
                        if (varglobal.numthreads == 0) varglobal.numthreads = 1;
                        Utility.log("Buffer size: " + varglobal.buffersize);
                        Utility.log("Number of threads is: " + varglobal.numthreads);
                        // The effective buffer size and thread count are recorded so the status
                        // file reflects what the run used.
                        varglobal.ini.IniWriteValue("STATUS", "BufferSize", varglobal.buffersize);
                        varglobal.ini.IniWriteValue("STATUS", "NumThreads", varglobal.numthreads.ToString());
                        MailboxFunctions.Backup( CommandLine.Parameters.User
                                               , CommandLine.Parameters.Password
                                               , CommandLine.Parameters.ServerName
                                               , CommandLine.Parameters.Domain
                                               , CommandLine.Parameters.IsExchange365
                                               , CommandLine.Parameters.Region
                                               , CommandLine.Parameters.Accounts
                                               , CommandLine.Parameters.Folder
                                               , varglobal.useTracing
                                               , varglobal.tracingLogPath);
                        break;  
                    // Unlike MULTIRESTORE below, this passes Accounts, which selects the mailbox
                    // to restore.
                    case "SINGLERESTORE":
                        // Effettua il ripristino di una singola mailbox
                        MailboxFunctions.SingleRestore( CommandLine.Parameters.User
                                                      , CommandLine.Parameters.Password
                                                      , CommandLine.Parameters.ServerName
                                                      , CommandLine.Parameters.Domain
                                                      , CommandLine.Parameters.IsExchange365
                                                      , CommandLine.Parameters.Region
                                                      , CommandLine.Parameters.Accounts
                                                      , CommandLine.Parameters.Folder
                                                      , CommandLine.Parameters.Overwrite
                                                      , CommandLine.Parameters.RestoreFolder);
                        break;
                    case "MULTIRESTORE":
                        MailboxFunctions.MultiRestore( CommandLine.Parameters.User
                                                     , CommandLine.Parameters.Password
                                                     , CommandLine.Parameters.ServerName
                                                     , CommandLine.Parameters.Domain
                                                     , CommandLine.Parameters.IsExchange365
                                                     , CommandLine.Parameters.Region
                                                     , CommandLine.Parameters.Folder
                                                     , CommandLine.Parameters.Overwrite
                                                     , CommandLine.Parameters.RestoreFolder);
                        break;
                    default:
                        break;
                }

                // Reached only when the command returns normally; status and result come from
                // whatever the command left in varglobal.
                varglobal.ini.IniWriteValue("STATUS", "Stop application", DateTime.Now.ToString("dd-MM-yyyy HH:mm:sss.ffff"));
                varglobal.ini.IniWriteValue("STATUS", "Status", varglobal.status);
                varglobal.ini.IniWriteValue("STATUS", "Result", varglobal.Risultato);
                varglobal.ini.IniWriteValue("STATUS", "LastWrite", System.DateTime.Now.ToString("yyyyMMddHHmmss"));
                // Release is written only on this normal path; the catch block does not write it.
                varglobal.ini.IniWriteValue("STATUS", "Release", "SI");

                // Disposed only if a command created a remote PowerShell runspace.
                if( varglobal.remoteRunspace != null ) varglobal.remoteRunspace.Dispose();

                // Result "O" counts as success and writes nothing more. "A" is the abort result
                // that ThreadProc sets when an abort is requested. Any other value writes ErrorID
                // and Error.
                if (varglobal.Risultato != "O")
                {
                    if (varglobal.Risultato == "A")
                    {
                        Utility.log("Exiting from the program with result ABORT");
                        varglobal.ini.IniWriteValue("STATUS", "LastWrite", System.DateTime.Now.ToString("yyyyMMddHHmmss"));
                    }
                    else
                    {
                        varglobal.ini.IniWriteValue("STATUS", "ErrorID", varglobal.ErrorID);
                        // Line breaks become spaces so the value stays on one INI line, for
                        // example "a\r\nb" becomes "a b".
                        varglobal.ini.IniWriteValue("STATUS", "Error", System.Text.RegularExpressions.Regex.Replace(varglobal.Error, @"\r\n?|\n", " "));
                        varglobal.ini.IniWriteValue("STATUS", "LastWrite", System.DateTime.Now.ToString("yyyyMMddHHmmss"));
                    }
                }
            }
            catch (Exception e)
            {
                // Message, stack trace and source go to the log before the status file is touched,
                // so they are kept even if the writes below fail.
                Utility.log(e.Message);
                Utility.log(e.StackTrace);
                Utility.log(e.Source);
                // Still null only when the failure came before the status file was opened, for
                // example while reading the version or checking parameters.
                if (varglobal.ini == null) varglobal.ini = new IniFile(varglobal.default_status_filename);
                varglobal.ini.IniWriteValue("STATUS", "Status", "F");
                varglobal.ini.IniWriteValue("STATUS", "Result", "E");
                varglobal.ini.IniWriteValue("STATUS", "ErrorID", varglobal.ErrorID);
                varglobal.ini.IniWriteValue("STATUS", "Error", System.Text.RegularExpressions.Regex.Replace(e.Message, @"\r\n?|\n", " "));
                // The HRESULT is left blank when it is 0.
                varglobal.ini.IniWriteValue("LAST_ERROR", "HRESULT", e.HResult != 0 ? e.HResult.ToString() : "");
                varglobal.ini.IniWriteValue("LAST_ERROR", "DATE", DateTime.Now.ToString("yyyyMMddHHmmss"));
                // MESSAGE keeps the raw text, while the Error entry above has its line breaks
                // flattened.
                varglobal.ini.IniWriteValue("LAST_ERROR", "MESSAGE", e.Message);
                varglobal.ini.IniWriteValue("STATUS", "LastWrite", System.DateTime.Now.ToString("yyyyMMddHHmmss"));
            }
        }
    }
}
