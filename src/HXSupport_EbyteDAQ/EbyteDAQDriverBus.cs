/*
 * Drives a Modbus I/O module over serial RTU or TCP, using settings read from an XML file chosen
 * by software device number and serial number. The constructor reads this device's Config entry
 * for BusId, PortParam, IP and the DI, DO and AI signal lists. Initial then builds the RTU or TCP
 * helper, and Open connects and starts a background thread that refreshes the signal values about
 * once a second. Every bus transaction runs under modbus_lockObject; writers raise pendingWrites
 * so that queued reads step aside. The helpers reconnect at most once per second and make up to
 * two attempts per call.
 */
using DataRWDalDrive.Model;
using DriverLibrary;
using log4net;
using Modbus.Device;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Threading;
using System.Xml;

namespace DriverManager.HXSupport_EbyteDAQ
{
    public class EbyteDAQDriverBus : DeviceBase
    {
		/// <summary>
		/// Static, so the constructor's reassignment applies to every instance, and the path set by
		/// the most recently constructed instance is the one GetNode and LoadCfgFromFile read.
		/// </summary>
		public static string axisFile = AppDomain.CurrentDomain.BaseDirectory + "axis.xml";
		/// <summary>
		/// Config element of this device's entry in the axis file; null when the file or the device
		/// element is absent.
		/// </summary>
		private XmlNode node;

		/// <summary>
		/// Modbus slave address used by the poll reads and WriteDO, cast to byte in the helpers,
		/// and copied into CardId of every loaded signal.
		/// </summary>
		public int BusId;
		private IModbus modBus;

		private string _PortParam;
		private string _IP;
		private ObservableCollection<HXDI> _DIsCollect;
		private ObservableCollection<HXDO> _DOsCollect;
		private ObservableCollection<HXAI> _AIsCollect;

		private Thread threadCheckInputStatus;

		/// <summary>
		/// Number of writers waiting for or holding the bus lock; read and changed only through
		/// Interlocked, so the 64-bit value is read whole even in 32-bit processes.
		/// </summary>
		private long pendingWrites;
		private object modbus_lockObject;
		private Dictionary<int, string> ioErrorNumberDict;

		/// <summary>
		/// Lets Dispose(bool) run Close only once, however many times Dispose is called.
		/// </summary>
		private bool disposed_by_app;
		private object open_lockObject;
		private object checkThread_lockObject;
		/// <summary>
		/// 状态更新线程状态标志
		/// </summary>
		private bool threadCheckInputStatusFlag;

		/// <summary>
		/// Environment.TickCount at the last reconnect that CanReconnect allowed.
		/// </summary>
		private int lastReconnectTick;

		public string PortParam { get => _PortParam; set => _PortParam = value; }
		public string IP { get => _IP; set => _IP = value; }
		public ObservableCollection<HXDI> DIsCollect { get => _DIsCollect; set => _DIsCollect = value; }
		public ObservableCollection<HXDO> DOsCollect { get => _DOsCollect; set => _DOsCollect = value; }
		public ObservableCollection<HXAI> AIsCollect { get => _AIsCollect; set => _AIsCollect = value; }


		/// <summary>
		/// 不要直接使用！！！
		/// </summary>
		private EbyteDAQDriverBus()
        {
			this.BusId = 0x00;
			modBus = null;
			
			node = null;

			disposed_by_app = false;

			_PortParam = "COMx,1,8,none,1";
			_IP = "127.0.0.1";
			_DIsCollect = new ObservableCollection<HXDI>();
			_DOsCollect = new ObservableCollection<HXDO>();
			_AIsCollect = new ObservableCollection<HXAI>();

			pendingWrites = 0;
			modbus_lockObject = new object();
			ioErrorNumberDict = new Dictionary<int, string>();


			this.open_lockObject = new object();
			this.checkThread_lockObject = new object();
			threadCheckInputStatusFlag = false;

			this.lastReconnectTick = Environment.TickCount;
		}

