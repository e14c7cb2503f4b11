/*
 * Sets up a device driver that reads its connection settings from an XML settings file and then
 * builds a TCP client for talking to the device. The constructor runs in a fixed order: it finds
 * the settings file, picks the device's COMSetting node, applies any ServerIP, ServerPort,
 * RetryInterval and StatusMonitorInterval overrides, and only then creates the TCP helper, so the
 * helper gets the final address and port. Disconnect and data-received events from that helper are
 * routed to handlers defined elsewhere in the class.
 */
using DataRWDalDrive;
using DataRWDalDrive.Model;
using DriverLibrary;
using log4net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Xml;

namespace DriverManager.HXTip_Belbetor
{
    public partial class BelbetorTips : TipsBase
    {
        /// <summary>
        /// Static, so every instance shares it, and each constructor call overwrites it with the
        /// path it finds.
        /// </summary>
        public static string tipFile;

        private Thread _checkTipStatusThread;

        /// <summary>
        /// The device's COMSetting node; it stays null when the file or the device entry is
        /// missing, and then no settings are overridden.
        /// </summary>
        private XmlNode _xn = null;

        /// <summary>
        /// Default address, replaced when the COMSetting node has a ServerIP element.
        /// </summary>
        public string IP { get; set; } = "192.168.1.120";

        public int Port { get; set; } = 8802;

        private string _swMutexName = "Software\\Raltefen\\IRTECAutoSys";

        /// <summary>
        /// Overwritten by the RetryInterval element when present.
        /// </summary>
        private int m_nDelay = 50;

        /// <summary>
        /// Overwritten by the StatusMonitorInterval element when present.
        /// </summary>
        private int _machineStatusMonitorInterval = 30000;

        private readonly int _apID = 1;

        private object DrvCommunObj = new object();

        private byte[] _receiveBytes = new byte[0];

        private byte[] _frameBytes = new byte[0];

        private string _responseText = string.Empty;

        private bool _exitFlag = false;

        private string _readline = string.Empty;

        private ManualResetEvent _statusMonitorExitWaitHandle = new ManualResetEvent(initialState: false);

        private ManualResetEvent _readTipExitWaitHandle = new ManualResetEvent(initialState: false);

        private TcpClientHelper drvTcpHelper;

        private float _hotp = 16f;

        private float _detectP = 22f;

        private Stopwatch _replyHoldTimer = new Stopwatch();

        private bool _machineStatusGeted = false;

        private int _readTipRetryCount = 0;

        private int _readMachineStatusRetryCount = 0;

        private int _loadTemperatureRetryTimes = 50;

        private int _detectTemperatureRetryTimes = 50;

        private int _readTipInterval = 300;

        private int _maxTipLength = 300;

        private float _prepareP = 0f;

        private float _loadP = 0f;

        private float _currentX = 0f;

        private float _currentY = 0f;

        private float _platTemperature = 0f;

        /// <summary>
        /// Maps numeric codes to readable step names; codes not listed here have no entry.
        /// </summary>
        private Dictionary<int, string> _cRCAlgorithm = new Dictionary<int, string>
        {
            { 0, "Init" },
            { 1, "RESET" },
            { 2, "ERROR" },
            { 3, "MACHINESTATUS" },
            { 4, "TIPREMAIN" },
            { 10, "LOAD" },
            { 11, "LOAD(ING)" },
            { 12, "LOAD(FINISHED)" },
            { 15, "WIPETIP(ING)" },
            { 16, "WIPETIP(FINISHED)" },
            { 17, "EJECTTIP(ING)" },
            { 18, "EJECTTIP(FINISHED)" },
            { 20, "DETECT" },
            { 21, "DETECT(ING)" },
            { 22, "DETECT(FINISHED)" },
            { 23, "DETECT(First)" },
            { 30, "HOT(FINISHED)" }
        };

        private object _runStatusLock = new object();

        private byte _machineStatus = 0;

        private object _disconnectedLock = new object();

        private Stopwatch _hotTimer = new Stopwatch();

        private object _statusMonitorExitLock = new object();

        private object _zPositionLock = new object();

        private object _readTipExitLock = new object();

        private bool _forceExit = false;

        private Stopwatch _positionReadTimer = new Stopwatch();

        private byte Cmd = 0;

        private bool IsGetData = false;

        private ManualResetEvent CmdQueueResetEvent = new ManualResetEvent(false);

