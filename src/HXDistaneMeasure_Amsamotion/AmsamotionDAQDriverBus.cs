/*
 * Loads one device's settings from an XML file under the application directory, opens a Modbus RTU
 * or TCP link from them, and reads analog input channels as a fraction of each channel's
 * configured range. The constructor finds the device's config element, reads bus parameters, then
 * builds the AI list. Initial must succeed before Open or any bus call, because they all use the
 * connector it creates. Every Modbus request runs under one lock, makes at most two attempts with
 * a reconnect between them, and lets waiting writes go before waiting reads. A background thread
 * started by Open reopens the link when it drops, probes the bus about once a minute, and closes
 * the link while an emergency stop of type 1 is active.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;
using DataRWDalDrive.Model;
using DriverManager.VelroTec;
using DriverLibrary;
using Modbus.Device;

namespace DriverManager.HXDistaneMeasure_Amsamotion
{
    /// <summary>
    /// Driver for one bus named by DeviceName; DeviceBase supplies Connected, _connected and the
    /// emergency-stop flags read by the monitor loop.
    /// </summary>
    public class AmsamotionDAQDriverBus : DeviceBase
    {
        //instance
        private string portParam;

        /// <summary>
        /// When non-empty, Initial builds an RTU connector from this, so IP is used only when this
        /// is empty.
        /// </summary>
        public string PortParam
        {
            get { return portParam; }
            set { portParam = value; }
        }

        private string ip;

        /// <summary>
        /// TCP host for the connector, always on port 502; Open checks network state only when this
        /// is non-empty.
        /// </summary>
        public String IP
        {
            get { return ip; }
            set { ip = value; }
        }


        /// <summary>
        /// Static, and each constructor overwrites it, so every instance reads the path built by
        /// the most recent constructor.
        /// </summary>
        public static string axisFile = AppDomain.CurrentDomain.BaseDirectory + "\\Driver\\HXDistaneMeasure_Amsamotion";

        /// <summary>
        /// The B_SOCON element under this device's configure element, or null when the file or
        /// element is missing; LoadParams and LoadAIs read from it.
        /// </summary>
        private XmlNode node;

        /// <summary>
        /// Modbus slave id, also copied into each HXAI.CardId; bus calls cast it to byte, so only 0
        /// to 255 reach the wire unchanged.
        /// </summary>
        public int BusId = 0;

        /// <summary>
        /// Stays null until Initial returns 0; Open and every bus method dereference it.
        /// </summary>
        private IModbus iConnecter = null;

        private ObservableCollection<HXAI> aisCollect = new ObservableCollection<HXAI>();
        public ObservableCollection<HXAI> AIsCollect
        {
            get { return aisCollect; }
            set { aisCollect = value; }
        }

        private Thread checkThread;
        /// <summary>
        /// Number of writes that have announced themselves but not finished; readers spin until it
        /// drops to zero.
        /// </summary>
        private long pendingWrites = 0;
        /// <summary>
        /// Held for each whole Modbus transaction, including its retries and pauses, so only one
        /// request is on the bus at a time.
        /// </summary>
        private object mbsLock = new object();

        private Dictionary<int, string> lastStatusDic = new Dictionary<int, string>();


        bool isDisposed = false;

        /// <summary>
        /// Serializes Open, which can be called from bus methods and from the monitor thread at
        /// once.
        /// </summary>
        private object lockObj = new object();
        private object checkThreadLock = new object();

        /// <summary>
        /// True while the monitor thread should keep looping; StopCheckStatus clears it and the
        /// loop ends at its next check.
        /// </summary>
        bool NeedRun = false;

        /// <summary>
        /// Tick of the last throttled reconnect attempt, shared by all bus methods through
        /// IsIntervalElapsed.
        /// </summary>
        int lastTick = Environment.TickCount;

        //流程
        #region 流程
        /// <summary>
        /// 构造函数
        /// </summary> 
        private AmsamotionDAQDriverBus()
        {
            this.pendingWrites = 0;
            this.mbsLock = new object();
            this.lastStatusDic = new Dictionary<int, string>();
        }

        /// <summary>
        /// Order matters: the path is built before GetNode reads it, and LoadParams sets BusId
        /// before LoadAIs copies it into each channel. No connection is made here.
        /// </summary>
        public AmsamotionDAQDriverBus(string deviceName)
        {
            this.DeviceName = deviceName;
            this.BusId = 0;
            iConnecter = null;
            this.pendingWrites = 0;
            this.mbsLock = new object();
            this.lockObj = new object();
            this.lastStatusDic = new Dictionary<int, string>();

            this.NeedRun = false;

            SoftwareInformation info = DBAccessor.GetAvailableSoftwareInformation();

            // Built from the base directory and the software number and optional serial number
            // from the database, then stored in the static field.
            axisFile = string.Concat(new string[]
            {
                AppDomain.CurrentDomain.BaseDirectory,
                "",
                info.software_device_number,
                string.IsNullOrEmpty(info.serial_number) ? string.Empty : string.Concat("", info.serial_number),
                ""
            });

            // Must follow the path assignment above, since GetNode reads axisFile.
            node = GetNode(deviceName);

            LoadParams();

            LoadAIs(axisFile);
        }

        /// <summary>
        /// Rereads and parses the whole file on each call; returns null when the file is absent or
        /// the device element or its B_SOCON child is missing.
        /// </summary>
        private XmlNode GetNode(string s)
        {
            XmlNode node = null;

            if (File.Exists(axisFile))
            {
                var s2 = ReadFileText(axisFile);
                var doc = new XmlDocument();
                // Malformed XML throws here, and nothing on the constructor path catches it.
                doc.LoadXml(s2);

                // The device name becomes part of an element name in the XPath, so it must consist
                // of characters valid in an XML name.
                var rootNode = doc.SelectSingleNode("//Root//" + s + "_Configure");

                if (rootNode != null)
                    node = rootNode.SelectSingleNode("B_SOCON");
            }

            return node;
        }

        /// <summary>
        /// FileShare.ReadWrite lets the file be read while another process holds it open for
        /// writing.
        /// </summary>
        private string ReadFileText(string path)
        {
            using (var fs = new FileStream(path, System.IO.FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (var reader = new StreamReader(fs, System.Text.Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Returns the trimmed attribute text, or defaultValue when either the node or the
        /// attribute is absent.
        /// </summary>
        private string GetAttributeValue(XmlNode xmlNode, string name, string defaultValue)
        {
            if (xmlNode == null)
                return defaultValue;

            if (xmlNode.Attributes[name] == null)
                return defaultValue;

            return xmlNode.Attributes[name].Value.Trim();
        }

        private void LoadParams()
        {
            // With no config node, both connection strings are empty, so Initial later returns -1.
            if (node == null)
            {
                PortParam = string.Empty;
                IP = string.Empty;
                return;
            }

            XmlNode xmlNode = node.SelectSingleNode("");

            if (xmlNode != null)
                int.TryParse(xmlNode.InnerXml.Trim(), out BusId);

            xmlNode = node.SelectSingleNode("");

            if (xmlNode != null)
                PortParam = xmlNode.InnerXml.Trim();
            else
                PortParam = string.Empty;

            xmlNode = node.SelectSingleNode("");

            if (xmlNode != null)
                IP = xmlNode.InnerXml.Trim();
            else
                IP = string.Empty;
        }

        /// <summary>
        /// Appends one channel per element child without clearing the collection first; any
        /// exception is logged and the channels added before it stay.
        /// </summary>
        private void LoadAIs(string fileName)
        {
            try
            {
                XmlNode aisNode = node.SelectSingleNode("");

                if (aisNode != null)
                {
                    foreach (XmlNode aiNode in aisNode.ChildNodes)
                    {
                        // Comments, text and whitespace children are skipped so only elements
                        // become channels.
                        if (aiNode.NodeType != XmlNodeType.Element)
                            continue;
                        HXAI ai = new HXAI();
                        ai.CardId = BusId;

                        float signalIndex = 0f;
                        // An unparsable attribute leaves 0, because TryParse sets its out value to
                        // 0 on failure.
                        float.TryParse(GetAttributeValue(aiNode, "", string.Empty), out signalIndex);
                        ai.SignalIndex = signalIndex;

                        ai.Name = GetAttributeValue(aiNode, "", string.Empty);

                        float minValue = 0f;
                        float.TryParse(GetAttributeValue(aiNode, "", ""), out minValue);
                        ai.MinValue = minValue;

                        float maxValue = 0f;
                        float.TryParse(GetAttributeValue(aiNode, "", ""), out maxValue);
                        ai.MaxValue = maxValue;

                        AIsCollect.Add(ai);
                    }
                }
            }
            catch (Exception e)
            {
                LogHelper.Error("", e);
            }
        }

        /// <summary>
        /// Returns 0 once a connector exists and -1 when neither PortParam nor IP is set; it does
        /// not connect.
        /// </summary>
        public override int Initial()
        {
            if (!string.IsNullOrEmpty(PortParam))
                iConnecter = new ModbusRtuHelper(PortParam);
            else if (!string.IsNullOrEmpty(IP))
                iConnecter = new ModbusTcpHelper(IP, 502);

            if (iConnecter == null)
                return -1;

            return 0;
        }

        public override int Open()
        {
            lock (this.lockObj)
            {
                var value = 0;
                bool isOnline = true;

                // For TCP, both network checks must pass; if either fails, Connect is skipped and
                // Connected keeps whatever value it had.
                if (!string.IsNullOrEmpty(IP))
                {
                    isOnline = NativeMethods.InternetGetConnectedState(out int flags, 0);
                    isOnline &= NativeMethods.CheckNetStatus(IP);
                }

                if (isOnline)
                    this.Connected = iConnecter.Connect();

                // Started even when the connect failed, so the monitor loop keeps retrying;
                // repeated calls are absorbed by the NeedRun guard.
                StartCheckStatus();

                if (!this.Connected)
                    return -1;

                return value;
            }
        }

        /// <summary>
        /// Only drops the link; a running monitor thread will reopen it on its next pass unless an
        /// emergency stop is active.
        /// </summary>
        public override int Close()
        {
            var value = 0;

            if (iConnecter != null)
                iConnecter.Close();

            this.Connected = false;

            return value;
        }

        /// <summary>
        /// The monitor is stopped first so it cannot reopen the link after Dispose(true) closes it.
        /// </summary>
        public override void Dispose()
        {
            StopCheckStatus();

            LogHelper.Info(string.Concat(new string[] { DeviceName, "", PortParam, "", IP }));

            Dispose(true);

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// isDisposed makes Close run once, whether reached from Dispose or the finalizer.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (isDisposed)
                return;

            Close();

            isDisposed = true;
        }

        ~AmsamotionDAQDriverBus()
        {

            {
                Dispose(false);
            }
        }

        #endregion

        #region 读取输出点
        /// <summary>
        /// 读取多输出点
        /// </summary> 
        private int ReadCoils(int slaveId, int readAddress, int datelen, out bool[] states)
        {
            // Returns 0 with the coil states, or -1 with an all-false array of length datelen.
            // Trace: the first request throws, so it logs, marks the connector down, reopens and
            // sets -1; retry becomes 1 and the request runs again. A second failure makes retry 2,
            // the loop ends, and -1 is returned.
            int iDateLen = 0;

            // Writers raise pendingWrites before taking mbsLock, so a reader waits here until no
            // write is pending. Writes therefore get the bus ahead of queued reads.
            while (Interlocked.Read(ref this.pendingWrites) > 0)
                Thread.Sleep(10);

            lock (this.mbsLock)
            {
                states = new bool[datelen];
                // Refreshed from the connector, since a failure on another path may have dropped
                // the link since the last call.
                this.Connected = iConnecter.Connected;

                // This reconnect is throttled to one attempt per second across all bus methods;
                // the one in the catch below is not.
                if (!this.Connected && IsIntervalElapsed(1000))
                    Open();

                int retry = 0;

                do
                {
                    try
                    {
                        // Returning inside lock still releases mbsLock; a second pass after a
                        // failed reopen ends here.
                        if (!this.Connected)
                            return -1;

                        states = iConnecter.modbusMaster.ReadCoils((byte)slaveId, (ushort)readAddress, (ushort)datelen);

                        // Held inside the lock, so back-to-back requests from any thread are at
                        // least 100 ms apart.
                        Thread.Sleep(100);

                        iDateLen = 0;
                    }
                    catch (Exception e)
                    {
                        LogHelper.Error("", e);
                        iConnecter.Connected = false;
                        // Open resets this.Connected, which the next attempt checks before sending
                        // anything.
                        Open();
                        iDateLen = -1;
                    }

                    retry++;
                }
                while (iDateLen != 0 && retry < 2);
            }

            return iDateLen;
        }

        /// <summary>
        /// 写单输出点
        /// </summary> 
        private int WriteCoil(int slaveId, int writeAddress, bool writeValue)
        {
            // Same retry and reconnect pattern as ReadCoils, but it skips the pending-writes wait
            // and raises the counter instead.
            int iDateLen = 0;

            // Raised before the lock and lowered in finally, so readers spinning on pendingWrites
            // hold back until this write has finished or failed.
            Interlocked.Increment(ref this.pendingWrites);

            lock (this.mbsLock)
            {
                try
                {
                    this.Connected = iConnecter.Connected;

                    if (!this.Connected && IsIntervalElapsed(1000))
                        Open();

                    int retry = 0;

                    do
                    {
                        try
                        {
                            if (!this.Connected)
                                return -1;

                            iConnecter.modbusMaster.WriteSingleCoil((byte)slaveId, (ushort)writeAddress, writeValue);

                            Thread.Sleep(100);

                            iDateLen = 0;
                        }
                        catch (Exception e)
                        {
                            LogHelper.Error("", e);
                            iConnecter.Connected = false;
                            Open();
                            iDateLen = -1;
                        }

                        retry++;
                    }
                    while (iDateLen != 0 && retry < 2);
                }
                catch (Exception ex)
                {
                    LogHelper.Error("", ex);
                    iDateLen = -1;
                }
                finally
                {
                    // Runs on every path out of the try, including the early return -1, so the
                    // counter never stays raised.
                    Interlocked.Decrement(ref this.pendingWrites);
                }
            }

            return iDateLen;
        }
        #endregion

        #region 读取输入点
        /// <summary>
        /// 读取多输入点
        /// </summary> 
        private int ReadInputs(int slaveId, int readAddress, int datelen, out bool[] states)
        {
            // Same as ReadCoils but reads discrete inputs; on failure the states array is all
            // false with length datelen.
            int iDateLen = 0;

            while (Interlocked.Read(ref this.pendingWrites) > 0)
                Thread.Sleep(10);

            lock (this.mbsLock)
            {
                states = new bool[datelen];
                this.Connected = iConnecter.Connected;

                if (!this.Connected && IsIntervalElapsed(1000))
                    Open();

                int retry = 0;

                do
                {
                    try
                    {
                        if (!this.Connected)
                            return -1;

                        states = iConnecter.modbusMaster.ReadInputs((byte)slaveId, (ushort)readAddress, (ushort)datelen);

                        Thread.Sleep(100);

                        iDateLen = 0;
                    }
                    catch (Exception e)
                    {
                        LogHelper.Error("", e);
                        iConnecter.Connected = false;
                        Open();
                        iDateLen = -1;
                    }

                    retry++;
                }
                while (iDateLen != 0 && retry < 2);
            }

            return iDateLen;
        }

        /// <summary>
        /// 读取Input寄存器并转换为整数
        /// </summary> 
        private int ReadInputRegister(int slaveId, int readAddress, int datelen, out int states)
        {
            // Reads datelen input registers and merges them with WordsToInt; states is 0 on
            // failure.
            int iDateLen = 0;

            while (Interlocked.Read(ref this.pendingWrites) > 0)
                Thread.Sleep(10);

            lock (this.mbsLock)
            {
                states = 0;
                this.Connected = iConnecter.Connected;

                if (!this.Connected && IsIntervalElapsed(1000))
                    Open();

                int retry = 0;

                do
                {
                    try
                    {
                        if (!this.Connected)
                            return -1;

                        ushort[] aryshort = iConnecter.modbusMaster.ReadInputRegisters((byte)slaveId, (ushort)readAddress, (ushort)datelen);

                        // Only the first one or two registers affect the result, so datelen above
                        // 2 adds bus traffic without changing the value.
                        states = WordsToInt(aryshort);

                        Thread.Sleep(100);

                        iDateLen = 0;
                    }
                    catch (Exception e)
                    {
                        LogHelper.Error("", e);
                        iConnecter.Connected = false;
                        Open();
                        iDateLen = -1;
                    }

                    retry++;
                }
                while (iDateLen != 0 && retry < 2);
            }

            return iDateLen;
        }

        /// <summary>
        /// 读取多个Input寄存器
        /// </summary> 
        private int ReadInputRegisters(int slaveId, int readAddress, int datelen, out ushort[] states)
        {
            // Returns the raw registers; on failure states is a two-element zero array whatever
            // datelen was.
            int iDateLen = 0;

            while (Interlocked.Read(ref this.pendingWrites) > 0)
                Thread.Sleep(10);

            lock (this.mbsLock)
            {
                states = new ushort[2];
                this.Connected = iConnecter.Connected;

                if (!this.Connected && IsIntervalElapsed(1000))
                    Open();

                int retry = 0;

                do
                {
                    try
                    {
                        if (!this.Connected)
                            return -1;

                        states = iConnecter.modbusMaster.ReadInputRegisters((byte)slaveId, (ushort)readAddress, (ushort)datelen);

                        Thread.Sleep(100);

                        iDateLen = 0;
                    }
                    catch (Exception e)
                    {
                        LogHelper.Error("", e);
                        iConnecter.Connected = false;
                        Open();
                        iDateLen = -1;
                    }

                    retry++;
                }
                while (iDateLen != 0 && retry < 2);
            }

            return iDateLen;
        }

        /// <summary>
        /// 读取Word格式的Input点
        /// </summary>  
        private int ReadInputWord(int slaveId, int readAddress, out int states)
        {
            // One register, sign-extended: a raw 0xFFFF comes back as -1.
            return ReadInputRegister(slaveId, readAddress, 1, out states);
        }

        /// <summary>
        /// 读取双字长格式的Input点
        /// </summary>  
        private int ReadInputDWord(int slaveId, int readAddress, out int states)
        {
            // Two registers, the first taken as the high word.
            return ReadInputRegister(slaveId, readAddress, 2, out states);
        }

        /// <summary>
        /// 读取Holding寄存器并转换为整数
        /// </summary>
        private int ReadHoldingRegister(int slaveId, int readAddress, int datelen, out int states)
        {
            // Same as ReadInputRegister but reads holding registers.
            int iDateLen = 0;

            while (Interlocked.Read(ref this.pendingWrites) > 0)
                Thread.Sleep(10);

            lock (this.mbsLock)
            {
                states = 0;
                this.Connected = iConnecter.Connected;

                if (!this.Connected && IsIntervalElapsed(1000))
                    Open();

                int retry = 0;

                do
                {
                    try
                    {
                        if (!this.Connected)
                            return -1;

                        ushort[] aryshort = iConnecter.modbusMaster.ReadHoldingRegisters((byte)slaveId, (ushort)readAddress, (ushort)datelen);

                        states = WordsToInt(aryshort);

                        Thread.Sleep(100);

                        iDateLen = 0;
                    }
                    catch (Exception e)
                    {
                        LogHelper.Error("", e);
                        iConnecter.Connected = false;
                        Open();
                        iDateLen = -1;
                    }

                    retry++;
                }
                while (iDateLen != 0 && retry < 2);
            }

            return iDateLen;
        }

        /// <summary>
        /// 读取多个Holding寄存器
        /// </summary>
        private int ReadHoldingRegisters(int slaveId, int readAddress, int datelen, out ushort[] states)
        {
            // Same as ReadInputRegisters but reads holding registers; on failure states is two
            // zeros.
            int iDateLen = 0;

            while (Interlocked.Read(ref this.pendingWrites) > 0)
                Thread.Sleep(10);

            lock (this.mbsLock)
            {
                states = new ushort[2];
                this.Connected = iConnecter.Connected;

                if (!this.Connected && IsIntervalElapsed(1000))
                    Open();

                int retry = 0;

                do
                {
                    try
                    {
                        if (!this.Connected)
                            return -1;

                        states = iConnecter.modbusMaster.ReadHoldingRegisters((byte)slaveId, (ushort)readAddress, (ushort)datelen);

                        Thread.Sleep(100);

                        iDateLen = 0;
                    }
                    catch (Exception e)
                    {
                        LogHelper.Error("", e);
                        iConnecter.Connected = false;
                        Open();
                        iDateLen = -1;
                    }

                    retry++;
                }
                while (iDateLen != 0 && retry < 2);
            }

            return iDateLen;
        }

        /// <summary>
        /// 读取Word格式的Holding点
        /// </summary>  
        private int ReadHoldingWord(int slaveId, int readAddress, out int states)
        {
            return ReadHoldingRegister(slaveId, readAddress, 1, out states);
        }

        /// <summary>
        /// 读取双字长格式的Holding点
        /// </summary>  
        private int ReadHoldingDWord(int slaveId, int readAddress, out int states)
        {
            return ReadHoldingRegister(slaveId, readAddress, 2, out states);
        }

        /// <summary>
        /// 寄存器数据转换为整数，双字长时第一个字为高位
        /// </summary>
        private int WordsToInt(ushort[] words)
        {
            // Assumes little-endian BitConverter. One word is read as a signed 16-bit value. With
            // two or more, the first two are used, the first as the high half: [0x0001, 0x0002]
            // gives 65538. An empty array gives 0.
            int value = 0;

            if (words.Length == 1)
            {
                byte[] bytes = new byte[2];
                Array.Copy(BitConverter.GetBytes(words[0]), 0, bytes, 0, 2);
                value = BitConverter.ToInt16(bytes, 0);
            }
            else if (words.Length >= 2)
            {
                byte[] bytes = new byte[4];
                // Placing the first word at bytes 2 and 3 makes it the high half in little-endian
                // order.
                Array.Copy(BitConverter.GetBytes(words[0]), 0, bytes, 2, 2);
                Array.Copy(BitConverter.GetBytes(words[1]), 0, bytes, 0, 2);
                value = BitConverter.ToInt32(bytes, 0);
            }

            return value;
        }
        #endregion

        #region 写寄存器操作
        /// <summary>
        /// 写多个寄存器
        /// </summary>  
        private int WriteRegisters(int slaveId, int writeAddress, ushort[] writeValue)
        {
            // Same structure as WriteCoil, writing the whole array in one request starting at
            // writeAddress.
            int iDateLen = 0;

            Interlocked.Increment(ref this.pendingWrites);

            lock (this.mbsLock)
            {
                try
                {
                    this.Connected = iConnecter.Connected;

                    if (!this.Connected && IsIntervalElapsed(1000))
                        Open();

                    int retry = 0;

                    do
                    {
                        try
                        {
                            if (!this.Connected)
                                return -1;

                            iConnecter.modbusMaster.WriteMultipleRegisters((byte)slaveId, (ushort)writeAddress, writeValue);

                            Thread.Sleep(100);

                            iDateLen = 0;
                        }
                        catch (Exception e)
                        {
                            LogHelper.Error("", e);
                            iConnecter.Connected = false;
                            Open();
                            iDateLen = -1;
                        }

                        retry++;
                    }
                    while (iDateLen != 0 && retry < 2);
                }
                catch (Exception ex)
                {
                    LogHelper.Error("", ex);
                    iDateLen = -1;
                }
                finally
                {
                    Interlocked.Decrement(ref this.pendingWrites);
                }
            }

            return iDateLen;
        }

        /// <summary>
        /// 写单字长数据
        /// </summary>  
        private int WriteWord(int slaveId, int writeAddress, short writeValue)
        {
            // Keeps the bits of the signed value: -1 is sent as 0xFFFF.
            ushort[] writeData = new ushort[1];
            byte[] byteArray = BitConverter.GetBytes(writeValue);

            writeData[0] = BitConverter.ToUInt16(byteArray, 0);

            var iDateLen = WriteRegisters(slaveId, writeAddress, writeData);

            return iDateLen;
        }

        /// <summary>
        /// 写单字长数据
        /// </summary>  
        private int WriteUWord(int slaveId, int writeAddress, ushort writeValue)
        {
            // Sends the value unchanged as one register.
            ushort[] writeData = new ushort[] { writeValue };
            var iDateLen = WriteRegisters(slaveId, writeAddress, writeData);

            return iDateLen;
        }

        /// <summary>
        /// 写双字长格式数据
        /// </summary>  
        private int WriteDWord(int slaveId, int writeAddress, int writeValue)
        {
            // Splits the int high word first, the order WordsToInt reads: 65538 (0x00010002) is
            // sent as [0x0001, 0x0002].
            ushort[] writeData = new ushort[2];
            byte[] byteArray = BitConverter.GetBytes(writeValue);

            writeData[0] = BitConverter.ToUInt16(byteArray, 2);
            writeData[1] = BitConverter.ToUInt16(byteArray, 0);

            var iDateLen = WriteRegisters(slaveId, writeAddress, writeData);

            return iDateLen;
        }

        /// <summary>
        /// 写两个单字长数据
        /// </summary>  
        private int WriteTwoWords(int slaveId, int writeAddress, short writeValue, short writeValue1)
        {
            // Writes two independent signed values to consecutive registers, the first at
            // writeAddress, each bit-copied as in WriteWord.
            ushort[] writeData = new ushort[2];

            var byteArray = BitConverter.GetBytes(writeValue);

            writeData[0] = BitConverter.ToUInt16(byteArray, 0);

            byteArray = BitConverter.GetBytes(writeValue1);
            writeData[1] = BitConverter.ToUInt16(byteArray, 0);

            var iDateLen = WriteRegisters(slaveId, writeAddress, writeData);

            return iDateLen;
        }
        #endregion

        #region 转换  
        /// <summary>
        /// 转换值
        /// </summary>
        private float Convert(HXAI ai, float value)
        {
            // Maps the raw reading onto its range: Min 0, Max 4000 and value 1000 give 0.25.
            // Values outside the range give results below 0 or above 1; equal bounds give infinity
            // or NaN from float division.
            return (value - ai.MinValue) / (ai.MaxValue - ai.MinValue);
        }

        /// <summary>
        /// 读取AI信号
        /// </summary> 
        public int ReadAI(HXAI signal, out float value)
        {
            // Returns -1 without touching the bus when not connected; value stays 0 whenever the
            // read fails.
            value = 0;

            if (!this.Connected)
                return -1;

            // SignalIndex is truncated to int, so 3.7 reads register 3, and one signed register is
            // read from slave BusId.
            int iDateLen = ReadInputWord(this.BusId, (int)signal.SignalIndex, out int states);

            if (iDateLen == 0)
            {
                value = Convert(signal, states);
            }

            return iDateLen;
        }
        #endregion

        #region 后台检测
        /// <summary>
        /// 后台检测
        /// </summary>
        public void StartCheckStatus()
        {
            // Guarded by checkThreadLock and NeedRun, so repeated Open calls start only one monitor
            // thread.
            lock (this.checkThreadLock)
            {
                // Checked under checkThreadLock, so only one monitor thread is created even if
                // Open runs on several threads.
                if (this.NeedRun)
                    return;

                this.NeedRun = true;

                this.checkThread = new Thread(CheckStatusLoop);
                // A background thread does not keep the process alive at exit.
                this.checkThread.IsBackground = true;

                this.checkThread.Start();
            }
        }

        /// <summary>
        /// Clears NeedRun, then polls every 100 ms; after more than ten polls, about 1.1 s, it
        /// calls Abort on each further poll. The loop sleeps one second per pass, so it usually
        /// exits before that.
        /// </summary>
        public void StopCheckStatus()
        {
            int waitCount = 0;

            this.NeedRun = false;

            if (this.checkThread == null)
                return;

            while (this.checkThread.IsAlive)
            {
                Thread.Sleep(100);

                waitCount++;

                if (waitCount > 10)
                    this.checkThread.Abort();
            }
        }

        /// <summary>
        /// Runs once a second until NeedRun is cleared. During a type 1 emergency stop it closes an
        /// open link and does nothing else.
        /// </summary>
        private void CheckStatusLoop()
        {
            Stopwatch watch = new Stopwatch();

            while (this.NeedRun)
            {
                if (DeviceBase.IsEMGStop && DeviceBase.EMGStopType == 1)
                {
                    if (_connected)
                        Close();
                }
                else
                {
                    if (!_connected)
                    {
                        // Not throttled, so while the device is unreachable a reconnect is tried
                        // every pass.
                        Open();
                    }

                    // The stopwatch starts stopped, so the first pass probes at once, then roughly
                    // every 60 seconds.
                    if (!watch.IsRunning || watch.Elapsed > TimeSpan.FromSeconds(60))
                    {
                        watch.Restart();

                        // The value is discarded; the read only exercises the link, and a failure
                        // marks the connector down so the next pass reopens it.
                        ReadInputWord(BusId, 0, out int states);
                    }
                }

                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Returns true and stores the tick when more than interval ms have passed since lastTick,
        /// or when TickCount has wrapped below it. With lastTick 5000, a tick of 5800 gives false
        /// and 6100 gives true, setting lastTick to 6100.
        /// </summary>
        private bool IsIntervalElapsed(int interval = 1000)
        {
            int tick = Environment.TickCount;

            // lastTick starts at construction time, so a throttled reconnect within the first
            // second after construction is skipped.
            if ((tick > this.lastTick && tick - this.lastTick > interval) || tick < this.lastTick)
            {
                this.lastTick = tick;

                return true;
            }

            return false;
        }
        #endregion
    }
}
