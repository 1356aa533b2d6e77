using System.Runtime.InteropServices;
using System.Text;

namespace Dorletia
{
    public class IniFile
    {
        public string path;

        /// <summary>
        /// Values are written as Unicode into the file at path.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern int GetPrivateProfileString(
            string section,
            string key,
            string def,
            StringBuilder retVal,
            int size,
            string filePath);

        /// <summary>
        ///     INIFile Constructor.
        /// </summary>
        /// <PARAM name="INIPath"></PARAM>
        public IniFile(string INIPath)
        {
            path = INIPath;
        }

        /// <summary>
        ///     Write Data to the INI File
        /// </summary>
        /// <PARAM name="Section"></PARAM>
        /// <PARAM name="Key"></PARAM>
        /// <PARAM name="Value"></PARAM>
        public void IniWriteValue(string Section, string Key, string Value)
        {
            WritePrivateProfileString(Section, Key, Value, path);
        }

        /// <summary>
        ///     Read Data Value From the Ini File
        /// </summary>
        /// <PARAM name="Section"></PARAM>
        /// <PARAM name="Key"></PARAM>
        /// <PARAM name="DefaultValue"></PARAM>
        /// <returns></returns>
        public string IniReadValue(string Section, string Key, string DefaultValue = "")
        {
            // Values longer than this buffer (one million characters) are cut off.
            var temp = new StringBuilder(1000000);
            // The API default is empty and DefaultValue is applied afterwards. A key stored with
            // an empty value therefore also returns DefaultValue.
            GetPrivateProfileString(Section, Key, "", temp, temp.Capacity, path);
            //if the value doesn't exist
            if (temp.ToString() == "" && DefaultValue != "")
                return DefaultValue;
            return temp.ToString();
        }
    }
}