        private ManualResetEvent EndEvent = new ManualResetEvent(false);

        private object CriticalSectionObj = new object();

        private int m_nTimeOut = 10000;

        private int nSleepCount = 2;

        private bool _bIsStop = false;

        private bool _disposed = false;

        private bool _checkTipStatusRunning = false;

        private bool _watchDog, _heartBeat;

        private int _mainCommNumber, e9w56amhPh, _heightMeasureCount, _pointCount, _glueValveOutletCount, _axisCount;

        private float _minSeparationDistance, PXQ51HXLEv, O1g5mT2KIO, WXv5axRC6T, gA55euyb65, PSf5jCWjIe;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private BelbetorTips()
        {
        }

        /// <summary>
        /// The settings path is built from the base directory, a relative Config folder, the
        /// software device number and, when a serial number exists, a "Setting" plus serial folder,
        /// ending in Setting.xml. The TCP helper is created last because IP and Port may still
        /// change in GetCommunitableCOMSetting.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public BelbetorTips(string deviceName)
        {
            DeviceName = deviceName;
            SoftwareInformation copyright = DBAccessor.GetAvailableSoftwareInformation();
            tipFile = DirectoryFileHelper.SearchFile(new string[]
            {
                AppDomain.CurrentDomain.BaseDirectory,
                "..\\..\\..\\Config",
                copyright.software_device_number,
                string.IsNullOrEmpty(copyright.serial_number) ? string.Empty : ("Setting" + copyright.serial_number),
                "Setting.xml"
            });
            // Must run after tipFile is set, since GetCOMSetting reads that file.
            _xn = GetCOMSetting(deviceName);
            GetCommunitableCOMSetting();
            ReadTips(tipFile);
            drvTcpHelper = new TcpClientHelper(IP, Port);
            drvTcpHelper.AddDisconnectedHandler(OnCommunicationClosed);
            drvTcpHelper.AddDataReceivedHandler(ProcessBelbetorDataEvent);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private XmlNode GetCOMSetting(string deviceName)
        {
            XmlNode result = null;
            if (!File.Exists(tipFile))
            {
                return result;
            }
            string elementString = ReadFileText(tipFile);
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(elementString);
            XmlNode xmlNode = xmlDocument.SelectSingleNode("//Device[@Name='" + deviceName + "']");
            if (xmlNode != null)
            {
                result = xmlNode.SelectSingleNode("COMSetting");
            }
            return result;
        }

        /// <summary>
        /// Opening with FileShare.ReadWrite lets the read succeed while another process holds the
        /// file open for writing. The text is decoded as UTF-8.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string ReadFileText(string path)
        {
            using (FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (StreamReader streamReader = new StreamReader(fileStream, Encoding.UTF8))
                {
                    return streamReader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Falls back to defaultValue when the node is null or the attribute is missing; otherwise
        /// the value is trimmed, so Port=" 8802 " gives "8802".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string GetAttributeValue(XmlNode node, string attributeName, string defaultValue)
        {
            if (node == null)
            {
                return defaultValue;
            }
            if (node.Attributes[attributeName] == null)
            {
                return defaultValue;
            }
            return node.Attributes[attributeName].Value.Trim();
        }

        /// <summary>
        /// Each element is optional and only replaces its default when present. For example,
        /// &lt;ServerPort&gt; 9000 &lt;/ServerPort&gt; is trimmed to "9000" and sets Port to 9000.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void GetCommunitableCOMSetting()
        {
            if (_xn == null)
            {
                return;
            }
            XmlNode xmlNode = _xn.SelectSingleNode("ServerIP");
            if (xmlNode != null)
            {
                IP = xmlNode.InnerText.Trim();
            }
            xmlNode = _xn.SelectSingleNode("ServerPort");
            if (xmlNode != null)
            {
                // int.Parse throws a FormatException on non-numeric text, and nothing here catches
                // it, so a bad value stops the constructor.
                Port = int.Parse(xmlNode.InnerText.Trim());
            }
            xmlNode = _xn.SelectSingleNode("RetryInterval");
            if (xmlNode != null)
            {
                m_nDelay = int.Parse(xmlNode.InnerText.Trim());
            }
            xmlNode = _xn.SelectSingleNode("StatusMonitorInterval");
            if (xmlNode != null)
            {
                _machineStatusMonitorInterval = int.Parse(xmlNode.InnerText.Trim());
            }
        }
    }
}
