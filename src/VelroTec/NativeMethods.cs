/*
 * Declares Win32 imports for reading and writing INI-style profile entries and for querying the
 * internet connection state, plus a ping-based reachability check. CheckNetStatus sends one ICMP
 * echo and reports only whether it succeeded, turning any exception into false.
 */
using System.Text;
using System.Net.NetworkInformation;
using System;
using System.Runtime.InteropServices;

namespace DriverManager.VelroTec
{
    public static class NativeMethods
    {
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        public static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        public static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        [DllImport("wininet.dll")]
        public static extern bool InternetGetConnectedState(out int connectionDescription, int reservedValue);

        /// <summary>
        /// 检测是否能够ping通某个ip;
        /// </summary>
        /// <param name="ip">目标ip</param>
        /// <returns>能ping通返回true</returns>
        public static bool CheckNetStatus(string ip)
        {
            try
            {
                //1 实例化ping类对象
                Ping p = new Ping();
                PingOptions options = new PingOptions();

                // 使用默认TTL值128，不分片
                options.DontFragment = true;

                // 设置超时时间
                int timeout = 300;     // 超时时间(毫秒)

                byte[] buf = Encoding.ASCII.GetBytes("1666");   // ping时携带的数据
                // Send blocks for up to the 300 ms timeout, so a host that answers later counts as
                // unreachable.
                PingReply pingReply = p.Send(ip, timeout, buf, options);    // 发送一个 Echo ICMP报文，并接受相应的Echo reply ICMP报文

                return pingReply.Status == IPStatus.Success;
            }
            catch (Exception)
            {
                // Null or invalid addresses and ping failures raise exceptions, so they also yield
                // false instead of propagating.
                return false;
            }
        }
    }
}
