/*
 * Controls a gripper device over Modbus, using a serial (RTU) or TCP transport chosen from an XML
 * configuration file. The constructor finds this device's "general" node in that file, reads the
 * connection parameters and builds one HXAxis per configured axis into AxisCollect. Initial must
 * run before Open, because Open uses the transport that Initial creates. All register traffic goes
 * through the read and write helpers: each transaction holds modbus_lock, is tried up to twice,
 * and reconnects on transport errors. Writers raise keepWait so that readers not yet holding the
 * lock wait for them. The public commands become register writes, and a background thread polls
 * status and position once IsHomeComplete is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using Modbus;
using Modbus.Device;
using DataRWDalDrive;
using DataRWDalDrive.Model;
using DriverLibrary;
using DriverManager.VelroTec;
using log4net;

namespace DriverManager.HXGripper_DH
{
    public class DHDriverBus : DeviceBase
    {

        /// <summary>
        /// Static, so it is shared by all instances: each constructor call overwrites it with a
        /// path built from the software information, and Init reads whatever value it holds at that
        /// moment.
        /// </summary>
        public static string axisFile = AppDomain.CurrentDomain.BaseDirectory + @"ProcMem\\CurrentDriver.xml";//当前使用的轴参数文件

        #region 私有变量

        /// <summary>
        /// 轴参数节点
        /// </summary>
        private XmlNode axisNode;

        /// <summary>
        /// 设备ID
        /// </summary>
        public int BusId = 0;

        /// <summary>
        /// 设备站号默认为1，设置0可能导致通讯错误
        /// </summary>
        private int Node = 1;

        /// <summary>
        /// Transport created by Initial and null until then; Open, the register helpers and Close
        /// all go through it.
        /// </summary>
        private IModbus _modbus;

        /// <summary>
        /// 串口参数
        /// </summary>
        public string PortParam { get; set; }

        /// <summary>
        /// IP
        /// </summary>
        public string IP { get; set; } = string.Empty;

        /// <summary>
        /// 端口
        /// </summary>
        public int Port { get; set; } = 502;

        /// <summary>
        /// 气缸列表
        /// </summary>
        public ObservableCollection<HXAxis> AxisCollect { get; set; } = new ObservableCollection<HXAxis>();

        /// <summary>
        /// 起始轴序号
        /// </summary>
        private int startAxisIndex = 0;

        private Dictionary<HXAxis, ushort> axisValueDic = new Dictionary<HXAxis, ushort>();

        #endregion

        #region 锁对象
        /// <summary>
        /// Serializes whole Modbus transactions, including the reconnects made inside them.
        /// </summary>
        private object modbus_lock = new object();
        /// <summary>
        /// Serializes Open so that two callers cannot connect at the same time.
        /// </summary>
        private object start_lock = new object();
        /// <summary>
        /// Guards starting and stopping the polling thread.
        /// </summary>
        private object check_lock = new object();

        #endregion

        #region 设备状态检测
        Thread checkThread;
        bool keepChecking = false;
        /// <summary>
        /// Count of writes that are waiting for or holding modbus_lock. Reads spin until it is
        /// zero, so a queued write goes ahead of reads that have not yet taken the lock.
        /// </summary>
        long keepWait = 0;
        /// <summary>
        /// Serializes GetAxisStatus calls, so two status reads for an axis cannot interleave their
        /// updates of its state fields.
        /// </summary>
        private object lockObject = new object();

        /// <summary>
        /// 回零完成后才轮询状态
        /// </summary>
        private bool _isHomeComplete = false;

        public bool IsHomeComplete { get => _isHomeComplete; set => _isHomeComplete = value; }


        #endregion

        #region 资源释放
        /// <summary>
        /// Makes Dispose(bool) run its cleanup once.
        /// </summary>
        private bool disposed = false;
        #endregion

        #region 错误代码读取
        /// <summary>
        /// Maps alarm codes read from register 517 to messages. Only codes present here raise an
        /// alarm event.
        /// </summary>
        private Dictionary<int, string> errorDic;
		#endregion

		/// <summary>
		/// Tick of the last reconnect that CanReconnect allowed; it starts at construction time, so
		/// the first reconnect is allowed about one interval later.
		/// </summary>
		private int lastReconnectTick = 0;
		#region 初始化

		/// <summary>
		/// Sets the defaults but loads no configuration, so axisNode stays null and AxisCollect
		/// stays empty.
		/// </summary>
		private DHDriverBus()
        {
			lastReconnectTick = GetSysTickCount();
			errorDic = new Dictionary<int, string>()
            {
                {4,"限位报警"},
                {8,"3D08报警"},
                {11, "其它报警" }
            };
            BusId = 0;
        }

        public DHDriverBus(string deviceName)
        {
			lastReconnectTick = GetSysTickCount();
			errorDic = new Dictionary<int, string>()
			{
				{4,"限位报警"},
				{8,"3D08报警"},
				{11, "其它报警" }
			};
			BusId = 0;

            DeviceName = deviceName;
            // Builds the file name from the device number and an optional serial number. For
            // example, number "D1" with serial "S2" gives ProcMem\D1.S2.CurrentDriver.xml, and an
            // empty serial gives ProcMem\D1.CurrentDriver.xml.
            SoftwareInformation softwareInformation = DBAccessor.GetAvailableSoftwareInformation();
            axisFile = AppDomain.CurrentDomain.BaseDirectory + "ProcMem\\" + softwareInformation.software_device_number + (string.IsNullOrEmpty(softwareInformation.serial_number) ? string.Empty : "." + softwareInformation.serial_number) + ".CurrentDriver.xml";
            // Must come before the next two calls, since both read the node this returns.
            axisNode = Init(deviceName);
            ReadConnectParam();
            InitAxisConfig(axisFile);
        }
        
        #region 读取当前文件配置，初始化连接信息
        private XmlNode Init(string deviceName)
        {
            XmlNode deviceNode;
            XmlNode result;
			try
			{
				bool exists = File.Exists(axisFile);
                if (exists)
                {
					XmlDocument xmlDocument = new XmlDocument();
                    // Read as text first so that the file can be read while another process has it
                    // open.
                    string text = __ReadFile(axisFile);
					xmlDocument.LoadXml(text);
                    string xpath = "/config/device[@name='" + deviceName + "']";
                    deviceNode = xmlDocument.SelectSingleNode(xpath);
                }
                else
                {
                    deviceNode = null;
                }
                if (deviceNode != null)
                {
                    result = deviceNode.SelectSingleNode("general");
                }
                else
                {
                    result = null;
                }
                return result;
            }
            catch (Exception exception)
            {
                LogHelper.Error("初始化失败:" + exception.ToString());
                result = null;
            }
            return result;
        }
        #endregion
        #region 读取文本返回字符串
        /// <summary>
        /// Opens read-only with FileShare.ReadWrite, so a file another handle holds for writing can
        /// still be read, and decodes it as UTF-8.
        /// </summary>
        private string __ReadFile(string path)
        {
            string text2;
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (StreamReader streamReader = new StreamReader(fs, Encoding.UTF8))
                {
                    text2 = streamReader.ReadToEnd();
                }
            }
            return text2;
        }
        #endregion
        #region 读取配置文件的当前文件属性
        /// <summary>
        /// Returns the trimmed attribute value, or s_default when the node is null, the attribute
        /// is absent or an exception is thrown.
        /// </summary>
        private string GetAttributeValue(XmlNode node,string attrs,string s_default)
        {
            try
            {

                string result;
                if (node != null)
                {
                    if (node.Attributes[attrs] != null)
                    {
                        result = node.Attributes[attrs].Value.Trim();
                        return result;
                    }
                }
                result = s_default;
                return result;
            }
            catch (Exception exception)
            {
                LogHelper.Error("读取配置文件出错:" + exception.ToString());
            }

            return s_default;

        }
		#endregion
		#region 获取指定设备的连接参数
		/// <summary>
		/// Fills BusId, PortParam, IP and Port from child nodes. A missing id leaves BusId at 0,
		/// and an unparsable one sets it to 0 through TryParse. A missing port keeps 502, while a
		/// non-numeric port throws into the catch after the earlier fields were set.
		/// </summary>
		private void ReadConnectParam()
        {
            try
            {
                XmlNode idNode = this.axisNode.SelectSingleNode("id");
                if (idNode != null)
                {
                    int.TryParse(idNode.InnerXml.Trim(), out this.BusId);
                }
                XmlNode portParamNode = this.axisNode.SelectSingleNode("port_param");
                if (portParamNode != null)
                {
                    PortParam = portParamNode.InnerXml.Trim();
                }
                else
                {
                    PortParam = string.Empty;
                }
                XmlNode ipNode = this.axisNode.SelectSingleNode("ip");
                if (ipNode != null)
                {
                    IP = ipNode.InnerXml.Trim();
                }
                else
                {
                    IP = string.Empty;
                }
                XmlNode portNode = this.axisNode.SelectSingleNode("port");
                if (portNode != null)
                {
                    Port = Convert.ToInt32(portNode.InnerXml.Trim());
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("读取配置文件出错: " + ex.Message);
            }
        }
		#endregion

		#endregion

		#region 初始化连接配置
		/// <summary>
		/// Turns each element child of "gripper_general" into an HXAxis appended to AxisCollect.
		/// Integer attributes go through Convert.ToInt32 with an empty default, so a missing one
		/// throws and the outer catch ends loading; axes added before it stay. Float attributes use
		/// TryParse and fall back to 0.
		/// </summary>
		private void InitAxisConfig(string filePath) 
		{
			try
			{
				XmlNode xmlNode = this.axisNode.SelectSingleNode("gripper_general");
				// With no gripper_general node, GetAttributeValue returns an empty string and this
				// conversion throws, so no axes are loaded.
				this.startAxisIndex = Convert.ToInt32(this.GetAttributeValue(xmlNode, "start_axis_index", string.Empty));
				if (xmlNode != null)
				{
					// Manual enumeration whose finally disposes the enumerator, as a foreach
					// would.
					IEnumerator enumerator = xmlNode.ChildNodes.GetEnumerator();
					try
					{
						while (enumerator.MoveNext())
						{
									XmlNode xmlNode2 = (XmlNode)enumerator.Current;
									if (xmlNode2.NodeType != XmlNodeType.Element)
									{
										continue;
									}
									global::DriverLibrary.HXAxis axis = new global::DriverLibrary.HXAxis();
									axis.CardId = this.BusId;
									axis.AxisId = Convert.ToInt32(this.GetAttributeValue(xmlNode2, "axis_id", string.Empty));
									axis.Name = this.GetAttributeValue(xmlNode2, "axis_name", string.Empty);
									axis.Type = Convert.ToInt32(this.GetAttributeValue(xmlNode2, "axis_type", string.Empty));
									axis.InvertStep = Convert.ToInt32(this.GetAttributeValue(xmlNode2, "invert_step", string.Empty));
									axis.Description = this.GetAttributeValue(xmlNode2, "description", string.Empty);
									float maxSpeed = 0f;
									float.TryParse(GetAttributeValue(xmlNode2,"axis_speed",string.Empty),out maxSpeed);
									float maxAcc = 0f;float.TryParse(GetAttributeValue(xmlNode2,"axis_acc",string.Empty),out maxAcc);				
									float maxDec = 0f;float.TryParse(GetAttributeValue(xmlNode2,"axis_dec",string.Empty),out maxDec);
									float calmTime = 0f;float.TryParse(GetAttributeValue(xmlNode2,"calm_time",string.Empty),out calmTime);
									axis.MoveParam.MaxSpeed = maxSpeed;
									axis.MoveParam.MaxAcc = maxAcc;
									axis.MoveParam.MaxDec = maxDec;
									axis.MoveParam.CalmTime = calmTime;
									axis.HomeParam.HomeMode = Convert.ToInt32(this.GetAttributeValue(xmlNode2, "home_mode", string.Empty));
									float homeVm = 0f; float.TryParse(GetAttributeValue(xmlNode2,"home_vm",string.Empty),out homeVm);
									axis.HomeParam.HomeVm = homeVm;
									float daLiang = 0f; float.TryParse(GetAttributeValue(xmlNode2,"da_liang",string.Empty),out daLiang);
									axis.DaLiang = daLiang;
									float fsLimit = 0f; float.TryParse(GetAttributeValue(xmlNode2, "fs_limit", string.Empty), out fsLimit);
									axis.FsLimit = fsLimit;
									float rsLimit = 0f; float.TryParse(GetAttributeValue(xmlNode2, "rs_limit", string.Empty), out rsLimit);
									axis.RsLimit = rsLimit;
									float safePos = 0f; float.TryParse(GetAttributeValue(xmlNode2, "safe_pos", string.Empty), out safePos);
									axis.SafePos = safePos;
									float safePos2 = 0f; float.TryParse(GetAttributeValue(xmlNode2, "safe_pos2", string.Empty), out safePos2);
									axis.SafePos2 = safePos2;
									// Only the exact trimmed value "1" marks a rotary axis.
									axis.IsRotateAxis = (this.GetAttributeValue(xmlNode2, "is_rotate", string.Empty) == "1");
									// A missing force attribute gives 20; a present but
									// non-numeric one throws and stops loading.
									axis.Force = Convert.ToSingle(this.GetAttributeValue(xmlNode2, "force", "20"));
									AxisCollect.Add(axis);
						}
					}
					finally
					{
						IDisposable disposable = enumerator as IDisposable;
						if (disposable != null)
						{
							disposable.Dispose();
						}
					}
				}
			}
			catch (Exception exception)
			{
				LogHelper.Error("初始化连接配置", exception);
			}
		}
        #endregion

        #region  设备连接 断开

        /// <summary>
        /// A serial port parameter takes precedence over an IP. Returns 0 when a transport exists
        /// and -1 when none was created.
        /// </summary>
        public override int Initial()
        {
            if (PortParam != null && !string.IsNullOrEmpty(PortParam))
            {
                _modbus = new ModbusRtuHelper(PortParam);
            }
            else
            {
                if (IP != null && !string.IsNullOrEmpty(IP))
                {
                    _modbus = new ModbusTcpHelper(IP, Port);
                }
            }
            int result;
            if (_modbus != null)
            {
                result = 0;
            }
            else
            {
                result = -1;
            }
            return result;
        }

        /// <summary>
        /// 连接设备
        /// </summary>
        /// <returns></returns>
        public override int Open()
        {
            lock (start_lock)
            {
                // Emergency-stop type 1 blocks every connect attempt, including the reconnects
                // from the register helpers and the polling loop.
                bool emgStop = DeviceBase.IsEMGStop && DeviceBase.EMGStopType == 1;
                if (emgStop)
                {
                    return -1;
                }
                if (this._connected)
                {
                    return 0;
                }
                bool canConnect = true;
                // For TCP, connecting is attempted only when the machine reports a network
                // connection and the IP passes NativeMethods.CheckNetStatus; serial skips this
                // check.
                if (!string.IsNullOrEmpty(IP))
                {
                    int flags = 0;
                    canConnect = NativeMethods.InternetGetConnectedState(out flags, 0) && NativeMethods.CheckNetStatus(IP);
                }
                if (canConnect)
                {
                    this._connected = this._modbus.Connect();
                }
                // Returns 0 even when the connect was skipped or failed, so callers find out
                // through Connected.
                return 0;
            }
        }

        /// <summary>
        /// 断开设备
        /// </summary>
        /// <returns></returns>
        public override int Close()
        {
            // Marks the device disconnected whether or not a transport exists.
            int result = 0;
			IModbus modbus = _modbus;
            if (modbus != null)
            {
                modbus.Close();
            }
            Connected = false;
            return result;
        }


        /// <summary>
        /// Stops the polling thread first, because CheckStatusLoop reopens the connection whenever
        /// it finds it closed.
        /// </summary>
        public override void Dispose()
        {
            this.StopCheckAxisStatus();
            LogHelper.Info(DeviceName + " resource recycle,port param:" + PortParam + ",ip:" + IP);
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (this.disposed)
            {
				return;
			}
            this.Close();
            this.disposed = true;
        }
        #endregion
        #region 读取返回值
        /// <summary>
        /// One register is read as a signed 16-bit value, so 0xFFFF gives -1. Two registers are
        /// read with b[0] as the high word: {0x0001, 0x0002} gives 0x00010002 = 65538 on a
        /// little-endian host. An empty array gives 0.
        /// </summary>
        private int RegistersToInt(ushort[] b)
        {
            int value = 0;
            if (b.Length == 1)
            {
                byte[] bytes = BitConverter.GetBytes(b[0]);
                byte[] array = new byte[2];
                Array.Copy(bytes, 0, array, 0, 2);
                value = BitConverter.ToInt16(array, 0);
            }
            else if (b.Length >= 2)
            {
                byte[] array = new byte[4];
                byte[] high = BitConverter.GetBytes(b[0]);
                byte[] low = BitConverter.GetBytes(b[1]);
                Array.Copy(high, 0, array, 2, 2);
                Array.Copy(low, 0, array, 0, 2);
                value = BitConverter.ToInt32(array, 0);
            }
            return value;
        }
        #endregion

        #region 读取寄存器
        /// <summary>
        /// Waits until no write is pending, then holds modbus_lock for the whole exchange. It makes
        /// at most two attempts and returns 0 on success or -1, with value left at 0 on failure.
        /// Each successful read is followed by a 100 ms pause.
        /// </summary>
        private int ReadRegisters(int slaveId, int address, int count, out int value)
        {
            while (Interlocked.Read(ref keepWait) > 0L)
            {
                Thread.Sleep(10);
            }
            lock (this.modbus_lock)
            {
                value = 0;
                this.Connected = this._modbus.Connected;
                // Reconnects are limited to one per second across all helpers through
                // CanReconnect.
                if (!this.Connected && this.CanReconnect(1000))
                {
                    this.Open();
                }
                int num = 0;
                int num2 = 0;
                bool flag3;
                do
                {
                    try
                    {
                        // Checked on every attempt, so a connection lost during the first attempt
                        // ends the call with -1 instead of a second try.
                        if (!this.Connected)
                        {
                            return -1;
                        }
                        ushort[] values = this._modbus.modbusMaster.ReadHoldingRegisters((byte)slaveId, (ushort)address, (ushort)count);
                        value = this.RegistersToInt(values);
                        Thread.Sleep(100);
                        num = 0;
                    }
                    catch (SlaveException ex)
                    {
                        LogHelper.Error("Modbus Exception:", ex);
                        num = -1;
                        // A slave exception means the device answered with an error, so num2 = 2
                        // ends the loop without a retry.
                        num2 = 2;
                    }
                    catch (IOException ex2)
                    {
                        LogHelper.Error("IO Exception:", ex2);
                        // For an IOException with this message text the connection is rebuilt
                        // before the retry; other IOExceptions retry on the same connection.
                        if (ex2.Message.Contains("已连接的一方在一段时间后没有正确答复或连接的主机没有反应"))
                        {
                            this.Close();
                            this.Open();
                        }
                        num = -1;
                    }
                    catch (Exception ex3)
                    {
                        LogHelper.Error("IO Exception:", ex3);
                        this.Close();
                        this.Open();
                        num = -1;
                    }
                    num2++;
                    // Example: a first attempt that throws an IOException gives num = -1 and num2
                    // = 1, so it retries; a second failure makes num2 = 2 and the call returns -1.
                    flag3 = (num != 0 && num2 < 2);
                }
                while (flag3);
                return num;
            }
        }
        /// <summary>
        /// Same wait, lock and retry rules as ReadRegisters, but it returns the raw registers. On
        /// failure values is a two-element zero array.
        /// </summary>
        private int ReadRegisterValues(int slaveId, int address, int count, out ushort[] values)
        {
			while (Interlocked.Read(ref this.keepWait) > 0L)
			{
				Thread.Sleep(10);
			}
            lock (this.modbus_lock)
            {
                values = new ushort[2];
				this.Connected = this._modbus.Connected;
				if (!this.Connected && this.CanReconnect(1000))
				{
					this.Open();
				}
				int num = 0;
				int num2 = 0;
				bool flag3;
				do
				{
					try
					{
						if (!this.Connected)
						{
							return -1;
						}
						values = this._modbus.modbusMaster.ReadHoldingRegisters((byte)slaveId, (ushort)address, (ushort)count);
						Thread.Sleep(100);
						num = 0;
					}
					catch (SlaveException ex)
					{
						LogHelper.Error("Modbus Exception:", ex);
						num = -1;
						num2 = 2;
					}
					catch (IOException ex2)
					{
						LogHelper.Error("IO Exception:", ex2);
						if (ex2.Message.Contains("已连接的一方在一段时间后没有正确答复或连接的主机没有反应"))
						{
							this.Close();
							this.Open();
						}
						num = -1;
					}
					catch (Exception ex3)
					{
						LogHelper.Error("IO Exception:", ex3);
						this.Close();
						this.Open();
						num = -1;
					}
					num2++;
					flag3 = (num != 0 && num2 < 2);
				}
				while (flag3);
				return num;
            }
        }

        #endregion

        #region 读寄存器 输入寄存器封装
        /// <summary>
        /// Reads one register, sign-extended by RegistersToInt.
        /// </summary>
        private int ReadSingleRegister(int slaveId, int address, out int value)
        {
            return this.ReadRegisters(slaveId, address, 1, out value);
        }

        /// <summary>
        /// Reads two registers, combined with the first one as the high word.
        /// </summary>
        private int ReadDoubleRegister(int slaveId, int address, out int value)
        {
            return this.ReadRegisters(slaveId, address, 2, out value);
        }
        #endregion

        #region 写寄存器
        /// <summary>
        /// Writes one register with the single-register Modbus function. keepWait is raised before
        /// waiting on the lock so that readers step aside, and it is lowered in finally, which also
        /// runs on the early return of -1.
        /// </summary>
        private int WriteSingleRegister(int slaveId, int address, ushort value)
        {
            Interlocked.Increment(ref this.keepWait);
            lock (this.modbus_lock)
            {
				try
				{
					this.Connected = this._modbus.Connected;
					if (!this.Connected && this.CanReconnect(1000))
					{
						this.Open();
					}
					int num = 0;
					int num2 = 0;
					bool flag3;
					do
					{
						try
						{
							if (!this.Connected)
							{
								return -1;
							}
							this._modbus.modbusMaster.WriteSingleRegister((byte)slaveId, (ushort)address, value);
							Thread.Sleep(100);
							num = 0;
						}
						catch (SlaveException ex)
						{
							LogHelper.Error("Modbus Exception:", ex);
							num = -1;
							num2 = 2;
						}
						catch (IOException ex2)
						{
							LogHelper.Error("IO Exception:", ex2);
							if (ex2.Message.Contains("已连接的一方在一段时间后没有正确答复或连接的主机没有反应"))
							{
								Close();
								Open();
							}
							num = -1;
						}
						catch (Exception ex3)
						{
							LogHelper.Error("Modbus Exception:", ex3);
							Close();
							Open();
							num = -1;
						}
						num2++;
						flag3 = (num != 0 && num2 < 2);
					}
					while (flag3);
					return num;
				}
				catch (Exception ex)
				{
					LogHelper.Error("Modbus Exception:", ex);
					return -1;
				}
				finally
				{
					Interlocked.Decrement(ref this.keepWait);
				}
            }
        }
        /// <summary>
        /// Same wait, lock and retry rules as WriteSingleRegister, but it sends values with the
        /// write-multiple-registers function starting at address.
        /// </summary>
        private int WriteRegisters(int slaveId, int address, ushort[] values)
        {
            Interlocked.Increment(ref this.keepWait);
            lock (this.modbus_lock)
            {
				try
				{
					this.Connected = this._modbus.Connected;
					if (!this.Connected && this.CanReconnect(1000))
					{
						this.Open();
					}
					int num = 0;
					int num2 = 0;
					bool flag3;
					do
					{
						try
						{
							if (!this.Connected)
							{
								return -1;
							}

							this._modbus.modbusMaster.WriteMultipleRegisters((byte)slaveId, (ushort)address, values);
							Thread.Sleep(100);
							num = 0;
						}
						catch (SlaveException ex)
						{
							LogHelper.Error("Modbus Exception:", ex);
							num = -1;
							num2 = 2;
						}
						catch (IOException ex2)
						{
							LogHelper.Error("IO Exception:", ex2);
							if (ex2.Message.Contains("已连接的一方在一段时间后没有正确答复或连接的主机没有反应"))
							{
								Close();
								Open();
							}
							num = -1;
						}
						catch (Exception ex3)
						{
							LogHelper.Error("reading register vlaue exception:", ex3);
							Close();
							Open();
							num = -1;
						}
						num2++;
						flag3 = (num != 0 && num2 < 2);
					}
					while (flag3);
					return num;
				}
				catch (Exception ex)
				{
					LogHelper.Error("reading register vlaue exception:", ex);
					return -1;
				}
				finally
				{
					Interlocked.Decrement(ref this.keepWait);
				}
            }
        }

        /// <summary>
        /// Keeps the short's bit pattern: -1 is sent as 0xFFFF. It goes through the
        /// multiple-register write even for one value.
        /// </summary>
        private int WriteShort(int slaveId, int address, short value)
        {
            ushort[] array = new ushort[1];
            byte[] bytes = BitConverter.GetBytes(value);
            array[0] = BitConverter.ToUInt16(bytes, 0);
            return this.WriteRegisters(slaveId, address, array);
        }

        private int WriteUShort(int slaveId, int address, ushort value)
        {
            ushort[] values = new ushort[]
            {
        value
            };
            return this.WriteRegisters(slaveId, address, values);
        }

        /// <summary>
        /// Puts the low word in the first register: 0x00010002 becomes {0x0002, 0x0001} on a
        /// little-endian host.
        /// </summary>
        private int WriteInt(int slaveId, int address, int value)
        {
            ushort[] array = new ushort[2];
            byte[] bytes = BitConverter.GetBytes(value);
            array[0] = BitConverter.ToUInt16(bytes, 0);
            array[1] = BitConverter.ToUInt16(bytes, 2);
            return this.WriteRegisters(slaveId, address, array);
        }

        private int WriteShorts(int slaveId, int address, short highWord, short lowWord)
        {
            ushort[] array = new ushort[2];
            // The second argument lowWord goes into the first register and highWord into the second, which is
            // the reverse of the parameter order.
            byte[] bytes = BitConverter.GetBytes(lowWord);
            array[0] = BitConverter.ToUInt16(bytes, 0);
            bytes = BitConverter.GetBytes(highWord);
            array[1] = BitConverter.ToUInt16(bytes, 0);
            return this.WriteRegisters(slaveId, address, array);
        }
		#endregion

		#region 夹爪控制指令
		/// <summary>
		/// Writes 1 to register 769 of Node. It returns -1 when disconnected and otherwise the
		/// write result.
		/// </summary>
		public int SetGripperParam(global::DriverLibrary.HXGripper hXGripper)
		{
			bool flag = !this.Connected;
			int result;
			if (flag)
			{
				result = -1;
			}
			else
			{
				int num = this.WriteUShort(Node,769,1);
				result = num;
			}
			return result;
		}

		/// <summary>
		/// 回零移动
		/// </summary>
		/// <param name="axis"></param>
		/// <returns></returns>
		public int HomeMove(global::DriverLibrary.HXAxis axis,int timeOut =60)
        {
            // Writes HomeMode to register 256, waits 1 s, then polls register 512 every 100 ms
            // until it reads 1. The poll also ends when a read fails, a stop is requested or
            // timeOut seconds have passed since the start. It returns 0 only when 512 read 1.
            try
            {
				if (!this.Connected)
				{
					return -1;
				}
				// Clears the flag first, so that an earlier StopMove does not abort this homing.
				this.IsStop = false;//开始回零前清除停止标志

				int num = 0;
				int num2 = 0;
				int num3 = 0;
				int num4 = 1;
				Stopwatch stopwatch = Stopwatch.StartNew();
				// num4 is 1, so the homing sequence runs once.
				for (int j = 0; j < num4; j++)
				{
                    bool flag2;
                    do
                    {
                        num = this.WriteShort(Node, 256, (short)axis.HomeParam.HomeMode);
                        num3++;
                        // The write is tried up to three times while no stop is requested.
                        // Example: two failures and then a success leave num3 = 3 and num = 0, and
                        // homing continues.
                        flag2 = (num != 0 && !this.IsStop && num3 < 3);
                    }
                    while (flag2);
					if (this.IsStop)
					{
						this.IsStop = false;//回零中，外部发送停止信号，不再回零
						return -1;
					}
                    // Three failed writes end homing with -1.
                    if (!(num3 < 3) && num != 0)
                    {
						return -1;
                    }
                    num3 = 0;
                    Thread.Sleep(1000);
                    bool flag4;
                    do
                    {
                        Thread.Sleep(100);
                        num = this.ReadSingleRegister(Node, 512, out num2);
						// The time check runs before the completion test, so a read of 1 after the
						// deadline still returns -1. The stopwatch also counts the write retries
						// and the 1 s pause; timeOut 60 allows 60000 ms in all.
						if (stopwatch.ElapsedMilliseconds > timeOut * 1000)
						{
							return -1;
						}
						// A failed read ends the loop with num = -1, which becomes the return
						// value.
						flag4 = (num == 0 && num2 != 1 && !this.IsStop);
                    }
                    while (flag4);
					if (this.IsStop)
					{
						this.IsStop = false;//回零中，外部发送停止信号，不再回零
						return -1;
					}
                }
				// A stop seen inside the loop fails the homing there; this check catches one that
				// came in after the loop's last check.
				if (this.IsStop)
				{
					this.IsStop = false;//回零中，外部发送停止信号，不再回零
					return -1;
				}
               
				return num;
            }
            catch (Exception ex)
            {
                LogHelper.Error("HomeMove", ex);
                return -1;
            }
        }

        /// <summary>
        /// 夹爪安全位置移动
        /// </summary>
        /// <param name="axis"></param>
        /// <returns></returns>

        public int SafeMove(global::DriverLibrary.HXAxis axis)
        {
			// Moves to SafePos at speed ratio 100 through MoveAbs.
			return this.MoveAbs(axis, axis.SafePos, 100);
        }

        #region 角度转换
        /// <summary>
        /// Example: DaLiang 10 and position 25.5 give 255.
        /// </summary>
        private float ToPulse(global::DriverLibrary.HXAxis axis, float position)
        {
            return axis.DaLiang * position;
        }
        /// <summary>
        /// Float division, so DaLiang 0, which is what a missing or unparsable da_liang gives,
        /// yields infinity or NaN instead of throwing.
        /// </summary>
        private float ToPosition(global::DriverLibrary.HXAxis axis, float pulse)
        {
            return pulse / axis.DaLiang;
        }
        #endregion
        #region 设置气缸速度
        /// <summary>
        /// 气缸移动设置
        /// </summary>
        /// <param name="axis"></param>
        /// <param name="speed"></param>
        /// <returns></returns>
        public int SetVelocity(global::DriverLibrary.HXAxis axis, float speed)
        {
            int num = -1;
            int result;
            if (!this.Connected)
            {
                result = -1;
            }
            else
            {
                // Scales by GlobalSpeed as a percentage, then truncates: speed 100 with
                // GlobalSpeed 50 sends 50, and 33.7 sends 33.
                speed *= DeviceBase.GlobalSpeed * .01f;
                num = this.WriteShort(Node, 260, (short)speed);
                result = num;
            }
            return result;
        }
        /// <summary>
        /// 气缸移动设置
        /// </summary>
        /// <param name="axis"></param>
        /// <param name="speed"></param>
        /// <param name="accel"></param>
        /// <param name="decel"></param>
        /// <returns></returns>
        public int SetVelocity(global::DriverLibrary.HXAxis axis, float speed, float accel, float decel)
        {
            // Only the speed is written; accel and decel are not sent.
            return this.SetVelocity(axis, speed);
        }
        /// <summary>
        /// 气缸移动设置
        /// </summary>
        /// <param name="axis"></param>
        /// <param name="dps"></param>
        /// <returns></returns>
        public int SetVelocityDPS(global::DriverLibrary.HXAxis axis, float dps)
        {
            int num = -1;
            int result;
            if (!this.Connected)
            {
                result = -1;
            }
            else
            {
                // Same percentage scaling and truncation as SetVelocity, but written to register
                // 263.
                dps *= DeviceBase.GlobalSpeed * .01f;
                num = this.WriteShort(Node, 263, (short)dps);
                result = num;
            }
            return result;
        }
        /// <summary>
        /// 气缸移动设置
        /// </summary>
        /// <param name="axis"></param>
        /// <param name="dps"></param>
        /// <param name="accel"></param>
        /// <param name="decel"></param>
        /// <returns></returns>
        public int SetVelocityDPS(global::DriverLibrary.HXAxis axis, float dps, float accel, float decel)
        {
            // Only dps is written; accel and decel are not sent.
            return this.SetVelocityDPS(axis, dps);
        }

        #endregion

        #region 气缸输出力
        /// <summary>
        /// 设置气缸输出力矩
        /// </summary>
        /// <param name="axis"></param>
        /// <param name="value"></param>
        public int SetForce(global::DriverLibrary.HXAxis axis,float value = 0)
        {
			int result;
			if (!this.Connected)
			{
				result = -1;
			}
			else
			{
				// Normalizes the stored axis force: below 20 becomes 20, and above 100 also
				// becomes 20.
				if (axis.Force < 20f)
				{
					axis.Force = 20f;
				}
				else
				{
					if (axis.Force > 100f)
					{
						axis.Force = 20f;
					}
				}
				// A value of 0 means use axis.Force. Other values below 20, negatives included,
				// become 20, and values above 100 become 100.
				if (value != 0f && value < 20f)
				{
					value = 20f;
				}
				else
				{
					if (value > 100f)
					{
						value = 100f;
					}
				}
				// Register 264 for rotary axes and 257 otherwise. The ushort cast drops the
				// fraction, so 45.8 is sent as 45.
				int num = this.WriteSingleRegister(Node, axis.IsRotateAxis ? 264 : 257, (ushort)((value == 0f) ? axis.Force : value));
				result = num;
			}
			return result;
		}

		#endregion

		#region 气缸相对式运动指令

		#region 气缸绝对转速定位
		/// <summary>
		/// 气缸绝对转速定位
		/// </summary>
		/// <param name="axis">轴对象，其他默认</param>
		/// <param name="speedRatio"></param>
		/// <returns></returns>
		public int MoveAbs(global::DriverLibrary.HXAxis axis, float position, int speedRatio = 100)
        {
            // Sets the speed through SetVelocity and, only if that succeeds, writes the target to
            // register 259. Example: DaLiang 10 and position 12.34 give 123.4, which is sent as
            // 123. A failed velocity write returns its code without moving.
            if (!this.Connected)
            {
                return -1;
            }
            int num = this.SetVelocity(axis, (float)speedRatio);
            int result;
            if (num != 0)
            {
                result = num;
            }
            else
            {
                short num2 = (short)this.ToPulse(axis, position);
                num = this.WriteShort(Node, 259, num2);
                result = num;
            }
            return result;
        }
        #endregion

        #region 气缸绝对转速旋转
        /// <summary>
        /// 气缸绝对转速旋转
        /// </summary>
        /// <param name="axis">轴对象，其他默认</param>
        /// <param name="speedRatio"></param>
        /// <returns></returns>
        public int RotateAbs(global::DriverLibrary.HXAxis axis, float angle, int speedRatio = 100)
        {
            // Same sequence as MoveAbs, but the speed goes through SetVelocityDPS (register 263)
            // and the target angle to register 261.
            if (!this.Connected)
            {
                return -1;
            }
            int num = this.SetVelocityDPS(axis, (float)speedRatio);
            int result;
            if (num != 0)
            {
                result = num;
            }
            else
            {
                short num2 = (short)this.ToPulse(axis, angle);
                num = this.WriteShort(Node, 261, num2);
                result = num;
            }
            return result;
        }

        #endregion

        #region 气缸停止
        /// <summary>
        /// 气缸停止
        /// </summary>
        /// <param name="axis"></param>
        /// <returns></returns>
        public int StopMove(global::DriverLibrary.HXAxis axis)
        {
            // Only rotary axes get a register write, 1 to register 1282; for a linear axis this
            // returns 0 and only sets the flag. The flag makes a running HomeMove stop at its next
            // check.
            if (!this.Connected)
            {
                return -1;
            }
            int num = 0;
            if (axis.IsRotateAxis)
            {
                num = this.WriteShort(Node, 1282, 1);
            }
            this.IsStop = true;//设置停止标志，回零需一直循环下去
            return num;
        }
		#endregion

		#endregion

		#endregion

		#region 获取轴状态
		public int GetAxisStatus(global::DriverLibrary.HXAxis axis)
		{
			// Reads the state from register 523 for rotary axes or 513 otherwise, and sets IsMove
			// when that value is 0. Linear axes return after this. Rotary axes also read the alarm
			// code from register 517.
			lock (lockObject)
			{
				try
				{
					int num = -1;
					int value = 0;
					num = this.ReadSingleRegister(Node, axis.IsRotateAxis ? 523 : 513, out value);
					if (num != 0)
					{
						return num;
					}
					axis.AxisState.State = value;
					axis.AxisState.IsMove = (value == 0);
					axis.AxisState.IsUpdated = true;
					axis.AxisState.UpdatedTime = DateTime.Now;
					if (!axis.IsRotateAxis)
					{
						return num;
					}
					int alarm = 0;
					num = this.ReadSingleRegister(Node, 517, out alarm);
					if (num != 0)
					{
						return num;
					}
					// An event is raised only when IsAlarm was false and the new code is in
					// errorDic. IsAlarm follows any nonzero code, so an unknown code sets it
					// silently and suppresses events for later known codes until the code returns
					// to 0.
					if (!axis.AxisState.IsAlarm && alarm != 0 && this.errorDic.ContainsKey(alarm))
					{
						string message = string.Format("Axis has error:{0},alarm info:{1},ip:{2},port param:{3},axis id:{4},axis name:{5}", new object[]
						{
							alarm,
							this.errorDic[alarm],
							this.IP,
							this.PortParam,
							axis.AxisId,
							axis.Name
						});
						LogHelper.Error(message);
						base.RaiseAlarmEvent(new AlarmEventArgs(alarm, message));
					}
					axis.AxisState.IsAlarm = (alarm != 0);
					return num;
				}
				catch (Exception ex)
				{
					LogHelper.Error("HXGripperGetAxisStatus Exception:", ex);
					return -1;
				}
			}
        }
		#endregion

		#region 获取轴坐标位置
		/// <summary>
		/// Stores the position on the AxisCollect entry with the same AxisId. If no entry matches,
		/// Find returns null and the catch turns that into -1.
		/// </summary>
		public int GetPosition(global::DriverLibrary.HXAxis axis)
        {
            int num = 0;
            try
            {
                if (!this.Connected)
                {
                    return -1;
                }
                ushort[] array;
                // Position is one signed 16-bit register, 520 for rotary and 514 for linear,
                // divided by DaLiang. For example, a raw value of -500 with DaLiang 10 gives -50.
                num = this.ReadRegisterValues(Node, axis.IsRotateAxis ? 520 : 514, 1, out array);
                bool flag = num != 0;

                if (flag)
                {
                    return num;
                }
                // Reinterprets the register bits as a signed short, so 0xFFFF is -1.
                byte[] bytes = BitConverter.GetBytes(array[0]);
                short num2 = BitConverter.ToInt16(bytes, 0);
                float curPos = this.ToPosition(axis, (float)num2);
                this.AxisCollect.ToList<global::DriverLibrary.HXAxis>().Find(a => a.AxisId == axis.AxisId).CurPos = curPos;
                axis.IsCurPosUpdated = true;
                axis.CurPosUpdatedTime = DateTime.Now;
            }
            catch (Exception ex)
            {
                LogHelper.Error("6DofDriverBus GetPosition Exception:", ex);

                num = -1;
            }

            return num;
        }
        #endregion

        #region 后台线程更新气缸状态线程

        /// <summary>
        /// 启动后台运动线程
        /// </summary>
        public void StartCheckAxisStatus()
        {
            // Calling it again while the loop runs does nothing. The thread is a background
            // thread, so it does not keep the process alive.
            lock (check_lock)
            {
                if (!this.keepChecking)
                {
                    this.keepChecking = true;
                    this.checkThread = new Thread(new ThreadStart(this.CheckStatusLoop));
                    this.checkThread.IsBackground = true;
                    this.checkThread.Start();
                }
            }
        }
        /// <summary>
        /// 停止后台运动线程
        /// </summary>
        public void StopCheckAxisStatus()
        {
            // Clears the loop flag and then waits in 100 ms steps. After more than ten steps it
            // calls Abort on every further step until the thread has ended.
            lock (check_lock)
            {
                int j = 0;
                this.keepChecking = false;
                if (this.checkThread != null)
                {
                    while (this.checkThread.IsAlive)
                    {
                        Thread.Sleep(100);
                        j++;
                        if (j > 10)
                        {
                            this.checkThread.Abort();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 更新状态线程
        /// </summary>
        private void CheckStatusLoop()
        {
            // About every 300 ms it refreshes the connection state and closes the link during
            // emergency-stop type 1; otherwise it reopens the link if needed. Once homing is
            // complete it polls each axis's status and position, ending the pass at the first
            // non-zero result.
            int b = 0;
            while (this.keepChecking)
            {
				// Read under modbus_lock so that the connection state is not taken in the middle
				// of a transaction.
				lock (this.modbus_lock) this._connected = this._modbus != null && this._modbus.Connected;
				if (DeviceBase.IsEMGStop && DeviceBase.EMGStopType == 1)
				{
					if (this._connected)
					{
						this.Close();
					}
				}
				else
				{
					if (!this._connected)
					{
						lock (this.modbus_lock)
						{
							// Reconnects under modbus_lock so that no transaction runs during the
							// reconnect. This path does not go through CanReconnect, so it is
							// tried on every pass while disconnected.
							this.Open();
						}
					}
					if (this._isHomeComplete)
					{
						foreach (global::DriverLibrary.HXAxis current in this.AxisCollect)
						{
							b = this.GetAxisStatus(current);
							if (b != 0)
							{
								break;
							}
							b = this.GetPosition(current);
							if (b != 0)
							{
								break;
							}
						}
					}
				}
				Thread.Sleep(300);
			}
        }
        #endregion

        #region 重连间隔判断

        /// <summary>
        /// 距上次重连超过 <paramref name="interval" /> 毫秒或系统计时回绕时返回 true，并记录当前时间。
        /// </summary>
        private bool CanReconnect(int interval = 1000)
        {
            int currentTime = GetSysTickCount();
            // Ticks are compared as int, so a negative difference after Environment.TickCount
            // wraps also allows a reconnect. The timestamp is updated only when a reconnect is
            // allowed, which caps attempts at about one per interval ms.
            if (currentTime - lastReconnectTick > interval || currentTime < lastReconnectTick)
            {
                lastReconnectTick = currentTime;
                return true;
            }
            return false;
        }
		#endregion

		#region 获取系统Tick时间毫秒

		/// <summary>
		/// Environment.TickCount counts milliseconds since system start and wraps to negative after
		/// about 24.9 days.
		/// </summary>
		private static int GetSysTickCount()
		{
			return Environment.TickCount;
		}
		#endregion
	}   
}
