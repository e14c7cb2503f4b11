/*
 * Maps control-card error codes to their messages in a private dictionary filled by the
 * constructor; only 1001 has a named constant.
 */
using System.Collections.Generic;

namespace DriverManager.VelroTec
{
    /// <summary>
    /// 控制卡的错误码及其描述
    /// </summary>
    public class ZMException
    {
        /// <summary>
        /// 连接失败
        /// </summary>
        public const int Err_Connection_Failed = 1001;
        /// <summary>
        /// 字典，从int值，返回字符串
        /// </summary>
        private Dictionary<int, string> m_dicEm;

        public ZMException()
        {
            // A duplicate key in this initializer would throw at construction.
            m_dicEm = new Dictionary<int, string>()
            {
                { Err_Connection_Failed, "连接失败"},
                { 1002, "端子关闭" },
            };
        }
    }

}
