/*
 * Drives a set of servo axes over Modbus, serial RTU or TCP, by reading and writing holding
 * registers. The constructor reads this device's Param node from an XML card-parameter file and
 * builds the HXAxis list from it. Initial picks the transport. Open connects, pushes per-axis
 * settings, enables each axis and starts a background thread that polls status and position every
 * 300 ms. All register traffic funnels through PAR0_Read, MCCC_ReadReg and PAR0_WriteReg, which
 * share one lock, retry once after reconnecting, and let queued writes go ahead of waiting reads.
 * Motion calls scale user units by the axis's DaLiang factor and the global speed percentage,
 * write the target, then write a trigger register.
 */
using DataRWDalDrive;
using DataRWDalDrive.Model;
using DriverLibrary;
using Modbus.Device;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Xml;

namespace DriverManager.HXGripper_HC
{
    /// <summary>
    /// One instance per configured device; it owns the Modbus connection, the axis list built from
    /// XML, a per-axis control-word cache and the status-polling thread.
    /// </summary>
    public class HCMotorDriverBus : DeviceBase
    {
        /// <summary>
        /// Static, so every instance shares it; each constructor overwrites it with a name built
        /// from database info, so the last constructed instance decides which file later reads use.
        /// </summary>
        public static string axisFile = AppDomain.CurrentDomain.BaseDirectory + @"\Config\CardParam.xml";

        /// <summary>
        /// The Param child of this device's Device element; LoadConnectParam and
        /// LoadAxisParameterXml both read from it and do not check it for null.
        /// </summary>
        private XmlNode ElementXml = null;

        /// <summary>
        /// Bus number parsed from the BusId node; copied into every axis as CardId.
        /// </summary>
        public int BusId = 0;

        /// <summary>
        /// Created by Initial, either a serial or a TCP helper; every read and write goes through
        /// its modbusMaster, so Initial must run before Open.
        /// </summary>
        private IModbus plcModbus = null;

        /// <summary>
        /// 轴所在串口
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string portParam = "";

        /// <summary>
        /// 轴所在IP地址
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string ip = "";

        /// <summary>
        /// 轴选择状态集合
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ObservableCollection<HXAxis> axisCollect = new ObservableCollection<HXAxis>();

        /// <summary>
        /// Background thread running MonitorAxisStatus; created by StartCheckAxisStatus and joined
        /// or aborted by StopCheckAxisStatus.
        /// </summary>
        private Thread updateStatusThread;

        /// <summary>
        /// Number of writes queued or in progress; readers spin in 10 ms steps until it reaches
        /// zero, so writes are not starved behind the polling thread's reads.
        /// </summary>
        private long pendingWrites = 0L;

        /// <summary>
        /// Serializes every Modbus transaction, both reads and writes, so only one request is on
        /// the wire at a time.
        /// </summary>
        private object updateStatusLockObj = new object();

        /// <summary>
        /// Taken from the ResetIndex attribute of the Axis node rather than counted from the child
        /// elements; Close and ReinitAllAxes iterate AxisCollect up to this value.
        /// </summary>
        private int axisCount = 0;

        /// <summary>
        /// Text for each alarm-register bit, keyed by bit index 0 to 19; GetAxisStatus looks up the
        /// lowest set bit here to build its log message.
        /// </summary>
        private Dictionary<int, string> alarmDetails = new Dictionary<int, string>()
{
    { 0,"伺服报警:伺服驱动器报警,将会影响轴的状态,请根据规格书自行检查告警原因"},
    { 1,"伺服报警嫌疑:位置偏差过大,驱动器报警可疑,位置偏差已经超过预设限定值"},
    { 2,"朝反向限位运动:如当前所在轴正向运动,遇到反向限位则信号无效,反向(左)限位开关有效,运动会被打断,将轴速度设置为0；此警告仅做提示无需检查；"},
    { 3,"正向限位:正向限位开关有效"},
    { 4,"反向限位:反向限位开关有效"},
    { 5,"原点开关:原点传感器信号有效"},
    { 6,"原点信号（1）状态：1-->” 轴运动时没有捕获到原点信号” 或者” 不使能原点信号限制” 且轴未运动的状态 NOTE: 原点信号（2） 指的是空间原点信号, 本驱动不支持"},
    { 7,"朝反向软限位运动:如当前轴正向运动,但却处于负限位外时,值为1；"},
    { 8,"朝正向软限位运动:如当前轴负向处于正限位外时,值为1"},
    { 9,"正向软限位:正向软限位开关有效"},
    { 10,"反向软限位:反向软限位开关有效"},
    { 11,"刹车状态:刹车状态:1"},
    { 12,"梯形表运动:1表示梯形表正在运动，默认1"},
    { 13,"使能状态:轴是否被使能:1"},
    { 14,"锁定状态:轴是否被锁定：1 "},
    { 15,"未回零或原点状态错误:0表示已经回零,1表示未回零或原点状态设置错误,每次电机驱动使能都需要设置"},
    { 16,"反向急停状态:取决于软件设置；高速状态下或者轴偏差大于设置值是该值赋值为1"},
    { 17,"正向急停状态:取决于软件设置；"},
    { 18,"位置到达 :运动完成信号捕获(电机事件响应产生) 此状态就是就是判断轴的运动是否完成,完成为1  NOTE: M0（定位完成标志）软件设置; 结合HOMEMODE 实现复杂原点信号状态检查"},
    { 19,"伺服报警嫌疑:角度偏差过大,伺服报警可疑"}
};

        /// <summary>
        /// Last known control word for each axis, keyed by the axis object. GetControlStatus fills
        /// it from the device, and SetControlBit updates it only after a successful write. An axis
        /// missing from the map makes SetControlBit return -2.
        /// </summary>
        private Dictionary<HXAxis, ushort> axisCtlStatus = new Dictionary<HXAxis, ushort>();

        /// <summary>
        /// Guards Dispose(bool) so Close runs only on the first call.
        /// </summary>
        private bool isdisposed = false;

        /// <summary>
        /// Makes the read-modify-write of a cached control word atomic, so two callers changing
        /// different bits of one axis do not overwrite each other.
        /// </summary>
        private object ctlStatusLockObj = new object();

        private float sysGlobalSpeed = -999f;

        private string reqTranSaction = string.Empty;

        private bool minDelay = false;

        private bool isWorking = false;

        /// <summary>
        /// Held by GetAxisStatus so concurrent callers do not interleave updates of the same
        /// AxisState flags.
        /// </summary>
        private object statusLockObj = new object();

        /// <summary>
        /// Loop flag for MonitorAxisStatus and the guard against starting a second polling thread.
        /// </summary>
        private bool isCheckRunning = false;

        private HCMotorDriverBus()
        {
        }

