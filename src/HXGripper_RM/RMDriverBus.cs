/*
 * Drives a Modbus gripper controller. It reads connection settings and an axis list from an XML
 * file chosen by device name, then talks to one slave address over RTU or TCP. Commands write
 * per-command parameter blocks into holding registers and pulse coils to start moves, home, stop
 * or clear alarms. An optional background thread polls the status coils and the position and force
 * registers for each configured axis. Every Modbus request passes through one lock with at most
 * two attempts and throttled reconnects, and queued writes make readers wait. Construct with a
 * device name, then call Initial, then Open, before any command or StartCheckAxisStatus; Close
 * stops the poll thread and closes the transport.
 */
using DataRWDalDrive;
using DataRWDalDrive.Model;
using DriverLibrary;
using log4net;
using TorneRo.Sdk;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using DriverManager.VelroTec;
using System.IO.Ports;
using System.Linq.Expressions;
using Modbus;
using System.Collections.ObjectModel;
using System.Threading;
using System.Data;

namespace DriverManager.HXGripper_RM
{
    /// <summary>
    /// Connected, IsStop and DeviceName are inherited rather than declared here. Every public
    /// command checks Connected first, and IsStop is the flag that StopMove sets and HomeMove
    /// clears. All requests go to the slave address in siteId, so the axis passed to a command
    /// never picks the device address.
    /// </summary>
    public class RMDriverBus : DeviceBase
    {
        /// <summary>
        /// 轴配置文件文件名
        /// </summary>
        public static string axisFile = AppDomain.CurrentDomain.BaseDirectory + "Setting/DriverSet/RM/RmDriverBus.xml";

        /// <summary>
        /// 节点
        /// </summary>
        private XmlNode paramNode;

        /// <summary>
        /// 总线号
        /// </summary>
        public int BusId = 0;

        /// <summary>
        /// 站号
        /// </summary>
        int siteId = 1;

        /// <summary>
        /// 实例
        /// </summary>
        private RMAxis mc;

        /// <summary>
        /// Modbus接口
        /// </summary>
        private IModbus master;

        /// <summary>
        /// 串口号
        /// </summary>
        public string PortParam { get; set; }

        /// <summary>
        /// IP 
        /// </summary>
        public string IP { get; set; }

        /// <summary>
        /// 端口
        /// </summary>
        public int Port { get; set; } = 502;

        /// <summary>
        /// 轴集合
        /// </summary>
        public ObservableCollection<HXAxis> AxisCollect { get; set; } = new ObservableCollection<HXAxis>();

        /// <summary>
        /// 状态查询线程
        /// </summary>
        Thread checkStatusThread;

        /// <summary>
        /// 等待中的写操作计数
        /// </summary>
        long pendingWrites = 0;

        /// <summary>
        /// 锁
        /// </summary>
        private object writeLockObj = new object();

        /// <summary>
        /// 轴数量
        /// </summary>
        int axisCount = 0;

        /// <summary>
        /// 报警字典
        /// </summary>
        Dictionary<int, string> alarmDic = new Dictionary<int, string>()
        {
            { 1,"急停报警"},
            {2,"负向极限报警"},
            {3,"正向极限报警"},
            {4,"温度报警"},
            {5,"欠压报警"},
            {6,"过压报警"},
        };

        /// <summary>
        /// 轴控制器数组
        /// </summary>
        Dictionary<HXAxis, ushort> axisControllerDic = new Dictionary<HXAxis, ushort>();

        /// <summary>
        /// 是否已释放
        /// </summary>
        private bool disposed = false;

        /// <summary>
        /// 连接锁
        /// </summary>
        private object openLockObj = new object();

        /// <summary>
        /// 命令号参数缓存
        /// </summary>
        Dictionary<int, float[]> driveStatusDic = new Dictionary<int, float[]>();

        /// <summary>
        /// 当前执行的命令号
        /// </summary>
        List<int> activeCmdNoStatusDic = new List<int>();

        /// <summary>
        /// 状态查询锁
        /// </summary>
        private object statusLockObj = new object();

        /// <summary>
        /// 查询线程启停锁
        /// </summary>
        private object checkLockObj = new object();

        /// <summary>
        /// 状态查询是否运行
        /// </summary>
        bool isCheckRunning = false;

        /// <summary>
        /// 上次重连时间戳
        /// </summary>
        int lastStamp = Environment.TickCount;

