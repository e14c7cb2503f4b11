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
            // Returns -1 without sending anything while not connected. The initial setting is only
            // sent on a live link.
            int num = 0;
            try
            {
                bool enable = !this._connected;
                if (enable)
                {
                    num = -1;
                }
                else
                {
                    this.SetWatchDog(false);
                    this.SetHeartBeat(false);
                    this.RawWrite(this._mainCommNumber.ToString());
                    num = 0;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("Initial" + "操作失败.", ex);
                num = -1;
            }
            return num;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int Open()
        {
            // Open is serialised so that two callers cannot open the link at the same time.
            lock (this._disconnectedLock)
            {
                int result = -1;
                int num2 = 0;
                bool flag2 = NativeMethods.InternetGetConnectedState(out num2, 0);
                flag2 |= IPAddress.IsLoopback(IPAddress.Parse(this.IP));
                if (flag2)
                {
                    result = (this.drvTcpHelper.Connect() ? 0 : -1);
                }
                // Connected only when Open returned success and the link reports itself connected.
                this._connected = (result == 0 && this.drvTcpHelper.Connected);
                if (result == 0)
                {
                    this.TipsCollect.ToList<HXTip>().ForEach(delegate (HXTip tip)
                    {
                        bool toLast = false;
                        tip.TagRedirect.ForEach(delegate (HXTag tag)
                        {
                            if (result < 0)
                            {
                                if (tag.GetTagLastStatus(ref toLast) < 0)
                                {
                                    return;
                                }
                                tag.SetTagStatus(toLast);
                            }
                        });
                    });
                }
                // Status checking starts whether or not the open succeeded.
                this.StartCheckTipStatus();

                return result;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int Close()
        {
            this.SetWatchDog(false);
            this.SetHeartBeat(false);
            bool flag = this.drvTcpHelper != null;
            if (flag)
            {
                this.drvTcpHelper.Close();
            }
            // Any caller blocked waiting for feedback is released, so it does not wait on a closed
            // link.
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
            // The flag makes repeated Dispose calls close the link only once.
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
                    // Incoming chunks are appended to the bytes left over from earlier calls,
                    // because one frame may span several receives.
                    if (this._receiveBytes.Length != 0)
                    {
                        byte[] array = new byte[this._receiveBytes.Length + state.ReceivedByte.Length];
                        this._receiveBytes.CopyTo(array, 0);
                        state.ReceivedByte.CopyTo(array, this._receiveBytes.Length);
                        this._receiveBytes = new byte[array.Length];
                        array.CopyTo(this._receiveBytes, 0);
                    }
                    else
                    {
                        this._receiveBytes = new byte[state.ReceivedByte.Length];
                        state.ReceivedByte.CopyTo(this._receiveBytes, 0);
                    }
                    int num = -1;
                    int num2 = 0;
                    for (int i = 0; i < this._receiveBytes.Length; i++)
                    {
                        if (this._receiveBytes[i] == 85)
                        {
                            // A frame start is only usable once both length bytes have arrived.
                            // Otherwise scanning stops, and the partial frame stays buffered for
                            // the next receive.
                            if (i + 4 >= this._receiveBytes.Length)
                            {
                                break;
                            }
                            num = i;
                            // Bytes 3 and 4 hold a big-endian payload length, and the whole frame
                            // is that length plus 7. For example, 0x00 0x05 gives 5 + 7 = 12 bytes
                            // starting at the 0x55.
                            int num3 = (int)this._receiveBytes[i + 3] * 256 + (int)this._receiveBytes[i + 4];
                            num2 = num3 + 7;
                            // A frame that is not yet complete is not cut out. Scanning continues,
                            // so a later 0x55 byte inside its payload can still be taken as a
                            // frame start.
                            if (this._receiveBytes.Length >= num + num2)
                            {
                                // This skips past the copied frame. The loop's own increment then
                                // lands on the first byte after it.
                                i += num2 - 1;
                                this._frameBytes = new byte[num2];
                                Array.Copy(this._receiveBytes, num, this._frameBytes, 0, num2);
                                if (this.DataProcess())
                                {
                                    this.CmdQueueResetEvent.Set();
                                    this._frameBytes = new byte[0];
                                    this._replyHoldTimer.Restart();
                                    // After signalling a good frame, the receive path holds for up
                                    // to 3 seconds while the event stays signalled, polling every
                                    // 10 ms. The receive lock is held throughout.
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
                    // Cut the buffer at the end of the last frame seen, so leftover bytes wait for
                    // the next chunk.
                    if (num >= 0 && this._receiveBytes.Length > num + num2 - 1)
                    {
                        byte[] array3 = new byte[this._receiveBytes.Length - (num + num2)];
                        Array.Copy(this._receiveBytes, num + num2, array3, 0, this._receiveBytes.Length - (num + num2));
                        this._receiveBytes = new byte[this._receiveBytes.Length - (num + num2)];
                        array3.CopyTo(this._receiveBytes, 0);
                    }
                    else if (num < 0 && Array.IndexOf(this._receiveBytes, (byte)85) < 0)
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
            this.drvTcpHelper.Close();
            this.TerminateWaitingFeedback();
            this._connected = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private string GetHexString(byte[] buff)
        {
            StringBuilder stringBuilder = new StringBuilder();
            for (int num = 0; num < buff.Length; num++)
            {
                // The "X" format does not zero-pad, so 0x05 prints as "5" and 0xAB as "AB".
                stringBuilder.Append(buff[num].ToString("X"));
                if (num < buff.Length - 1)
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
                bool flag = false;
                // Seven bytes is the smallest frame, with a zero-length payload. Shorter input
                // clears the result state and reports failure.
                if (this._frameBytes.Length < 7)
                {
                    this.IsGetData = false;
                    this._responseText = string.Empty;
                    return flag;
                }
                this.IsGetData = false;
                // Byte 1 is the command and byte 2 the status. A command not listed here leaves
                // the flag false, so the frame counts as failed.
                byte b = this._frameBytes[1];
                switch (b)
                {
                // For this command, success requires status 4. The other groups below require
                // status 1.
                case 63:
                    flag = (this._frameBytes[1] == this.Cmd);
                    if (flag)
                    {
                        this.IsGetData = (this._frameBytes[2] == 4);
                    }
                    break;
                case 67:
                case 69:
                case 99:
                case 101:
                    flag = (this._frameBytes[1] == this.Cmd);
                    if (flag)
                    {
                        this.IsGetData = (this._frameBytes[2] == 1);
                    }
                    break;
                // For these commands the result flag is set whatever the status byte holds.
                case 81:
                case 113:
                    flag = (this._frameBytes[1] == this.Cmd);
                    this.IsGetData = true;
                    break;
                // This command is always accepted, and the 300 ms pause delays the caller before
                // it continues.
                case 119:
                    flag = true;
                    Thread.Sleep(300);
                    break;
                }
                string text;
                // A status with no entry in the lookup is logged as unknown instead of throwing.
                if (!this._cRCAlgorithm.TryGetValue((int)this._frameBytes[2], out text))
                {
                    text = "未知";
                }
                int num = (int)this._frameBytes[3] * 256 + (int)this._frameBytes[4];
                // The text payload starts at byte 5 and uses the length taken from bytes 3 and 4.
                this._responseText = Encoding.ASCII.GetString(this._frameBytes, 5, num);
                LogHelper.Info(this.DeviceName + "的" + "处理数据" + "事件：" + "时间事件[" + this.GetHexString(this._frameBytes) + "，" + this._frameBytes[2] + text + "，" + this._responseText + "，" + (flag ? "" : "上位机下发命令执行错误") + "]");
                return flag;
            }
            catch (Exception ex)
            {
                LogHelper.Error(this.DeviceName + "的DataProcess" + "操作失败.", ex);
                return false;
            }
        }
        #endregion
    }
}
