using System.Text.RegularExpressions;

namespace Dorletia
{
    /// <summary>
    /// Marks the run as failed and writes each collected error to the log.
    /// </summary>
    public static class ErrorLogIniWrite
    {
        /// <summary>
        /// Every array must hold at least ErrNum entries, and ExecptionMess at least one, even when
        /// ErrNum is 0.
        /// </summary>
        public static void WriteError(int ErrNum, string[] Category, string[] Activity, string[] Reason, string[] TargetName, string[] TargetType, string[] InvocInfo,
            string[] ExecptionMess)
        {
            varglobal.IfErr = true;
            varglobal.Risultato = "PWFAIL";
            varglobal.Sflag = false;
            // Line breaks are flattened so each message stays on a single log line.
            varglobal.Error = Regex.Replace(ExecptionMess[0], @"\r\n?|\n", " ");
            for (var counter = 0; counter < ErrNum; counter++)
            {
                Utility.log("ERROR_" + counter + "_FOUND AT: " + Regex.Replace(InvocInfo[counter], @"\r\n?|\n", " "));
                Utility.log("CATEGORY: " + Category[counter]);
                Utility.log("ACTIVITY: " + Activity[counter]);
                Utility.log("REASON: " + Reason[counter]);
                Utility.log("TARGET_NAME: " + TargetName[counter]);
                Utility.log("TARGET_TYPE: " + TargetType[counter]);
                Utility.log("EXCEPTION_MESSAGE: " + Regex.Replace(ExecptionMess[counter], @"\r\n?|\n", " "));
            }
        }
    }
}