        /// <summary>
        /// Order matters: the file name must be built before the Device node is loaded, and that
        /// node must be loaded before the connection and axis settings are read from it.
        /// </summary>
        public HCMotorDriverBus(string deviceName)
        {
            #region 构造函数
            DeviceName = deviceName;

            // Device number and serial number come from the database and decide which
            // card-parameter file this device reads.
            SoftwareInformation dataInfo = DBAccessor.GetAvailableSoftwareInformation();
            string strDevicenumber = dataInfo.software_device_number;
            string serialNumber = dataInfo.serial_number;
            // The result is CardParam_{device}.xml, or CardParam_{device}_{serial}.xml when a
            // serial number exists; an empty serial adds no suffix.
            axisFile = AppDomain.CurrentDomain.BaseDirectory + @"\Config\CardParam_" + strDevicenumber + (string.IsNullOrEmpty(serialNumber) ? string.Empty : $"_{serialNumber}") + ".xml";

            // Returns null when the file is missing or has no Device element with this name.
            ElementXml = LoadXmlNode(deviceName);

            // Requires a matching Device/Param node, since LoadConnectParam calls SelectSingleNode
            // on ElementXml directly.
            LoadConnectParam();
            LoadAxisParameterXml(axisFile);
            #endregion
        }

        /// <summary>
        /// Loads the whole file, finds the Device element whose name attribute equals the given
        /// name, and returns its Param child, or null if the file, the element or the child is
        /// missing.
        /// </summary>
        private XmlNode LoadXmlNode(string name)
        {
            if (File.Exists(axisFile))
            {
                string text = ReadFileText(axisFile);
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(text);
                // The name is placed inside a quoted XPath attribute test, so it is matched
                // literally against the name attribute.
                XmlNode xmlNode = xmlDocument.SelectSingleNode("//Device[@name='" + name + "']");
                if (xmlNode != null)
                {
                    return xmlNode.SelectSingleNode("Param");
                }
            }

            return null;
        }

        /// <summary>
        /// 共享方式读取文件内容
        /// </summary>
        private string ReadFileText(string path)
        {
            // FileShare.ReadWrite lets the file be read while another process still holds it open
            // for writing.
            using (FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (StreamReader streamReader = new StreamReader(fileStream, Encoding.UTF8))
                {
                    return streamReader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// 获取xml属性值
        /// </summary>
        private string GetValueFromXmlNode(XmlNode xmlNode, string nodeName, string defval)
        {
            string text;
            // Returns the trimmed attribute value, or defval when either the node or the attribute
            // is absent; callers pass string.Empty, which Convert.ToInt32 rejects and
            // float.TryParse turns into 0.
            if (xmlNode == null)
                text = defval;
            else if (xmlNode.Attributes[nodeName] != null)
                text = xmlNode.Attributes[nodeName].Value.Trim();
            else
                text = defval;
            return text;
        }

        /// <summary>
        /// 加载总线号、串口与IP地址
        /// </summary>
        private void LoadConnectParam()
        {
            // Each of BusId, PortParam and IP is an optional child element whose inner text is
            // trimmed; absent strings become empty.
            XmlNode xmlNode = ElementXml.SelectSingleNode("BusId");
            if (xmlNode != null)
            {
                string text = xmlNode.InnerXml.Trim();
                // TryParse writes 0 to BusId when the text is not a valid integer.
                int.TryParse(text, out BusId);
            }

            xmlNode = ElementXml.SelectSingleNode("PortParam");
            if (xmlNode != null)
            {
                PortParam = xmlNode.InnerXml.Trim();
            }
            else
            {
                PortParam = string.Empty;
            }

            xmlNode = ElementXml.SelectSingleNode("IP");
            if (xmlNode != null)
            {
                IP = xmlNode.InnerXml.Trim();
            }
            else
            {
                IP = string.Empty;
            }
        }

        #region IDriverDevice

        public string PortParam
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return portParam; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { portParam = value; }
        }

        public string IP
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return ip; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { ip = value; }
        }

        /// <summary>
        /// 轴集合列表
        /// </summary>
        public ObservableCollection<HXAxis> AxisCollect
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return axisCollect; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { axisCollect = value; }
        }

