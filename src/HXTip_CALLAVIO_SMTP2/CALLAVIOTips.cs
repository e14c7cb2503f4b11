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
        public static string tipFile;
        private Thread GCmMKBO4w2;
        private XmlNode zJBMHiEiS6;
        private string ip;
        private int port;
        private string localIp;
        private int localPort;
        private object M5yMuhppSr = new object();
        private byte[] riaMBPW1ig = new byte[0];
        private byte[] QPBMNm0sN1 = new byte[0];
        private string iOsMZVPkQk = string.Empty;
        private bool isConnected;
        private string deviceId;
        private ManualResetEvent L1mMhof6uS = new ManualResetEvent(false);
        private ManualResetEvent xwLMkbXxrD = new ManualResetEvent(false);
        private TcpClientHelper fgHMt2PMZ3;
        private float minValue;
        private float maxValue;
        private Stopwatch QOjMEvAgil = new Stopwatch();
        private bool cVTML8xxoS;
        private int sendInterval;
        private int retryCount;
        private int errorCount;
        private int readInterval;
        private int reconnectInterval;
        private int messageIndex;
        private Dictionary<int, string> hLmMjc1s76 = new Dictionary<int, string>();
        private object ACoMViILyP = new object();
        private byte oVKMgW8a1w;
        private object queueLock;
        private Stopwatch RW6M9WmKlv = new Stopwatch();
        private int[] wnoMSjT43F = new int[0];
        private object stateLock;
        private bool isSending;
        private Stopwatch reconnectWatch;
        private bool oc1M8qG92t;
        private int QXWMC7Vd4K = 3000;
        private object Bu8Milh4J3 = new object();
        private object x7ZMTW0fQt = new object();
        private bool hRJMr5eugW;
        private int hXJMAOHoZb, ilpM1weH8R, F2wMmYkpta, rh1MaJlQhK, eWeMePit8r, JIcMb7udEd;
        private bool isInitData;
        private string AddressConfig;

        public CALLAVIOTips(string deviceName)
        {
            DeviceName = deviceName;
            loadSetting();
            RunManager(deviceName);
            fgHMt2PMZ3 = new TcpClientHelper(IP, Port);
            fgHMt2PMZ3.AddDisconnectedHandler(OnListenPortStatusChanged);
            fgHMt2PMZ3.AddDataReceivedHandler(OnListenPortDataReceived);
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
        /// Returns null when tipFile is unset, the file is missing, the XML fails to parse or no
        /// Field matches; every exception is swallowed, so callers must check for null.
        /// </summary>
        private XmlNode getFieldNode(string fieldName)
        {
            XmlNode root = null;

            try
            {
                string strFullFileName = "";
                bool blnHasXML = false;

              
                    strFullFileName = tipFile;
                    // The file is re-read and re-parsed on every lookup, so edits to it take
                    // effect on the next call without a restart.
                    blnHasXML = System.IO.File.Exists(strFullFileName);


                if (blnHasXML)
                {
                    string strXML = readStringFromTxt(strFullFileName);
                    System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                    doc.LoadXml(strXML);
                    // fieldName is placed inside the XPath literal unescaped, so a name containing
                    // an apostrophe makes SelectSingleNode throw and the method returns null.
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
            // FileShare.ReadWrite lets the settings file be read while another process holds it
            // open for writing.
            using (System.IO.FileStream fsx = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
            {
                // The file is decoded as GB2312 rather than from any declaration in the XML, so it
                // must be saved in that encoding.
                using (System.IO.StreamReader reader = new System.IO.StreamReader(fsx, Encoding.GetEncoding("GB2312")))
                {
                    return reader.ReadToEnd();
                }
            }
        }
        /// <summary>
        /// 通过字段名和属性名获取节点属性值.
        /// </summary>
        private string z49MI9DWLU(XmlNode fieldNode, string attribName, string defaultValue)
        {
            string retVal = defaultValue;

            if (fieldNode != null)
            {
                // An attribute that is present but empty returns "", not defaultValue.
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
                    IP = (string)z49MI9DWLU(node, "para", "");
                }

                node = getFieldNode("RemotePort");
                if (node != null)
                {
                    // A missing "para" attribute yields "", which int.Parse rejects; the catch
                    // below then leaves Port unchanged, and because RemoteAddr is read first, IP
                    // may already be set.
                    Port = int.Parse((string)z49MI9DWLU(node, "para", ""));
                }
            }
            catch (Exception)
            {
            }
        }

    }
}
