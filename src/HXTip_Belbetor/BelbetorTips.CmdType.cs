using System.IO.Ports;
using System.Runtime.Remoting.Messaging;

using DriverLibrary;
using Newtonsoft.Json;

namespace DriverManager.HXTip_Belbetor
{
    public partial class BelbetorTips : TipsBase
    {
        /// <summary>
        /// Command codes for the tip-rack controller, each member named after its command letter.
        /// Values run from 0 in declaration order, so inserting or reordering members renumbers
        /// every later one. Upper- and lower-case members are different commands (Q reads light
        /// sensors while q reads digital sensors; S reads the rinse pump flag while s writes it),
        /// so renaming by case alone changes the command.
        /// </summary>
        public enum CmdType
        {
            /// <summary>
            /// 点灯
            /// </summary>
            D = 0,

            /// <summary>
            /// 关灯
            /// </summary>
            E,

            /// <summary>
            /// 读位置查询
            /// </summary>
            qm,

            /// <summary>
            /// 读光电查询 
            /// </summary>
            Q,

            /// <summary>
            /// 读数字传感器查询
            /// </summary>
            q,

            /// <summary>
            /// 读空闲/繁忙状态
            /// </summary>
            n,

            /// <summary>
            /// 清除整架位置数据
            /// </summary>
            W,

            /// <summary>
            /// 重启
            /// </summary>
            R,

            /// <summary>
            /// 清除整架光电数据
            /// </summary>
            C,

            /// <summary>
            /// 读本振控制器当前记录的温度
            /// </summary>
            c,

            /// <summary>
            /// 读淋洗泵标志
            /// </summary>
            S,

            /// <summary>
            /// 写淋洗泵标志
            /// </summary>
            s,

            /// <summary>
            /// 读洗针泵标志
            /// </summary>
            T,

            /// <summary>
            /// 读控制器版本
            /// </summary>
            e,

            /// <summary>
            /// 读控制器工作信息
            /// </summary>
            w
        }

    }
}
