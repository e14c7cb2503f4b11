/*
 * Drives a tip device through an SCDeviceMA instance. The public constructor builds the path of a
 * per-software TipFile.xml and takes the Frame node of the named Device from it. It then loads
 * connection settings from that node and sets the device's connect type and its three device
 * slots. The private wrappers forward tip actions to the device and turn its string reply into an
 * int code: initialisation, reset, aspiration, movement, waiting and thresholds. GetData refreshes
 * the plunger positions of the enabled TipsCollect entries.
 */
namespace DriverManager.PrivaVia
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Text;
    using System.Threading;
    using System.Xml;
    using DataRWDalDrive.Model;
    using global::DriverLibrary;
    using SOCON.API;
    using SOCON.API.Utility;
    using utilitys;

    public partial class SOCONXYZTips : TipsBase
    {
        /// <summary>
        /// Static, so every instance shares it; each public constructor overwrites it before
        /// getXmlNode reads it.
        /// </summary>
        public static string tipFile;
        private Thread checkThread;
        private SCDeviceMA soconDevice = new SCDeviceMA();
        private XmlNode m_xmlframe = null;
        private int m_nConnectType = 0;
        private string tipName { get; set; } = "THA1G23653NMX56";
        private string DeviceAddress { get; set; } = @"\Robot\XYZTip";
        private int DevicePort { get; set; } = 4001;
        private int baudRate = 115200;
        private uint TimeFrame = 100 * 1000;
        private bool isCheckRunning = false;
        private int tipsCount = 0;
        private int oJNWwTCA4b = 0;
        private int Y9jW6y4OLY = 50;
        private int xL7WrggIkS = 50;
        private int VR_HEATCLEAN = 300;
        private int VR_HEIGHT = 300;
        private float TGhWbJMwBO = 0;
        private float mK4W15sXV7 = 0;
        private float qyNWmpbkX8 = 0;
        private float s0wWaUx4Ba = 0;
        private float WClWeXPehb = 0;

        private object g_locker_client = null; //=仪器链接时的锁
        private object IKhWjvpx0k = null; //仪器数据相关操作的锁。
        private object g_locker_device = null; //=设备通信时的锁

        private bool VPBWhMJE9L = false;
        private Stopwatch kPZWE72OXO = new Stopwatch();

        /// <summary>
        /// Attributes of the tips (which tips take which checks).
        /// </summary>
        private List<HXTipAttribut> m_Attribut = new List<HXTipAttribut>();

        /// <summary>
        /// Only creates the three lock objects: no configuration is read and the device is not
        /// configured.
        /// </summary>
        private SOCONXYZTips()
        {
            this.g_locker_client = new object();
            this.IKhWjvpx0k = new object();
            this.g_locker_device = new object();
        }

        public SOCONXYZTips(string deviceName)
        {
            this.g_locker_client = new object();
            this.IKhWjvpx0k = new object();
            this.g_locker_device = new object();

            Init(deviceName);
            SoftwareInformation si = BasisInfoManager.getSoftwareInformation();
            // Path example: with SoftwareType "A" and SoftwareName "B" this gives BaseDirectory +
            // Configs\A\B\TipFile.xml. With an empty or null SoftwareName the middle folder is
            // dropped, giving Configs\A\TipFile.xml.
            tipFile = System.AppDomain.CurrentDomain.BaseDirectory + @"Configs\" + si.SoftwareType
                + (string.IsNullOrEmpty(si.SoftwareName) ? string.Empty : @"\" + si.SoftwareName)
                + @"\TipFile.xml";

            // Order matters here. getXmlNode reads the static tipFile, so the path must be set
            // first. LoadConnectSettings reads m_xmlframe, so it must follow. SetConnectType must
            // come after both so it uses the parsed connect type.
            m_xmlframe = getXmlNode(deviceName);
            LoadConnectSettings();
            Initialize(tipFile);
            LoadVoltageConfig();
            // m_nConnectType stays 0 when the file, device, Frame or ConnectType node is absent.
            soconDevice.SetConnectType((e_ConnectType)m_nConnectType);

            if (soconDevice != null)
            {
                soconDevice.UpdateDevice(1, DeviceTypeEnum.HW_None_Name);
            }
            if (soconDevice != null)
            {
                soconDevice.UpdateDevice(2, DeviceTypeEnum.HW_None_Name);
            }
            if (soconDevice != null)
            {
                soconDevice.UpdateDevice(3, DeviceTypeEnum.HW_Tips_Name);
            }
        }

        private XmlNode getXmlNode(string deviceName)
        {
            // A missing file gives a null frame, and LoadConnectSettings then keeps every default.
            if (!File.Exists(tipFile))
            {
                return null;
            }
            string text = ReadFileText(tipFile);
            XmlDocument xmlDocument = new XmlDocument();
            // LoadXml throws on malformed XML, and the exception leaves the constructor.
            xmlDocument.LoadXml(text);
            // Takes the first Device whose DeviceName matches exactly, then its Frame child.
            // Either one being absent gives null.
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
            // FileShare.ReadWrite lets the file be read while another handle has it open for
            // writing.
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (StreamReader streamReader = new StreamReader(fs, Encoding.UTF8))
                {
                    return streamReader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Returns the trimmed attribute value. It falls back to defaultValue when the node is null
        /// or has no such attribute.
        /// </summary>
        private string GetAttribute(XmlNode node, string attributeName, string defaultValue)
        {
            if (node == null)
            {
                return defaultValue;
            }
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
            if (xmlNode != null)
            {
                string innerText = xmlNode.InnerText.Trim();
                // If the text is not an integer, TryParse sets m_nConnectType to 0, so the 0
                // branch below is taken.
                int.TryParse(innerText, out this.m_nConnectType);
            }
            // Type 0 reads only TCPAddress. Any other value reads CleanFrame and Height instead,
            // so each branch leaves the other branch's settings at their defaults.
            if (this.m_nConnectType == 0)
            {
                xmlNode = m_xmlframe.SelectSingleNode("TCPAddress");
                if (xmlNode != null)
                {
                    tipName = xmlNode.InnerText.Trim();
                }
            }
            else
            {
                xmlNode = m_xmlframe.SelectSingleNode("CleanFrame");
                if (xmlNode != null)
                {
                    DeviceAddress = xmlNode.InnerText.Trim();
                }
                xmlNode = m_xmlframe.SelectSingleNode("Height");
                if (xmlNode != null)
                {
                    // Convert.ToInt32 throws FormatException on empty or non-numeric text.
                    DevicePort = Convert.ToInt32(xmlNode.InnerText.Trim());
                }
            }
        }

        /// <summary>
        /// The frame has no voltage settings: nothing to load.
        /// </summary>
        private void LoadVoltageConfig()
        {
        }

        /// <summary>
        /// Marks a tip as taking part in a transfer or not: an inactive tip has no running command.
        /// </summary>
        private void TransferSetActive(HXTip tip, bool active)
        {
            // Only deactivation changes state. Activating a tip leaves its CmdID as it is.
            if (!active)
                tip.TipState.CmdID = string.Empty;
        }

        /// <summary>
        /// Plunger position of a volume on the tip's calibration line.
        /// </summary>
        private float CalYPos(HXTip tip, float vol = 0)
        {
            // A straight line through the tip's calibration. For example, vol 10 with CalRatio 2
            // and CalOffset 5 gives 25. The default vol of 0 gives CalOffset alone.
            return vol * tip.CalRatio + tip.CalOffset;
        }

        /// <summary>
        /// Reads the named data of the enabled tips from the device (their plunger positions).
        /// </summary>
        private void GetData(string name)
        {
            // Disabled tips are skipped and keep their previous VolumePos.
            foreach (HXTip tip in TipsCollect)
            {
                if (tip.Enable)
                {
                    GetLiquidPos(tip, out float value);
                    tip.TipState.VolumePos = value;
                }
            }
        }

        /// <summary>
        /// Device commands with int results (0 done, -1 refused), as the TipsCollect pieces use them.
        /// </summary>
        private static int Result(string reply)
        {
            // A null or empty reply gives 0 and any other text gives -1. The wrappers call through
            // ?., so a null soconDevice also yields null and thus 0.
            return string.IsNullOrEmpty(reply) ? 0 : -1;
        }

        private int InitSOPA(int id, float speed)
        {
            return Result(soconDevice?.InitSOPA(id, speed));
        }

        private int SOPAReset(int id, float position, float speed, float startSpeed, float acc, bool check, float p6, float p7, float p8, int mode)
        {
            return Result(soconDevice?.SOPAReset(id, position, speed, startSpeed, acc, check, p6, p7, p8, mode));
        }

        private int AspirateSOCA(int id, float vol, float maxSpeed, float startSpeed, float acc, bool foam, bool empty, bool block, float emptyValue, float blockValue, float foamValue, int levelMode, float probeSpeed, int id1, int timeout, float p15, float vLimit)
        {
            return Result(soconDevice?.AspirateSOCA(id, vol, maxSpeed, startSpeed, acc, foam, empty, block, emptyValue, blockValue, foamValue, levelMode, probeSpeed, id1, timeout, p15, vLimit));
        }

        private int Aspirate(int id, float vol, float maxSpeed, float startSpeed, float acc, bool p5, bool empty, bool block, float emptyValue, int p9, int timeout, float blockValue, float p12)
        {
            // Uses the device's shorter AspirateSOCA argument list, without the foam flag and the
            // level-probe parameters that the wrapper above passes.
            return Result(soconDevice?.AspirateSOCA(id, vol, maxSpeed, startSpeed, acc, p5, empty, block, emptyValue, p9, timeout, blockValue, p12));
        }

        private int WaitActionDone(int id, int timeout)
        {
            return Result(soconDevice?.WaitActionDone(id, timeout));
        }

        private int Move(int id, float position, float speed, string axis)
        {
            return Result(soconDevice?.Move(id, position, speed, axis));
        }

        /// <summary>
        /// The threshold is passed on as text unchanged; this method and the two after it differ
        /// only in the device setter they call.
        /// </summary>
        private int SetAspirateEmptyThreshhold(int id, string value)
        {
            return Result(soconDevice?.SetCerrParEmpty(id, value));
        }

        private int SetAspirateBlockThreshhold(int id, string value)
        {
            return Result(soconDevice?.SetCerrParSuckPress(id, value));
        }

        private int SetAspirateFoamThreshhold(int id, string value)
        {
            return Result(soconDevice?.SetCerrParFoam(id, value));
        }
    }
}