        /// <summary>
        /// 构造函数
        /// </summary>
        private RMDriverBus()
        {
            // Sets defaults and reads no configuration, so an instance built this way has no axes.
            // Unless PortParam is changed, Initial will choose serial RTU on COM3.
            mc = null;
            paramNode = null;
            master = null;
            PortParam = "COM3";
            IP = "127.0.0.1";
            BusId = 0;
            siteId = 1;
            Port = 502;
            AxisCollect = new ObservableCollection<HXAxis>();
            pendingWrites = 0;
            writeLockObj = new object();
            driveStatusDic = new Dictionary<int, float[]>();
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="deviceName">设备名称</param>
        public RMDriverBus(string deviceName)
        {
            // These defaults survive only where the configuration leaves a setting out. For
            // example, LoadPortParam returns early when the device node is missing, which keeps
            // COM3 and 127.0.0.1.
            mc = null;
            paramNode = null;
            master = null;
            PortParam = "COM3";
            IP = "127.0.0.1";
            BusId = 0;
            siteId = 1;
            Port = 502;
            AxisCollect = new ObservableCollection<HXAxis>();
            pendingWrites = 0;
            writeLockObj = new object();
            driveStatusDic = new Dictionary<int, float[]>();
            DeviceName = deviceName;
            var st = DBAccessor.GetAvailableSoftwareInformation();
            // axisFile is static, so every instance rewrites the same path and the last one
            // constructed sets it for all. The folder is the software device number, plus "_" and
            // the serial number when a serial exists. Device number A1 with serial 7 gives
            // Setting/DriverSet/A1_7/RmDriverBus.xml, and an empty serial gives
            // Setting/DriverSet/A1/RmDriverBus.xml.
            axisFile = AppDomain.CurrentDomain.BaseDirectory + "Setting/DriverSet/" + st.software_device_number + (string.IsNullOrEmpty(st.serial_number) ? string.Empty : String.Concat("_", st.serial_number)) + "/RmDriverBus.xml";
            // Order matters here. axisFile must be built before LoadConfig reads it, and paramNode
            // must be set before LoadPortParam and GetConfig, which both read from it.
            paramNode = LoadConfig(deviceName);
            LoadPortParam();
            GetConfig(axisFile);
        }

        /// <summary>
        /// 加载设备配置节点
        /// </summary>
        /// <param name="deviceName"></param>
        /// <returns></returns>
        private XmlNode LoadConfig(string deviceName)
        {
            // Returns null when the file is absent. LoadPortParam then keeps its defaults, and
            // GetConfig fails on the null node and loads no axes.
            bool flag2 = File.Exists(axisFile);
            if (!flag2)
            {
                return null;
            }
            XmlDocument xmlDoc = new XmlDocument();
            string xm = ReadFiles(axisFile);
            xmlDoc.LoadXml(xm);
            // Finds the Gripper element whose name attribute equals deviceName under
            // config/GripperRMManager; the settings live in its Param child. If either element is
            // missing, the result is null.
            var rootNode = xmlDoc.SelectSingleNode($"config/GripperRMManager/Gripper[@name='{deviceName}']");
            if (rootNode == null) return null;
            var ret = rootNode.SelectSingleNode("Param");
            return ret;
        }

        /// <summary>
        /// 读取文本内容
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private string ReadFiles(string path)
        {
            // FileShare.ReadWrite allows the read even while another handle has the file open for
            // writing. The text is decoded as UTF-8 and then parsed from the string by LoadXml.
            using (FileStream f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (StreamReader str = new StreamReader(f, Encoding.UTF8))
                {
                    return str.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// 读取节点属性值
        /// </summary>
        /// <returns></returns>
        private string GetXmlSubNodeValue(XmlNode dNode, string subName, string defaultValue)
        {
            // This reads an attribute of dNode, not a child node. The default comes back when
            // dNode or the attribute is missing; otherwise the text is trimmed, so " 2 " becomes
            // "2".
            if (dNode == null) return defaultValue;
            var node = dNode.Attributes[subName]?.Value;
            string value = defaultValue;
            if (node != null)
            {
                value = node.Trim();
            }
            return value;
        }

        /// <summary>
        /// 读取通讯参数
        /// </summary>
        private void LoadPortParam()
        {
            // With no Param node, every communication setting keeps its constructor default.
            if (paramNode == null) return;
            XmlNode node;
            bool flag;

            node = paramNode.SelectSingleNode("CardId");
            flag = node != null;
            if (flag)
            {
                // TryParse writes 0 into BusId when the text is not a number, so a bad CardId
                // becomes bus 0. A missing CardId node leaves BusId unchanged.
                int.TryParse(node.InnerXml.Trim(), out BusId);
            }
            node = paramNode.SelectSingleNode("PortParam");
            flag = node != null;
            string text;
            if (flag)
            {
                text = node.InnerXml.Trim();
            }
            else
            {
                // A missing PortParam node gives an empty string, not the COM3 default, and
                // Initial reads an empty PortParam as a choice for TCP.
                text = string.Empty;
            }
            PortParam = text;
            node = paramNode.SelectSingleNode("IP");
            flag = node != null;
            if (flag)
            {
                text = node.InnerXml.Trim();
            }
            else
            {
                text = string.Empty;
            }
            // A missing IP node also gives an empty string. An empty IP also makes Open skip its
            // network checks.
            IP = text;
            node = paramNode.SelectSingleNode("Port");
            flag = node != null;
            if (!flag) return;
            // This uses Convert, so a Port that is not an integer throws out of the constructor. A
            // missing Port node keeps 502.
            Port = Convert.ToInt32(node.InnerXml.Trim());
        }

        /// <summary>
        /// 读取轴配置
        /// </summary>
        /// <param name="xmlPath"></param>
        private void GetConfig(string xmlPath)
        {
            try
            {
                // A null paramNode throws NullReferenceException. A missing AxisList or count
                // attribute hands Convert.ToInt32 an empty string, which throws FormatException.
                // Both land in the catch below and leave AxisCollect empty.
                var axisList = paramNode.SelectSingleNode("AxisList");
                axisCount = Convert.ToInt32(GetXmlSubNodeValue(axisList, "count", string.Empty));
                if (axisList != null)
                {
                    foreach (XmlNode dNode in axisList.ChildNodes)
                    {
                        // XmlNode.Attributes is null for text, comment and whitespace nodes, so
                        // anything that is not an element is skipped before its attributes are
                        // read.
                        if (dNode.NodeType != XmlNodeType.Element)
                        {
                            continue;
                        }
                        HXAxis axis = new HXAxis();
                        // Every axis takes its bus number from CardId; the axis element has no bus
                        // attribute of its own.
                        axis.CardId = BusId;
                        // axisID, type, invertStep and mode go through Convert.ToInt32, so a
                        // missing or non-numeric value throws and ends the loop. Axes added before
                        // the error stay in AxisCollect.
                        axis.AxisId = Convert.ToInt32(GetXmlSubNodeValue(dNode, "axisID", string.Empty));
                        axis.Name = GetXmlSubNodeValue(dNode, "name", string.Empty);
                        axis.Type = Convert.ToInt32(GetXmlSubNodeValue(dNode, "type", string.Empty));
                        axis.InvertStep = Convert.ToInt32(GetXmlSubNodeValue(dNode, "invertStep", string.Empty));
                        axis.Description = GetXmlSubNodeValue(dNode, "name", string.Empty);
                        // Float attributes use TryParse, which gives 0 when the attribute is
                        // missing or unparsable. A missing speed therefore becomes 0, not an
                        // error.
                        float.TryParse(GetXmlSubNodeValue(dNode, "speed", string.Empty), out float value1);
                        axis.MoveParam.MaxSpeed = value1;
                        float.TryParse(GetXmlSubNodeValue(dNode, "acc", string.Empty), out float value3);
                        axis.MoveParam.MaxAcc = value3;
                        float.TryParse(GetXmlSubNodeValue(dNode, "dec", string.Empty), out float value5);
                        axis.MoveParam.MaxDec = value5;
                        axis.HomeParam.HomeMode = Convert.ToInt32(GetXmlSubNodeValue(dNode, "mode", string.Empty));
                        float.TryParse(GetXmlSubNodeValue(dNode, "vm", string.Empty), out float homeVm);
                        axis.HomeParam.HomeVm = homeVm;
                        float.TryParse(GetXmlSubNodeValue(dNode, "daLiang", string.Empty), out float daLiang);
                        axis.DaLiang = daLiang;
                        float.TryParse(GetXmlSubNodeValue(dNode, "fsLimit", string.Empty), out float fsLimit);
                        axis.FsLimit = fsLimit;
                        float.TryParse(GetXmlSubNodeValue(dNode, "rsLimit", string.Empty), out float rsLimit);
                        axis.RsLimit = rsLimit;
                        float.TryParse(GetXmlSubNodeValue(dNode, "safePos", string.Empty), out float safePos);
                        axis.SafePos = safePos;
                        float.TryParse(GetXmlSubNodeValue(dNode, "calmTime", string.Empty), out float calmTime);
                        axis.MoveParam.CalmTime = calmTime;
                        // Only the exact text "1" marks a rotary axis; any other value, including
                        // a missing attribute, gives false.
                        axis.IsRotateAxis = GetXmlSubNodeValue(dNode, "axisType", string.Empty) == "1" ? true : false;
                        // ForceOfPos may be missing because its default is "0", but non-numeric
                        // text throws here like the integer fields.
                        axis.Force = Convert.ToSingle(GetXmlSubNodeValue(dNode, "ForceOfPos", "0"));
                        AxisCollect.Add(axis);
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is logged, not rethrown, so construction completes with whatever axes
                // were added before it.
                LogHelper.Error("获取设备配置文件失败，异常 ============>", ex);
            }
        }

        #region Open
        public override int Initial()
        {
            // A non-empty PortParam selects Modbus RTU even when IP is also set. TCP is used only
            // when PortParam is empty and IP is not, and with both empty no transport is created
            // and -1 is returned. Initial must run before Open and before any read or write, since
            // they all use master.
            var connectByCom = !string.IsNullOrEmpty(PortParam);
            if (connectByCom)
            {
                master = new ModbusRtuHelper(PortParam);
            }
            else
            {
                var connectByIP = !string.IsNullOrEmpty(IP);
                if (connectByIP)
                {
                    master = new ModbusTcpHelper(IP, Port);
                }
            }

            if (master != null) return 0; else return -1;

        }

        /// <summary>
        /// 打开连接
        /// </summary>
        /// <returns></returns>
        public override int Open()
        {
            object lockObj = openLockObj;
            bool lockTaken = false;
            int res = 0;
            try
            {
                // openLockObj stops two threads from connecting at once. The read and write
                // helpers call Open while holding writeLockObj, so in that case writeLockObj is
                // taken before openLockObj.
                Monitor.Enter(lockObj, ref lockTaken);

                bool netConnected = true;
                // For TCP, both native checks must pass before Connect is tried; for an empty IP,
                // Connect is tried directly. If the checks fail, Connect is not called and the
                // result follows the current Connected value.
                if (!string.IsNullOrEmpty(IP))
                {
                    int desc = 0;
                    netConnected = NativeMethods.InternetGetConnectedState(out desc, 0);
                    netConnected &= NativeMethods.CheckNetStatus(IP);
                }
                if (netConnected)
                {
                    Connected = master.Connect();
                }
                // Returns -1 when not connected and 0 otherwise, since res stays 0.
                if (!Connected) return -1;
                return res;
            }
            finally
            {
                if (lockTaken) Monitor.Exit(lockObj);
            }
        }

        #endregion

        #region Close
        public override int Close()
        {
            int tem = 0;
            // The poll thread is stopped first, so it is no longer issuing requests through master
            // while the transport closes.
            StopCheckAxisStatus();
            if (master != null)
            {
                master.Close();
            }
            Connected = false;
            LogHelper.Info(DeviceName + "关闭modbus_" + PortParam + "_" + IP);
            return tem;
        }
        #endregion

        #region Dispose
        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        #region protected Override
        protected virtual void Dispose(bool disposing)
        {
            // The disposed flag makes repeated Dispose calls close the connection only once.
            if (!disposed)
            {
                Close();
                disposed = true;
            }
        }
        #endregion

        /// <summary>
        /// 寄存器数据转int
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private int RegistersToInt(ushort[] value)
        {
            // One register is read as a signed 16-bit value, so 0xFFFF gives -1 and 0x0010 gives
            // 16.
            if (value.Length == 1)
            {
                var buffer1 = BitConverter.GetBytes(value[0]);
                byte[] buffer0 = new byte[2];
                Array.Copy(buffer1, 0, buffer0, 0, 2);
                return BitConverter.ToInt16(buffer0, 0);
            }
            else if (value.Length >= 2)
            {
                // Two registers become one signed 32-bit value, with the first register as the
                // high word. For example, [0x0001, 0x0002] gives 0x00010002 = 65538, and [0xFFFF,
                // 0xFFFE] gives -2. Registers past the second are ignored. The byte placement
                // assumes little-endian BitConverter output.
                var buffer1 = BitConverter.GetBytes(value[0]);
                var buffer2 = BitConverter.GetBytes(value[1]);
                byte[] buffer0 = new byte[4];
                Array.Copy(buffer1, 0, buffer0, 2, 2);
                Array.Copy(buffer2, 0, buffer0, 0, 2);
                return BitConverter.ToInt32(buffer0, 0);
            }
            // An empty register array gives 0.
            return 0;
        }

        private int Ushort2IntReverse(ushort[] value)
        {
            if (value.Length == 1)
            {
                var buffer1 = BitConverter.GetBytes(value[0]);
                byte[] buffer0 = new byte[2];
                Array.Copy(buffer1, 0, buffer0, 0, 2);
                buffer0.Reverse();
                return BitConverter.ToInt16(buffer0, 0);
            }
            else if (value.Length >= 2)
            {
                var buffer1 = BitConverter.GetBytes(value[0]);
                var buffer2 = BitConverter.GetBytes(value[1]);
                byte[] buffer0 = new byte[4];
                Array.Copy(buffer1, 0, buffer0, 2, 2);
                Array.Copy(buffer2, 0, buffer0, 0, 2);
                buffer1.Reverse();
                buffer2.Reverse();
                return BitConverter.ToInt32(buffer0, 0);
            }
            return 0;
        }

        /// <summary>
        /// 读
        /// </summary>
        /// <param name="slaveAddress"></param>
        /// <param name="startAddress"></param>
        /// <param name="numberOfPoints"></param>
        /// <param name="discretss"></param>
        /// <returns></returns>
        private int ReadDiscretss(int slaveAddress, int startAddress, int numberOfPoints, out bool[] discretss)
        {
            // Reads give way to writes. pendingWrites counts writes that are waiting or running,
            // and a reader spins here until it is zero, so the background poll cannot keep taking
            // writeLockObj ahead of a motion command.
            bool useLock = Interlocked.Read(ref pendingWrites) > 0;
            while (useLock)
            {
                Thread.Sleep(10);
                useLock = Interlocked.Read(ref pendingWrites) > 0;
            }
            // After the wait, the reader takes the same lock as writers, so only one Modbus
            // request from this instance is on the line at a time.
            object lockObj = writeLockObj;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(lockObj, ref lockTaken);
                // discretss is sized before any request, so on failure the caller still gets an
                // all-false array of the requested length.
                discretss = new bool[numberOfPoints];
                // Connected is refreshed from the transport on each call. When it is down, a
                // reconnect is tried only if QueryTimeoutOrNotConnect allows it, which is at most
                // once per second across all helpers; otherwise the loop returns -1 without
                // sending anything.
                Connected = master.Connected;
                if (!Connected && QueryTimeoutOrNotConnect(1000)) Open();

                int res = 0;
                int retryTimes = 0;
                // There are at most two attempts. The Connected check sits inside the loop, so a
                // reconnect that failed in a catch ends the second attempt with -1.
                do
                {
                    try
                    {
                        if (!Connected) return -1;
                        discretss = master.modbusMaster.ReadCoils((byte)slaveAddress, (ushort)startAddress, (ushort)numberOfPoints);
                        // The 100 ms sleep runs while the lock is still held, so back-to-back
                        // requests from any thread are spaced at least that far apart.
                        Thread.Sleep(100);
                        res = 0;
                    }
                    catch (Modbus.SlaveException ex)
                    {
                        LogHelper.Error("读写操作异常： ", ex);
                        res = -1;
                        // A SlaveException means the device answered with an error, so retryTimes
                        // is pushed to 2. After the increment below, the loop condition fails and
                        // -1 is returned without a second attempt.
                        retryTimes = 2;
                    }
                    catch (System.IO.IOException ex)
                    {
                        LogHelper.Error("读写操作异常：", ex);
                        // Only an I/O error whose message contains the frame-check text forces a
                        // close and reconnect. Other I/O errors are retried on the same
                        // connection.
                        if (ex.Message.Contains("帧校验失败"))
                        {
                            master.Connected = false;
                            master.Close();
                            Open();
                        }
                        res = -1;
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error("读写操作异常：", ex);
                        // Any other exception marks the transport as down and reconnects before
                        // the second attempt.
                        master.Connected = false;
                        Open();
                        res = -1;
                    }
                    retryTimes++;
                } while (res != 0 && retryTimes < 2);
                return res;
            }
            finally
            {
                if (lockTaken) Monitor.Exit(lockObj);
            }
        }

        /// <summary>
        /// 写
        /// </summary>
        /// <param name="slaveAddress"></param>
        /// <param name="startAddress"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        private int WriteDiscretss(int slaveAddress, int startAddress, bool value)
        {
            // The count rises before waiting for the lock, so readers that have not yet started
            // hold back while this write is queued.
            Interlocked.Increment(ref pendingWrites);
            object lockObj = writeLockObj;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(lockObj, ref lockTaken);
                try
                {
                    Connected = master.Connected;
                    if (!Connected && QueryTimeoutOrNotConnect(1000))
                        Open();
                    int res = 0;
                    int retryTimes = 0;
                    do
                    {
                        try
                        {
                            if (!Connected) return -1;
                            // Writes one coil. The public commands pulse a coil by calling this
                            // twice, false and then true, as two separately locked requests.
                            master.modbusMaster.WriteSingleCoil((byte)slaveAddress, (ushort)startAddress, value);
                            // Writes pause 50 ms under the lock, half the pause used by reads.
                            Thread.Sleep(50);
                            res = 0;
                        }
                        catch (Modbus.SlaveException ex)
                        {
                            LogHelper.Error("读写操作异常： ", ex);
                            res = -1;
                            retryTimes = 2;
                        }
                        catch (System.IO.IOException ex)
                        {
                            LogHelper.Error("读写操作异常：", ex);
                            if (ex.Message.Contains("帧校验失败"))
                            {
                                master.Connected = false;
                                master.Close();
                                Open();
                            }
                            res = -1;
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error("读写操作异常：", ex);
                            master.Connected = false;
                            Open();
                            res = -1;
                        }
                        retryTimes++;
                    } while (res != 0 && retryTimes < 2);
                    return res;
                }
                catch (Exception ex)
                {
                    LogHelper.Error("SetPosition异常", ex);
                    return -1;
                }
                finally
                {
                    // The count drops in the inner finally, before the lock is released, so it is
                    // restored on every path, including the early -1 return.
                    Interlocked.Decrement(ref pendingWrites);
                }
            }
            finally
            {
                if (lockTaken) Monitor.Exit(lockObj);
            }
        }

        /// <summary>
        /// 读输入寄存器
        /// </summary>
        /// <param name="slaveAddress">从站地址</param>
        /// <param name="startAddress">起始地址</param>
        /// <param name="numberOfPoints">点数</param>
        /// <param name="value">返回值</param>
        /// <returns></returns>
        private int ReadRMRegisters(int slaveAddress, int startAddress, int numberOfPoints, out int value)
        {
            // Follows the ReadDiscretss pattern but reads input registers and folds them into one
            // int through RegistersToInt. numberOfPoints therefore matters only as 1 or 2.
            bool useLock = Interlocked.Read(ref pendingWrites) > 0;
            while (useLock)
            {
                Thread.Sleep(10);
                useLock = Interlocked.Read(ref pendingWrites) > 0;
            }
            object lockObj = writeLockObj;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(lockObj, ref lockTaken);
                // value starts at 0, so a failed read also reports 0; only the return code tells
                // the two apart.
                value = 0;
                Connected = master.Connected;
                if (!Connected && QueryTimeoutOrNotConnect(1000))
                    Open();

                int res = 0;
                int retryTimes = 0;
                do
                {
                    try
                    {
                        if (!Connected) return -1;
                        var ushorts = master.modbusMaster.ReadInputRegisters((byte)slaveAddress, (ushort)startAddress, (ushort)numberOfPoints);
                        value = RegistersToInt(ushorts);
                        Thread.Sleep(100);
                        res = 0;
                    }
                    catch (Modbus.SlaveException ex)
                    {
                        LogHelper.Error("读操作异常！", ex);
                        res = -1;
                        retryTimes = 2;
                    }
                    catch (System.IO.IOException ex)
                    {
                        LogHelper.Error("读操作异常！", ex);
                        if (ex.Message.Contains("帧校验失败"))
                        {
                            master.Connected = false;
                            master.Close();
                            Open();
                        }
                        res = -1;
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error("读操作异常！", ex);
                        master.Connected = false;
                        Open();
                        res = -1;
                    }
                    retryTimes++;
                } while (res != 0 && retryTimes < 2);
                return res;
            }
            finally
            {
                if (lockTaken) Monitor.Exit(lockObj);
            }
        }

        /// <summary>
        /// 读保持寄存器
        /// </summary>
        /// <param name="slaveAddress"></param>
        /// <param name="startAddress"></param>
        /// <param name="numberOfPoints"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        private int ReadRMRegisters_ReadHoldingRegisters(int slaveAddress, int startAddress, int numberOfPoints, out int value)
        {
            // Same as ReadRMRegisters, but it reads holding registers.
            bool useLock = Interlocked.Read(ref pendingWrites) > 0;
            while (useLock)
            {
                Thread.Sleep(10);
                useLock = Interlocked.Read(ref pendingWrites) > 0;
            }
            object lockObj = writeLockObj;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(lockObj, ref lockTaken);
                value = 0;
                Connected = master.Connected;
                if (!Connected && QueryTimeoutOrNotConnect(1000))
                    Open();

                int res = 0;
                int retryTimes = 0;
                do
                {
                    try
                    {
                        if (!Connected) return -1;
                        var ushorts = master.modbusMaster.ReadHoldingRegisters((byte)slaveAddress, (ushort)startAddress, (ushort)numberOfPoints);
                        value = RegistersToInt(ushorts);
                        Thread.Sleep(100);
                        res = 0;
                    }
                    catch (Modbus.SlaveException ex)
                    {
                        LogHelper.Error("读写操作异常： ", ex);
                        res = -1;
                        retryTimes = 2;
                    }
                    catch (System.IO.IOException ex)
                    {
                        LogHelper.Error("读写操作异常：", ex);
                        if (ex.Message.Contains("帧校验失败"))
                        {
                            master.Connected = false;
                            master.Close();
                            Open();
                        }
                        res = -1;
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error("读写操作异常：", ex);
                        master.Connected = false;
                        Open();
                        res = -1;
                    }
                    retryTimes++;
                } while (res != 0 && retryTimes < 2);
                return res;
            }
            finally
            {
                if (lockTaken) Monitor.Exit(lockObj);
            }
        }

        /// <summary>
        /// 读保持寄存器原始数据
        /// </summary>
        /// <param name="slaveAddress"></param>
        /// <param name="startAddress"></param>
        /// <param name="numberOfPoints"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        private int ReadRMRegistersRaw(int slaveAddress, int startAddress, int numberOfPoints, out ushort[] value)
        {
            bool useLock = Interlocked.Read(ref pendingWrites) > 0;
            while (useLock)
            {
                Thread.Sleep(10);
                useLock = Interlocked.Read(ref pendingWrites) > 0;
            }
            object lockObj = writeLockObj;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(lockObj, ref lockTaken);
                // When the read fails, value is a two-element zero array, whatever numberOfPoints
                // was.
                value = new ushort[2];
                Connected = master.Connected;
                if (!Connected && QueryTimeoutOrNotConnect(1000))
                    Open();

                int res = 0;
                int retryTimes = 0;
                do
                {
                    try
                    {
                        if (!Connected) return -1;
                        value = master.modbusMaster.ReadHoldingRegisters((byte)slaveAddress, (ushort)startAddress, (ushort)numberOfPoints);
                        Thread.Sleep(100);
                        res = 0;
                    }
                    catch (Modbus.SlaveException ex)
                    {
                        LogHelper.Error("读写操作异常： ", ex);
                        res = -1;
                        retryTimes = 2;
                    }
                    catch (System.IO.IOException ex)
                    {
                        LogHelper.Error("读写操作异常：", ex);
                        if (ex.Message.Contains("帧校验失败"))
                        {
                            master.Connected = false;
                            master.Close();
                            Open();
                        }
                        res = -1;
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error("读写操作异常：", ex);
                        master.Connected = false;
                        Open();
                        res = -1;
                    }
                    retryTimes++;
                } while (res != 0 && retryTimes < 2);
                return res;
            }
            finally
            {
                if (lockTaken) Monitor.Exit(lockObj);
            }
        }

        /// <summary>
        /// 读单个保持寄存器
        /// </summary>
        /// <param name="slaveAddress"></param>
        /// <param name="startAddress"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        private int ReadRMRegisters16(int slaveAddress, int startAddress, out int value)
        {
            // One register, so the result is sign-extended from 16 bits.
            return ReadRMRegisters_ReadHoldingRegisters(slaveAddress, startAddress, 1, out value);
        }

        /// <summary>
        /// 读两个保持寄存器
        /// </summary>
        /// <param name="slaveAddress"></param>
        /// <param name="startAddress"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        private int ReadRMRegisters32(int slaveAddress, int startAddress, out int value)
        {
            // Two registers, with the first as the high word.
            return ReadRMRegisters_ReadHoldingRegisters(slaveAddress, startAddress, 2, out value);
        }

        /// <summary>
        /// 写单个寄存器
        /// </summary>
        /// <param name="slaveAddress">从站地址</param>
        /// <param name="startAddress">起始地址</param>
        /// <param name="value">值</param>
        /// <returns></returns>
        private int WriteSingleRMRegister(int slaveAddress, int startAddress, ushort value)
        {
            // Uses Modbus function 06 for a single word, with the same lock, retry and reconnect
            // rules as the multiple-register write below.
            Interlocked.Increment(ref pendingWrites);
            object lockObj = writeLockObj;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(lockObj, ref lockTaken);
                try
                {
                    Connected = master.Connected;
                    if (!Connected && QueryTimeoutOrNotConnect(1000))
                        Open();
                    int res = 0;
                    int retryTimes = 0;
                    do
                    {
                        try
                        {
                            if (!Connected) return -1;
                            master.modbusMaster.WriteSingleRegister((byte)slaveAddress, (ushort)startAddress, value);
                            Thread.Sleep(50);
                            res = 0;
                        }
                        catch (Modbus.SlaveException ex)
                        {
                            LogHelper.Error("读写操作异常： ", ex);
                            res = -1;
                            retryTimes = 2;
                        }
                        catch (System.IO.IOException ex)
                        {
                            LogHelper.Error("读写操作异常：", ex);
                            if (ex.Message.Contains("帧校验失败"))
                            {
                                master.Connected = false;
                                master.Close();
                                Open();
                            }
                            res = -1;
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error("读写操作异常： ", ex);
                            master.Connected = false;
                            Open();
                            res = -1;
                        }
                        retryTimes++;
                    } while (res != 0 && retryTimes < 2);
                    return res;
                }
                catch (Exception ex)
                {
                    LogHelper.Error("读写操作异常： ", ex);
                    return -1;
                }
                finally
                {
                    Interlocked.Decrement(ref pendingWrites);
                }
            }
            finally
            {
                if (lockTaken) Monitor.Exit(lockObj);
            }
        }

