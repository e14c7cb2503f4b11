using DriverLibrary;
using DriverManager.VelroTec;
using log4net;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace DriverManager.HXTip_CALLAVIO_SMTP2
{
    public partial class CALLAVIOTips : TipsBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnListenPortDataReceived(object sender, SocketArgs e)
        {
            lock (ACoMViILyP)
            {
                try
                {
                    #region 鸿宇达的格式 暂时硬编码
                    if (riaMBPW1ig.Length != 0)
                    {
                        // Appends the new bytes to whatever remained unframed from earlier
                        // receives.
                        byte[] buffer = new byte[riaMBPW1ig.Length + e.ReceivedByte.Length];
                        riaMBPW1ig.CopyTo(buffer, 0);
                        e.ReceivedByte.CopyTo(buffer, riaMBPW1ig.Length);
                        riaMBPW1ig = new byte[buffer.Length];
                        buffer.CopyTo(riaMBPW1ig, 0);
                    }
                    else
                    {
                        riaMBPW1ig = new byte[e.ReceivedByte.Length];
                        e.ReceivedByte.CopyTo(riaMBPW1ig, 0);
                    }
                    int frameStart = -1;
                    int frameLength = 0;
                    for (int num = 0; num < riaMBPW1ig.Length; num++)
                    {
                        if (riaMBPW1ig[num] != '/')
                        {
                            continue;
                        }
                        int num2 = num + 3;
                        for (; num2 < riaMBPW1ig.Length; num2++)
                        {
                            // A frame runs from '/' to the three-byte tail 0x03 0x0D 0x0A; the
                            // scan starts at num+3 so the shortest frame spans four bytes, e.g.
                            // '/' at 0 ends no earlier than index 3.
                            if (riaMBPW1ig[num2 - 2] != 3 || riaMBPW1ig[num2 - 1] != 13 || riaMBPW1ig[num2] != 10)
                            {
                                continue;
                            }
                            frameStart = num;
                            frameLength = num2 - num + 1;
                            QPBMNm0sN1 = new byte[frameLength];
                            Array.Copy(riaMBPW1ig, frameStart, QPBMNm0sN1, 0, frameLength);
                            if (ParseResponse())
                            {
                                xwLMkbXxrD.Set();
                                QPBMNm0sN1 = new byte[0];
                                QOjMEvAgil.Restart();
                                // After signalling the waiter, this polls for up to about 10 ms
                                // while the event is still set, giving the sending thread a chance
                                // to take the reply before the next frame is parsed.
                                while (xwLMkbXxrD.WaitOne(1) && QOjMEvAgil.Elapsed < TimeSpan.FromMilliseconds(10))
                                {
                                    Thread.Sleep(1);
                                }
                                QOjMEvAgil.Stop();
                            }
                            else
                            {
                                QPBMNm0sN1 = new byte[0];
                            }
                            break;
                        }
                        // Jumps the outer scan past the searched region, so a later '/' inside an
                        // already matched frame is not treated as a new frame start.
                        num = num2;
                    }
                    // Only the bytes after the last matched frame are kept for the next callback,
                    // so a partial frame split across two receives can still be completed.
                    if (frameStart >= 0 && riaMBPW1ig.Length > frameStart + frameLength - 1)
                    {
                        byte[] rest = new byte[riaMBPW1ig.Length - (frameStart + frameLength)];
                        Array.Copy(riaMBPW1ig, frameStart + frameLength, rest, 0, riaMBPW1ig.Length - (frameStart + frameLength));
                        riaMBPW1ig = new byte[riaMBPW1ig.Length - (frameStart + frameLength)];
                        rest.CopyTo(riaMBPW1ig, 0);
                    }
                    #endregion
                }
                catch (Exception ex)
                {
                    LogHelper.Error($"{GetType().ToString()} 收到意外数据", ex);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnListenPortStatusChanged(object sender, SocketArgs e)
        {
            #region 鸿宇达的格式 暂时硬编码
            LogHelper.Warn($"{GetType().ToString()} 连接状态变化 {Encoding.ASCII.GetString(e.ReceivedByte)}");
            if (!NativeMethods.CheckNetStatus(IP))
            {
                LogHelper.Warn($"{GetType().ToString()} ND100A驱动 IP={IP} 断开连接");
            }
            // Any pending command wait is ended because a reply can no longer arrive on this link.
            TerminateWaitingFeedback();
            _connected = false;
            #endregion
        }
        #region Open Close

        /// <summary>
        /// 打开接口
        /// </summary>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int Open()
        {
            #region 鸿宇达的格式 暂时硬编码
            lock (Bu8Milh4J3)
            {
                int err = -1;
                // 快速检测网络状态
                int flags = 0;

                // Non-short-circuit '&' means the device is pinged even when the system reports no
                // network.
                bool isConnected = NativeMethods.InternetGetConnectedState(out flags, 0) &
                                   NativeMethods.CheckNetStatus(IP);
                if (isConnected)
                {
                    // 执行连接
                    err = fgHMt2PMZ3.Connect() ? 0 : -1;
                }
                _connected = err == 0 && fgHMt2PMZ3.Connected;
                // Status checking starts even when the connect failed.
                StartCheckTipStatus();
                return err;
            }
            #endregion
        }

        /// <summary>
        /// 关闭接口
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int Close()
        {
            #region 鸿宇达的格式 暂时硬编码
            // Status checking stops before disconnecting, and waiters are released afterwards so
            // no caller stays blocked on a reply that cannot come.
            StopCheckTipStatus();
            SendConnectionEvent(this, false);
            SendConnectionStatus(this, false);

            bool isOpen = fgHMt2PMZ3 != null;
            int err = 0;

            if (isOpen)
            {
                fgHMt2PMZ3.Close();
            }
            TerminateWaitingFeedback();
            _connected = false;
            LogHelper.Warn($"{GetType().ToString()} 关闭连接 IP={IP}");

            return err;
            #endregion
        }
        #endregion

        private void SendConnectionEvent(object sender, bool connected) => LogHelper.Info($"{sender} 连接事件 {connected}");

        private void SendConnectionStatus(object sender, bool connected) => LogHelper.Info($"{sender} 连接状态 {connected}");

        #region IDisposable
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void Dispose(bool disposing)
        {
            // Close runs only once however often Dispose is called.
            if (!hRJMr5eugW)
            {
                Close();
                hRJMr5eugW = true;
            }
        }
        #endregion

        [MethodImpl(MethodImplOptions.NoInlining)]
        private string ToHexString(byte[] bytes)
        {
            StringBuilder stringBuilder = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++)
            {
                stringBuilder.Append(bytes[i].ToString("X2"));
                if (i < bytes.Length - 1)
                {
                    stringBuilder.Append(' ');
                }
            }
            return stringBuilder.ToString();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ParseResponse()
        {
            try
            {
                bool flag = false;
                // Replies shorter than 6 bytes are rejected and leave the result as failed with an
                // empty field.
                if (QPBMNm0sN1.Length >= 6)
                {
                    flag = true;
                    // Bit 0x20 of the third byte marks an error reply; the low five bits are the
                    // code, so 0x21 is error code 1 and 0x00 is success.
                    string text = ((QPBMNm0sN1[2] & 0x20) == 0x20) ? "错误码=" : "状态码=";
                    int num2 = (QPBMNm0sN1[2] & 0x1F);
                    oc1M8qG92t = (num2 == 0);
                    text += ((!hLmMjc1s76.ContainsKey(num2)) ? "响应代码异常" : hLmMjc1s76[num2]);
                    // With a length of exactly 6 there is no payload between the header and the
                    // tail, so the status byte itself is reported as the field content.
                    iOsMZVPkQk = (QPBMNm0sN1.Length > 6) ? Encoding.ASCII.GetString(QPBMNm0sN1, 3, QPBMNm0sN1.Length - 6) : QPBMNm0sN1[2].ToString();
                    LogHelper.Info($"{GetType().ToString()} 收到鸿宇达指令响应 {ToHexString(QPBMNm0sN1)}，_rxData[2] = {QPBMNm0sN1[2]}，{text} 字段内容={iOsMZVPkQk}，收到的回复匹配发送指令={(flag ? "" : " 匹配")}！");
                    return flag;
                }
                oc1M8qG92t = false;
                iOsMZVPkQk = string.Empty;
                return flag;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"{GetType().ToString()} 协议解析异常", ex);
                return false;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ACTIONResult(string sendCode)
        {
            string resonseJsonString;
            return DecodeControlCmd(sendCode, out resonseJsonString);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool DecodeControlCmd(string sendCode, out string resonseJsonString)
        {
            lock (M5yMuhppSr)
            {
                resonseJsonString = string.Empty;
                #region CALLAVIO Format 暂时硬编码协议发送接收过程

                // A set L1mMhof6uS event makes every command return false at once without touching
                // the link.
                if (L1mMhof6uS.WaitOne(1)) return false;
                if (!_connected)
                {
                    Open();
                }
                if (_connected)
                {
                    lock (ACoMViILyP)
                    {
                        // Buffers are cleared under the receive lock so leftovers from an earlier
                        // exchange cannot be parsed as this command's reply.
                        riaMBPW1ig = new byte[0];
                        QPBMNm0sN1 = new byte[0];
                    }
                    xwLMkbXxrD.Reset();
                    // Gives any late data from a previous command time to arrive and be dropped
                    // before sending.
                    Thread.Sleep(100);
                    #region 协议发送
                    {
                        // The frame is '/' + command + 'R' + CR, so "ABC" becomes 2F 41 42 43 52
                        // 0D, three bytes longer than the command.
                        byte[] sendCodeToByte = new byte[(sendCode.Length + 3)];
                        sendCodeToByte[0] = 0x2F;
                        sendCodeToByte[sendCodeToByte.Length - 2] = 0x52;
                        sendCodeToByte[sendCodeToByte.Length - 1] = 0x0D;
                        Array.Copy(Encoding.ASCII.GetBytes(sendCode), 0, sendCodeToByte, 1, sendCode.Length);
                        if (fgHMt2PMZ3.Send(sendCodeToByte))
                        {
                            // Keeps the first command byte while a reply is awaited and resets it
                            // to 0 once one arrives.
                            oVKMgW8a1w = sendCodeToByte[1];
                            LogHelper.Info($"{GetType().ToString()} [Send]:{sendCode}\t{ToHexString(sendCodeToByte)}");
                            // QXWMC7Vd4K bounds the wait; on timeout the previous reply fields are
                            // left as they were and false is returned.
                            if (xwLMkbXxrD.WaitOne(QXWMC7Vd4K))
                            {
                                oVKMgW8a1w = 0;
                                xwLMkbXxrD.Reset();
                                resonseJsonString = iOsMZVPkQk;
                                LogHelper.Info($"{GetType().ToString()} 命令执行{(oc1M8qG92t ? "成功" : "失败")}");
                                return oc1M8qG92t;
                            }
                            LogHelper.Info($"{GetType().ToString()}  WaitFeedbackFlag 命令执行超时 sendCode = {sendCode}'");
                            return false;
                        }
                        LogHelper.Info($"{GetType().ToString()} 发送命令异常命令,SendCode={sendCode}");
                        return false;
                    }
                    #endregion

                }
                LogHelper.Warn($"{GetType().ToString()} 收到开灯命令，设备与主机未连接，请检查！");
                return false;
                #endregion
            }
        }

    }
}
