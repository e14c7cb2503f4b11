/*
 * Wraps a serial port as a Modbus RTU master. Connect parses the comma-separated port setting,
 * checks the port name against those the system reports, builds a new SerialPort and RTU master on
 * it, sets timeouts and opens the port. The _connected flag is shared by Connect, Close and the
 * Connected getter, which recomputes it from the port's IsOpen state on every read. Close releases
 * the port and master, and Dispose runs Close once.
 */
using Modbus.Device;
using System;
using System.IO.Ports;
using System.Linq;
 
namespace DriverManager
{
    public class ModbusRtuHelper : IModbus, IDisposable
    {
        private string _portName;
        private bool _connected;
        private bool _disposed;
        public SerialPort serialPort;
        public string PortParam { get { return _portName; } set { this._portName = value; } }
        /// <summary>
        /// Reading this property overwrites _connected with the live port state, so it also
        /// refreshes the flag that Connect checks.
        /// </summary>
        public bool Connected { get { _connected = this.serialPort != null && this.serialPort.IsOpen; return _connected; } set { _connected = value; } }
        public IModbusMaster modbusMaster { get; set; }

        public ModbusRtuHelper(string port)
        {
            // This port is unconfigured and unopened, and Connect replaces it with a configured
            // one.
            serialPort = new SerialPort();
           Connected = false;
            _disposed = false;
            this._portName = port;
        }

        public bool Connect()
        {
            try
            {
                // This checks the cached field rather than the property, so it reflects the last
                // value set by Connect, Close or a read of Connected.
                if (_connected)
                    return true;
                String[] strArrayPort = SerialPort.GetPortNames();

                // The setting is read as name,baud,parity,databits,stopbits. For example,
                // "COM3,9600,E,8,1" gives COM3 at 9600 baud, Even parity, 8 data bits and one stop
                // bit. Fewer than five fields throws here or below, and the catch turns that into
                // a false return.
                string[] portparm = _portName.Split(',');
                string port = portparm[0];
                if (!strArrayPort.Any(b => b == port))
                {
                    LogHelper.Error("COM端口参数配置错误：" + _portName);
                    return false;
                }

                this.serialPort = new SerialPort();
                this.serialPort.PortName = portparm[0];

                this.serialPort.BaudRate = Convert.ToInt32(portparm[1]);

                // The parity letter is matched case-insensitively, and any other letter falls back
                // to None.
                if (portparm[2].ToUpper() == "N")
                {
                    this.serialPort.Parity = Parity.None;
                }
                else if (portparm[2].ToUpper() == "O")
                {
                    this.serialPort.Parity = Parity.Odd;
                }
                else if (portparm[2].ToUpper() == "E")
                {
                    this.serialPort.Parity = Parity.Even;
                }
                else if (portparm[2].ToUpper() == "M")
                {
                    this.serialPort.Parity = Parity.Mark;
                }
                else if (portparm[2].ToUpper() == "S")
                {
                    this.serialPort.Parity = Parity.Space;
                }
                else
                {
                    this.serialPort.Parity = Parity.None;
                }

                this.serialPort.DataBits = int.Parse(portparm[3]);

                // The stop bits are matched as exact strings, so "1.5" maps to OnePointFive and
                // any other text maps to One.
                if (portparm[4] == "0")
                {
                    this.serialPort.StopBits = StopBits.None;
                }
                else if (portparm[4] == "1")
                {
                    this.serialPort.StopBits = StopBits.One;
                }
                else if (portparm[4] == "1.5")
                {
                    this.serialPort.StopBits = StopBits.OnePointFive;
                }
                else if (portparm[4] == "2")
                {
                    this.serialPort.StopBits = StopBits.Two;
                }
                else
                {
                    this.serialPort.StopBits = StopBits.One;
                }

                // The master wraps the port object configured just above, so it must be created
                // after the port is replaced.
                this.modbusMaster = ModbusSerialMaster.CreateRtu(serialPort);

                // Both timeouts are in milliseconds.
                this.modbusMaster.Transport.ReadTimeout = 3000;

                this.modbusMaster.Transport.WriteTimeout = 3000;

                if (!this.serialPort.IsOpen)
                {
                    this.serialPort.Open();
                }

                _connected = this.serialPort.IsOpen;
                if (_connected)
                {
                    LogHelper.Info("建立连接串口成功_" + _portName);
                }
                else
                {
                    this.serialPort.Close();
                    LogHelper.Error("打开串口失败_" + _portName);
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a non-numeric baud rate, missing fields or an error while
                // opening, is logged and reported as false.
                _connected = false;
                LogHelper.Error("连接串口失败_" + _portName, ex);
            }
            return _connected;
        }

        public void Close()
        {
            if (this.serialPort != null)
            {
                this.serialPort.Close();
            }
            if (this.modbusMaster != null)
            {
                modbusMaster.Dispose();
            }
            // The port and master references are kept after closing, and a later Connect creates
            // new ones.
            Connected = false;
        }
        /// <summary>
        /// 函数释放内存的执行
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// 函数内存
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // This flag makes repeated Dispose calls run Close only once. The disposing argument
            // is not consulted.
            if (!_disposed)
            {
                Close();
                _disposed = true;
            }
        }
    }
}