        /// <summary>
        /// 写多个寄存器
        /// </summary>
        /// <param name="slaveAddress"></param>
        /// <param name="startAddress"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        private int WriteRMRegisters(int slaveAddress, int startAddress, ushort[] value)
        {
            // Every WriteRMRegisters overload ends here, so a 32-bit value goes out as one
            // function 16 request, not two separate words.
            Interlocked.Increment(ref pendingWrites);
            object lockObj = writeLockObj;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(lockObj, ref lockTaken);
                try
                {
                    Connected = master.Connected;
                    if (!Connected && QueryTimeoutOrNotConnect(1000))
                        Open();
                    int res = 0;
                    int retryTimes = 0;
                    do
                    {
                        try
                        {
                            if (!Connected) return -1;
                            master.modbusMaster.WriteMultipleRegisters((byte)slaveAddress, (ushort)startAddress, value);
                            Thread.Sleep(50);
                            res = 0;
                        }
                        catch (Modbus.SlaveException ex)
                        {
                            LogHelper.Error("读写操作异常： ", ex);
                            res = -1;
                            retryTimes = 2;
                        }
                        catch (System.IO.IOException ex)
                        {
                            LogHelper.Error("读写操作异常：", ex);
                            if (ex.Message.Contains("帧校验失败"))
                            {
                                master.Connected = false;
                                master.Close();
                                Open();
                            }
                            res = -1;
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error("写操作异常：", ex);
                            master.Connected = false;
                            Open();
                            res = -1;
                        }
                        retryTimes++;
                    } while (res != 0 && retryTimes < 2);
                    return res;
                }
                catch (Exception ex)
                {
                    LogHelper.Error("写操作异常：", ex);
                    return -1;
                }
                finally
                {
                    Interlocked.Decrement(ref pendingWrites);
                }
            }
            finally
            {
                if (lockTaken) Monitor.Exit(lockObj);
            }
        }

