using System.Runtime.InteropServices;
using System.Text;

namespace DriverManager
{
    /// <summary>
    /// Thin wrapper over the Win32 profile API; every call opens the named INI file directly, with
    /// no caching.
    /// </summary>
    public static class IniHelp
    {
        /// <summary>
        /// Strings are marshalled as Unicode. The reply is written into a raw byte buffer as UTF-16.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "GetPrivateProfileString", CharSet = CharSet.Unicode)]
        private static extern int GetPrivateProfileString(string section, string key, string def, byte[] retVal, int size,
            string filePath);

        [DllImport("kernel32", EntryPoint = "WritePrivateProfileString", CharSet = CharSet.Unicode)]
        private static extern int WritePrivateProfileString(string section,
            string key,
            string val,
            string filePath);
        /// <summary>
        /// 根据节点名称与键名称获取值，如果节点或键不存在，会返回默认值def
        /// </summary>
        /// <param name="section">节点名称</param>
        /// <param name="key">键名称</param>
        /// <param name="def">如果节点或键不存在，会返回默认值def</param>
        /// <param name="filename">ini文件路径</param>
        /// <returns></returns>
        public static string GetString(string section, string key, string def, string filename)
        {
            // The size passed is 254 characters. Longer values come back cut
            // short.
            var temp = new byte[255 * sizeof(char)];
            // i is the count of characters copied, without the terminating null. Missing sections
            // or keys yield def.
            var i = GetPrivateProfileString(section, key, def, temp, temp.Length / sizeof(char) - 1, filename);
            var result = Encoding.Unicode.GetString(temp, 0, i * sizeof(char));
            return result;
        }

        /// <summary>
        /// 根据节点名称与键名称写入值
        /// </summary>
        /// <param name="section"></param>
        /// <param name="key"></param>
        /// <param name="val"></param>
        /// <param name="filename"></param>
        public static void WriteString(string section, string key, string val, string filename)
        {
            // The result is discarded, so a failed write is not reported to the caller.
            WritePrivateProfileString(section, key, val, filename);
        }
    }
}