		public EbyteDAQDriverBus(string deviceName)
        {
			this.BusId = 0x00;
			modBus = null;

			node = null;
			disposed_by_app = false;

			// These defaults never survive construction, because LoadCfg later sets PortParam and
			// IP to either the configured text or an empty string.
			_PortParam = "COMx,1,8,none,1";
			_IP = "127.0.0.1";
			_DIsCollect = new ObservableCollection<HXDI>();
			_DOsCollect = new ObservableCollection<HXDO>();
			_AIsCollect = new ObservableCollection<HXAI>();

			pendingWrites = 0;
			modbus_lockObject = new object();
			ioErrorNumberDict = new Dictionary<int, string>();


			this.open_lockObject = new object();
			this.checkThread_lockObject = new object();
			threadCheckInputStatusFlag = false;

			// Starting from now means a helper's first reconnect attempt is refused until more
			// than one second has passed since construction.
			this.lastReconnectTick = Environment.TickCount;

			DeviceName = deviceName;
			SoftwareInformation sinfo = DBAccessor.GetAvailableSoftwareInformation();
			// With software device number "dev" and serial "sn" this gives
			// <base>Bin\dev\sn\axis.xml; an empty serial gives <base>Bin\dev\axis.xml.
			EbyteDAQDriverBus.axisFile = AppDomain.CurrentDomain.BaseDirectory + "Bin\\" + sinfo.software_device_number + (string.IsNullOrEmpty(sinfo.serial_number) ? string.Empty : "\\" + sinfo.serial_number) + "\\axis.xml";

			// GetNode returns null when the file or device entry is missing; LoadCfg then leaves
			// PortParam and IP empty, so Initial fails.
			node = GetNode(deviceName);
			// LoadCfg must run first, because the BusId it reads becomes the CardId of every
			// signal built by LoadCfgFromFile.
			LoadCfg();

			// The signal lists are read from node; when node is null the first lookup throws, the
			// catch logs it, and all three collections stay empty.
			LoadCfgFromFile(axisFile);
		}

		/// <summary>
		/// Returns the Config child of /AxisFileInformation/{deviceName}, or null when the file or
		/// the device element is missing. deviceName is inserted as an XPath step, so it must be a
		/// valid element name, and malformed XML makes LoadXml throw out of the constructor.
		/// </summary>
		private XmlNode GetNode(string deviceName)
		{
			bool driverInfo = File.Exists(axisFile);
			if (!driverInfo)
				return null;

			string xmlText = ReadAxisFile(axisFile);
			XmlDocument document = new XmlDocument();
			document.LoadXml(xmlText);
			XmlNode singleNode = document.SelectSingleNode($"/AxisFileInformation/{deviceName}");
			bool hasChilds = singleNode != null;
			if (!hasChilds)
				return null;

			return singleNode.SelectSingleNode("Config");
		}

		private string ReadAxisFile(string fileName)
		{
			// FileShare.ReadWrite allows the read to succeed while another process has the file
			// open for writing.
			using (FileStream axisFileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				using (StreamReader axisReader = new StreamReader(axisFileStream, Encoding.UTF8))
				{
					return axisReader.ReadToEnd();
				}
			}
		}

		/// <summary>
		/// Returns the trimmed attribute text, or defaultValue when the node is null or the
		/// attribute is absent.
		/// </summary>
		private string GetAttributeValue(XmlNode xmlNode, string attributeName, string defaultValue)
		{
			if (xmlNode == null)
				return defaultValue;

			if (xmlNode.Attributes[attributeName] != null)
				return xmlNode.Attributes[attributeName].Value.Trim();

			return defaultValue;
		}

		private void LoadCfg()
		{
			if (node == null)
			{
				PortParam = string.Empty;
				IP = string.Empty;
				return;
			}

			XmlNode item = node.SelectSingleNode("BusId");
			if (item != null)
			{
				string busIdText = item.InnerXml.Trim();
				// int.TryParse sets BusId to 0 when the text is not a number; when the element is
				// missing BusId keeps its constructor value of 0.
				int.TryParse(busIdText, out BusId);
			}

			item = node.SelectSingleNode("PortParam");
			if (item != null)
				PortParam = item.InnerXml.Trim();
			else
				PortParam = string.Empty;

			item = node.SelectSingleNode("IP");
			if (item != null)
				IP = item.InnerXml.Trim();
			else
				IP = string.Empty;
		}

