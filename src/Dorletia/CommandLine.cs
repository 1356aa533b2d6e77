using System;

namespace Dorletia
{
    internal class CommandLine
    {
        internal static CommandLineParameters Parameters;

        /// <summary>
        ///     Find a command line parameter stored in the shell command line
        /// </summary>
        /// <param name="parameterName">Parameter to search</param>
        /// <returns>found value</returns>
        private static string FindParameter(string parameterName)
        {
            // Matching runs on a lowercased copy so names are case-insensitive, but the value is
            // cut from the original line, so its case is kept.
            var myCMD = Environment.CommandLine.ToLower();
            var myParamPref1 = " /" + parameterName.ToLower();
            var myParamPref2 = " -" + parameterName.ToLower();
            // Names are matched by prefix, so a parameter name that starts another name's text can
            // hit the wrong one.
            if (myCMD.Contains(myParamPref1) || myCMD.Contains(myParamPref2))
            {
                // The last occurrence wins, and the "/" form is preferred over the "-" form when
                // both appear.
                var paramStart = myCMD.LastIndexOf(myParamPref1);
                if (paramStart <= 0)
                    paramStart = myCMD.LastIndexOf(myParamPref2);
                if (paramStart > 0)
                {
                    // Skips the space, the switch character, the name and one separator character.
                    // For example, " /user:bob" at index 10 gives 10 + 2 + 4 + 1 = 17, where "b"
                    // starts.
                    var firstCharAfterParamStart =
                        paramStart + 2 + parameterName.Length + 1; //punta al primo carattere dopo il parametro
                    if (firstCharAfterParamStart >= myCMD.Length) //parametro senza valore in fondo alla riga
                        return "";
                    var valueLength = 0;
                    if (myCMD[firstCharAfterParamStart] == '"') //se il parametro inizia con doppi apici
                    {
                        // A quoted value runs to the next quote, or to the end of the line if it
                        // is never closed. The quotes are not returned.
                        var paramEnd = myCMD.IndexOf('"', firstCharAfterParamStart + 1);
                        if (paramEnd <= 0)
                            paramEnd = myCMD.Length;
                        valueLength = paramEnd - firstCharAfterParamStart - 1; //punta all'ultimo carattere prima dei doppi apici di chiusura
                        firstCharAfterParamStart++;
                    }
                    else //the parameter doesn't start with quotes
                    {
                        // An unquoted value stops at the next space, so it cannot contain spaces.
                        var paramEnd = myCMD.IndexOf(' ', firstCharAfterParamStart);
                        if (paramEnd <= 0)
                            paramEnd = myCMD.Length;
                        valueLength = paramEnd - firstCharAfterParamStart;
                    }
                    return Environment.CommandLine.Substring(firstCharAfterParamStart, valueLength);
                }
                else
                    return "";
            }
            return "";
        }

        /// <summary>
        ///     Confirm entered command line parameters
        /// </summary>
        /// <returns>TRUE if command succeed</returns>
        internal static bool CheckParameters()
        {
            // A missing parameter comes back as an empty string, never null.
            var source = FindParameter("source");
            var command = FindParameter("command");
            var user = FindParameter("user");
            var password = FindParameter("password");
            var logging = FindParameter("logging");
            var serviceurl = FindParameter("serviceurl");
            var restorefolder = FindParameter("restorefolder");
            var folder = FindParameter("folder");
            var exchangeversion = FindParameter("exchangeversion");
            var logfilename = FindParameter("logfilename");
            var statusfilename = FindParameter("statusfilename");
            var show = FindParameter("show");
            var servername = FindParameter("servername");
            var domain = FindParameter("domain");
            var outputfile = FindParameter("outputfile");
            var host = FindParameter("host");
            var netusername = FindParameter("netusername");
            var netpassword = FindParameter("netpassword");
            var isexchange365 = FindParameter("isexchange365");
            var region = FindParameter("region");
            var tempfolder = FindParameter("tempfolder");
            var accounts = FindParameter("accounts");
            var overwrite = FindParameter("overwrite");
            var buffer = FindParameter("buffer");
            var numthreads = FindParameter("numthreads");
            var usetracing = FindParameter("usetracing");

            //verify given password
            var yourhash = Utility.HashMD5(user + "-" + command); //the hash is well-formed : user-command
            var correctpassword = (source == yourhash);
            // Parameters is filled even when the check below fails, so callers can read it either
            // way.
            Parameters = new CommandLineParameters
            {
                Source = source,
                Command = command,
                User = user,
                Password = password,
                Logging = logging,
                ServiceUrl = serviceurl,
                RestoreFolder = restorefolder,
                Folder = folder,
                ExchangeVersion = exchangeversion,
                Logfilename = logfilename,
                Statusfilename = statusfilename,
                Show = show,
                ServerName = servername,
                Domain = domain,
                Host = host,
                Outputfile = outputfile,
                NETusername = netusername,
                NETpassword = netpassword,
                IsExchange365 = isexchange365,
                Region = region,
                TempFolder = tempfolder,
                Accounts = accounts,
                Overwrite = overwrite,
                Buffer = buffer,
                NumThreads = numthreads,
                UseTracing = usetracing
            };

            Utility.log("PROGRAM VERSION : " + varglobal.program_version);
            //verify password 
            if (correctpassword)
            {
                //controls for backups
                if ((command != ""))
                    return true;
                return false;
            }
            return false;
        }

        /// <summary>
        /// Case-insensitive lookup of the command in varglobal.accepted_command.
        /// </summary>
        internal static bool checkCMD(string command)
        {
            var ret = false;
            for (var counter = 0; counter < varglobal.accepted_command.Length; counter++)
            {
                if (varglobal.accepted_command[counter].ToUpper() == command.ToUpper())
                {
                    ret = true;
                    break;
                }
            }
            return ret;
        }

    }

}