        private int WriteRMRegisters(int slaveAddress, int startAddress, short value)
        {
            // The short's bit pattern is sent unchanged: -1 becomes 0xFFFF and 300 stays 0x012C.
            ushort[] wValue = new ushort[1];
            byte[] buffer = BitConverter.GetBytes(value);
            wValue[0] = BitConverter.ToUInt16(buffer, 0);
            return WriteRMRegisters(slaveAddress, startAddress, wValue);
        }

        private int WriteRMRegisters(int slaveAddress, int startAddress, ushort value)
        {
            ushort[] wValue = new ushort[] { value };
            return WriteRMRegisters(slaveAddress, startAddress, wValue);
        }

        /// <summary>
        /// 写32位数据，高位在前
        /// </summary>
        /// <param name="slaveAddress"></param>
        /// <param name="startAddress"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        private int WriteRMRegisters(int slaveAddress, int startAddress, int value)
        {
            // High word first, the mirror of RegistersToInt. For example, 1500 is sent as [0x0000,
            // 0x05DC] and -1 as [0xFFFF, 0xFFFF].
            ushort[] wValue = new ushort[2];
            byte[] buffer = BitConverter.GetBytes(value);
            wValue[1] = BitConverter.ToUInt16(buffer, 0);
            wValue[0] = BitConverter.ToUInt16(buffer, 2);
            return WriteRMRegisters(slaveAddress, startAddress, wValue);
        }