		private void LoadCfgFromFile(string fileName)
		{
			try
			{
				// Each of the DIs, DOs and AIs lists is optional, and non-element children such as
				// comments or whitespace are skipped.
				XmlNode listNode = node.SelectSingleNode("DIs");
				if (listNode != null)
				{
					foreach (XmlNode item in listNode.ChildNodes)
					{
						if (item.NodeType != XmlNodeType.Element)
							continue;
						HXDI di = new HXDI();
						di.CardId = BusId;
						float signalIndex = 0f;
						// A missing or unparsable SignalIndex leaves 0, so the signal maps to bit
						// 0; parsing uses the current culture's number format.
						float.TryParse(GetAttributeValue(item, "SignalIndex", string.Empty), out signalIndex);
						di.SignalIndex = signalIndex;
						di.Name = GetAttributeValue(item, "Name", string.Empty);
						// Inversion is on only when the trimmed attribute is exactly "1"; any
						// other text, or no attribute, means off.
						di.IsInvertSign = GetAttributeValue(item, "IsInvertSign", string.Empty) == "1";
						DIsCollect.Add(di);
					}
				}

				listNode = node.SelectSingleNode("DOs");
				if (listNode != null)
				{
					foreach (XmlNode item in listNode.ChildNodes)
					{
						if (item.NodeType != XmlNodeType.Element)
							continue;
						HXDO dout = new HXDO();
						dout.CardId = BusId;
						float signalIndex = 0f;
						float.TryParse(GetAttributeValue(item, "SignalIndex", string.Empty), out signalIndex);
						dout.SignalIndex = signalIndex;
						dout.Name = GetAttributeValue(item, "Name", string.Empty);
						dout.IsInvertSign = GetAttributeValue(item, "IsInvertSign", string.Empty) == "1";
						DOsCollect.Add(dout);
					}
				}

				listNode = node.SelectSingleNode("AIs");
				if (listNode != null)
				{
					foreach (XmlNode item in listNode.ChildNodes)
					{
						if (item.NodeType != XmlNodeType.Element)
							continue;
						HXAI ai = new HXAI();
						ai.CardId = BusId;
						float signalIndex = 0f;
						float.TryParse(GetAttributeValue(item, "SignalIndex", string.Empty), out signalIndex);
						ai.SignalIndex = signalIndex;
						ai.Name = GetAttributeValue(item, "Name", string.Empty);
						float minValue = 0f;
						// A missing or unparsable MinValue or MaxValue ends up as 0.
						float.TryParse(GetAttributeValue(item, "MinValue", "0"), out minValue);
						ai.MinValue = minValue;
						float maxValue = 0f;
						float.TryParse(GetAttributeValue(item, "MaxValue", "0"), out maxValue);
						ai.MaxValue = maxValue;
						AIsCollect.Add(ai);
					}
				}
			}
			catch (Exception ex)
			{
				LogHelper.Error("加载IO配置失败", ex);
			}
		}

		/// <summary>
		/// Prefers RTU when PortParam is set, otherwise TCP to IP on port 502, and returns -1 when
		/// both are empty. Nothing connects here; Open must be called afterwards.
		/// </summary>
		public override int Initial()
		{
			if (!string.IsNullOrEmpty(PortParam))
				modBus = new ModbusRtuHelper(PortParam);
			else if (!string.IsNullOrEmpty(IP))
				modBus = new ModbusTcpHelper(IP, 502);

			if (modBus == null)
				return -1;

			return 0;
		}

		/// <summary>
		/// For TCP, Connect is attempted only when the machine reports a connection and
		/// CheckNetStatus(IP) passes; otherwise Connected keeps its previous value. The poll thread
		/// is started even when connecting fails, so the poll loop keeps calling Open once a
		/// second.
		/// </summary>
		public override int Open()
		{
			// Shares open_lockObject with nothing else shown, so Open runs one at a time; it is
			// also called from inside the modbus lock by the helpers and the poll thread.
			lock (open_lockObject)
			{
				int result = 0;
				bool online = true;
				if (!string.IsNullOrEmpty(IP))
				{
					int flags = 0;
					int reserved = 0;
					online &= DriverManager.VelroTec.NativeMethods.InternetGetConnectedState(out flags, reserved);
					online &= DriverManager.VelroTec.NativeMethods.CheckNetStatus(IP);
				}

				if (online)
					Connected = modBus.Connect();

				StartCheckIOStatus();

				if (!Connected)
					return -1;

				return result;
			}
		}

