/*
 * The class keeps a TCP link to the device, brings it into a known state and parses the framed
 * replies it sends back. Open checks that the network is up or the address is loopback, connects,
 * restores each redirected tag's last status and starts status checking. Initial sends nothing
 * unless Open left _connected true. Incoming bytes are collected in a shared buffer under the
 * DrvCommunObj lock, cut into frames that start with byte 85, and each frame is handed to
 * DataProcess, which checks it against the pending Cmd. Close and the closed callback both close
 * the socket, release feedback waiters and clear _connected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using log4net;
using DriverLibrary;
using DataRWDalDrive;
using SOCON.API;
using System.Diagnostics;
using DriverManager.VelroTec;

namespace DriverManager.HXTip_Belbetor
{
    public partial class BelbetorTips : TipsBase
    {
        #region 继承自输入卡通讯协议
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int Initial()
        {
            int result = 0;
            try
            {
                // Returns -1 without writing anything when Open did not leave the link connected.
                if (!this._connected)
                {
                    result = -1;
                }
                else
                {
                    // Only the watchdog and heartbeat flag fields change here; the main comm
                    // number is then written to the link as text.
                    this.SetWatchDog(false);
                    this.SetHeartBeat(false);
                    this.RawWrite(this._mainCommNumber.ToString());
                    result = 0;
                }
            }
            catch (Exception ex)
            {
                // Any exception from these steps is logged and becomes -1, so callers get the same
                // failure code.
                LogHelper.Error("Initial" + "操作失败.", ex);
                result = -1;
            }
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int Open()
        {
            // _disconnectedLock stops two Open calls from connecting and restoring tag states at
            // the same time.
            lock (this._disconnectedLock)
            {
                int result = -1;
                int flags = 0;
                bool online = NativeMethods.InternetGetConnectedState(out flags, 0);
                // IPAddress.Parse throws on a malformed IP, and nothing here catches it.
                online |= IPAddress.IsLoopback(IPAddress.Parse(this.IP));
                if (online)
                {
                    // When offline, no connect is tried and result stays -1.
                    result = (this.drvTcpHelper.Connect() ? 0 : -1);
                }
                // Both a successful Connect and a live Connected flag are needed, so Initial still
                // refuses if the socket drops right after connecting.
                this._connected = (result == 0 && this.drvTcpHelper.Connected);
                if (result == 0)
                {
                    this.TipsCollect.ToList<HXTip>().ForEach(delegate (HXTip tip)
                    {
                        bool toLast = false;
                        tip.TagRedirect.ForEach(delegate (HXTag tag)
                        {
                            if (result == 0)
                            {
                                // A negative return skips only this tag, because return leaves the
                                // lambda and not the loop.
                                if (tag.GetTagLastStatus(ref toLast) < 0)
                                {
                                    return;
                                }
                                tag.SetTagStatus(toLast);
                            }
                        });
                    });
                }
                // Status checking starts whether or not the connection succeeded.
                this.StartCheckTipStatus();

                return result;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int Close()
        {
            this.SetWatchDog(false);
            this.SetHeartBeat(false);
            if (this.drvTcpHelper != null)
            {
                this.drvTcpHelper.Close();
            }
            // Releases anything waiting on a reply, since no more frames will arrive after the
            // socket closes.
            this.TerminateWaitingFeedback();
            this._connected = false;
            return 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Dispose()
        {
            this.StopCheckTipStatus();
            LogHelper.Debug(this.DeviceName + "的释放" + "成功" + "[" + this.IP);
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void Dispose(bool disposing)
        {
            // The _disposed flag makes Close run once, but StopCheckTipStatus and the debug log
            // run on every Dispose call.
            if (!this._disposed)
            {
                this.Close();
                this._disposed = true;
            }
        }
        #endregion

        private void SetWatchDog(bool on) => _watchDog = on;

        private void SetHeartBeat(bool on) => _heartBeat = on;

        #region 从机数据回调
        /// <summary>
        /// The lock on DrvCommunObj serialises receive callbacks, so the shared buffer and the
        /// current frame are never changed by two at once.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ProcessBelbetorDataEvent(object sender, SocketArgs state)
        {
            lock (this.DrvCommunObj)
            {
                try
                {
                    // New bytes are appended to the leftover bytes from earlier callbacks, so a
                    // frame split across packets is joined; 3 held bytes plus 5 received give an
                    // 8-byte buffer.
                    if (this._receiveBytes.Length != 0)
                    {
                        byte[] buffer = new byte[this._receiveBytes.Length + state.ReceivedByte.Length];
                        this._receiveBytes.CopyTo(buffer, 0);
                        state.ReceivedByte.CopyTo(buffer, this._receiveBytes.Length);
                        this._receiveBytes = new byte[buffer.Length];
                        buffer.CopyTo(this._receiveBytes, 0);
                    }
                    else
                    {
                        this._receiveBytes = new byte[state.ReceivedByte.Length];
                        state.ReceivedByte.CopyTo(this._receiveBytes, 0);
                    }
                    // Frame layout: byte 85, command, status, two-byte big-endian payload length,
                    // payload, then 2 more bytes, which makes 7 bytes of overhead.
                    int frameStart = -1;
                    int frameLength = 0;
                    for (int i = 0; i < this._receiveBytes.Length; i++)
                    {
                        if (this._receiveBytes[i] == 85)
                        {
                            // With fewer than five bytes after the marker the length cannot be
                            // read yet, so scanning stops and the bytes are kept.
                            if (i + 4 >= this._receiveBytes.Length)
                            {
                                break;
                            }
                            frameStart = i;
                            int payloadLength = this._receiveBytes[i + 3] * 256 + this._receiveBytes[i + 4];
                            // Length bytes 0x00 0x0A give a 10-byte payload and a 17-byte frame.
                            frameLength = payloadLength + 7;
                            if (this._receiveBytes.Length >= frameStart + frameLength)
                            {
                                // Skips past the whole frame so that payload bytes equal to 85 are
                                // not read as new markers. If the frame is incomplete, the scan
                                // moves on by one byte, but frameStart and frameLength keep that
                                // incomplete frame's values.
                                i += frameLength - 1;
                                this._frameBytes = new byte[frameLength];
                                Array.Copy(this._receiveBytes, frameStart, this._frameBytes, 0, frameLength);
                                if (this.DataProcess())
                                {
                                    // Signals the command queue, then loops while WaitOne(1)
                                    // succeeds, sleeping 10 ms each pass and stopping after at
                                    // most 3 seconds; the lock is held for the whole wait.
                                    this.CmdQueueResetEvent.Set();
                                    this._frameBytes = new byte[0];
                                    this._replyHoldTimer.Restart();
                                    while (this.CmdQueueResetEvent.WaitOne(1) && this._replyHoldTimer.Elapsed < TimeSpan.FromSeconds(3.0))
                                    {
                                        Thread.Sleep(10);
                                    }
                                    this._replyHoldTimer.Stop();
                                }
                                else
                                {
                                    this._frameBytes = new byte[0];
                                }
                            }
                        }
                    }
                    // Drops everything up to the end of the last frame found. A 20-byte buffer
                    // whose last frame is 17 bytes from index 0 keeps 3 bytes. If the last frame
                    // found was incomplete, its end lies past the buffer and everything is kept.
                    if (frameStart >= 0 && this._receiveBytes.Length > frameStart + frameLength - 1)
                    {
                        byte[] rest = new byte[this._receiveBytes.Length - (frameStart + frameLength)];
                        Array.Copy(this._receiveBytes, frameStart + frameLength, rest, 0, this._receiveBytes.Length - (frameStart + frameLength));
                        this._receiveBytes = new byte[this._receiveBytes.Length - (frameStart + frameLength)];
                        rest.CopyTo(this._receiveBytes, 0);
                    }
                    else if (frameStart < 0 && Array.IndexOf(this._receiveBytes, (byte)85) < 0)
                    {
                        this._receiveBytes = new byte[0];
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Error(this.DeviceName + "的ProcessBelbetorUDPDataEvent" + "操作失败.", ex);
                }
            }
        }
        #endregion

        #region 关闭回调
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnCommunicationClosed(object sender, SocketArgs state)
        {
            LogHelper.Debug(this.DeviceName + "连接失败[" + Encoding.ASCII.GetString(state.ReceivedByte));
            // Does the same teardown as Close but leaves the watchdog and heartbeat flags
            // unchanged.
            this.drvTcpHelper.Close();
            this.TerminateWaitingFeedback();
            this._connected = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private string GetHexString(byte[] buff)
        {
            StringBuilder stringBuilder = new StringBuilder();
            for (int i = 0; i < buff.Length; i++)
            {
                // The "X" format does not pad, so bytes 0x05 and 0xAB give "5 AB"; an empty array
                // gives an empty string.
                stringBuilder.Append(buff[i].ToString("X"));
                if (i < buff.Length - 1)
                {
                    stringBuilder.Append(' ');
                }
            }
            return stringBuilder.ToString();
        }
        #endregion

        #region Receive事件中数据解析
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool DataProcess()
        {
            try
            {
                bool accepted = false;
                // Frames shorter than the 7-byte overhead are rejected, and the flag and text from
                // the last frame are cleared.
                if (this._frameBytes.Length < 7)
                {
                    this.IsGetData = false;
                    this._responseText = string.Empty;
                    return accepted;
                }
                this.IsGetData = false;
                // Byte 1 is the command code. A frame counts only when it matches the pending Cmd,
                // except for code 119, which is always accepted after a 300 ms sleep while the
                // receive lock is held. Any code not listed leaves accepted false.
                switch (this._frameBytes[1])
                {
                case 63:
                    accepted = (this._frameBytes[1] == this.Cmd);
                    if (accepted)
                    {
                        // For this code the data flag is set only when the status byte is 4; for
                        // the next group it must be 1.
                        this.IsGetData = (this._frameBytes[2] == 4);
                    }
                    break;
                case 67:
                case 69:
                case 99:
                case 101:
                    accepted = (this._frameBytes[1] == this.Cmd);
                    if (accepted)
                    {
                        this.IsGetData = (this._frameBytes[2] == 1);
                    }
                    break;
                case 81:
                case 113:
                    accepted = (this._frameBytes[1] == this.Cmd);
                    this.IsGetData = true;
                    break;
                case 119:
                    accepted = true;
                    Thread.Sleep(300);
                    break;
                }
                string statusName;
                // The status byte is only looked up to name it in the log; an unknown byte falls
                // back to the default text.
                if (!this._cRCAlgorithm.TryGetValue(this._frameBytes[2], out statusName))
                {
                    statusName = "未知";
                }
                int payloadLength = this._frameBytes[3] * 256 + this._frameBytes[4];
                this._responseText = Encoding.ASCII.GetString(this._frameBytes, 5, payloadLength);
                LogHelper.Info(this.DeviceName + "的" + "处理数据" + "事件：" + "时间事件[" + this.GetHexString(this._frameBytes) + "，" + this._frameBytes[2] + statusName + "，" + this._responseText + "，" + (accepted ? "" : "上位机下发命令执行错误") + "]");
                return accepted;
            }
            catch (Exception ex)
            {
                // Exceptions make the frame count as not accepted, so the caller only clears the
                // frame and does not signal the queue.
                LogHelper.Error(this.DeviceName + "的DataProcess" + "操作失败.", ex);
                return false;
            }
        }
        #endregion
    }
}