        private int WriteRMRegisters(int slaveAddress, int startAddress, short value0, short value1)
        {
            // Two 16-bit values go into consecutive registers, value0 at startAddress and value1
            // at startAddress + 1.
            ushort[] wValue = new ushort[2];
            byte[] buffer = BitConverter.GetBytes(value0);
            wValue[0] = BitConverter.ToUInt16(buffer, 0);
            buffer = BitConverter.GetBytes(value1);
            wValue[1] = BitConverter.ToUInt16(buffer, 0);
            return WriteRMRegisters(slaveAddress, startAddress, wValue);
        }

        /// <summary>
        /// 清除报警
        /// </summary>
        /// <param name="hXGripper"></param>
        /// <returns></returns>
        public int ClearAlarm(HXGripper hXGripper)
        {
            // Pulses coil 1402 from false to true. Each write returns 0 or -1, so the sum is 0 on
            // success, -1 when one write failed and -2 when both did.
            int res = 0;
            int title = 0;
            if (!Connected) return -1;
            title = WriteDiscretss(siteId, 1402, false);
            title += WriteDiscretss(siteId, 1402, true);
            res = title;
            return res;
        }

        /// <summary>
        /// 使能
        /// </summary>
        /// <param name="hXGripper"></param>
        /// <param name="servoOn"></param>
        /// <returns></returns>
        public int ServoOperation(HXGripper hXGripper, bool servoOn)
        {
            int res = 0;
            int tittle = 0;
            if (!Connected) return -1;
            // Coil 1404 is written as a level, not pulsed, so true and false are sent as given.
            tittle = WriteDiscretss(siteId, 1404, servoOn);
            res = tittle;
            return res;
        }

