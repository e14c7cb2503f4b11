using System;
using System.Text;
using System.Xml;
using System.Threading;
using System.Diagnostics;
using System.IO;

using DriverLibrary;
using SOCON.API;

namespace DriverManager.TordaVia_SOCON_SCM4
{
    public partial class SOCONMATips : TipsBase
    {
        private SCDeviceMA test = new SCDeviceMA();

        public static String tipFile;
        private Thread theCheckConnectThread;
        private XmlNode xmlNode_Info = null;
        private int conType = 0;
        private String path { get; set; } = "DD";
        private String IPAdress { get; set; } = "192.168.4.3";
        private int port { get; set; } = 4001;
        private int baudrate = 115200;
        private uint Timeout = 100000;

        private bool blueTooth = false;

        private int refreshCount = 0;
        private int checkData_End = 0;
        private int reFreshTipInterval = 50;
        private int noConnectTimes = 50;
        private int sleepTimes = 300;
        private int checkConnectSleepTimes = 300;

        private float fastWarningTemp = 0;
        private float fastMaxTemp = 0;
        private float maxWarningTemp = 0;
        private float footWarningTemp = 0;
        private float maxFootTemp = 0;

        private object objRef = new object();

        private object refreshTipDataObjRef = new object();

        private object refreshFootDataObjRef = new object();

        private bool startChecked = false;

        private Stopwatch sw_test = new Stopwatch();

        private SOCONMATips()
        {
            
        }

        public SOCONMATips(String deviceName)
        {
            DeviceName = deviceName;
            DataRWDalDrive.Model.SoftwareInformation softwareInformation = DriverUtility.GetSoftwareInformation();
            tipFile = string.Concat(new string[]
            {
                AppDomain.CurrentDomain.BaseDirectory,
                "<tip-config-folder>",
                softwareInformation.ProductName,
                string.IsNullOrEmpty(softwareInformation.ProductType) ? string.Empty : string.Concat("<type-separator>", softwareInformation.ProductType),
                "<tip-config-extension>"
            });
            // Order matters: tipFile must be built before the lookup, and xmlNode_Info must be set
            // before GetConnectInfo reads it; the device then connects with whatever conType
            // resulted, 0 when nothing was found.
            xmlNode_Info = GetXmlNode_Info(deviceName);
            GetConnectInfo();
            ReadXml(tipFile);
            DriverUtility.GetVersion();
            test.Connect((SOCON.API.Utility.e_ConnectType)conType);
        }

        private XmlNode GetXmlNode_Info(String b)
        {
            XmlNode xmlNode1 = null;
            if (File.Exists(tipFile))
            {
                String str = GetPathFromFile(tipFile);
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(str);
                // The device name is spliced into the XPath literal unescaped, so a name
                // containing a single quote makes the expression invalid and SelectSingleNode
                // throws.
                XmlNode xmlNode = (XmlNode)xmlDocument.SelectSingleNode(string.Concat("RewriteInfo/RewriteItems[@Name ='", b, "']"));
                if (xmlNode != null)
                {
                    // This path is relative to the matched RewriteItems node, so the Info element
                    // must sit under a nested RewriteInfo inside that item; otherwise null is
                    // returned and defaults are kept.
                    xmlNode1 = (XmlNode)xmlNode.SelectSingleNode("RewriteInfo/Info");
                }
            }
            return xmlNode1;
        }

        private string GetPathFromFile(string b)
        {
            String end;
            // FileShare.ReadWrite lets the settings file be read while another process holds it
            // open for writing.
            using (FileStream fileStream = new FileStream(b, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (StreamReader streamReader = new StreamReader(fileStream, Encoding.Default))
                {
                    end = streamReader.ReadToEnd();
                }
            }
            return end;
        }

        private string getXmlString(XmlNode b, string c, string e)
        {
            string str;
            // Returns the default e when the node or the child selected by c is absent; a present
            // child is returned trimmed, even when empty.
            if (b == null)
            {
                str = e;
            }
            else if (b.SelectSingleNode(c) != null)
            {
                str = b.SelectSingleNode(c).InnerText.Trim();
            }
            else
            {
                str = e;
            }
            return str;
        }

        private void GetConnectInfo()
        {
            if (xmlNode_Info == null)
                return;

            XmlNode xmlNode = (XmlNode)xmlNode_Info.SelectSingleNode("ConnectType");
            if (xmlNode != null)
            {
                String s = xmlNode.InnerText.Trim();
                // On a non-numeric value TryParse sets conType to 0, so a bad entry falls back to
                // the path-based connection rather than keeping an earlier value.
                int.TryParse(s, out conType);
            }

            // Type 0 reads only Path; any other type reads only the address and port, leaving the
            // unused fields at their defaults.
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
                xmlNode = (XmlNode)xmlNode_Info.SelectSingleNode("IP_port");
                if (xmlNode != null)
                {
                    IPAdress = xmlNode.InnerText.Trim();
                }

                xmlNode = (XmlNode)xmlNode_Info.SelectSingleNode("Port");
                if (xmlNode != null)
                {
                    // Unlike ConnectType, a non-numeric Port throws FormatException out of the
                    // constructor.
                    port = Convert.ToInt32(xmlNode.InnerText.Trim());
                }
            }
        }
    }
}
