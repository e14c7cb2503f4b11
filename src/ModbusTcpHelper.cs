/*
 * Holds one Modbus TCP link to a device at a given address and port, and wraps it in a Modbus
 * master for callers to use. Connect runs a network check and a host check first, then opens the
 * TcpClient, polls it and builds the master with 3000 ms timeouts. The cached _connected flag is
 * shared by Connect, Close and the Connected getter, and the getter re-polls the socket each time
 * it is read. Close and the dispose path both drop the socket and the master.
 */
using DriverManager.VelroTec;
using Modbus.Device;
using System;
using System.Net.Sockets;

namespace DriverManager
{
    /// <summary>
    /// Modbus协议PLC的Tcp连接
    /// </summary>
    public class ModbusTcpHelper : IModbus, IDisposable
    {
        /// <summary>
        /// PLC IP地址
        /// </summary>
        string _ip;
        public string IP
        {
            get => _ip;
            set => _ip = value;
        }

        /// <summary>
        /// PLC IP端口
        /// </summary>
        public int Port
        {
            get => _port;
        }

        /// <summary>
        /// Modbus PLC设置的站号
        /// </summary>
        byte _slaveId;
        public byte SlaveId
        {
            get { return _slaveId; }
            set { _slaveId = value; }
        }
        /// <summary>
        /// 连接状态
        /// </summary>
        bool _connected;
        public bool Connected
        {
            // Reading this property re-polls the socket and overwrites the cached flag, so a later
            // Connect call sees a dropped link and reconnects.
            get { _connected = GetConnected(_tcpClient); return _connected; }
            set { _connected = value; }
        }
        /// <summary>
        /// Serializes GetConnected so socket polls from several threads do not overlap.
        /// </summary>
        private readonly object _objSync;
        /// <summary>
        /// 释放资源
        /// </summary>
        private bool _disposed;
        private int _port;
        private TcpClient _tcpClient;

        /// <summary>
        /// Modbus的Tcp连接类
        /// </summary>
        /// <param name="ip">IP地址</param>
        /// <param name="port">端口号</param>
        public ModbusTcpHelper(string ip, int port = 502)
        {
            // The port defaults to 502, and the station number starts at 1 until the SlaveId
            // setter changes it.
            _objSync = new object();//通过加锁，获取连接状态
            _disposed = false;
            _ip = ip;
            _port = port;
            _slaveId = 1;
            _connected = false;
        }

        public IModbusMaster modbusMaster { get; set; }

        /// <summary>
        /// 连接PLC
        /// </summary>
        /// <returns></returns>
        public bool Connect()
        {
            bool isConnected = false;
            try
            {
                // This uses only the cached flag and does not re-poll, so a stale true returns at
                // once without checking the socket.
                var bConnected = _connected;
                //已经连接 则直接返回
                if (bConnected)
                {
                    return true;
                }

                //查看网络连接
                int mescode;
                // If either NativeMethods check fails, the method returns false before any socket
                // is created.
                var netConnected = NativeMethods.InternetGetConnectedState(out mescode, 0);
                if (!netConnected)
                {
                    return false;
                }

                bool bConnect = NativeMethods.CheckNetStatus(IP);
                if (!bConnect)
                {
                    return false;
                }

                // This TcpClient constructor connects synchronously, and a refused or unreachable
                // host throws into the catch below.
                _tcpClient = new TcpClient(_ip, _port);
                _connected = GetConnected(_tcpClient);
                modbusMaster = ModbusIpMaster.CreateIp(_tcpClient);

                // Both values are milliseconds, so each Modbus read or write may wait up to 3
                // seconds.
                modbusMaster.Transport.WriteTimeout = 3000;
                modbusMaster.Transport.ReadTimeout = 3000;
                if (_connected)
                {
                    LogHelper.Info("连接IO设备成功, IP: " + _ip);
                }
                else
                {
                    //连接错误
                    _tcpClient.Close();
                    // The master built above is still assigned even on this path.
                    LogHelper.Error("连接IO设备失败, IP: " + _ip);
                }
                isConnected = _connected;
            }
            catch (Exception ex)
            {
                // Any failure clears the flag so that the next Connect call tries again.
                _connected = false;
                LogHelper.Error("通过IP: " + _ip + "连接 IO设备错误", ex);
                isConnected = _connected;
            }
            return isConnected;
        }
        /// <summary>
        /// 连接通信的状态
        /// </summary>
        /// <param name="tcpClient"></param>
        /// <returns></returns>
        public bool GetConnected(TcpClient tcpClient)
        {
            lock (_objSync)
            {
                try
                {
                    if (tcpClient == null)
                        return false;
                    // Poll waits 1000 microseconds and reports readable when data is pending or
                    // the peer has closed, so readable with zero bytes available means a closed
                    // peer. For example, a peer FIN gives Poll true and Available 0, so the result
                    // is false.
                    return !(tcpClient.Client.Poll(1000, SelectMode.SelectRead) && (tcpClient.Client.Available == 0)) && tcpClient.Client.Connected;
                }
                catch (Exception)
                {
                    // A socket that is already closed or disposed lands here and counts as not
                    // connected.
                    return false;
                }
            }
        }

        /// <summary>
        /// 关闭连接
        /// </summary>
        public void Close()
        {
            // The flag is cleared first, so Connect will open a new client on its next call.
            _connected = false;
            if (_tcpClient != null)
            {
                _tcpClient.Close();
            }
            if (modbusMaster != null)
            {
                modbusMaster.Dispose();
            }
        }

        /// <summary>
        /// 释放
        /// </summary>
        public void Dispose()
        {
            //释放资源
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // This guard makes repeated Dispose calls, or a finalizer run after Dispose, do
            // nothing.
            if (_disposed)
            {
                return;
            }
            // Close runs whatever the value of disposing is.
            Close();
            _disposed = true;
        }

        /// <summary>
        /// 释放
        /// </summary>
        ~ModbusTcpHelper()
        {
            // This is reached only when Dispose was never called, since Dispose suppresses
            // finalization.
            Dispose(false);
        }
    }
}