        public int SetGripperParam(HXGripper hXGripper)
        {
            int res = 0;
            if (!Connected) return -1;
            return res;
        }

        /// <summary>
        /// 回原点
        /// </summary>
        /// <param name="axis"></param>
        /// <param name="timeOut">超时时间（秒）</param>
        /// <returns></returns>
        public int HomeMove(HXAxis axis, int timeOut = 60)
        {
            try
            {
                if (!Connected) return -1;
                // IsStop is cleared first, so a stop left from an earlier command does not cancel
                // this one; StopMove on another thread can set it again.
                IsStop = false;
                int res = 0;
                bool[] values = new bool[1] { false };
                int sucessTimes = 0;
                int repeatedTimes = 1;
                // The stopwatch starts before the pulse, so timeOut covers the command, the
                // one-second pause and the wait together. For timeOut 60, the wait gives up once
                // more than 60000 ms have passed.
                Stopwatch watch = Stopwatch.StartNew();
                for (int i = 0; i < repeatedTimes; i++)
                {
                    // Sends the edge on coil 1401 up to three times. Returns -1 when all three
                    // attempts fail or a stop came in.
                    do
                    {
                        res = WriteDiscretss(siteId, 1401, false);
                        res += WriteDiscretss(siteId, 1401, true);
                        sucessTimes++;
                    } while (res != 0 && !IsStop && sucessTimes < 3);
                    if (IsStop)
                    {
                        // A stop that has been acted on is cleared, so the next command starts
                        // clean.
                        IsStop = false;
                        return -1;
                    }
                    if (sucessTimes >= 3 && res != 0) return -1;
                    sucessTimes = 0;
                    // One second passes before the done coil is first polled.
                    Thread.Sleep(1000);
                    do
                    {
                        Thread.Sleep(100);
                        // Coil 1501 is polled about every 200 ms (100 ms here plus 100 ms inside
                        // the read) until it is true, a read fails, a stop arrives or time runs
                        // out. The method returns the last read result: 0 when the coil came on,
                        // -1 when the read failed.
                        res = ReadDiscretss(siteId, 1501, 1, out values);
                        if (watch.ElapsedMilliseconds > timeOut * 1000) return -1;
                    } while (res == 0 && !values[0] && !IsStop);
                    if (IsStop)
                    {
                        IsStop = false;
                        return -1;
                    }
                }
                if (IsStop)
                {
                    IsStop = false;
                    return -1;
                }
                return res;
            }
            catch (Exception ex)
            {
                // Any unexpected exception is logged and reported as -1.
                LogHelper.Error("GoHomeStop异常", ex);
                return -1;
            }
        }

        /// <summary>
        /// 绝对位置移动
        /// </summary>
        /// <param name="axis"></param>
        /// <param name="cmdNo"></param>
        /// <param name="position"></param>
        /// <param name="speedRatio"></param>
        /// <returns></returns>
        public int MoveAbs(HXAxis axis, int cmdNo, float position, int speedRatio = 100)
        {
            int res = 0;
            float maxSpeed, maxAcc, maxDec;
            if (!Connected) return -1;
            // Speed, acceleration and deceleration are scaled by speedRatio through
            // UtilityHelper.ActualSpeed before being written.
            maxSpeed = UtilityHelper.ActualSpeed(axis.MoveParam.MaxSpeed, speedRatio);
            maxAcc = UtilityHelper.ActualSpeed(axis.MoveParam.MaxAcc, speedRatio);
            maxDec = UtilityHelper.ActualSpeed(axis.MoveParam.MaxDec, speedRatio);

            // The active list tells GetAxisStatus which command-done coils must be on before the
            // axis counts as stopped; here that is only cmdNo.
            activeCmdNoStatusDic.Clear();
            activeCmdNoStatusDic.Add(cmdNo);
            // Writes a mode 3 block with creep speed 0.1 and nextCmdNo -1; the mode 3 branch does
            // not write the force and distance passed here. ActionCmdNoNow then triggers the
            // command. The two codes are summed, so any non-zero result is a failure.
            res = SetPointParam(cmdNo, 3, position, maxSpeed, maxAcc, maxDec, 0.100f, 30, 10.0f);
            res += ActionCmdNoNow(cmdNo);
            return res;
        }

        /// <summary>
        /// 定位后推压
        /// </summary>
        /// <param name="axis"></param>
        /// <param name="cmdNo"></param>
        /// <param name="position"></param>
        /// <param name="distance"></param>
        /// <returns></returns>
        public int Push(HXAxis axis, int cmdNo, float position, float distance, int speedRatio = 100, int speedRatio2 = 50, float force = 0.0f)
        {
            int res = 0;
            float maxSpeed, maxAcc, maxDec;
            if (!Connected) return -1;
            maxSpeed = UtilityHelper.ActualSpeed(axis.MoveParam.MaxSpeed, speedRatio);
            maxAcc = UtilityHelper.ActualSpeed(axis.MoveParam.MaxAcc, speedRatio);
            maxDec = UtilityHelper.ActualSpeed(axis.MoveParam.MaxDec, speedRatio);

            // Both command numbers go in the active list, so the axis reads as moving until the
            // done coils of the positioning step and the push step are both on.
            activeCmdNoStatusDic.Clear();
            activeCmdNoStatusDic.Add(cmdNo);
            activeCmdNoStatusDic.Add(cmdNo + 1);
            // The first step is an absolute move whose next-command slot holds cmdNo + 1.
            res += SetPointParam(cmdNo, 3, position, maxSpeed, maxAcc, maxDec, 0.100f, 30, 10.0f, 0, cmdNo + 1);
            // The second step is mode 4 with speed 80 and the given force and distance. The 500
            // acceleration and deceleration are passed but not written in mode 4.
            res += SetPointParam(cmdNo + 1, 4, 0, 80, 500, 500, 0.100f, force, distance, 0);
            // Only cmdNo is triggered; cmdNo + 1 appears only in the first block's next-command
            // slot. For cmdNo 2, the blocks start at 5040 and 5060 and the trigger is coil 1410.
            res += ActionCmdNoNow(cmdNo);
            return res;
        }

