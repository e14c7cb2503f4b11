/*
 * Links a motion bus card to its entry in an XML axis table and loads the card's own settings from
 * it. The constructor builds the shared table path from the software information, and
 * GetCardParameter reads that file through ReadXmlFile to select the Card element whose DeviceName
 * matches. LoadLib then copies ID, IP and heartbeat settings from that element into the instance.
 * If the file or the entry is missing, the node is null and the declared defaults stay in place.
 */
using DataRWDalDrive;
using DataRWDalDrive.BLL;
using DataRWDalDrive.Model;
using DriverLibrary;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;//引入System.Net命名空间
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Xml;

namespace DriverManager.VelroTec
{
    public partial class ZMotionCardBus : CardBase
    {
        /// <summary>
        /// Static, so every instance shares one path, and each new instance overwrites it.
        /// GetCardParameter reads it, so it must be set before that call.
        /// </summary>
        public static string axisFile;

        #region 变量

        #region 配置文件变量

        /// <summary>
        /// 总线的配置文件
        /// </summary>
        private XmlNode _cardParameterNode = null;

        #endregion

        #region 总线变量

        /// <summary>
        /// Set to the software NameSpace at the end of the constructor, not read back from the
        /// card.
        /// </summary>
        string _libraryVersion = string.Empty;

        /// <summary>
        /// 总线句柄，唯一表示
        /// </summary>
        public IntPtr g_handle = new IntPtr();

        /// <summary>
        /// 卡索引
        /// </summary>
        public int CardId = 0;//卡索引号

        public string IP
        {
            get;set;
        } = "127.0.0.1";
        int _hasRead = 0;

        /// <summary>
        /// 配置的轴信息键值对：key=索引号（0-26），Value = 轴名称
        /// </summary>
        private Dictionary<HXAxis, string> _axisifo = new Dictionary<HXAxis, string>();

        /// <summary>
        /// 控制字地址，20190318更改：运动轴考虑为0或者7002,其他的为我的选项0或者7003
        /// </summary>
        private Dictionary<HXAxis, string> _ctrlByte = new Dictionary<HXAxis, string>();

        /// <summary>
        /// 状态字地址
        /// </summary>
        private Dictionary<HXAxis, string> _statusByte = new Dictionary<HXAxis, string>();

        /// <summary>
        /// 速度地址
        /// </summary>
        private Dictionary<HXAxis, string> _speedAddress = new Dictionary<HXAxis, string>();

        /// <summary>
        /// 电流的地址
        /// </summary>
        private Dictionary<HXAxis, string> _curAddress = new Dictionary<HXAxis, string>();

        /// <summary>
        /// 当前位置的地址
        /// </summary>
        private Dictionary<HXAxis, string> _curPosAddress = new Dictionary<HXAxis, string>();

        /// <summary>
        /// 读取力矩
        /// </summary>
        private Dictionary<HXAxis, string> _torqueAddress = new Dictionary<HXAxis, string>();

        /// <summary>
        /// 故障码
        /// </summary>
        private Dictionary<HXAxis, string> _errCodeAddress = new Dictionary<HXAxis, string>();

        /// <summary>
        /// 轴的刹车、伺服输出和正限位、负限位、原点、报警、就绪输入、清报警输出（配置的字符串）
        /// </summary>
        private Dictionary<HXAxis, string> brakeOutputs = new Dictionary<HXAxis, string>(), servoOnOutputs = new Dictionary<HXAxis, string>(),
            fwdLimitInputs = new Dictionary<HXAxis, string>(), revLimitInputs = new Dictionary<HXAxis, string>(), homeInputs = new Dictionary<HXAxis, string>(),
            alarmInputs = new Dictionary<HXAxis, string>(), servoReadyInputs = new Dictionary<HXAxis, string>(), alarmClearOutputs = new Dictionary<HXAxis, string>();

        private XmlNode configDocument;
        private int axisCount;
        private string AminCoffsets, AmaxCoffsets;
        private bool disposed;
        private int lastCheckTick;
        private Timer heartbeat;

        #endregion

        /// <summary>
        /// Initialised to false and not changed by any shown method.
        /// </summary>
        private bool _usePysaxis = false;


        private IntPtr _com = IntPtr.Zero;

        private object rwlockCmd = new object();

        private object statusLock = new object();

        /// <summary>
        /// 心跳线程
        /// </summary>
        private Thread trdHeartbeat = null;
        int _count = 0;
        #endregion

        #region 构造函数

        private ZMotionCardBus()
        {
        }