		/// <summary>
		/// modBus?. skips the call when Initial has not created a helper. This does not stop the
		/// poll thread, which reopens the connection on its next pass unless an emergency stop of
		/// type 1 is active.
		/// </summary>
		public override int Close()
		{
			int result = 0;
			modBus?.Close();
			Connected = false;
			return result;
		}

		/// <summary>
		/// The poll thread is stopped before Close so that it cannot reopen the connection
		/// afterwards.
		/// </summary>
		public override void Dispose()
		{
			StopCheckIOStatus();
			LogHelper.Info(DeviceName + " 释放, PortParam:" + PortParam + ", IP:" + IP);
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (!disposed_by_app)
			{
				Close();
				disposed_by_app = true;
			}
		}

		/// <summary>
		/// One register is read as a signed 16-bit value, so {0xFFFF} gives -1. With two or more
		/// registers, registers[0] is the high word and registers[1] the low word, so {0x0001,
		/// 0x0002} gives 65538; any further registers are ignored, and an empty array gives 0.
		/// </summary>
		private int RegistersToInt32(ushort[] registers)
		{
			int value = 0;
			if (registers.Length == 1)
			{
				byte[] buffer = new byte[2];
				byte[] low = BitConverter.GetBytes(registers[0]);
				Array.Copy(low, 0, buffer, 0, 2);
				value = BitConverter.ToInt16(buffer, 0);
			}
			else if (registers.Length >= 2)
			{
				byte[] buffer = new byte[4];
				byte[] high = BitConverter.GetBytes(registers[0]);
				byte[] low = BitConverter.GetBytes(registers[1]);
				Array.Copy(high, 0, buffer, 2, 2);
				Array.Copy(low, 0, buffer, 0, 2);
				value = BitConverter.ToInt32(buffer, 0);
			}
			return value;
		}

		/// <summary>
		/// Reads count coils into values, which on failure is a zero-filled array of length count.
		/// A SlaveException, meaning the device answered with an error, is simply retried, while
		/// any other exception marks the link down and reopens it first. After each success the
		/// lock stays held for 100 ms, so consecutive bus transactions are at least that far apart.
		/// </summary>
		private int ReadCoils(int slaveAddress, int startAddress, int count, out bool[] values)
		{
			// Writers raise pendingWrites before taking the lock, so readers wait here and a
			// pending write gets the bus ahead of the next poll.
			while (Interlocked.Read(ref pendingWrites) > 0)
				Thread.Sleep(10);

			lock (modbus_lockObject)
			{
				values = new bool[count];
				Connected = modBus.Connected;
				if (!Connected && CanReconnect(1000))
					Open();

				int result = 0;
				int retry = 0;
				do
				{
					try
					{
						// Connected is checked on every pass, so a reconnect that failed in the
						// catch-all branch ends the loop with -1.
						if (!Connected)
							return -1;
						values = modBus.modbusMaster.ReadCoils((byte)slaveAddress, (ushort)startAddress, (ushort)count);
						Thread.Sleep(100);
						result = 0;
					}
					catch (Modbus.SlaveException ex)
					{
						LogHelper.Error("读取线圈失败", ex);
						result = -1;
					}
					catch (Exception ex)
					{
						LogHelper.Error("读取线圈失败", ex);
						modBus.Connected = false;
						Open();
						result = -1;
					}
					retry++;
				} while (result != 0 && retry < 2);
				return result;
			}
		}

		private int WriteSingleCoil(int slaveAddress, int coilAddress, bool value)
		{
			// Raised before the lock and lowered in finally, so it is released on the early return
			// -1 and on exceptions as well.
			Interlocked.Increment(ref pendingWrites);
			lock (modbus_lockObject)
			{
				try
				{
					Connected = modBus.Connected;
					if (!Connected && CanReconnect(1000))
						Open();

					int result = 0;
					int retry = 0;
					do
					{
						try
						{
							if (!Connected)
								return -1;
							modBus.modbusMaster.WriteSingleCoil((byte)slaveAddress, (ushort)coilAddress, value);
							Thread.Sleep(100);
							result = 0;
						}
						catch (Modbus.SlaveException ex)
						{
							LogHelper.Error("写单个线圈失败", ex);
							result = -1;
						}
						catch (Exception ex)
						{
							LogHelper.Error("写单个线圈失败", ex);
							modBus.Connected = false;
							Open();
							result = -1;
						}
						retry++;
					} while (result != 0 && retry < 2);
					return result;
				}
				catch (Exception ex)
				{
					LogHelper.Error("写单个线圈失败", ex);
					return -1;
				}
				finally
				{
					Interlocked.Decrement(ref pendingWrites);
				}
			}
		}

