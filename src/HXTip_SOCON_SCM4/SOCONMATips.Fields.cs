/*
 * Sets up a tip head driven through a SOCON device and holds its settings, timing values, locks
 * and per-tip data. The constructor builds the tip configuration file path, picks this device's
 * Info node from that file, reads the connection settings from it, calls InitTipsAxes with the
 * path and then connects the device. Axis numbers for a tip are derived from its id, and one
 * DataRow per tip id keeps its state, volume offset and head height. Device properties are written
 * per tip and reported as 0 or -1.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Xml;
using System.Threading;
using System.Diagnostics;
using System.IO;

using DriverLibrary;
using SOCON.API;

namespace DriverManager.HXTip_SOCON_SCM4
{
    public partial class SOCONMATips : TipsBase
    {
        private SCDeviceMA soconDevice = new SCDeviceMA();

        /// <summary>
        /// Static, so every instance shares one path, and each constructor call overwrites it.
        /// </summary>
        public static String tipFile;
        private Thread checkThread;
        private XmlNode xmlNode_Info = null;
        /// <summary>
        /// 0 selects the Path setting; any other value selects IP address and port. The defaults
        /// below remain when the file or a node is absent.
        /// </summary>
        private int conType = 0;
        private String path { get; set; } = "DD";
        private String IPAdress { get; set; } = "192.168.4.3";
        private int port { get; set; } = 4001;
        private int baudRate = 115200;
        private uint Timeout = 100000;

        private bool FJFUJecHIv = false;

        private int tipsCount = 0;
        private int mTCUzhPomo = 0;
        private int reFreshTipInterval = 50;
        private int ab8oym35pM = 50;
        private int sleepTimes = 300;
        private int checkConnectSleepTimes = 300;

        private float r6QoIoPIZp = 0;
        private float jB8o2Quu1F = 0;
        private float cANoQGHadl = 0;
        private float U08ovFNEjA = 0;
        private float qugoqTOAJn = 0;

        private object objRef = new object();

        private object YaooUwMnF2 = new object();

        private object refreshFootDataObjRef = new object();

        private bool isCheckRunning = false;

        private Stopwatch fH8o5BfABg = new Stopwatch();

        /// <summary>
        /// Tips registered for the database mode, by tip id.
        /// </summary>
        private Dictionary<int, bool> SupperedListDatabaseMode = new Dictionary<int, bool>();

        /// <summary>
        /// Tip info rows (state_pos, vol_pos, head_height), one per tip id.
        /// </summary>
        private DataTable tipInfo = new DataTable("TipInfo");

        private SOCONMATips()
        {
            
        }

        public SOCONMATips(String deviceName)
        {
            DeviceName = deviceName;
            DataRWDalDrive.Model.SoftwareInformation softwareInformation = DriverUtility.GetSoftwareInformation();
            // Base directory, folder, product name, then the separator and product type only when
            // a type is set, then the extension.
            tipFile = string.Concat(new string[]
            {
                AppDomain.CurrentDomain.BaseDirectory,
                "<tip-config-folder>",
                softwareInformation.ProductName,
                string.IsNullOrEmpty(softwareInformation.ProductType) ? string.Empty : string.Concat("<type-separator>", softwareInformation.ProductType),
                "<tip-config-extension>"
            });
            // Order matters: this reads tipFile, which must already be set, and GetConnectInfo
            // reads the node returned here.
            xmlNode_Info = GetXmlNode_Info(deviceName);
            GetConnectInfo();
            InitTipsAxes(tipFile);
            DriverUtility.GetVersion();
            // The integer read from the file is cast to the library's connection type enum without
            // a range check.
            soconDevice.Connect((SOCON.API.Utility.e_ConnectType)conType);
        }

        private XmlNode GetXmlNode_Info(String b)
        {
            XmlNode xmlNode1 = null;
            if (File.Exists(tipFile))
            {
                String str = GetPathFromFile(tipFile);
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(str);
                // The Info node is looked up relative to the matched item, so the full path is
                // RewriteInfo/RewriteItems[@Name=...]/RewriteInfo/Info; null results when the
                // file, the item or the Info node is missing.
                XmlNode xmlNode = (XmlNode)xmlDocument.SelectSingleNode(string.Concat("RewriteInfo/RewriteItems[@Name ='", b, "']"));
                if (xmlNode != null)
                {
                    xmlNode1 = (XmlNode)xmlNode.SelectSingleNode("RewriteInfo/Info");
                }
            }
            return xmlNode1;
        }

        private string GetPathFromFile(string b)
        {
            String end;
            // FileShare.ReadWrite lets the file be read even while another handle has it open for
            // writing.
            using (FileStream fileStream = new FileStream(b, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (StreamReader streamReader = new StreamReader(fileStream, Encoding.Default))
                {
                    end = streamReader.ReadToEnd();
                }
            }
            return end;
        }

        private string PickXmlNodeValue(XmlNode b, string c, string e)
        {
            string str;
            // Returns the default e when the node or its attribute c is absent; a present
            // attribute is returned trimmed, even when empty. Attributes, since every element child
            // of a section is an item.
            if (b == null)
            {
                str = e;
            }
            else if (b.SelectSingleNode("@" + c) != null)
            {
                str = b.SelectSingleNode("@" + c).InnerText.Trim();
            }
            else
            {
                str = e;
            }
            return str;
        }

        private void GetConnectInfo()
        {
            // With no Info node, conType stays 0, path stays "DD", and the address and port keep
            // their defaults.
            if (xmlNode_Info == null)
                return;

            XmlNode xmlNode = (XmlNode)xmlNode_Info.SelectSingleNode("ConnectType");
            if (xmlNode != null)
            {
                String s = xmlNode.InnerText.Trim();
                // On unparsable text TryParse sets conType to 0, which selects path mode.
                int.TryParse(s, out conType);
            }

            if (conType == 0)
            {
                xmlNode = (XmlNode)xmlNode_Info.SelectSingleNode("Path");
                if (xmlNode != null)
                {
                    path = xmlNode.InnerText.Trim();
                }
            }
            else
            {
                // In network mode the IP_port node holds the address and the Port node holds the
                // port number.
                xmlNode = (XmlNode)xmlNode_Info.SelectSingleNode("IP_port");
                if (xmlNode != null)
                {
                    IPAdress = xmlNode.InnerText.Trim();
                }

                xmlNode = (XmlNode)xmlNode_Info.SelectSingleNode("Port");
                if (xmlNode != null)
                {
                    // Unlike ConnectType, non-numeric text here throws a FormatException, which
                    // escapes the constructor.
                    port = Convert.ToInt32(xmlNode.InnerText.Trim());
                }
            }
        }

        private string GetComSetting()
        {
            return path;
        }

        private string GetIPAddress()
        {
            return IPAdress;
        }

        private int GetNetPort()
        {
            return port;
        }

        /// <summary>
        /// True when the list holds every tip of the head, so one broadcast command serves them all.
        /// </summary>
        private bool IsAllTips(List<HXTip> hXTips)
        {
            return hXTips.Count == tipsCount;
        }

        private void SetBusy(bool busy)
        {
            IsRunning = busy;
        }

        private void SetBreak(bool busy)
        {
            IsRunning = busy;
        }

        /// <summary>
        /// Axis ids of a tip: its Y axis (separation and main arm axis), Z axis (other arm axis) and plunger.
        /// </summary>
        private int SeparationAxisNo(HXTip tip)
        {
            // For a tip whose id's UnitDigit is 3, the separation and main axis is 13 and the
            // other axis is 23.
            return tip.TipId.UnitDigit() + 10;
        }

        private int MainAxisNo(HXTip tip)
        {
            return tip.TipId.UnitDigit() + 10;
        }

        private int OtherAxisNo(HXTip tip)
        {
            return tip.TipId.UnitDigit() + 20;
        }

        private int TipAxisNo(HXTip tip)
        {
            return tip.TipId;
        }

        private int ArmAxisNo(HXTip tip)
        {
            return tip.TipId;
        }

        /// <summary>
        /// The info row of a tip, added on first use.
        /// </summary>
        private DataRow GetTipInfo(int tipId)
        {
            // Columns are created on first call. The vol_pos and head_height columns default to
            // 0f, so a new row reads 0 there, while state_pos stays DBNull.
            if (tipInfo.Columns.Count == 0)
            {
                tipInfo.Columns.Add("tip_id", typeof(int));
                tipInfo.Columns.Add(nameof(SaveTipIndex.state_pos), typeof(object));
                tipInfo.Columns.Add(nameof(SaveTipIndex.vol_pos), typeof(float)).DefaultValue = 0f;
                tipInfo.Columns.Add(nameof(SaveTipIndex.head_height), typeof(float)).DefaultValue = 0f;
            }
            // Linear search by id; at most one row exists per id, because a row is only added when
            // none matches.
            foreach (DataRow row in tipInfo.Rows)
            {
                if ((int)row["tip_id"] == tipId)
                    return row;
            }
            // Rows.Add fills only tip_id; for example, a first GetTipInfo(5) yields (5, DBNull, 0,
            // 0).
            return tipInfo.Rows.Add(tipId);
        }

        private void SetTipInfo(int tipId, SaveTipIndex index, object value, string name)
        {
            // name picks the column, and the row is created if missing; a name that is not a
            // column throws ArgumentException.
            GetTipInfo(tipId)[name] = value;
        }

        private void SetTipInfoMd(DataRow row)
        {
            // Commits the row's pending edits, so its RowState becomes Unchanged.
            row.AcceptChanges();
        }

        private float GetLiquidOffset(int tipId)
        {
            // The direct unboxing holds because the column is typed float and defaults to 0f, even
            // on a fresh row.
            return (float)GetTipInfo(tipId)[nameof(SaveTipIndex.vol_pos)];
        }

        /// <summary>
        /// Writes a property of the tip's channel; 0 done, -1 refused.
        /// </summary>
        private int SetProperty(HXTip tip, int index, float value)
        {
            // An empty or null reply counts as success and any text as refusal; value is formatted
            // with the current culture.
            return string.IsNullOrEmpty(soconDevice?.SetProperty(tip.TipId, index, value.ToString())) ? 0 : -1;
        }
    }
}