        /// <summary>
        /// 将轴的默认参数与界面上的数据绑定
        /// </summary>
        /// <param name="filePath"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LoadAxisParameterXml(string filePath)
        {
            // Builds one HXAxis per element child of the Axis node and appends it to AxisCollect.
            // Any exception is logged and stops the load, keeping only the axes added before the
            // failing node.
            try
            {
                XmlNode xmlNode = ElementXml.SelectSingleNode("Axis");
                // A missing ResetIndex yields an empty string, Convert.ToInt32 throws, and no axes
                // are loaded at all.
                axisCount = Convert.ToInt32(GetValueFromXmlNode(xmlNode, "ResetIndex", string.Empty));
                if (xmlNode != null)
                {
                    XmlNodeList xmlNodeList = xmlNode.ChildNodes;
                    foreach (XmlNode node in xmlNodeList)
                    {
                        // Comments and whitespace nodes under Axis are skipped, so only element
                        // children become axes.
                        if (node.NodeType != XmlNodeType.Element)
                        {
                            continue;
                        }
                        HXAxis hXAxis = new HXAxis();

                        hXAxis.CardId = BusId;
                        // ID, Axistype, Invertstep and Retractorder use Convert.ToInt32, so a
                        // missing or non-numeric value throws and ends the loop for this and later
                        // axes.
                        hXAxis.AxisId = Convert.ToInt32(GetValueFromXmlNode(node, "ID", string.Empty));
                        hXAxis.Name = GetValueFromXmlNode(node, "Name", string.Empty);
                        hXAxis.Type = Convert.ToInt32(GetValueFromXmlNode(node, "Axistype", string.Empty));
                        hXAxis.InvertStep = Convert.ToInt32(GetValueFromXmlNode(node, "Invertstep", string.Empty));
                        hXAxis.Description = GetValueFromXmlNode(node, "Name", string.Empty);
                        // The float settings use TryParse, so a missing or bad value leaves that
                        // setting at 0 instead of aborting.
                        float.TryParse(GetValueFromXmlNode(node, "MotorRatedSpeed", string.Empty), out float MaxSpeed);
                        hXAxis.MoveParam.MaxSpeed = MaxSpeed;
                        float.TryParse(GetValueFromXmlNode(node, "MaxAcc", string.Empty), out float MaxAcc);
                        hXAxis.MoveParam.MaxAcc = MaxAcc;
                        float.TryParse(GetValueFromXmlNode(node, "MaxDcc", string.Empty), out float MaxDcc);
                        hXAxis.MoveParam.MaxDec = MaxDcc;
                        hXAxis.HomeParam.HomeMode = Convert.ToInt32(GetValueFromXmlNode(node, "Retractorder", string.Empty));

                        float.TryParse(GetValueFromXmlNode(node, "HomeSpeed", string.Empty), out float HomeVm);
                        hXAxis.HomeParam.HomeVm = HomeVm;

                        float.TryParse(GetValueFromXmlNode(node, "Degreeofbinding", string.Empty), out float DaLiang);
                        hXAxis.DaLiang = DaLiang;

                        float.TryParse(GetValueFromXmlNode(node, "FsLimit", string.Empty), out float FsLimit);
                        hXAxis.FsLimit = FsLimit;

                        float.TryParse(GetValueFromXmlNode(node, "RsLimit", string.Empty), out float RsLimit);
                        hXAxis.RsLimit = RsLimit;

                        float.TryParse(GetValueFromXmlNode(node, "SafePos", string.Empty), out float SafePos);
                        hXAxis.SafePos = SafePos;

                        float.TryParse(GetValueFromXmlNode(node, "SafePos2", string.Empty), out float SafePos2);
                        hXAxis.SafePos2 = SafePos2;

                        float.TryParse(GetValueFromXmlNode(node, "CalmTime", string.Empty), out float calmTime);
                        hXAxis.MoveParam.CalmTime = calmTime;

                        // Only the exact text "1" marks a rotate axis, which later selects the DPS
                        // speed functions in SetAxisParam.
                        hXAxis.IsRotateAxis = GetValueFromXmlNode(node, "IsRotate", string.Empty) == "1";

                        AxisCollect.Add(hXAxis);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("读取轴参数异常", ex);
            }
        }
        #endregion
        /// <summary>
        /// 初始化连接，串口优先，否则使用网络连接
        /// </summary>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int Initial()
        {
            // The serial port wins when both are configured; returns -1 when neither is set,
            // leaving plcModbus null.
            if (!string.IsNullOrEmpty(PortParam))
            {
                plcModbus = new ModbusRtuHelper(PortParam);
            }
            else if (!string.IsNullOrEmpty(IP))
            {
                // Port 502 is the standard Modbus TCP port.
                plcModbus = new ModbusTcpHelper(IP, 502);
            }
            if (plcModbus != null)
            {
                return 0;
            }
            return -1;
        }

        /// <summary>
        /// 打开连接并初始化所有轴
        /// </summary>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int Open()
        {
            int result = 0;
            // For TCP only, two native checks must pass before connecting: a connection state
            // query and a status check of the configured IP; either failing returns -1.
            if (!string.IsNullOrEmpty(IP))
            {
                int num = 0;
                bool flag = DriverManager.VelroTec.NativeMethods.InternetGetConnectedState(out num, 0);
                if (!flag)
                {
                    return -1;
                }

                bool isOpen = DriverManager.VelroTec.NativeMethods.CheckNetStatus(IP);
                if (!isOpen)
                {
                    return -1;
                }
            }

            // Must come before the per-axis setup, because every helper below returns -1 while
            // Connected is false.
            Connected = plcModbus.Connect();
            if (!Connected)
            {
                return -1;
            }

            // Per axis, in this order: read the control word into the cache, which SetControlBit
            // needs, write the parameters, set bit 2, then set the enable bit. The return codes
            // are summed, so any failure gives a negative total.
            System.Linq.Enumerable.ToList(AxisCollect).ForEach(delegate (HXAxis x)
            {
                result += GetControlStatus(x);
                result += SetAxisParam(x);
                result += SetControlWordBit2(x);
                result += SetAxisEnable(x, true);
            });

            // Polling starts only after the first connect succeeds; a repeated Open does not start
            // a second thread because of the isCheckRunning guard.
            StartCheckAxisStatus();

            return result;
        }

        /// <summary>
        /// 关闭连接
        /// </summary>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int Close()
        {
            int num = 0;
            // The polling thread is stopped first so it is not issuing reads while the axes are
            // disabled and the port closes.
            StopCheckAxisStatus();
            int result;
            if (Connected)
            {
                // Disables the first axisCount axes and sums their results; the close and
                // disconnect still happen when some of them fail.
                for (int i = 0; i < axisCount; i++)
                {
                    HXAxis hXAxis = AxisCollect[i];
                    num += SetAxisEnable(hXAxis, false);
                }
                if (plcModbus != null)
                {
                    plcModbus.Close(); // 关闭Modbus连接
                }
                Connected = false;
                LogHelper.Info(DeviceName + " 断开连接,端口:" + PortParam + ",IP:" + IP);
                result = num;
            }
            else
            {
                result = -1;
            }
            return result;
        }

        /// <summary>
        /// 释放端口资源
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// 关闭连接并标记已释放
        /// </summary>
        /// <param name="disposing"></param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void Dispose(bool disposing)
        {
            // Close runs once; later calls do nothing even if the first Close returned -1.
            if (!isdisposed)
            {
                Close();
                isdisposed = true;
            }
        }

        /// <summary>
        /// 寄存器数据转换为整数(两个寄存器时第一个为高16位)
        /// </summary>
        /// <param name="wData">寄存器数据</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int ReadWriteCol(ushort[] wData)
        {
            int result = 0;
            // One register is taken as a signed 16-bit value, so 0xFFFF becomes -1.
            if (wData.Length == 1)
            {
                byte[] array = new byte[2];
                byte[] bytes1 = BitConverter.GetBytes(wData[0]);
                Array.Copy(bytes1, 0, array, 0, 2);
                result = BitConverter.ToInt16(array, 0);
            }
            else if (wData.Length >= 2)
            {
                // The first register becomes the high word; on a little-endian host, registers {1,
                // 2} give 1 × 65536 + 2 = 65538.
                byte[] array = new byte[4];
                byte[] bytes = BitConverter.GetBytes(wData[0]);
                byte[] bytes2 = BitConverter.GetBytes(wData[1]);
                Array.Copy(bytes, 0, array, 2, 2);
                Array.Copy(bytes2, 0, array, 0, 2);
                result = BitConverter.ToInt32(array, 0);
            }

            return result;
        }

        /// <summary>
        /// 读取保持寄存器原始数据
        /// </summary>
        /// <param name="bUnitId">站号（从机地址）</param>
        /// <param name="wAddress">起始地址</param>
        /// <param name="wNum">要读取的寄存器数量</param>
        /// <param name="siData">读取到的寄存器值数组</param>
        /// <returns>0 表示成功，-1 表示失败</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int PAR0_Read(int bUnitId, int wAddress, int wNum, out ushort[] siData)
        {
            int result;
            // Yields to any queued write before taking the shared lock, in 10 ms steps.
            while (Interlocked.Read(ref pendingWrites) > 0L)
            {
                Thread.Sleep(10);
            }
            lock (updateStatusLockObj)
            {
                // Callers get a two-element zero array when the connection cannot be made, so they
                // must check the return code before using the data.
                siData = new ushort[2];
                Connected = plcModbus.Connected;
                if (!Connected)
                {
                    Connected = plcModbus.Connect();
                }
                int num = 0;
                int num2 = 0;
                bool flag3;
                // At most two attempts: an exception marks the link down, reconnects and tries
                // once more; the loop ends on the first success.
                do
                {
                    try
                    {
                        if (!Connected)
                        {
                            return -1;
                        }

                        siData = plcModbus.modbusMaster.ReadHoldingRegisters((byte)bUnitId, (ushort)wAddress, (ushort)wNum);
                        // A 100 ms pause follows every successful transaction while the lock is
                        // held, which spaces requests on the bus.
                        Thread.Sleep(100);

                        num = 0;
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Error("MCCC_ReadReg异常 ", ex);
                        // Clearing the helper's Connected flag before Connect forces a fresh
                        // connection attempt rather than reuse of the failed one.
                        plcModbus.Connected = false;
                        Connected = plcModbus.Connect();
                        num = -1;
                    }
                    num2++;
                    flag3 = (num != 0 && num2 < 2);
                }
                while (flag3);
                result = num;
            }
            return result;
        }

        /// <summary>
        /// 带重试读取保持寄存器，使用事务互锁
        /// </summary>
        /// <param name="bUnitId">站号（从机地址）</param>
        /// <param name="wAddress">起始地址</param>
        /// <param name="wNum">要读取的寄存器数量</param>
        /// <param name="iReadValues">读取到的寄存器值</param>
        /// <returns>0 表示成功，-1 表示失败</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int MCCC_ReadReg(int bUnitId, int wAddress, int wNum, out int iReadValues)
        {
            int result;
            ushort[] siData = null;

            // 等待写操作完成，用于防止读写操作冲突
            while (Interlocked.Read(ref pendingWrites) > 0L)
            {
                Thread.Sleep(10);
            }

            // The same lock as PAR0_Read and PAR0_WriteReg, so reads from the polling thread and
            // motion writes from callers never overlap.
            lock (updateStatusLockObj)
            {
                int num = 0;
                int num2 = 0;

                // Cleared first, so a failed read leaves the output at 0; GetAxisStatus relies on
                // this, treating a failed alarm read as no alarm.
                iReadValues = 0;

                Connected = plcModbus.Connected;

                if (!Connected)
                {
                    Connected = plcModbus.Connect(); // 连接
                }
                bool flag3;
                do
                {
                    try
                    {
                        // 如果通信接口（plcModbus）未打开，则直接返回失败
                        if (!Connected)
                        {
                            return -1;
                        }

                        // 读取 wNum 个保持寄存器（0x03功能码）
                        siData = plcModbus.modbusMaster.ReadHoldingRegisters((byte)bUnitId, (ushort)wAddress, (ushort)wNum);

                        // Converts the raw registers: one register is sign-extended, two are
                        // joined with the first as the high word.
                        iReadValues = ReadWriteCol(siData); // 读取数据
                        Thread.Sleep(100);
                        num = 0;

                    }
                    catch (Exception ex)
                    {
                        // 任何异常都视为通信失败
                        LogHelper.Error("MCCC_ReadReg异常 ", ex);

                        plcModbus.Connected = false;
                        Connected = plcModbus.Connect();   // 重新建立连接
                        num = -1;
                    }

                    // 如果第一次失败，再试一次
                    num2++;

                    // Two attempts at most, counting the first, and no retry after a success.
                    flag3 = (num != 0 && num2 < 2);
                }
                while (flag3);
                result = num;
            }
            return result;
        }

        /// <summary>
        /// 读取单个寄存器
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int ReadSingleReg(int bUnitId, int wAddress, out int iReadValues)
        {
            return MCCC_ReadReg(bUnitId, wAddress, 1, out iReadValues);
        }

        /// <summary>
        /// 读取两个寄存器
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int ReadDoubleReg(int bUnitId, int wAddress, out int iReadValues)
        {
            return MCCC_ReadReg(bUnitId, wAddress, 2, out iReadValues);
        }

        /// <summary>
        /// PLC写寄存器
        /// </summary>
        /// <param name="bUnitId">站号</param>
        /// <param name="wAddress">起始地址</param>
        /// <param name="wData">寄存器数据</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int PAR0_WriteReg(int bUnitId, int wAddress, ushort[] wData)
        {
            // Incremented before waiting on the lock, so readers still spinning in their wait loop
            // hold back and this write goes next.
            Interlocked.Increment(ref pendingWrites);
            lock (updateStatusLockObj)
            {
                try
                {
                    Connected = plcModbus.Connected;
                    if (!Connected) Connected = plcModbus.Connect();
                    int num = -1;
                    int num2 = 0;
                    bool flag2;
                    do
                    {
                        try
                        {
                            if (!Connected)
                            {
                                return -1;
                            }
                            plcModbus.modbusMaster.WriteMultipleRegisters((byte)bUnitId, (ushort)wAddress, wData);
                            Thread.Sleep(100);
                            num = 0;
                        }
                        catch (Exception ex)
                        {
                            LogHelper.Error("MCCC_WriteReg异常 ", ex);
                            plcModbus.Connected = false;
                            Connected = plcModbus.Connect();
                            num = -1;
                        }
                        num2++;
                        flag2 = (num != 0 && num2 < 2);
                    }
                    while (flag2);
                    return num;
                }
                catch (Exception ex)
                {
                    LogHelper.Error("MCCC_WriteReg异常 ", ex);
                    return -1;
                }
                finally
                {
                    // Runs on every exit path, including the early -1 return inside the retry
                    // loop, so the counter cannot stay raised and block readers forever.
                    Interlocked.Decrement(ref pendingWrites);
                }
            }
        }

        /// <summary>
        /// 写单个寄存器(有符号值)
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int PAR0_WriteShort(int boardID, int s, short wData)
        {
            ushort[] array = new ushort[1];
            // Keeps the bit pattern of the signed value; for example -1 is written as 65535.
            byte[] bytes = BitConverter.GetBytes(wData);
            array[0] = BitConverter.ToUInt16(bytes, 0);
            int result = PAR0_WriteReg(boardID, s, array);
            return result;
        }

        /// <summary>
        /// 写单个寄存器
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int PAR0_WriteSingle(int boardID, int s, ushort wData)
        {
            ushort[] array = new ushort[]
            {
                wData
            };
            return PAR0_WriteReg(boardID, s, array);
        }

        /// <summary>
        /// PLC写两个寄存器，先写低16位，再写高16位
        /// </summary>
        /// <param name="boardID"></param>
        /// <param name="s"></param>
        /// <param name="highData">高16位</param>
        /// <param name="lowData">低16位</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int PAR0_WriteRegMult(int boardID, int s, short highData, short lowData)
        {
            // The array order is low word then high word, the reverse of the argument order.
            ushort[] array = new ushort[2];
            byte[] bytes2 = BitConverter.GetBytes(lowData);
            array[0] = BitConverter.ToUInt16(bytes2, 0); // 低16位
            byte[] bytes = BitConverter.GetBytes(highData);
            array[1] = BitConverter.ToUInt16(bytes, 0); // 高16位
            return PAR0_WriteReg(boardID, s, array);
        }

        /// <summary>
        /// 32位数据写入两个寄存器(低16位在前)
        /// </summary>
        /// <param name="boardID"></param>
        /// <param name="s"></param>
        /// <param name="wData"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int PAR0_Write32_2Reg(int boardID, int s, int wData)
        {
            ushort[] array = new ushort[2];
            // Low word first: 70000 becomes {4464, 1}, and -1 becomes {65535, 65535}.
            array[0] = (ushort)wData;
            array[1] = (ushort)(wData >> 16);
            int result = PAR0_WriteReg(boardID, s, array);
            return result;
        }

        /// <summary>
        /// 设置控制字中的指定位
        /// </summary>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int SetControlBit(HXAxis axis, int bit, bool value)
        {
            // Changes one bit of the cached control word and writes the whole word to register
            // 18001; the cache is the only source of the other bits.
            lock (ctlStatusLockObj)
            {
                if (!Connected)
                {
                    return -1;
                }
                // A -2 result means GetControlStatus has not yet succeeded for this axis.
                if (!axisCtlStatus.ContainsKey(axis))
                {
                    return -2;
                }
                ushort num = axisCtlStatus[axis];
                if (value)
                {
                    // Cached 0x0001 with bit 2 set gives 0x0005; clearing bit 0 of 0x0005 gives
                    // 0x0004.
                    num |= (ushort)(1 << bit);
                }
                else
                {
                    num &= (ushort)~(1 << bit);
                }

                int num2 = PAR0_WriteSingle(axis.AxisId, 18001, num);
                if (num2 != 0)
                {
                    return num2;
                }
                // The cache changes only after the device accepts the write, so a failed write
                // leaves cache and device in agreement.
                axisCtlStatus[axis] = num;
                return num2;
            }
        }

        /// <summary>
        /// 伺服使能控制
        /// </summary>
        /// <param name="axis"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int SetAxisEnable(HXAxis axis, bool value)
        {
            // Enable state is bit 0 of the control word.
            return SetControlBit(axis, 0, value);
        }

        /// <summary>
        /// 设置轴参数
        /// </summary>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int SetAxisParam(HXAxis axis)
        {
            if (!Connected)
            {
                return -1;
            }

            // Register 18010 is set to 3 before the speeds are written; HomeMove switches it to 2
            // for Y_Roller and back to 3 afterwards.
            int num = PAR0_WriteSingle(axis.AxisId, 18010, 3);
            if (num != 0)
            {
                return num;
            }

            // Rotate axes convert speed with the DPS functions, linear axes with the DaLiang-based
            // SpeedToRpm; the first failure stops the sequence.
            if (axis.IsRotateAxis)
            {
                num = SetVelocityDPS(axis, axis.MoveParam.MaxSpeed, axis.MoveParam.MaxAcc, axis.MoveParam.MaxDec);
                if (num != 0)
                {
                    return num;
                }
                // Homing accel is fixed at 100 here, not taken from the axis parameters.
                num = SetHomeVelocityDPS(axis, axis.HomeParam.HomeVm, 100f, 100f);
            }
            else
            {
                num = SetVelocity(axis, axis.MoveParam.MaxSpeed, axis.MoveParam.MaxAcc, axis.MoveParam.MaxDec);
                if (num != 0)
                {
                    return num;
                }
                num = SetHomeVelocity(axis, axis.HomeParam.HomeVm, 100f, 100f);
            }

            return num;
        }

        /// <summary>
        /// 置位控制字Bit2
        /// </summary>
        /// <param name="axis">运动轴</param>
        /// <returns>0成功</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int SetControlWordBit2(HXAxis axis)
        {
            // Sets bit 2 of the control word, logs it, then waits 500 ms, which adds half a second
            // per axis to Open.
            int num2 = 2;
            int num = SetControlBit(axis, num2, true);
            LogHelper.Info("写入控制字Bit2");
            Thread.Sleep(500);
            return num;
        }

        /// <summary>
        /// 置位控制字Bit6
        /// </summary>
        /// <param name="axis"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int SetControlWordBit6(HXAxis axis)
        {
            // Same as bit 2 but without the log or the pause.
            int num2 = 6;
            int num = SetControlBit(axis, num2, true);
            return num;
        }

        /// <summary>
        /// 2.1回到机械原点
        /// </summary>
        /// <param name="axis">轴名称</param>
        /// <param name="timeOut">超时时长(秒)</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int HomeMove(HXAxis axis, int timeOut = 60)
        {
            try
            {
                if (!Connected)
                {
                    return -1;
                }

                // Cleared at the start so an earlier StopMove does not end this homing
                // immediately.
                IsStop = false;
                int num = 0;
                int readValue = 0;
                int startValue = 0;
                int tries = 0;
                int passes = 1;
                // One stopwatch covers the whole call, so timeOut seconds bound all passes
                // together, 60 seconds by default.
                Stopwatch stopwatch = Stopwatch.StartNew();
                // Only the axis named Y_Roller switches register 18010 to 2 and reads it back,
                // with up to three write-and-check rounds; the finally block restores 3.
                if (axis.Name == "Y_Roller")
                {
                    do
                    {
                        num = PAR0_WriteSingle(axis.AxisId, 18010, 2);
                        if (num != 0)
                        {
                            return num;
                        }

                        num = ReadSingleReg(axis.AxisId, 18010, out readValue);
                        if (num != 0)
                        {
                            return num;
                        }

                        // Each round writes and reads once; a read-back of 2, a stop, or the third
                        // round ends the loop.
                        tries++;
                    }
                    while (readValue != 2 && !IsStop && tries < 3);

                    if (IsStop)
                    {
                        IsStop = false;
                    }

                    // Fails only when all three rounds ran and the value never read back as 2.
                    if (tries >= 3 && readValue != 2)
                    {
                        return -1;
                    }

                    // The counter is reused by the homing loop, so it is reset here.
                    tries = 0;
                    Thread.Sleep(1000);
                }

                // passes starts at 1 and can be raised to 2 inside the loop; the for condition is
                // re-checked, so a raised value causes one more pass.
                for (int i = 0; i < passes; i++)
                {
                    do
                    {
                        // Writes 1 to 17551 to start homing and confirms it by reading back, with
                        // up to three rounds like the 18010 loop above.
                        num = PAR0_WriteShort(axis.AxisId, 17551, 1);
                        if (num != 0)
                        {
                            return num;
                        }

                        num = ReadSingleReg(axis.AxisId, 17551, out readValue);
                        if (num != 0)
                        {
                            return num;
                        }

                        tries++;
                    }
                    while (readValue != 1 && !IsStop && tries < 3);

                    if (IsStop)
                    {
                        IsStop = false;
                    }

                    if (tries >= 3 && readValue != 1)
                    {
                        return -1;
                    }

                    tries = 0;
                    // After a 1 s settle, polls every 100 ms while 17552 reads 0, 17551 still
                    // reads 1, both reads succeed and no stop is requested.
                    Thread.Sleep(1000);
                    bool flag11;
                    do
                    {
                        Thread.Sleep(100);
                        num = ReadSingleReg(axis.AxisId, 17552, out readValue);
                        num += ReadSingleReg(axis.AxisId, 17551, out startValue);
                        // The timeout is checked on every poll against the stopwatch started at
                        // entry, so time spent in earlier steps counts.
                        if (stopwatch.ElapsedMilliseconds > (long)(timeOut * 1000))
                        {
                            return -1;
                        }

                        // Adding the two read results means a failure of either read ends the
                        // loop, and the nonzero code is returned below.
                        flag11 = (num == 0 && readValue == 0 && startValue == 1 && !IsStop);
                    }
                    while (flag11);

                    if (IsStop)
                    {
                        IsStop = false;
                    }

                    if (num != 0)
                    {
                        return num;
                    }

                    // GetAxisStatus on the polling thread sets this back to true, so clearing it
                    // here makes the next wait depend on a poll that happened after homing ended.
                    axis.AxisState.IsUpdated = false;
                    Thread.Sleep(1000);

                    // This waits for the monitor thread to refresh the axis. A stop or the
                    // timeout ends the wait.
                    while (!axis.AxisState.IsUpdated)
                    {
                        // 线程阻塞等待状态更新完成
                        Thread.Sleep(100);
                        if (IsStop)
                        {
                            IsStop = false;
                            return -1;
                        }

                        if (stopwatch.ElapsedMilliseconds > (long)(timeOut * 1000))
                        {
                            return -1;
                        }
                    }

                    // If the axis settles more than 2 units from zero, homing runs a second time.
                    // passes only grows to 2, so there are at most two passes.
                    if (Math.Abs(axis.CurPos) > 2f)
                    {
                        passes = 2;
                    }
                }

                if (IsStop)
                {
                    IsStop = false;
                    return -1;
                }

                // The result is the status code of reading 17553; the value read does not affect
                // the return.
                num = ReadSingleReg(axis.AxisId, 17553, out readValue);
                return num;
            }
            catch (Exception ex)
            {
                LogHelper.Error("HomeMove:回机械原点出错了", ex);
                return -1;
            }
            finally
            {
                // Runs on every exit, including errors and timeouts, so Y_Roller always gets 18010
                // set back to 3 after a 1 s pause.
                if (axis.Name == "Y_Roller")
                {
                    Thread.Sleep(1000);
                    PAR0_WriteSingle(axis.AxisId, 18010, 3);
                }
            }
        }

        /// <summary>
        /// 2.2 回退到安全位置
        /// </summary>
        /// <param name="axis">轴名称</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int SafeMove(HXAxis axis)
        {
            // Full speed ratio; returns as soon as the move is triggered, without waiting for
            // arrival.
            return MoveAbs(axis, axis.SafePos, 100);
        }

        /// <summary>
        /// 脉冲当量转换成脉冲数
        /// </summary>
        /// <param name="axis"></param>
        /// <param name="wrpos"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private float PositionToPulse(HXAxis axis, float wrpos)
        {
            // Scales user units by the axis's DaLiang factor; 12.5 with DaLiang 1000 gives 12500.
            return axis.DaLiang * wrpos;
        }

        /// <summary>
        /// 速度转换
        /// </summary>
        /// <param name="axis"></param>
        /// <param name="wrSpeed"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private float SpeedToRpm(HXAxis axis, float wrSpeed)
        {
            // For speed 50 and DaLiang 1000: 50 × 1000 = 50000, / 65535 ≈ 0.763, × 60 ≈ 45.78.
            float result = PositionToPulse(axis, wrSpeed) / 65535f * 60f;
            return result;
        }

        /// <summary>
        /// 写运动控制寄存器，触发运动
        /// </summary>
        /// <param name="axis"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int StartMoveCommand(HXAxis axis)
        {
            int result;
            bool isConnected = Connected;
            if (!isConnected)
            {
                result = -1;
            }
            else
            {
                // Writing 2 to 17343 starts the move using the target and speed registers written
                // just before, so it must come last.
                int num = PAR0_WriteShort(axis.AxisId, 17343, 2);
                result = num;
            }
            return result;
        }
        #region 运动动作公用接口
        /// <summary>
        /// 设置轴速度，异步运动接口
        /// </summary>
        /// <param name="axis">运动轴名</param>
        /// <param name="speed">速度</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int SetVelocity(HXAxis axis, float speed)
        {
            if (!Connected)
            {
                return -1;
            }
            // With DaLiang 1000, speed 50 and GlobalSpeed 100: about 45.78 × 1.0 × 10 = 457.7,
            // truncated to 457, and written low word first to 17360.
            float num = SpeedToRpm(axis, speed);
            num *= DeviceBase.GlobalSpeed * 0.01f;
            int num2 = PAR0_Write32_2Reg(axis.AxisId, 17360, (int)(num * 10f));
            return num2;
        }

        /// <summary>
        /// 设置轴速度、加速度、减速度，异步运动接口
        /// </summary>
        /// <param name="axis">运动轴名</param>
        /// <param name="speed">速度</param>
        /// <param name="accel">加速度</param>
        /// <param name="decel">减速度</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int SetVelocity(HXAxis axis, float speed, float accel, float decel)
        {
            if (!Connected)
            {
                return -1;
            }
            float num = SpeedToRpm(axis, speed);
            num *= DeviceBase.GlobalSpeed * 0.01f;
            int result;
            int num2 = PAR0_Write32_2Reg(axis.AxisId, 17360, (int)(num * 10f));
            if (num2 != 0)
            {
                result = num2;
            }
            else
            {
                // Acceleration goes to 17370 truncated to a short, with no unit conversion; it is
                // written only when the speed write succeeded.
                num2 = PAR0_WriteShort(axis.AxisId, 17370, (short)accel);
                result = num2;
            }
            return result;
        }

        /// <summary>
        /// 设置轴速度，异步运动接口
        /// </summary>
        /// <param name="axis">运动轴名</param>
        /// <param name="dps">速度</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int SetVelocityDPS(HXAxis axis, float dps)
        {
            if (!Connected)
            {
                return -1;
            }
            // Multiplies by 41.5 instead of using DaLiang: dps 30 gives 1245, then × GlobalSpeed
            // 50 × 0.01 gives 622.5, × 10 gives 6225.
            float num2 = dps * 41.5f;
            num2 *= DeviceBase.GlobalSpeed * 0.01f;
            int num = PAR0_Write32_2Reg(axis.AxisId, 17360, (int)(num2 * 10f));
            return num;
        }

        /// <summary>
        /// 设置轴速度、加速度、减速度，异步运动接口
        /// </summary>
        /// <param name="axis">运动轴名</param>
        /// <param name="dps">速度</param>
        /// <param name="accel">加速度</param>
        /// <param name="decel">减速度</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int SetVelocityDPS(HXAxis axis, float dps, float accel, float decel)
        {
            if (!Connected)
            {
                return -1;
            }
            float num2 = dps * 41.5f;
            num2 *= DeviceBase.GlobalSpeed * 0.01f;
            int num = PAR0_Write32_2Reg(axis.AxisId, 17360, (int)(num2 * 10f));
            int result;
            if (num != 0)
            {
                result = num;
            }
            else
            {
                num = PAR0_WriteShort(axis.AxisId, 17370, (short)accel);
                result = num;
            }
            return result;
        }

        /// <summary>
        /// 设置回零模式该模式，异步运动接口
        /// </summary>
        /// <param name="axis">运动轴名</param>
        /// <param name="speed">回"零"速度</param>
        /// <param name="accel">回“零"加速度</param>
        /// <param name="decel">回"零"减速度</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int SetHomeVelocity(HXAxis axis, float speed, float accel, float decel)
        {
            int num;

            int result;
            if (!Connected)
            {
                result = -1;
            }
            else
            {
                float num2 = SpeedToRpm(axis, speed);
                // Homing speed is not scaled by GlobalSpeed; speed 10 with DaLiang 1000 gives
                // about 9.155 × 10 = 91 after the ushort cast, written to 17554, then accel to
                // 17556.
                num = PAR0_WriteSingle(axis.AxisId, 17554, (ushort)(num2 * 10f));

                if (num != 0)
                {
                    result = num;
                }
                else
                {
                    num = PAR0_WriteSingle(axis.AxisId, 17556, (ushort)accel);
                    result = num;
                }
            }
            return result;
        }

        /// <summary>
        /// 设置回零模式该模式，异步运动接口
        /// </summary>
        /// <param name="axis">运动轴名</param>
        /// <param name="speed">回"零"速度</param>
        /// <param name="accel">回“零"加速度</param>
        /// <param name="decel">回"零"减速度</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int SetHomeVelocityDPS(HXAxis axis, float speed, float accel, float decel)
        {
            int num;
            int result;
            if (!Connected)
            {
                result = -1;
            }
            else
            {
                // Speed 10 gives 10 × 41.5 × 10 = 4150 in 17554; like SetHomeVelocity there is no
                // GlobalSpeed scaling.
                float num2 = speed * 41.5f;
                num = PAR0_WriteSingle(axis.AxisId, 17554, (ushort)(num2 * 10f));

                if (num != 0)
                {
                    result = num;
                }
                else
                {
                    num = PAR0_WriteSingle(axis.AxisId, 17556, (ushort)accel);
                    result = num;
                }
            }
            return result;
        }

        /// <summary>
        /// 绝对运动，异步运动接口
        /// </summary>
        /// <param name="axis">运动轴名</param>
        /// <param name="position">位置</param>
        /// <param name="speedRatio">速度百分比(0-200)</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int MoveAbs(HXAxis axis, float position, int speedRatio = 100)
        {
            if (!Connected)
            {
                return -1;
            }

            // The speed comes from MaxSpeed and the ratio, goes through SetVelocity with
            // GlobalSpeed applied, and is written before the target.
            float speed = UtilityHelper.ActualSpeed(axis.MoveParam.MaxSpeed, speedRatio);
            int num = SetVelocity(axis, speed);
            if (num != 0)
            {
                return num;
            }

            // Position -2.5 with DaLiang 1000 gives -2500; the high short is -1 and the low short
            // is -2500, written low word first to 17350.
            int num3 = (int)PositionToPulse(axis, position);
            short num4 = (short)(num3 >> 16);
            short num5 = (short)(num3 & 65535);
            num = PAR0_WriteRegMult(axis.AxisId, 17350, num4, num5);
            if (num != 0)
            {
                return num;
            }

            // Triggering last means a failed speed or target write never starts a move.
            num = StartMoveCommand(axis);
            return num;
        }

        /// <summary>
        /// 绝对运动，异步运动接口
        /// </summary>
        /// <param name="axis">运动轴名</param>
        /// <param name="angle">角度</param>
        /// <param name="speedRatio">速度百分比(0-200)</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int RotateAbs(HXAxis axis, float angle, int speedRatio = 100)
        {
            if (!Connected)
            {
                return -1;
            }

            float speed = UtilityHelper.ActualSpeed(axis.MoveParam.MaxSpeed, speedRatio);
            int num = SetVelocityDPS(axis, speed);
            if (num != 0)
            {
                return num;
            }

            // Same target layout as MoveAbs, but the speed path uses the DPS conversion.
            int num2 = (int)(angle * axis.DaLiang);
            num = PAR0_WriteRegMult(axis.AxisId, 17350, (short)(num2 >> 16), (short)(num2 & 65535));
            if (num != 0)
            {
                return num;
            }

            num = StartMoveCommand(axis);
            return num;
        }

        /// <summary>
        /// 停止轴运动(先去使能，再重新使能)
        /// </summary>
        /// <param name="axis">运动轴名</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int StopMove(HXAxis axis)
        {
            if (!Connected)
            {
                return -1;
            }
            // Disables, waits 100 ms and re-enables through the cached control word; a failed
            // disable returns before IsStop is set.
            int num = SetAxisEnable(axis, false);
            if (num != 0)
            {
                return num;
            }
            Thread.Sleep(100);
            num = SetAxisEnable(axis, true);
            // Set after re-enabling; the wait loops in HomeMove watch this flag and leave early.
            IsStop = true;
            return num;
        }
        #endregion

        /// <summary>
        /// 重新设置所有轴参数并使能
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private int ReinitAllAxes()
        {
            // Writes parameters and enables each of the first axisCount axes, stopping at the
            // first nonzero result.
            int result = 0;
            for (int i = 0; i < axisCount; i++)
            {
                HXAxis hXAxis = AxisCollect[i];
                result = SetAxisParam(hXAxis);
                if (result != 0)
                {
                    return result;
                }
                result = SetAxisEnable(hXAxis, true);
                if (result != 0)
                {
                    return result;
                }
            }
            return result;
        }

        /// <summary>
        /// 获取轴报警码是否有效/故障
        /// </summary>
        /// <param name="bit"></param>
        /// <returns>true故障,false正常</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsAlarmBitValid(int bit)
        {
            return true;
        }

        /// <summary>
        /// 获取轴状态
        /// </summary>
        /// <param name="axis">轴所在信息</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetAxisStatus(HXAxis axis)
        {
            // Reads the motion state from 18013 and the alarm code from 18030, updates the alarm
            // flags, and marks the axis as refreshed for HomeMove.
            lock (statusLockObj)
            {
                int num;
                int num2 = 0;

                // 运动状态
                num = ReadSingleReg(axis.AxisId, 18013, out num2);
                bool readErr = num != 0;
                if (readErr)
                {
                    return num;
                }

                // A raw value of 0 is treated as moving.
                axis.AxisState.IsMove = num2 == 0;

                // 报警码
                int alarmCode = 0;
                // If this read fails the code stays 0, so the poll counts as no alarm and the
                // failure code is returned.
                num = ReadSingleReg(axis.AxisId, 18030, out alarmCode);
                bool hasAlarm = alarmCode > 0;

                // Logging happens only while the axis is not yet latched as alarmed, so a
                // persisting alarm is not logged on every poll.
                if (!axis.AxisState.IsServoAlarm & hasAlarm)
                {
                    // The loop stops at the lowest set bit, so only one description is logged;
                    // code 24, with bits 3 and 4 set, reports bit 3.
                    BitArray bitArray = new BitArray(new int[] { alarmCode });
                    for (int num3 = 0; num3 < bitArray.Length; num3++)
                    {
                        if (bitArray[num3])
                        {
                            if (alarmDetails.ContainsKey(num3))
                            {
                                string message = string.Format("伺服报警:{0}-{1}.端口:{2}-节点:{3}-{4}", alarmCode, alarmDetails[num3], PortParam, axis.AxisId, axis.Name);
                                LogHelper.Error(message);

                                // The event is raised only if the previous poll also saw an alarm,
                                // so a single-poll alarm is logged but raises no event.
                                if (axis.AxisState.IsServoSuspectedAlarm)
                                {
                                    RaiseAlarmEvent(new AlarmEventArgs(alarmCode, message));
                                }
                            }
                            break;
                        }
                    }
                }

                // An alarm latches only on the second consecutive poll: poll 1 with code 8 sets
                // suspected; poll 2 with code 8 logs, raises the event and sets IsServoAlarm; a
                // poll with code 0 clears both.
                axis.AxisState.IsServoAlarm = axis.AxisState.IsServoSuspectedAlarm & hasAlarm;
                axis.AxisState.IsServoSuspectedAlarm = hasAlarm;
                // HomeMove waits for this flag after clearing it, so it marks a completed poll.
                axis.AxisState.IsUpdated = true;
                axis.AxisState.UpdatedTime = DateTime.Now;

                return num;
            }
        }

        /// <summary>
        /// 获取轴当前位置
        /// </summary>
        /// <param name="axis">轴所在信息</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetPosition(HXAxis axis)
        {
            if (!Connected)
            {
                return -1;
            }

            ushort[] positionData;
            // Reads two registers from 17149 as a raw array rather than through ReadWriteCol,
            // because this value has the low word first.
            int num = PAR0_Read(axis.AxisId, 17149, 2, out positionData);
            if (num != 0)
            {
                return num;
            }

            // Low word first: {34464, 1} gives 1 × 65536 + 34464 = 100000 pulses, and with DaLiang
            // 1000 that is 100.0.
            int positionPulse = (positionData[1] << 16) | positionData[0];
            double position = Math.Round((double)(positionPulse / axis.DaLiang), 6);
            // The division is done in float, rounded to 6 decimals as a double, and converted back
            // to float through its string form.
            float curPos = float.Parse(position.ToString());
            // Writes CurPos on the first axis in AxisCollect with the same AxisId, which may be a
            // different object from the argument.
            System.Linq.Enumerable.ToList(AxisCollect).Find(x => x.AxisId == axis.AxisId).CurPos = curPos;
            axis.IsCurPosUpdated = true;
            axis.CurPosUpdatedTime = DateTime.Now;
            return num;
        }

        /// <summary>
        /// 获取轴控制字
        /// </summary>
        /// <param name="axis">轴所在信息</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetControlStatus(HXAxis axis)
        {
            if (!Connected)
            {
                return -1;
            }
            int num2;
            int result;
            // Must succeed once per axis before any SetControlBit call, since it fills the cache
            // those calls read.
            int num = ReadSingleReg(axis.AxisId, 18001, out num2);
            if (num != 0)
            {
                result = num;
            }
            else
            {
                // The single-register read is sign-extended, so masking restores the raw word:
                // 0x8001 is read as -32767 and stored as 32769.
                axisCtlStatus[axis] = (ushort)(num2 & 65535);
                result = num;
            }
            return result;
        }
        /// <summary>
        /// 获取电机电流
        /// </summary>
        /// <param name="axis"></param>
        /// <param name="current"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetMotorCurrent(HXAxis axis, out float current)
        {
            current = 0f;
            if (!Connected)
            {
                return -1;
            }
            int num;
            int num3 = ReadSingleReg(axis.AxisId, 17107, out num);
            // A raw 250 gives 2.5; a failed read leaves the raw value 0, so current is 0 and the
            // failure code is returned.
            current = (float)num * 0.01f;
            return num3;
        }

        /// <summary>
        /// 启动查询轴状态
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartCheckAxisStatus()
        {
            // The flag prevents a second thread; the thread is a background thread, so it does not
            // keep the process alive.
            if (!isCheckRunning)
            {
                isCheckRunning = true;
                updateStatusThread = new Thread(new ThreadStart(MonitorAxisStatus));
                updateStatusThread.IsBackground = true;
                updateStatusThread.Start();
            }
        }

        /// <summary>
        /// 停止查询轴状态
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StopCheckAxisStatus()
        {
            int i = 0;
            // Clearing the flag lets the loop end after its current pass and 300 ms sleep; a null
            // thread means polling never started.
            isCheckRunning = false;
            if (updateStatusThread == null)
            {
                return;
            }
            // Waits in 100 ms steps; once more than 10 steps have passed, about a second, Abort is
            // called on every further step until the thread ends.
            while (updateStatusThread.IsAlive)
            {
                Thread.Sleep(100);
                i++;
                if (i > 10)
                {
                    updateStatusThread.Abort();
                }
            }
        }

        /// <summary>
        /// 实时更新轴的位置与状态
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void MonitorAxisStatus()
        {
            int num = 0;
            // Each pass polls status then position for each axis, then sleeps 300 ms.
            while (isCheckRunning)
            {
                foreach (HXAxis axis in AxisCollect)
                {
                    num = GetAxisStatus(axis);
                    if (num != 0)
                    {
                        // A failure on one axis skips the rest of this pass; polling resumes with
                        // the first axis on the next pass.
                        break;
                    }
                    num = GetPosition(axis);
                    if (num != 0)
                    {
                        break;
                    }
                }
                // Together with the 100 ms pause after each register transaction, this sets how
                // often HomeMove sees IsUpdated and CurPos refreshed.
                Thread.Sleep(300);
            }
        }
    }
}