		/// <summary>
		/// Same lock, reconnect and retry pattern as ReadCoils, but for discrete inputs.
		/// </summary>
		private int ReadInputs(int slaveAddress, int startAddress, int count, out bool[] values)
		{
			while (Interlocked.Read(ref pendingWrites) > 0)
				Thread.Sleep(10);

			lock (modbus_lockObject)
			{
				values = new bool[count];
				Connected = modBus.Connected;
				if (!Connected && CanReconnect(1000))
					Open();

				int result = 0;
				int retry = 0;
				do
				{
					try
					{
						if (!Connected)
							return -1;
						values = modBus.modbusMaster.ReadInputs((byte)slaveAddress, (ushort)startAddress, (ushort)count);
						Thread.Sleep(100);
						result = 0;
					}
					catch (Modbus.SlaveException ex)
					{
						LogHelper.Error("读取离散输入失败", ex);
						result = -1;
					}
					catch (Exception ex)
					{
						LogHelper.Error("读取离散输入失败", ex);
						modBus.Connected = false;
						Open();
						result = -1;
					}
					retry++;
				} while (result != 0 && retry < 2);
				return result;
			}
		}

		/// <summary>
		/// Merges the registers through RegistersToInt32; value stays 0 when the call fails.
		/// </summary>
		private int ReadInputRegistersInt(int slaveAddress, int startAddress, int count, out int value)
		{
			while (Interlocked.Read(ref pendingWrites) > 0)
				Thread.Sleep(10);

			lock (modbus_lockObject)
			{
				value = 0;
				Connected = modBus.Connected;
				if (!Connected && CanReconnect(1000))
					Open();

				int result = 0;
				int retry = 0;
				do
				{
					try
					{
						if (!Connected)
							return -1;
						ushort[] registers = modBus.modbusMaster.ReadInputRegisters((byte)slaveAddress, (ushort)startAddress, (ushort)count);
						value = RegistersToInt32(registers);
						Thread.Sleep(100);
						result = 0;
					}
					catch (Modbus.SlaveException ex)
					{
						LogHelper.Error("读取输入寄存器失败", ex);
						result = -1;
					}
					catch (Exception ex)
					{
						LogHelper.Error("读取输入寄存器失败", ex);
						modBus.Connected = false;
						Open();
						result = -1;
					}
					retry++;
				} while (result != 0 && retry < 2);
				return result;
			}
		}

		private int ReadInputRegisters(int slaveAddress, int startAddress, int count, out ushort[] values)
		{
			while (Interlocked.Read(ref pendingWrites) > 0)
				Thread.Sleep(10);

			lock (modbus_lockObject)
			{
				// Pre-set to two zeros whatever count is, so a failed call hands back a
				// two-element array.
				values = new ushort[2];
				Connected = modBus.Connected;
				if (!Connected && CanReconnect(1000))
					Open();

				int result = 0;
				int retry = 0;
				do
				{
					try
					{
						if (!Connected)
							return -1;
						values = modBus.modbusMaster.ReadInputRegisters((byte)slaveAddress, (ushort)startAddress, (ushort)count);
						Thread.Sleep(100);
						result = 0;
					}
					catch (Modbus.SlaveException ex)
					{
						LogHelper.Error("读取输入寄存器失败", ex);
						result = -1;
					}
					catch (Exception ex)
					{
						LogHelper.Error("读取输入寄存器失败", ex);
						modBus.Connected = false;
						Open();
						result = -1;
					}
					retry++;
				} while (result != 0 && retry < 2);
				return result;
			}
		}

		/// <summary>
		/// Reads one register, giving a sign-extended 16-bit value.
		/// </summary>
		private int ReadInputRegister16(int slaveAddress, int startAddress, out int value)
		{
			return ReadInputRegistersInt(slaveAddress, startAddress, 1, out value);
		}

