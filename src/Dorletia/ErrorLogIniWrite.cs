using System.Text.RegularExpressions;

namespace Dorletia
{
    public static class ErrorLogIniWrite
    {
        public static void WriteError(int ErrNum, string[] Category, string[] Activity, string[] Reason, string[] TargetName, string[] TargetType, string[] InvocInfo,
            string[] ExecptionMess)
        {
            varglobal.IfErr = true;
            varglobal.Risultato = "PWFAIL";
            varglobal.Sflag = false;
            varglobal.Error = Regex.Replace(ExecptionMess[0], @"\r\n?|\n", " ");
            for (var counter2 = 0; counter2 < ErrNum; counter2++)
            {
                Utility.log("ERROR_" + counter2 + "_FOUND AT: " + Regex.Replace(InvocInfo[counter2], @"\r\n?|\n", " "));
                Utility.log("CATEGORY: " + Category[counter2]);
                Utility.log("ACTIVITY: " + Activity[counter2]);
                Utility.log("REASON: " + Reason[counter2]);
                Utility.log("TARGET_NAME: " + TargetName[counter2]);
                Utility.log("TARGET_TYPE: " + TargetType[counter2]);
                Utility.log("EXCEPTION_MESSAGE: " + Regex.Replace(ExecptionMess[counter2], @"\r\n?|\n", " "));
            }
        }
    }
}
