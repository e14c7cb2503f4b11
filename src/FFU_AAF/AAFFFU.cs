/*
 * Drives a fan filter unit over TCP with a small request/reply byte protocol, and exposes its
 * speed as a percentage through the FFUBase overrides. The constructor reads ID, IP and maximum
 * speed from a per-installation XML file before the TCP client is built, so the configured IP is
 * the one that gets connected. Each request goes through SendAndWait, which holds one lock, sends
 * a frame and blocks on an AutoResetEvent. socket_OnDataReceived assembles a matching reply, lets
 * analyseMessage copy out its payload, then signals the event. A background loop started by Open
 * checks the link every 500 ms and reopens it, or closes it during an emergency stop of type 1.
 * Close, disconnects and Dispose release any blocked sender through TerminateWaitingFeedback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DriverLibrary;
using System.Xml;
using System.Threading;
using System.IO;
using DriverManager.VelroTec;
using System.Diagnostics;

namespace DriverManager.FFU_AAF
{
    public class AAFFFU : FFUBase
    {
        public int ID { get; set; } = 0;
        public string IP { get; set; } = "127.0.0.1";
        public int Port { get; set; } = 8802;

        /// <summary>
        /// Static, so every instance shares it, and each constructor rewrites it from the current
        /// software information.
        /// </summary>
        public static string tipFile;
        private Thread _checkWorkThread;
        private XmlNode _childNodeFFU = null;
        /// <summary>
        /// Milliseconds SendAndWait waits for a reply; reads use it as well as writes.
        /// </summary>
        private int _setSpeedTimeout = 3000;
        private object _sendLocker = new object();
        /// <summary>
        /// Copy of the last frame sent. The receive handler accepts a reply only when its first
        /// byte's low two bits and its next two bytes match this frame.
        /// </summary>
        private byte[] _sendBytes = new byte[0];
        /// <summary>
        /// Bytes received but not yet consumed. Frames can arrive split across receives, so new
        /// data is appended here and only parsed frames are trimmed off.
        /// </summary>
        private byte[] _receiveData = new byte[0];
        private byte[] _dataBytes = new byte[0];
        private string _ack = string.Empty;
        private bool _isReceived = false;
        /// <summary>
        /// Payload of the last accepted reply, meaning the bytes after the three header bytes;
        /// _isReceived tells SendAndWait whether a reply was accepted.
        /// </summary>
        private byte[] _replyData = new byte[0];
        /// <summary>
        /// Signaled once per accepted reply, and also by TerminateWaitingFeedback and
        /// StopCheckStatus, to wake a blocked SendAndWait.
        /// </summary>
        private AutoResetEvent _resetEvent = new AutoResetEvent(false);
        private TcpClientHelper _client;
        private float _zero_speed_min = 16f;
        private float _zero_speed_max = 22f;
        private Stopwatch _stopWatch = new Stopwatch();
        private bool disposed = false;
        private float _StableDeadBand = 0f;
        private float _StableTime = 0f;
        private object _opLocker = new object();
        private object _receiveLocker = new object();
        private object _threadLocker = new object();
        private bool isThreadRunning = false;

        private AAFFFU()
        {
        }

        public AAFFFU(string deviceName)
        {
            this.DeviceName = deviceName;
            DataRWDalDrive.Model.SoftwareInformation info = DBAccessor.GetAvailableSoftwareInformation();
            tipFile = AppDomain.CurrentDomain.BaseDirectory + @"\FFUConfig\FFUParam_AAF_" + info.software_device_number + (string.IsNullOrEmpty(info.serial_number) ? string.Empty : "_" + info.serial_number) + ".xml";
            // The config must be read before the client is created below, because TcpClientHelper
            // receives IP and Port at construction; Port is not read from the file and stays 8802.
            _childNodeFFU = LoadConfig(deviceName);
            ReadConfig();

            _client = new TcpClientHelper(IP, Port);
            _client.OnDisconnected += new TcpClientHelper.DisconnectedHandler(socket_OnDisconnected);
            _client.OnDataReceived += new TcpClientHelper.DataReceivedHandler(socket_OnDataReceived);
        }

        /// <summary>
        /// 加载配置文件- IP & ID
        /// </summary>
        /// <returns></returns>
        private XmlNode LoadConfig(string deviceName)
        {
            if (System.IO.File.Exists(tipFile))
            {
                string text = GetReaderText(tipFile);
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(text);
                // Returns null when the file is missing or has no Device element with this
                // DeviceName; the caller then keeps the property defaults.
                XmlNode xmlNode = xmlDocument.SelectSingleNode("AAFFFUConfig/Device[@DeviceName='" + deviceName + "']");
                if (xmlNode != null)
                {
                    XmlNode xmlNode2 = xmlNode.SelectSingleNode("Parameter");
                    return xmlNode2;
                }
            }
            return null;
        }

        private string GetReaderText(string vPath)
        {
            // FileShare.ReadWrite lets the file be read while another process holds it open for
            // writing.
            using (FileStream fs = new FileStream(vPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (StreamReader reader = new StreamReader(fs, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// 获取参数
        /// </summary>
        /// <param name="node"></param>
        /// <param name="name"></param>
        /// <param name="default"></param>
        /// <returns></returns>
        private string GetParameter(XmlNode node, string name, string @default)
        {
            string result;
            // Yields the trimmed attribute value, or the default when the node or the attribute is
            // absent.
            if (node == null || node.Attributes[name] == null)
                result = @default;
            else
                result = node.Attributes[name].Value.Trim();
            return result;
        }

        private void ReadConfig()
        {
            // ID, IP and SpeedMaxValue are child elements of the Parameter node. A missing element
            // leaves the current value, while text that does not parse throws out of the
            // constructor.
            if (_childNodeFFU == null)
                return;
            XmlNode idNode = _childNodeFFU.SelectSingleNode("ID");
            if (idNode != null)
                ID = int.Parse(idNode.InnerXml.Trim());

            XmlNode ipNode = _childNodeFFU.SelectSingleNode("IP");
            if (ipNode != null)
                IP = ipNode.InnerXml.Trim();

            XmlNode speedMaxNode = _childNodeFFU.SelectSingleNode("SpeedMaxValue");
            if (speedMaxNode != null)
                SpeedMax = float.Parse(speedMaxNode.InnerXml.Trim());
        }

        public override int Initial()
        {
            try
            {
                // Only replaces DeviceName with a fixed label and reports 0; the connection itself
                // is made in Open.
                this.DeviceName = "通讯FanfilterUnit";
                return 0;
            }
            catch (Exception e)
            {
                LogHelper.Error("通讯FanfilterUnit-AAF 初始化错误：", e);
                return -1;
            }
        }

        public override int Open()
        {
            lock (_opLocker)
            {
                int result = -1;
                int flag = 0;
                int reserved = 0;
                // Connect is tried only if the machine reports a network connection and the device
                // IP passes CheckNetStatus; otherwise the result stays -1.
                bool ret = NativeMethods.InternetGetConnectedState(out flag, reserved);
                ret &= NativeMethods.CheckNetStatus(IP);
                if (ret)
                {
                    result = (_client.Connect() ? 0 : -1);
                }
                this._connected = (result == 0);
                // Called even when connecting failed, so the monitor loop keeps retrying every 500
                // ms; StartCheckStatus starts the thread only once.
                this.StartCheckStatus();
                return result;
            }
        }

        public override int Close()
        {
            // Close does not stop the monitor thread, so unless an emergency stop is active the
            // loop reconnects on its next pass.
            base.IsRunning = false;
            base.IsStop = false;
            if (_client != null)
            {
                _client.Close();
            }
            // Takes about 500 ms, because TerminateWaitingFeedback signals the event ten times
            // with 50 ms pauses.
            TerminateWaitingFeedback(); // 取消线程等待
            _connected = false;
            return 0;
        }

        #region Dispose
        /// <summary>
        /// 实现IDisposable中的Dispose方法
        /// </summary>
        public override void Dispose()
        {
            // The monitor thread is stopped first; otherwise it could reopen the connection right
            // after Close runs in Dispose(bool).
            StopCheckStatus();
            LogHelper.Info(DeviceName + " Disposes " + IP);
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        //注意，不是重写dispose方法
        //释放资源，受保护的虚方法，这样子类可以重写该方法释放资源
        protected virtual void Dispose(bool disposing)
        {
            //如果清理过，直接返回
            if (!this.disposed)
            {
                Close();

                //让类型知道自己已经被释放
                disposed = true;
            }
        }
        #endregion

        private void socket_OnDataReceived(object sender, SocketArgs e)
        {
            object obj = _receiveLocker;
            bool lockTaken = false;
            try
            {
                System.Threading.Monitor.Enter(obj, ref lockTaken);
                try
                {
                    // Appends the new bytes after any leftover from earlier receives, so a frame
                    // split over two packets is joined before parsing.
                    if (_receiveData.Length != 0)
                    {
                        byte[] temp_data = new byte[_receiveData.Length + e.ReceivedByte.Length];
                        _receiveData.CopyTo(temp_data, 0);
                        e.ReceivedByte.CopyTo(temp_data, _receiveData.Length);
                        _receiveData = new byte[temp_data.Length];
                        temp_data.CopyTo(_receiveData, 0);
                    }
                    else
                    {
                        _receiveData = new byte[e.ReceivedByte.Length];
                        e.ReceivedByte.CopyTo(_receiveData, 0);
                    }

                    int head = -1;
                    int dataLen = 0;
                    int count = 0;

                    while (count < _receiveData.Length)
                    {
                        // A frame candidate is any byte whose low two bits equal those of the sent
                        // header byte. For a read sent as 0x15 (low bits 01), a reply header of
                        // 0x35 qualifies.
                        bool flag = ((_receiveData[count] & 0x03) == (_sendBytes[0] & 0x03));

                        if (flag)
                        {
                            head = count;
                            // The top three bits give the payload length; adding 4 covers the
                            // header, two echoed bytes and the checksum. For a header of 0x35 the
                            // top bits are 001, so dataLen is 1 + 4 = 5.
                            dataLen = (int)(_receiveData[count] >> 5 & 0x07) + 4; //ID(3)+Length(5)

                            // The frame is accepted only when it is complete in the buffer and its
                            // bytes 1 and 2 equal those sent. The length test comes first, and
                            // dataLen is at least 4, so count+1 and count+2 stay in range.
                            if (_receiveData.Length >= head + dataLen && _receiveData[count + 1] == _sendBytes[1] && _receiveData[count + 2] == _sendBytes[2])
                            {
                                // Together with count++ below, this moves the scan to the byte
                                // just after the frame.
                                count += dataLen - 1;
                                _dataBytes = new byte[dataLen];
                                Array.Copy(_receiveData, head, _dataBytes, 0, dataLen);
                                analyseMessage();
                                // This releases the thread blocked in SendAndWait. It runs after
                                // analyseMessage, so _isReceived and _replyData are already filled
                                // when that thread wakes.
                                _resetEvent.Set();
                                _dataBytes = new byte[0];
                                // Pauses 10 ms per accepted frame while still holding
                                // _receiveLocker.
                                Thread.Sleep(10);
                            }
                        }

                        count++;
                    }

                    // The buffer up to the end of the last matched frame is dropped. The bytes that
                    // follow it become the start of the buffer for the next receive.
                    if (head >= 0 && _receiveData.Length > head + dataLen - 1)
                    {
                        byte[] tempData = new byte[_receiveData.Length - (head + dataLen)];
                        Array.Copy(_receiveData, head + dataLen, tempData, 0, _receiveData.Length - (head + dataLen));
                        _receiveData = new byte[_receiveData.Length - (head + dataLen)];
                        tempData.CopyTo(_receiveData, 0);
                    }
                }
                catch (Exception x)
                {
                    LogHelper.Error(this.DeviceName + "错误", x);
                }
            }
            finally
            {
                if (lockTaken)
                {
                    System.Threading.Monitor.Exit(obj);
                }
            }
        }

        private void socket_OnDisconnected(object sender, SocketArgs e)
        {
            LogHelper.Info(DeviceName + " 连接断开: " + Encoding.ASCII.GetString(e.ReceivedByte));
            if (!NativeMethods.CheckNetStatus(IP))
            {
                LogHelper.Info(DeviceName + " 网络不通: " + IP + " 无法连接");
            }
            // Wakes a blocked SendAndWait; _isReceived is cleared there, so that call returns
            // false, and the monitor loop reconnects later.
            TerminateWaitingFeedback();
            this._connected = false;
        }

        private string ByteToBinaryStr(byte[] h)
        {
            // Formats the bytes as uppercase two-digit hex separated by spaces, so {0x15, 0x21}
            // gives "15 21".
            StringBuilder s = new StringBuilder();
            for (int i = 0; i < h.Length; i++)
            {
                s.Append(h[i].ToString("X2"));
                if (i < h.Length - 1)
                {
                    s.Append(' ');
                }
            }
            return s.ToString();
        }

        /// <summary>
        /// 根據返回的數據設置相應的參數
        /// </summary>
        private void analyseMessage()
        {
            try
            {
                if (_dataBytes.Length >= 4)
                {
                    _isReceived = true;
                    // The payload length comes from the top three bits of the header, and the
                    // payload starts at index 3. A reply of 0x35 0x21 0x01 0xC8 plus a checksum
                    // gives length 1 and _replyData {0xC8}.
                    int length = (_dataBytes[0] >> 5 & 0x07);
                    _replyData = new byte[length];
                    if (length > 0)
                    {
                        // _replyData holds the reply payload, not the request. GetFFUSpeed reads
                        // the speed from its first byte.
                        System.Array.Copy(_dataBytes, 3, _replyData, 0, length);
                    }
                    LogHelper.Debug(DeviceName + " 发送: " + ByteToBinaryStr(_dataBytes) + " 接收: " + ByteToBinaryStr(_replyData));
                }
                else
                {
                    _isReceived = false;
                    _replyData = new byte[0];
                }
            }
            catch (Exception ex) { LogHelper.Error(DeviceName + "-solveRecvceDatasovle  错误", ex); }
        }

        public void TerminateWaitingFeedback()
        {
            // Clears every buffer and _isReceived, so a woken SendAndWait reports failure instead
            // of returning a stale reply.
            _receiveData = new byte[0];
            _dataBytes = new byte[0];
            _isReceived = false;
            _replyData = new byte[0];
            // Signals ten times, 50 ms apart, for about 500 ms in all. A signal that finds no
            // waiter stays set; SendAndWait resets the event before each send, which clears such a
            // leftover.
            for (int sTime = 0; sTime < 10; sTime++)
            {
                _resetEvent.Set();
                Thread.Sleep(50);
            }
            LogHelper.Info(DeviceName + " 释放线程等待");
        }

        public override int GetFFUSpeed(int id, out int speedRate)
        {
            speedRate = 0;
            // Read request made of 0x15, 0x21, 0x01 and a checksum; GetCheckSum makes that last
            // byte 0xCA.
            byte[] temp = new byte[4];
            temp[0] = 0x15;
            temp[1] = 0x21;
            temp[2] = 0x01;
            temp[3] = GetCheckSum(temp, 0, temp.Length - 1);
            bool bRelt = SendAndWait(temp);

            if (bRelt && _isReceived && _replyData.Length != 0)
            {
                // The raw value of 0..250 is scaled to a percentage, so 200 (0xC8) gives 80.
                speedRate = (int)Math.Round((_replyData[0] / 250f) * 100f);
            }

            // 0 means a reply was accepted; if that reply carried no payload, speedRate stays 0.
            return bRelt ? 0 : -1;
        }

        public override int SetFFUSpeed(int id, int speedRate)
        {
            byte[] sendData = new byte[5];
            sendData[0] = 0x35;
            sendData[1] = 0x41;
            sendData[2] = 0x01; //Length
            // The percentage is scaled to 0..250 and the cast truncates: 80 gives 200, while 33
            // gives 82.5 and so 82.
            sendData[3] = (byte)((speedRate / 100f) * 250);
            sendData[4] = GetCheckSum(sendData, 0, sendData.Length - 1);
            bool bRelt = SendAndWait(sendData);

            return bRelt ? 0 : -1;
        }

        public byte GetCheckSum(byte[] buffer, int startIndex, int length)
        {
            // XOR of buffer[startIndex] through buffer[startIndex+length-1], starting from 0xFF.
            // Callers pass a length one short of the array so the checksum slot is left out, and a
            // null or empty buffer gives 0. Example: 0xFF ^ 0x15 ^ 0x21 ^ 0x01 = 0xCA.
            byte result = 0;
            if (buffer != null && buffer.Length != 0)
            {
                result = 0xFF;
                int num = startIndex;
                while (num < startIndex + length)
                {
                    result ^= buffer[num];
                    num++;
                }
            }
            return result;
        }

        private bool SendAndWait(byte[] frame)
        {
            object obj = this._sendLocker;
            bool lockTaken = false;
            try
            {
                // The lock keeps one request in flight at a time, which the receive handler relies
                // on because it matches replies only against the single frame in _sendBytes.
                System.Threading.Monitor.Enter(obj, ref lockTaken);
                bool result;
                if (!this._connected)
                {
                    // One reconnect attempt is made; if it fails, the frame is not sent.
                    Open();
                }
                if (!this._connected)
                {
                    LogHelper.Info(DeviceName + " 不发送: ");
                    result = false;
                }
                else
                {
                    // Leftover bytes and any pending signal are cleared so a stale reply or
                    // wake-up cannot answer this request; the 100 ms pause comes after that.
                    this._receiveData = new byte[0];
                    this._dataBytes = new byte[0];
                    this._resetEvent.Reset();
                    Thread.Sleep(100);
                    if (this._client.Send(frame))
                    {
                        this._sendBytes = new byte[frame.Length];
                        frame.CopyTo(this._sendBytes, 0);
                        LogHelper.Debug(DeviceName + " 发送: " + ByteToBinaryStr(frame));
                        // The result is _isReceived, which is true only when analyseMessage
                        // accepted a reply; a wake-up from TerminateWaitingFeedback leaves it
                        // false.
                        if (this._resetEvent.WaitOne(this._setSpeedTimeout))
                        {
                            LogHelper.Debug(DeviceName + " 收到: " + (this._isReceived ? "发送成功" : "发送失败"));
                            result = this._isReceived;
                        }
                        else
                        {
                            LogHelper.Debug(DeviceName + " 等待接收超时！" + ByteToBinaryStr(frame));
                            result = false;
                        }
                    }
                    else
                    {
                        LogHelper.Debug(DeviceName + " 发送失败: " + ByteToBinaryStr(frame));
                        result = false;
                    }
                }
                return result;
            }
            finally
            {
                if (lockTaken)
                {
                    System.Threading.Monitor.Exit(obj);
                }
            }
        }

        public void StartCheckStatus()
        {
            object obj = _threadLocker;
            bool isLock = false;
            try
            {
                System.Threading.Monitor.Enter(obj, ref isLock);
                // The flag stops a second call from starting another thread while one is running.
                if (!isThreadRunning)
                {
                    isThreadRunning = true;
                    _checkWorkThread = new Thread(new ThreadStart(CheckStatusLoop));
                    _checkWorkThread.IsBackground = true;
                    _checkWorkThread.Start();
                }
            }
            finally
            {
                if (isLock)
                {
                    System.Threading.Monitor.Exit(obj);
                }
            }
        }

        public void StopCheckStatus()
        {
            int count = 0;
            // Clearing the flag ends CheckStatusLoop at its next check.
            isThreadRunning = false;
            if (_checkWorkThread == null)
            {
                return;
            }

            // Polls every 10 ms, and after more than ten polls (about 110 ms) calls Abort on each
            // further pass until the thread ends. The loop sleeps 500 ms per pass, so it may still
            // be asleep by then.
            while (_checkWorkThread.IsAlive)
            {
                _resetEvent.Set();
                System.Threading.Thread.Sleep(10);
                count++;
                if (count > 10)
                {
                    _checkWorkThread.Abort();
                }
            }
        }

        private void CheckStatusLoop()
        {
            Stopwatch stopWatch = new Stopwatch();
            while (isThreadRunning)
            {
                // _connected is refreshed from the client's own state on each pass, so it follows
                // the socket even without a disconnect event.
                _connected = (_client != null && _client.Connected);

                // During an emergency stop of type 1 the link is closed and left closed; otherwise
                // a lost link is reopened every 500 ms.
                if (global::DriverLibrary.DeviceBase.IsEMGStop && global::DriverLibrary.DeviceBase.EMGStopType == 1)
                {
                    if (this.Connected)
                    {
                        Close();
                    }
                }
                else
                {
                    if (!this._connected)
                    {
                        Open();
                    }

                    if (!stopWatch.IsRunning || stopWatch.Elapsed > TimeSpan.FromSeconds(60))
                    {
                        stopWatch.Restart();
                    }
                }
                Thread.Sleep(500);
            }
        }
    }
}