		/// <summary>
		/// Reads two registers, with the first register as the high word.
		/// </summary>
		private int ReadInputRegister32(int slaveAddress, int startAddress, out int value)
		{
			return ReadInputRegistersInt(slaveAddress, startAddress, 2, out value);
		}

		/// <summary>
		/// Holding-register version of ReadInputRegistersInt, with the same conversion and failure
		/// value.
		/// </summary>
		private int ReadHoldingRegistersInt(int slaveAddress, int startAddress, int count, out int value)
		{
			while (Interlocked.Read(ref pendingWrites) > 0)
				Thread.Sleep(10);

			lock (modbus_lockObject)
			{
				value = 0;
				Connected = modBus.Connected;
				if (!Connected && CanReconnect(1000))
					Open();

				int result = 0;
				int retry = 0;
				do
				{
					try
					{
						if (!Connected)
							return -1;
						ushort[] registers = modBus.modbusMaster.ReadHoldingRegisters((byte)slaveAddress, (ushort)startAddress, (ushort)count);
						value = RegistersToInt32(registers);
						Thread.Sleep(100);
						result = 0;
					}
					catch (Modbus.SlaveException ex)
					{
						LogHelper.Error("读取保持寄存器失败", ex);
						result = -1;
					}
					catch (Exception ex)
					{
						LogHelper.Error("读取保持寄存器失败", ex);
						modBus.Connected = false;
						Open();
						result = -1;
					}
					retry++;
				} while (result != 0 && retry < 2);
				return result;
			}
		}

		private int ReadHoldingRegisters(int slaveAddress, int startAddress, int count, out ushort[] values)
		{
			while (Interlocked.Read(ref pendingWrites) > 0)
				Thread.Sleep(10);

			lock (modbus_lockObject)
			{
				// Pre-set to two zeros whatever count is, as in ReadInputRegisters.
				values = new ushort[2];
				Connected = modBus.Connected;
				if (!Connected && CanReconnect(1000))
					Open();

				int result = 0;
				int retry = 0;
				do
				{
					try
					{
						if (!Connected)
							return -1;
						values = modBus.modbusMaster.ReadHoldingRegisters((byte)slaveAddress, (ushort)startAddress, (ushort)count);
						Thread.Sleep(100);
						result = 0;
					}
					catch (Modbus.SlaveException ex)
					{
						LogHelper.Error("读取保持寄存器失败", ex);
						result = -1;
					}
					catch (Exception ex)
					{
						LogHelper.Error("读取保持寄存器失败", ex);
						modBus.Connected = false;
						Open();
						result = -1;
					}
					retry++;
				} while (result != 0 && retry < 2);
				return result;
			}
		}

		private int ReadHoldingRegister16(int slaveAddress, int startAddress, out int value)
		{
			return ReadHoldingRegistersInt(slaveAddress, startAddress, 1, out value);
		}

		private int ReadHoldingRegister32(int slaveAddress, int startAddress, out int value)
		{
			return ReadHoldingRegistersInt(slaveAddress, startAddress, 2, out value);
		}

		/// <summary>
		/// Writes one register with the same pendingWrites, lock and retry handling as
		/// WriteSingleCoil.
		/// </summary>
		public int WriteSingleRegister(int slaveAddress, int startAddress, ushort data)
		{
			Interlocked.Increment(ref pendingWrites);
			lock (modbus_lockObject)
			{
				try
				{
					Connected = modBus.Connected;
					if (!Connected && CanReconnect(1000))
						Open();

					int result = 0;
					int retry = 0;
					do
					{
						try
						{
							if (!Connected)
								return -1;
							modBus.modbusMaster.WriteSingleRegister((byte)slaveAddress, (ushort)startAddress, data);
							Thread.Sleep(100);
							result = 0;
						}
						catch (Modbus.SlaveException ex)
						{
							LogHelper.Error("写单个寄存器失败", ex);
							result = -1;
						}
						catch (Exception ex)
						{
							LogHelper.Error("写单个寄存器失败", ex);
							modBus.Connected = false;
							Open();
							result = -1;
						}
						retry++;
					} while (result != 0 && retry < 2);
					return result;
				}
				catch (Exception ex)
				{
					LogHelper.Error("写单个寄存器失败", ex);
					return -1;
				}
				finally
				{
					Interlocked.Decrement(ref pendingWrites);
				}
			}
		}