        /// <summary>
        /// The order matters: axisFile must be set before GetCardParameter reads it, and
        /// _cardParameterNode must be set before LoadLib reads it.
        /// </summary>
        public ZMotionCardBus(string deviceName)
        {
            SetDeviceName(this, deviceName);

            SoftwareInformation soft = new SoftwareInformationBLL().GetSoftwareInfo();

            // For example, NameSpace "Abc" with an empty ParticularYear gives the base directory,
            // a backslash, "Abc", then the verbatim TableInfo/AxisInfo.xml suffix. A null or empty
            // year adds nothing.
            axisFile = AppDomain.CurrentDomain.BaseDirectory + "\\" + soft.NameSpace + (string.IsNullOrEmpty(soft.ParticularYear) ? string.Empty : soft.ParticularYear) + @"\\TableInfo\\AxisInfo.xml";
            _cardParameterNode = GetCardParameter(deviceName);
            LoadLib();
            // The axes, inputs, outputs and zones come from the file the static constructor names
            // (base directory + string 4292); CardId must be loaded first.
            ReadConfig((string)ConcatText(GetBaseDirectory(GetCurrentDomain()), GetText(4292)));
            ReWriteXml(axisFile);
            _libraryVersion = soft.NameSpace;
        }
        #endregion

        #region 总线方法
        /// <summary>
        /// The file is kept as it was read.
        /// </summary>
        private void ReWriteXml(string file)
        {
        }

        private XmlNode GetCardParameter(string deviceName)
        {
            XmlDocument xml = new XmlDocument();

            // A missing file is not an error here: the null result makes LoadLib keep the
            // defaults.
            if (!File.Exists(axisFile))
            {
                return null;
            }

            string xmlText = ReadXmlFile(axisFile);
            xml.LoadXml(xmlText);
            // Matches a Card under the AxisInfo root whose DeviceName child text equals deviceName
            // exactly. If several cards match, the first in document order is used.
            XmlNode node = xml.SelectSingleNode($"AxisInfo/Card[DeviceName='{deviceName}']");
            return node == null ? null : node;
        }
        private string ReadXmlFile(string file)
        {
            // FileShare.ReadWrite lets the file be read while another handle holds it open for
            // writing.
            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // Decodes with the system's default ANSI code page, so the file's bytes must be in
                // that encoding.
                using (StreamReader sr = new StreamReader(fs, Encoding.Default))
                {
                    return sr.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Returns the InnerText of the first node matching the XPath nodeName. If xmldoc is null
        /// or nothing matches, it returns defaultValue.
        /// </summary>
        private string GetInnerValue(XmlNode xmldoc, string nodeName, string defaultValue)
        {
            string value;
            if (xmldoc != null && xmldoc.SelectSingleNode(nodeName) != null)
            {
                value = xmldoc.SelectSingleNode(nodeName).InnerText;
            }
            else
            {
                value = defaultValue;
            }
            return value;
        }
        /// <summary>
        /// 加载/读取总线本身的参数：总线ID-CardId ，状态字
        /// </summary>
        private void LoadLib()
        {
            // A null node leaves CardId at 0, IP at its default, and Heartbeat and HeartbeatEnable
            // untouched.
            if (_cardParameterNode != null)
            {
                #region 加载卡1的参数
                XmlNode xn = _cardParameterNode.SelectSingleNode("ID");
                if (xn != null)
                {
                    // TryParse writes 0 on failure, so a non-numeric ID still resets CardId to 0.
                    int.TryParse(xn.InnerText, out CardId);
                }

                xn = _cardParameterNode.SelectSingleNode("IP");
                if (xn != null)
                {
                    IP = xn.InnerText;
                }

                xn = _cardParameterNode.SelectSingleNode("Heartbeat");
                if (xn != null)
                {
                    int hea = 0;
                    // A non-numeric value gives 0, so Heartbeat is set to 0 rather than left
                    // unchanged.
                    int.TryParse(xn.InnerText, out hea);
                    Heartbeat = hea;
                }

                xn = _cardParameterNode.SelectSingleNode("IsHeartbeat");
                if (xn != null)
                {
                    int hasHeartbeat = 0;
                    int.TryParse(xn.InnerText, out hasHeartbeat);
                    // Only the exact number 1 enables the heartbeat. "0", "2" or unparsable text
                    // all set it to false.
                    HeartbeatEnable = hasHeartbeat == 1 ? true : false;
                }

                #endregion
            }
        }

        #endregion
    }

}