        /// <summary>
        /// 设置命令号的点位参数，使用缓存时只写入变化的参数
        /// </summary>
        private int SetPointParam(int cmdNo, int moveMode, float position = 0.0f, float speed = 80.0f, float accTime = 500f, float decTime = 500f, float creepSpeed = 0.100f, float force = 30.0f,
            float distance = 10.0f, int quickStopTime = 0, int nextCmdNo = -1, bool IsAlarm = false)
        {
            if (!Connected) return -1;
            int res = 0;
            float[] values;
            // When IsAlarm is true, the values last written for cmdNo are kept in driveStatusDic,
            // and a register is written only when its new value differs. When it is false, a fresh
            // array is used, every register of the mode is written and the cache is not touched.
            if (IsAlarm)
            {
                if (driveStatusDic.ContainsKey(cmdNo))
                {
                    values = driveStatusDic[cmdNo];
                }
                else
                {
                    values = new float[10];
                    driveStatusDic.Add(cmdNo, values);
                }
            }
            else
            {
                values = new float[10];
            }
            // Each command owns 20 registers, so cmdNo 0 starts at 5000 and cmdNo 3 at 5060. Each
            // field takes two registers, high word first: mode +0, position +2, speed +4,
            // acceleration +6, deceleration +8, creep speed +10, force +12, distance +14,
            // quick-stop time +16, next command +18.
            int startAddress = 5000 + cmdNo * 20;

            // Float values are multiplied by 1000 and truncated toward zero, so position 12.5 is
            // written as 12500 and 0.0004 as 0. moveMode, quickStopTime and nextCmdNo are ints and
            // go out unscaled through the 32-bit overload, so nextCmdNo -1 is sent as [0xFFFF,
            // 0xFFFF].
            if (moveMode == 3)
            {
                if (!IsAlarm || values[0] != moveMode)
                {
                    res += WriteRMRegisters(siteId, startAddress, moveMode);
                    // res is cumulative, so after any earlier write in this call fails, later
                    // writes are still sent but not cached, and they will be resent on the next
                    // cached call.
                    if (res == 0) values[0] = moveMode;
                }
                if (!IsAlarm || values[1] != position)
                {
                    res += WriteRMRegisters(siteId, startAddress + 2, (int)(position * 1000f));
                    if (res == 0) values[1] = position;
                }
                if (!IsAlarm || values[2] != speed)
                {
                    res += WriteRMRegisters(siteId, startAddress + 4, (int)(speed * 1000f));
                    if (res == 0) values[2] = speed;
                }
                if (!IsAlarm || values[3] != accTime)
                {
                    res += WriteRMRegisters(siteId, startAddress + 6, (int)(accTime * 1000f));
                    if (res == 0) values[3] = accTime;
                }
                if (!IsAlarm || values[4] != decTime)
                {
                    res += WriteRMRegisters(siteId, startAddress + 8, (int)(decTime * 1000f));
                    if (res == 0) values[4] = decTime;
                }
                if (!IsAlarm || values[5] != creepSpeed)
                {
                    res += WriteRMRegisters(siteId, startAddress + 10, (int)(creepSpeed * 1000f));
                    if (res == 0) values[5] = creepSpeed;
                }
                if (!IsAlarm || values[8] != quickStopTime)
                {
                    res += WriteRMRegisters(siteId, startAddress + 16, quickStopTime);
                    if (res == 0) values[8] = quickStopTime;
                }
                if (!IsAlarm || values[9] != nextCmdNo)
                {
                    res += WriteRMRegisters(siteId, startAddress + 18, nextCmdNo);
                    if (res == 0) values[9] = nextCmdNo;
                }
            }
            else if (moveMode == 4)
            {
                // Mode 4 writes mode, speed, force, distance, quick-stop time and next command.
                // Position, acceleration, deceleration and creep speed keep whatever the device
                // already holds. Any moveMode other than 3 or 4 writes nothing and returns 0.
                if (!IsAlarm || values[0] != moveMode)
                {
                    res += WriteRMRegisters(siteId, startAddress, moveMode);
                    if (res == 0) values[0] = moveMode;
                }
                if (!IsAlarm || values[2] != speed)
                {
                    res += WriteRMRegisters(siteId, startAddress + 4, (int)(speed * 1000f));
                    if (res == 0) values[2] = speed;
                }
                if (!IsAlarm || values[6] != force)
                {
                    res += WriteRMRegisters(siteId, startAddress + 12, (int)(force * 1000f));
                    if (res == 0) values[6] = force;
                }
                if (!IsAlarm || values[7] != distance)
                {
                    res += WriteRMRegisters(siteId, startAddress + 14, (int)(distance * 1000f));
                    if (res == 0) values[7] = distance;
                }
                if (!IsAlarm || values[8] != quickStopTime)
                {
                    res += WriteRMRegisters(siteId, startAddress + 16, quickStopTime);
                    if (res == 0) values[8] = quickStopTime;
                }
                if (!IsAlarm || values[9] != nextCmdNo)
                {
                    res += WriteRMRegisters(siteId, startAddress + 18, nextCmdNo);
                    if (res == 0) values[9] = nextCmdNo;
                }
            }
            return res;
        }

        /// <summary>
        /// 写入命令号并触发执行
        /// </summary>
        /// <param name="cmdNo"></param>
        /// <returns></returns>
        private int ExucteCMDNo(int cmdNo)
        {
            int res = 0;
            if (!Connected) return -1;
            // Selects the command by writing cmdNo as a 32-bit value into holding registers 4001
            // and 4002, then pulses coil 1436.
            int address = 4001;
            res = WriteRMRegisters(siteId, address, cmdNo);
            address = 1436;
            res += WriteDiscretss(siteId, address, false);
            res += WriteDiscretss(siteId, address, true);
            return res;
        }

        /// <summary>
        /// 运行过程中插入其它命令号，立即执行
        /// </summary>
        /// <param name="cmdNo"></param>
        /// <returns></returns>
        private int ActionCmdNoNow(int cmdNo)
        {
            int res = 0;
            if (!Connected) return -1;
            // Each command has its own trigger coil at 1408 + cmdNo, so cmdNo 0 uses 1408 and
            // cmdNo 5 uses 1413. Writing false first makes each call a false-to-true change even
            // if the previous call left the coil true.
            int address = 1408 + cmdNo;
            res = WriteDiscretss(siteId, address, false);
            res += WriteDiscretss(siteId, address, true);
            return res;
        }

        /// <summary>
        /// 停止运动
        /// </summary>
        /// <param name="axis"></param>
        /// <returns></returns>
        public int StopMove(HXAxis axis)
        {
            int res = 0;
            // When not connected, nothing is sent and IsStop is left unchanged.
            if (!Connected) return -1;
            res = WriteDiscretss(siteId, 1405, false);
            res += WriteDiscretss(siteId, 1405, true);
            // IsStop is set after the pulse, whatever its result, so a HomeMove waiting on another
            // thread returns -1 at its next check.
            IsStop = true;
            return res;
        }