		private int WriteMultipleRegisters(int slaveAddress, int startAddress, ushort[] values)
		{
			Interlocked.Increment(ref pendingWrites);
			lock (modbus_lockObject)
			{
				try
				{
					Connected = modBus.Connected;
					if (!Connected && CanReconnect(1000))
						Open();

					int result = 0;
					int retry = 0;
					do
					{
						try
						{
							if (!Connected)
								return -1;
							modBus.modbusMaster.WriteMultipleRegisters((byte)slaveAddress, (ushort)startAddress, values);
							Thread.Sleep(100);
							result = 0;
						}
						catch (Modbus.SlaveException ex)
						{
							LogHelper.Error("写多个寄存器失败", ex);
							result = -1;
						}
						catch (Exception ex)
						{
							LogHelper.Error("写多个寄存器失败", ex);
							modBus.Connected = false;
							Open();
							result = -1;
						}
						retry++;
					} while (result != 0 && retry < 2);
					return result;
				}
				catch (Exception ex)
				{
					LogHelper.Error("写多个寄存器失败", ex);
					return -1;
				}
				finally
				{
					Interlocked.Decrement(ref pendingWrites);
				}
			}
		}

		/// <summary>
		/// Reinterprets the short's bits as a ushort, so -1 is written as 0xFFFF, using the
		/// write-multiple-registers request.
		/// </summary>
		public int WriteMultipleRegisterW(int slaveAddress, int startAddress, short value)
		{
			ushort[] values = new ushort[1];
			byte[] bytes = BitConverter.GetBytes(value);
			values[0] = BitConverter.ToUInt16(bytes, 0);
			return WriteMultipleRegisters(slaveAddress, startAddress, values);
		}

		private int WriteMultipleRegister16(int slaveAddress, int startAddress, ushort value)
		{
			ushort[] values = new ushort[] { value };
			return WriteMultipleRegisters(slaveAddress, startAddress, values);
		}

		/// <summary>
		/// On a little-endian machine values[0] is the low word and values[1] the high word, so
		/// 0x00010002 is sent as {0x0002, 0x0001}.
		/// </summary>
		private int WriteMultipleRegister32(int slaveAddress, int startAddress, int value)
		{
			ushort[] values = new ushort[2];
			byte[] bytes = BitConverter.GetBytes(value);
			values[0] = BitConverter.ToUInt16(bytes, 0);
			values[1] = BitConverter.ToUInt16(bytes, 2);
			return WriteMultipleRegisters(slaveAddress, startAddress, values);
		}

		/// <summary>
		/// lowWord goes to the first register and highWord to the second, the same layout as
		/// WriteMultipleRegister32.
		/// </summary>
		private int WriteMultipleRegisterWords(int slaveAddress, int startAddress, short highWord, short lowWord)
		{
			ushort[] values = new ushort[2];
			byte[] bytes = BitConverter.GetBytes(lowWord);
			values[0] = BitConverter.ToUInt16(bytes, 0);
			bytes = BitConverter.GetBytes(highWord);
			values[1] = BitConverter.ToUInt16(bytes, 0);
			return WriteMultipleRegisters(slaveAddress, startAddress, values);
		}

		/// <summary>
		/// Returns -1 without touching the bus when not connected; otherwise writes the fixed value
		/// 20 to register 4122 of slave axis.AxisId.
		/// </summary>
		public int SetAxisParam(HXAxis axis)
		{
			if (!Connected)
				return -1;

			int result = 0;
			result = WriteMultipleRegister16(axis.AxisId, 4122, 20);
			return result;
		}

		/// <summary>
		/// The flag is tested and set under the lock, so repeated Open calls start only one poll
		/// thread.
		/// </summary>
		public void StartCheckIOStatus()
		{
			lock (checkThread_lockObject)
			{
				if (!threadCheckInputStatusFlag)
				{
					threadCheckInputStatusFlag = true;
					threadCheckInputStatus = new Thread(new ThreadStart(CheckInputStatus));
					threadCheckInputStatus.IsBackground = true;
					threadCheckInputStatus.Start();
				}
			}
		}

