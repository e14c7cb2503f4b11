/*
 * Reads a remote address and port from an XML configuration file, then builds a TCP client helper
 * from them and registers disconnect and data-received handlers on it. The settings lookup runs
 * from loadSetting through getFieldNode, which reads the file via readStringFromTxt and selects a
 * Field element, to getAttribute, which pulls its "para" attribute. The static tipFile must name
 * an existing file before an instance is constructed; otherwise no settings are loaded and IP and
 * Port keep their defaults.
 */
using DriverLibrary;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using DataRWDalDrive;
using System.Xml;
using SOCON.API;


namespace DriverManager.HXTip_CALLAVIO_SMTP2
{
    public partial class CALLAVIOTips : TipsBase
    {
        /// <summary>
        /// Static, so every instance reads the same configuration path, and it is read again on
        /// each getFieldNode call.
        /// </summary>
        public static string tipFile;
        private Thread checkTipStatusThread;
        private XmlNode fieldNode;
        private string ip;
        private int port;
        private string localIp;
        private int localPort;
        private object sendLock = new object();
        private byte[] receiveBuffer = new byte[0];
        private byte[] frameBuffer = new byte[0];
        private string replyText = string.Empty;
        private bool isConnected;
        private string deviceId;
        private ManualResetEvent abortEvent = new ManualResetEvent(false);
        private ManualResetEvent receiveEvent = new ManualResetEvent(false);
        private TcpClientHelper tcpClient;
        private float minValue;
        private float maxValue;
        private Stopwatch replyHoldWatch = new Stopwatch();
        private bool checkTipStatusRunning;
        private int sendInterval;
        private int retryCount;
        private int errorCount;
        private int readInterval;
        private int reconnectInterval;
        private int messageIndex;
        private Dictionary<int, string> statusTexts = new Dictionary<int, string>();
        private object receiveLock = new object();
        private byte sentCommandByte;
        private object queueLock;
        private Stopwatch tipStateWatch = new Stopwatch();
        private int[] velocityLevels = new int[0];
        private object stateLock;
        private bool isSending;
        private Stopwatch reconnectWatch;
        private bool replyOk;
        private int replyTimeout = 3000;
        private object openLock = new object();
        private object checkTipStatusLock = new object();
        private bool disposed;
        private int hXJMAOHoZb, minTemperature, maxTemperature, minHumidity, maxHumidity, axisCount;
        private bool isInitData;
        private string AddressConfig;

        /// <summary>
        /// loadSetting must run before the TcpClientHelper is created, because the helper is built
        /// from IP and Port and would otherwise get an empty address and port 0.
        /// </summary>
        public CALLAVIOTips(string deviceName)
        {
            DeviceName = deviceName;
            loadSetting();
            RunManager(deviceName);
            tcpClient = new TcpClientHelper(IP, Port);
            tcpClient.AddDisconnectedHandler(OnListenPortStatusChanged);
            tcpClient.AddDataReceivedHandler(OnListenPortDataReceived);
        }

        public string IP
        {
            get { return ip; }
            set { ip = value; }
        }

        public int Port
        {
            get { return port; }
            set { port = value; }
        }

        /// <summary>
        /// Reads and parses the whole file on every call, so loadSetting parses it twice; any read
        /// or parse error is swallowed and null is returned, the same as for a missing file or no
        /// matching Field.
        /// </summary>
        private XmlNode getFieldNode(string fieldName)
        {
            XmlNode root = null;

            try
            {
                string strFullFileName = "";
                bool blnHasXML = false;

              
                    strFullFileName = tipFile;
                    blnHasXML = System.IO.File.Exists(strFullFileName);


                if (blnHasXML)
                {
                    string strXML = readStringFromTxt(strFullFileName);
                    System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                    doc.LoadXml(strXML);
                    // fieldName is inserted directly into the XPath, e.g. "RemotePort" gives
                    // //Configuration/Field[@name='RemotePort'], and only the first match is
                    // returned.
                    root = doc.SelectSingleNode("//Configuration/Field[@name='" + fieldName + "']");
                }
            }
            catch (Exception)
            {
            }

            return root;
        }

        private string readStringFromTxt(string filePath)
        {
            // FileShare.ReadWrite lets the file be read even while another process has it open for
            // writing.
            using (System.IO.FileStream fsx = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
            {
                // The content is decoded as GB2312 rather than the platform default.
                using (System.IO.StreamReader reader = new System.IO.StreamReader(fsx, Encoding.GetEncoding("GB2312")))
                {
                    return reader.ReadToEnd();
                }
            }
        }
        /// <summary>
        /// 通过字段名和属性名获取节点属性值.
        /// </summary>
        private string getAttribute(XmlNode fieldNode, string attribName, string defaultValue)
        {
            // The default is returned when the node is null or lacks the attribute.
            string retVal = defaultValue;

            if (fieldNode != null)
            {
                if (fieldNode.Attributes[attribName] != null)
                {
                    retVal = fieldNode.Attributes[attribName].InnerText;
                }
            }

            return retVal;
        }

        private void loadSetting()
        {
            try
            {
                XmlNode node;

            
                node = getFieldNode("RemoteAddr");
                if (node != null)
                {
                    // A RemoteAddr field without a para attribute sets IP to an empty string.
                    IP = getAttribute(node, "para", "");
                }

                node = getFieldNode("RemotePort");
                if (node != null)
                {
                    // para="5000" gives Port 5000; a missing or non-numeric value makes int.Parse
                    // throw, the catch below swallows it, and Port stays unchanged while an
                    // already assigned IP is kept.
                    Port = int.Parse(getAttribute(node, "para", ""));
                }
            }
            catch (Exception)
            {
            }
        }

    }
}
