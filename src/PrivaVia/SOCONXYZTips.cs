namespace DriverManager.PrivaVia
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Text;
    using System.Threading;
    using System.Xml;
    using DataRWDalDrive.Model;
    using DriverLibrary;
    using SOCON.API;
    using SOCON.API.Utility;
    using utilitys;

    public partial class SOCONXYZTips : TipsBase
    {
        public static string tipFile;
        private Thread OccupancyThread;
        private SCDevice m_SCDevice = new SCDevice();
        private XmlNode m_xmlframe = null;
        private int m_nConnectType = 0;
        private string tipName { get; set; } = "THA1G23653NMX56";
        private string DeviceAddress { get; set; } = @"\Robot\XYZTip";
        private int DevicePort { get; set; } = 4001;
        private int Baud = 115200;
        private uint TimeFrame = 100 * 1000;
        private bool m_bThreadExit = false;
        private int PR_STEP = 0;
        private int VR_HEAT = 0;
        private int VR_VOLTSTEP = 50;
        private int VTHRESHOLD = 50;
        private int VR_HEATCLEAN = 300;
        private int VR_HEIGHT = 300;
        private float m_fAverage_60min = 0;
        private float m_fAverage_30min = 0;
        private float m_fAverage_15min = 0;
        private float m_fAverage_5min = 0;
        private float m_fAverage = 0;

        private object g_locker_client = null; //=仪器链接时的锁
        private object g_locker_client_data = null; //仪器数据相关操作的锁。
        private object g_locker_device = null; //=设备通信时的锁

        private bool RecvThreadOffline = false;
        private Stopwatch RecvThreadWatcher = new Stopwatch();

        private SOCONXYZTips()
        {
            this.g_locker_client = new object();
            this.g_locker_client_data = new object();
            this.g_locker_device = new object();
        }

        public SOCONXYZTips(string deviceName)
        {
            this.g_locker_client = new object();
            this.g_locker_client_data = new object();
            this.g_locker_device = new object();

            // The background thread starts before tipFile and m_xmlframe are set, so anything it
            // reads from them may still be null or from a previous instance, since tipFile is
            // static.
            StartOccupancyThread(this, deviceName);
            SoftwareInformation si = BasisInfoManager.getSoftwareInformation();
            // tipFile is static and shared by every instance; each construction overwrites it.
            // Example: SoftwareType "A", empty SoftwareName gives BaseDirectory +
            // "Configs\A\TipFile.xml".
            tipFile = System.AppDomain.CurrentDomain.BaseDirectory + @"Configs\" + si.SoftwareType
                + (string.IsNullOrEmpty(si.SoftwareName) ? string.Empty : @"\" + si.SoftwareName)
                + @"\TipFile.xml";

            // Returns null when the file or the Device node is missing; the Load steps below then
            // keep the field defaults.
            m_xmlframe = getXmlNode(deviceName);
            LoadConnectSettings();
            LoadTipFile(tipFile);
            LoadVoltageConfig();
            // Runs after LoadConnectSettings so m_nConnectType reflects the XML; the value is cast
            // without range checks.
            SetConnectParameters(m_SCDevice, (e_ConnectType)m_nConnectType);

            if (m_SCDevice != null)
            {
                // Slots 1 and 2 are registered as HW_None_Name and slot 3 as the tip device, in
                // that order.
                m_SCDevice.UpdateDevice(1, DeviceTypeEnum.HW_None_Name);
            }
            if (m_SCDevice != null)
            {
                m_SCDevice.UpdateDevice(2, DeviceTypeEnum.HW_None_Name);
            }
            if (m_SCDevice != null)
            {
                m_SCDevice.UpdateDevice(3, DeviceTypeEnum.HW_Tips_Name);
            }
        }

        private XmlNode getXmlNode(string deviceName)
        {
            if (!File.Exists(tipFile))
            {
                return null;
            }
            string text = ReadFileText(tipFile);
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(text);
            // deviceName is concatenated into the XPath unquoted-escaped, so a name containing an
            // apostrophe changes the query; the first matching Device wins.
            XmlNode devicenode = xmlDocument.SelectSingleNode("//Device[@DeviceName='" + deviceName + "']");
            if (devicenode == null)
            {
                return null;
            }
            XmlNode xmldevice = devicenode.SelectSingleNode("Frame");
            return xmldevice;
        }

        private string ReadFileText(string path)
        {
            // FileShare.ReadWrite lets the file be read while another process holds it open for
            // writing.
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (StreamReader streamReader = new StreamReader(fs, Encoding.UTF8))
                {
                    return streamReader.ReadToEnd();
                }
            }
        }

        private string GetAttributeValue(XmlNode node, string attributeName, string defaultValue)
        {
            if (node == null)
            {
                return defaultValue;
            }
            // A present but empty attribute returns an empty string, not defaultValue.
            if (node.Attributes[attributeName] != null)
            {
                return node.Attributes[attributeName].Value.Trim();
            }
            return defaultValue;
        }

        private void LoadConnectSettings()
        {
            if (m_xmlframe == null)
            {
                return;
            }
            XmlNode xmlNode = m_xmlframe.SelectSingleNode("ConnectType");
            bool flag = xmlNode != null;
            if (flag)
            {
                string innerText = xmlNode.InnerText.Trim();
                // On a parse failure TryParse sets m_nConnectType to 0, which selects the TCP
                // branch below.
                int.TryParse(innerText, out this.m_nConnectType);
            }
            bool flag2 = this.m_nConnectType == 0;
            if (flag2)
            {
                // With connect type 0, the TCPAddress text is stored in tipName, not
                // DeviceAddress.
                xmlNode = m_xmlframe.SelectSingleNode("TCPAddress");
                bool flag3 = xmlNode != null;
                if (flag3)
                {
                    string innerText2 = xmlNode.InnerText.Trim();
                    tipName = innerText2;
                }
            }
            else
            {
                // For any nonzero type, CleanFrame supplies DeviceAddress and Height supplies
                // DevicePort.
                xmlNode = m_xmlframe.SelectSingleNode("CleanFrame");
                bool flag4 = xmlNode != null;
                if (flag4)
                {
                    string innerText3 = xmlNode.InnerText.Trim();
                    DeviceAddress = innerText3;
                }
                xmlNode = m_xmlframe.SelectSingleNode("Height");
                bool flag5 = xmlNode != null;
                if (flag5)
                {
                    string innerText4 = xmlNode.InnerText.Trim();
                    // Convert.ToInt32 throws on non-numeric or overflowing text, unlike the
                    // TryParse above, which aborts construction.
                    DevicePort = Convert.ToInt32(innerText4);
                }
            }
        }
    }
}