		/// <summary>
		/// Clears the flag and waits in 100 ms steps; after the eleventh step, about 1.1 s, it
		/// calls Abort on each further step until the thread has ended.
		/// </summary>
		public void StopCheckIOStatus()
		{
			int waitCount = 0;
			threadCheckInputStatusFlag = false;
			if (threadCheckInputStatus == null)
				return;

			while (threadCheckInputStatus.IsAlive)
			{
				Thread.Sleep(100);
				waitCount++;
				if (waitCount > 10)
					threadCheckInputStatus.Abort();
			}
		}

		/// <summary>
		/// Runs until the flag is cleared. While an emergency stop of type 1 is active it closes
		/// the link and keeps it closed; otherwise it reopens when disconnected and reads DIs, DOs
		/// and AIs, then sleeps one second.
		/// </summary>
		private void CheckInputStatus()
		{
			int result = 0;
			bool[] bits;
			ushort[] registers;
			while (threadCheckInputStatusFlag)
			{
				// Refreshed from the helper at the start of every pass, so a link that dropped
				// between passes is noticed before any read.
				_connected = modBus != null && modBus.Connected;
				if (DeviceBase.IsEMGStop && DeviceBase.EMGStopType == 1)
				{
					if (_connected)
						Close();
				}
				else
				{
					if (!_connected)
						Open();

					if (_connected)
					{
						// Reads 2 discrete inputs from address 0; each DI is mapped by its SignalIndex,
						// and DIs whose index lies outside the read inputs are not updated.
						result = ReadInputs(BusId, 0, 2, out bits);
						if (result == 0)
						{
							for (int i = 0; i < DIsCollect.Count; i++)
							{
								int inputIndex = (int)DIsCollect[i].SignalIndex;
								if (inputIndex >= 0 && inputIndex < bits.Length)
									DIsCollect[i].Value = bits[inputIndex];
							}
						}

						// Reads 4 coils from address 0; each DO is mapped by its SignalIndex, and
						// DOs whose index lies outside the read coils are not updated.
						result = ReadCoils(BusId, 0, 4, out bits);
						if (result == 0)
						{
							for (int i = 0; i < DOsCollect.Count; i++)
							{
								int coilIndex = (int)DOsCollect[i].SignalIndex;
								if (coilIndex >= 0 && coilIndex < bits.Length)
									DOsCollect[i].Value = bits[coilIndex];
							}
						}

						// AIs are matched to registers by position, not by SignalIndex, and scaled
						// by 1/1000, so a register value of 2500 gives 2.5; AIs beyond the number
						// of returned registers are not updated.
						result = ReadInputRegisters(BusId, 100, 2, out registers);
						if (result == 0)
						{
							for (int i = 0; i < AIsCollect.Count && i < registers.Length; i++)
								AIsCollect[i].Value = registers[i] / 1000f;
						}
					}
				}
				Thread.Sleep(1000);
			}
		}

		/// <summary>
		/// Writes the coil at the truncated SignalIndex, waits 100 ms, and reads that single coil
		/// back; returns 0 only when the read-back state equals the requested value.
		/// </summary>
		public int WriteDO(HXDO signal, bool value)
		{
			if (!Connected)
				return -1;

			int result = 0;
			result = WriteSingleCoil(BusId, (int)signal.SignalIndex, value);
			if (result != 0)
				return result;

			Thread.Sleep(100);
			bool[] states;
			result = ReadCoils(BusId, (int)signal.SignalIndex, 1, out states);
			if (result != 0)
				return result;

			if (states.Length != 0 && states[0] == value)
				return 0;

			return -1;
		}

		/// <summary>
		/// Allows a reconnect at most once per interval ms and records the time only when it allows
		/// one. With last 5000, a now of 5800 gives 800 and is refused, while 6001 is allowed and
		/// becomes the new last. A now below last, as after TickCount wraps negative, is allowed at
		/// once; an equal value is refused.
		/// </summary>
		private bool CanReconnect(int interval = 1000)
		{
			int now = Environment.TickCount;
			bool elapsed;
			if (now > lastReconnectTick)
				elapsed = now - lastReconnectTick > interval;
			else
				elapsed = now < lastReconnectTick;

			if (!elapsed)
				return false;

			lastReconnectTick = now;
			return true;
		}
	}
}
