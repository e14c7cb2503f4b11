/*
 * Sets up a TipsBase driver for an SCDevice by reading connection settings from a per-workshop XML
 * file when the instance is constructed. The public constructor first builds the shared tipFile
 * path, then finds this device's config node, then copies its connection fields into the driver,
 * then calls ReadConfig, and finally binds the device. Each step relies on the state set by the
 * step before it. The com1 value chosen during this sequence decides both which settings are read
 * and the connection type passed to SetIDevice.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using SOCON.API;
using DriverLibrary;
using DataRWDalDrive.Model;
using System.IO;
using System.Xml;
using log4net;
using System.Windows;
namespace DriverManager.HXTip_SOCON_ST1000
{
    public partial class SOCONTips : TipsBase
    {
        #region Fields

        private SCDevice soconDevice = new SCDevice();

        /// <summary>
        /// Because this field is static, every instance shares it, and each constructor call
        /// overwrites it with the path for the current login.
        /// </summary>
        public static string tipFile;
        private Thread checkThread;
        private XmlNode _config = null;

        private int comPort = 0;

        private string comIP { get; set; } = "";

        private string comMac { get; set; } = "";

        private int tipND { get; set; } = 4001;

        private int m_nCount = 0;
        private uint BaudRate = 100000;
        private bool isCheckRunning = false;

        private int comBaudRate = 115200;
        private int portIndex = 0;

        private float m_weight = 0.0F;

        private float m_weightHead = 0.0F;
        private float m_HeadWeightingValue = 0.0F;
        private float m_HeadValue = 0.0F;
        private float m_weightAlarm = 0.0F;

        private float m_PolMaxWeight = 0.0F;

        private object _locker = new object();

        private object comLock = new object();
        private bool StartWork = false;
        private Stopwatch jAlq5jk6h2 = new Stopwatch();


        #endregion Fields

        #region Method

        /// <summary>
        /// 构造函数
        /// </summary>
        private SOCONTips()
            : base()
        {
        }

        #endregion Method

        public SOCONTips(string deviceName)
            : this()
        {
            Init(deviceName);

            var loginfo = SoftwareInformation.LoginInformation;

            // With Workshop "W1" and Plant "P2" this gives BaseDirectory\Config\W1_P2.xml. With an
            // empty Plant it gives BaseDirectory\Config\W1.xml.
            tipFile = AppDomain.CurrentDomain.BaseDirectory + @"\Config\" + loginfo.Workshop + (string.IsNullOrEmpty(loginfo.Plant) ? string.Empty : "_" + loginfo.Plant) + ".xml";

            // This call must follow the tipFile assignment above, because GetXmlFile reads that
            // field.
            _config = GetXmlFile(deviceName);
            RefreshConfigTipData();
            ReadConfig(tipFile);

            // If com1 was missing or not a number, comPort is still 0 here, so the enum value for
            // 0 is used.
            SetIDevice(soconDevice, (SOCON.API.Utility.e_ConnectType)comPort);
        }

        /// <summary>
        /// Returns the config child of the matching device element. Returns null when the file does
        /// not exist or no device element has this name.
        /// </summary>
        private XmlNode GetXmlFile(string deviceName)
        {
            XmlNode result = null;
            if (File.Exists(tipFile))
            {
                var strDes = FileReadText(tipFile);
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(strDes);

                // The // axis searches the whole document, and SelectSingleNode returns the first
                // device element that matches.
                XmlNode node = doc.SelectSingleNode("//device[@name='" + deviceName + "']");
                bool isHaveConfig = node != null;
                if (isHaveConfig)
                    result = node.SelectSingleNode("config");
                else
                    result = null;
            }

            return result;
        }

        private string FileReadText(string path)
        {
            // FileShare.ReadWrite allows the file to be opened while another handle has it open
            // for writing.
            using (FileStream fsRead = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (var reader = new StreamReader(fsRead, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }

        }

        #region

        /// <summary>
        /// Returns the inner text of the named child exactly as stored, without trimming. Falls
        /// back to valInit when the node or the child is missing.
        /// </summary>
        private string GetConfigSet(XmlNode node, string name, string valInit)
        {
            bool isHaveConfigItem = node != null;
            string val = valInit;
            if (isHaveConfigItem && node.SelectSingleNode(name) != null)
                val = node.SelectSingleNode(name).InnerText;

            return val;
        }

        private void RefreshConfigTipData()
        {
            if (_config == null)
                return;

            XmlNode node = _config.SelectSingleNode("com1");
            // If the text does not parse as an integer, TryParse sets comPort to 0, which selects
            // the serial branch below.
            if (node != null)
                int.TryParse(node.InnerText.Trim(), out comPort);

            // A comPort of 0 reads the serial port setting (COM), and any other value the network
            // address (IP) and port instead.
            if (comPort == 0)
            {
                node = _config.SelectSingleNode("comport");
                if (node != null)
                    COM = node.InnerText.Trim();
            }
            else
            {
                // The IP property is filled from the mac element.
                node = _config.SelectSingleNode("mac");
                if (node != null)
                    IP = node.InnerText.Trim();

                node = _config.SelectSingleNode("tipND");
                // Unlike com1, Convert.ToInt32 throws on text that is not a number instead of
                // falling back to 0.
                if (node != null)
                    Port = Convert.ToInt32(node.InnerText.Trim());
            }
        }

        #endregion
    }
}