        /// <summary>
        /// 获取轴状态
        /// </summary>
        /// <param name="axis"></param>
        /// <returns></returns>
        public int GetAxisStatus(HXAxis axis)
        {
            // statusLockObj keeps the poll thread and direct callers from interleaving status
            // updates. The Modbus reads inside still queue on writeLockObj and wait for pending
            // writes.
            object lockObj = statusLockObj;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(lockObj, ref lockTaken);
                int res = 0;
                bool[] status = null;
                // Reads 21 coils starting at 1501 into status[0..20]. On failure the axis state is
                // left as it was and the error code is returned.
                res = ReadDiscretss(siteId, 1501, 21, out status);
                if (res != 0) return res;

                axis.AxisState.State = status[1] ? 1 : 0;
                // status[1] is the alarm bit. The fault code is read only when that bit is on and
                // the axis was not already flagged, so one alarm event is raised per rising edge,
                // not on every poll.
                if (status[1] && !axis.AxisState.IsAlarm)
                {
                    int fault = 0;
                    // Input registers 6 and 7 form a 32-bit fault code. Codes 1 to 6 are named
                    // from alarmDic, any other non-zero code is reported as unknown, and a zero
                    // code or failed read still raises a generic alarm. A failed read here also
                    // becomes the method's return value, which ends the poll round.
                    res = ReadRMRegisters(siteId, 6, 2, out fault);
                    if (res == 0 && fault != 0)
                    {
                        if (alarmDic.ContainsKey(fault))
                        {
                            string msg = string.Format("{0}驱动器报警,地址码{1},故障名称{2},IP:{3},端口：{4},轴ID:{5},轴名称{6}", DeviceName, fault, alarmDic[fault], IP, PortParam, axis.AxisId, axis.Name);
                            LogHelper.Error(msg);
                            RaiseAlarmEvent(new AlarmEventArgs(fault, msg));
                        }
                        else
                        {
                            string msg = string.Format("{0}驱动器报警,地址码{1},未知故障,IP:{2},端口：{3},轴ID:{4},轴名称{5}", DeviceName, fault, IP, PortParam, axis.AxisId, axis.Name);
                            LogHelper.Error(msg);
                            RaiseAlarmEvent(new AlarmEventArgs(fault, msg));
                        }
                    }
                    else
                    {
                        LogHelper.Error(string.Format("{0}驱动器获取状态字异常,地址码{1},IP:{2},端口：{3},轴ID:{4},轴名称{5}", DeviceName, fault, IP, PortParam, axis.AxisId, axis.Name));
                        RaiseAlarmEvent(new AlarmEventArgs(fault, string.Format("{0}驱动器报警,IP:{1},端口：{2},轴ID:{3},轴名称{4}", DeviceName, IP, PortParam, axis.AxisId, axis.Name)));
                    }
                }
                // Stored after the check above, so later polls treat the alarm as already reported
                // until the bit clears.
                axis.AxisState.IsAlarm = status[1];
                // Command n's done coil is status[n + 5], so active commands 2 and 3 need
                // status[7] and status[8]. The index must stay within the 21 coils read, which
                // allows command numbers up to 15. An empty list makes TrueForAll return true.
                bool result = activeCmdNoStatusDic.TrueForAll(value => status[value + 5]);
                // The axis counts as stopped only when status[4] and every active done coil are
                // on; otherwise IsMove is true.
                axis.AxisState.IsMove = !(status[4] & result);
                axis.AxisState.IsUpdated = true;
                axis.AxisState.UpdatedTime = DateTime.Now;
                return res;
            }
            finally
            {
                if (lockTaken) Monitor.Exit(lockObj);
            }
        }

        /// <summary>
        /// 获取位置和力
        /// </summary>
        /// <param name="axis"></param>
        /// <returns></returns>
        public int GetPosition(HXAxis axis)
        {
            int res = 0;
            int position;
            int force;
            if (!Connected) return -1;
            // Input registers 0 and 1 hold the position in thousandths, so 12500 becomes 12.5 and
            // -2500 becomes -2.5.
            res = ReadRMRegisters(siteId, 0, 2, out position);
            if (res != 0) return res;
            axis.CurPos = position / 1000.0f;
            // Force comes from holding registers 4 and 5, in tenths with the sign flipped, so a
            // raw -35 becomes 3.5.
            res = ReadRMRegisters_ReadHoldingRegisters(siteId, 4, 2, out force);
            if (res != 0) return res;
            axis.CurForce = -(float)force / 10.0f;
            // The updated flag and time are set only when both reads succeed; a failed force read
            // leaves CurPos already changed but the flag untouched.
            axis.IsCurPosUpdated = true;
            axis.CurPosUpdatedTime = DateTime.Now;
            return res;
        }

        /// <summary>
        /// 开始状态查询
        /// </summary>
        public void StartCheckAxisStatus()
        {
            object lockObj = checkLockObj;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(lockObj, ref lockTaken);

                // A second call while the thread is running does nothing. The thread is a
                // background thread, so it does not keep the process alive at exit.
                if (!isCheckRunning)
                {
                    isCheckRunning = true;
                    checkStatusThread = new Thread(CheckAxisStatusInfo);
                    checkStatusThread.IsBackground = true;
                    checkStatusThread.Start();
                }
            }
            finally
            {
                if (lockTaken) Monitor.Exit(lockObj);
            }


        }

        /// <summary>
        /// 关闭状态查询
        /// </summary>
        public void StopCheckAxisStatus()
        {
            object lockObj = checkLockObj;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(lockObj, ref lockTaken);
                int timeIn = 0;
                // Clearing the flag lets the loop end after its current round and its 300 ms
                // sleep.
                isCheckRunning = false;
                bool result = checkStatusThread != null;
                if (result)
                {
                    // Waits in 100 ms steps. After more than ten steps, about one second, it calls
                    // Abort on each further step until the thread is no longer alive.
                    while (checkStatusThread.IsAlive)
                    {
                        Thread.Sleep(100);
                        timeIn++;
                        if (timeIn > 10)
                        {
                            checkStatusThread.Abort();
                        }
                    }
                }
            }
            finally
            {
                if (lockTaken) Monitor.Exit(lockObj);
            }
        }

        /// <summary>
        /// 状态查询线程
        /// </summary>
        private void CheckAxisStatusInfo()
        {
            int status = 0;
            while (isCheckRunning)
            {
                // Each round reads status and then position for every axis. The first failure ends
                // the round, so later axes are skipped until the next round 300 ms later.
                foreach (var axis in AxisCollect)
                {
                    status = GetAxisStatus(axis);
                    if (status != 0) break;
                    status = GetPosition(axis);
                    if (status != 0) break;
                }
                Thread.Sleep(300);
            }
        }

        /// <summary>
        /// 距上次重连是否已超过指定时间
        /// </summary>
        /// <returns></returns>
        private bool QueryTimeoutOrNotConnect(int milliSeconds = 1000)
        {
            // lastStamp is set when the instance is created, so reconnects in the first second
            // after construction are refused.
            var curStamp = Environment.TickCount;
            // Allows a reconnect only when more than milliSeconds have passed since the last
            // allowed one. With lastStamp 5000, a call at 5600 returns false, and a call at 6100
            // returns true and moves lastStamp to 6100. When TickCount wraps to negative, curStamp
            // falls below lastStamp, so the attempt is allowed and the count restarts.
            if ((curStamp > lastStamp && curStamp - lastStamp > milliSeconds) || curStamp < lastStamp)
            {
                lastStamp = curStamp;
                return true;
            }
            return false;
        }
    }
}
