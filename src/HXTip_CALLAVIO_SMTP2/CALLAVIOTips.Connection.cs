/*
 * Runs a request/reply exchange with a device over a TCP client. DecodeControlCmd is serialized by
 * sendLock. It wraps a command string as '/' + ASCII text + 0x52 0x0D, sends it and blocks on
 * receiveEvent until a reply arrives or replyTimeout passes. Incoming bytes arrive through
 * OnListenPortDataReceived, which gathers them in receiveBuffer under receiveLock, cuts out frames
 * ending in 0x03 0x0D 0x0A and hands each one to ParseResponse, whose replyOk and replyText the
 * sender reads once the event is set. _connected is shared state: Open sets it, Close and a status
 * change clear it, and a send reopens the link while it is false.
 */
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
            // receiveLock is also taken by DecodeControlCmd when it clears the buffers before a
            // send, so a clear never interleaves with frame extraction.
            lock (receiveLock)
            {
                try
                {
                    #region 鸿宇达的格式 暂时硬编码
                    // The new chunk is appended to whatever was left from earlier calls, so a
                    // frame split across two receives is joined here; e.g. 3 leftover bytes plus 4
                    // new ones give a 7-byte buffer.
                    if (receiveBuffer.Length != 0)
                    {
                        byte[] buffer = new byte[receiveBuffer.Length + e.ReceivedByte.Length];
                        receiveBuffer.CopyTo(buffer, 0);
                        e.ReceivedByte.CopyTo(buffer, receiveBuffer.Length);
                        receiveBuffer = new byte[buffer.Length];
                        buffer.CopyTo(receiveBuffer, 0);
                    }
                    else
                    {
                        receiveBuffer = new byte[e.ReceivedByte.Length];
                        e.ReceivedByte.CopyTo(receiveBuffer, 0);
                    }
                    int frameStart = -1;
                    int frameLength = 0;
                    for (int start = 0; start < receiveBuffer.Length; start++)
                    {
                        // Bytes before a '/' are skipped, but they are only discarded if a later
                        // frame is found, because the trim below keeps just the bytes after the
                        // last frame.
                        if (receiveBuffer[start] != '/')
                        {
                            continue;
                        }
                        int end = start + 3;
                        for (; end < receiveBuffer.Length; end++)
                        {
                            // A frame runs from '/' to the three-byte tail 0x03 0x0D 0x0A; the
                            // scan starts at start+3 so the shortest frame spans four bytes, e.g.
                            // '/' at 0 ends no earlier than index 3.
                            if (receiveBuffer[end - 2] != 3 || receiveBuffer[end - 1] != 13 || receiveBuffer[end] != 10)
                            {
                                continue;
                            }
                            frameStart = start;
                            frameLength = end - start + 1;
                            frameBuffer = new byte[frameLength];
                            Array.Copy(receiveBuffer, frameStart, frameBuffer, 0, frameLength);
                            // Only frames that ParseResponse accepts (six bytes or more) wake the
                            // sender; shorter ones are dropped.
                            if (ParseResponse())
                            {
                                receiveEvent.Set();
                                frameBuffer = new byte[0];
                                replyHoldWatch.Restart();
                                // WaitOne(1) stays true while the event is still set. This loop
                                // therefore holds receiveLock until DecodeControlCmd resets the
                                // event after waking, or until 10 ms pass, so the next frame
                                // cannot overwrite replyOk and replyText before they are read.
                                while (receiveEvent.WaitOne(1) && replyHoldWatch.Elapsed < TimeSpan.FromMilliseconds(10))
                                {
                                    Thread.Sleep(1);
                                }
                                replyHoldWatch.Stop();
                            }
                            else
                            {
                                frameBuffer = new byte[0];
                            }
                            break;
                        }
                        // Scanning resumes after the frame's last byte. If no tail was found, end
                        // equals the buffer length and the scan stops, leaving the partial frame
                        // in the buffer.
                        start = end;
                    }
                    // When several frames arrive together, frameStart and frameLength refer to the
                    // last one, so everything up to its tail is dropped and only the bytes after
                    // it are kept, possibly none. Without a complete frame the whole buffer is
                    // kept for the next call.
                    if (frameStart >= 0 && receiveBuffer.Length > frameStart + frameLength - 1)
                    {
                        byte[] rest = new byte[receiveBuffer.Length - (frameStart + frameLength)];
                        Array.Copy(receiveBuffer, frameStart + frameLength, rest, 0, receiveBuffer.Length - (frameStart + frameLength));
                        receiveBuffer = new byte[receiveBuffer.Length - (frameStart + frameLength)];
                        rest.CopyTo(receiveBuffer, 0);
                    }
                    #endregion
                }
                catch (Exception ex)
                {
                    // An exception is logged and swallowed; receiveBuffer keeps whatever state it
                    // had reached.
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
            // Ending the wait and clearing _connected makes the next DecodeControlCmd call Open
            // before it sends.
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
            lock (openLock)
            {
                int err = -1;
                // 快速检测网络状态
                int flags = 0;

                // The single & evaluates both checks even when the first fails; a connect is
                // attempted only when both report success.
                bool isConnected = NativeMethods.InternetGetConnectedState(out flags, 0) &
                                   NativeMethods.CheckNetStatus(IP);
                if (isConnected)
                {
                    // 执行连接
                    err = tcpClient.Connect() ? 0 : -1;
                }
                // _connected is true only if Connect succeeded and the client also reports
                // connected. The status check is started whatever the outcome, and the result is 0
                // on success and -1 otherwise.
                _connected = err == 0 && tcpClient.Connected;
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
            StopCheckTipStatus();
            SendConnectionEvent(this, false);
            SendConnectionStatus(this, false);

            // Close returns 0 in every case, even when tcpClient is null or the link was already
            // down.
            bool isOpen = tcpClient != null;
            int err = 0;

            if (isOpen)
            {
                tcpClient.Close();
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
            // The disposed flag makes repeated Dispose calls close the link only once.
            if (!disposed)
            {
                Close();
                disposed = true;
            }
        }
        #endregion

        /// <summary>
        /// Formats bytes as two-digit uppercase hex separated by spaces, e.g. {0x2F, 0x41, 0x0D}
        /// gives "2F 41 0D"; an empty array gives an empty string.
        /// </summary>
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
                bool accepted = false;
                // Byte 0 is '/', byte 2 carries the status and the last three bytes are the tail,
                // so six bytes is the smallest frame that has a status byte. Bit 0x20 of byte 2
                // marks an error code, and its low five bits are the code looked up in
                // statusTexts; e.g. 0x40 gives code 0 and replyOk true, while 0x25 gives error
                // code 5.
                if (frameBuffer.Length >= 6)
                {
                    accepted = true;
                    string statusText = ((frameBuffer[2] & 0x20) == 0x20) ? "错误码=" : "状态码=";
                    int code = (frameBuffer[2] & 0x1F);
                    replyOk = (code == 0);
                    statusText += ((!statusTexts.ContainsKey(code)) ? "响应代码异常" : statusTexts[code]);
                    // The text lies between the status byte and the tail: a 9-byte frame yields
                    // bytes 3 to 5 (9-6=3 bytes). A 6-byte frame has none, so the status byte's
                    // decimal value is used instead.
                    replyText = (frameBuffer.Length > 6) ? Encoding.ASCII.GetString(frameBuffer, 3, frameBuffer.Length - 6) : frameBuffer[2].ToString();
                    LogHelper.Info($"{GetType().ToString()} 收到鸿宇达指令响应 {ToHexString(frameBuffer)}，_rxData[2] = {frameBuffer[2]}，{statusText} 字段内容={replyText}，收到的回复匹配发送指令={(accepted ? "" : " 匹配")}！");
                    return accepted;
                }
                // Frames under six bytes, which the scan can yield at four or five, clear the
                // reply and are not accepted.
                replyOk = false;
                replyText = string.Empty;
                return accepted;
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
            // Discards the reply text and returns only whether the device reported success.
            string resonseJsonString;
            return DecodeControlCmd(sendCode, out resonseJsonString);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool DecodeControlCmd(string sendCode, out string resonseJsonString)
        {
            // sendLock allows one command in flight, since replyOk, replyText and receiveEvent are
            // shared by every sender.
            lock (sendLock)
            {
                resonseJsonString = string.Empty;
                #region CALLAVIO Format 暂时硬编码协议发送接收过程

                // A set abortEvent makes every command return false at once without touching
                // the link.
                if (abortEvent.WaitOne(1)) return false;
                if (!_connected)
                {
                    // If Open fails, _connected stays false and the call falls through to the
                    // warning below.
                    Open();
                }
                if (_connected)
                {
                    Thread.Sleep(100);
                    lock (receiveLock)
                    {
                        // Clearing both buffers and resetting the event drops bytes and replies
                        // left from an earlier exchange, so the wait below only sees a reply to
                        // this command.
                        receiveBuffer = new byte[0];
                        frameBuffer = new byte[0];
                    }
                    receiveEvent.Reset();
                    #region 协议发送
                    {
                        // The frame is '/', the ASCII command, then 0x52 0x0D; e.g. "A1" becomes
                        // 2F 41 31 52 0D, five bytes.
                        byte[] sendCodeToByte = new byte[(sendCode.Length + 3)];
                        sendCodeToByte[0] = 0x2F;
                        sendCodeToByte[sendCodeToByte.Length - 2] = 0x52;
                        sendCodeToByte[sendCodeToByte.Length - 1] = 0x0D;
                        Array.Copy(Encoding.ASCII.GetBytes(sendCode), 0, sendCodeToByte, 1, sendCode.Length);
                        if (tcpClient.Send(sendCodeToByte))
                        {
                            // sentCommandByte holds the first command byte while the reply is
                            // pending and is reset to 0 once it arrives.
                            sentCommandByte = sendCodeToByte[1];
                            LogHelper.Info($"{GetType().ToString()} [Send]:{sendCode}\t{ToHexString(sendCodeToByte)}");
                            // replyTimeout bounds the wait; on timeout the previous reply fields are
                            // left as they were and false is returned.
                            if (receiveEvent.WaitOne(replyTimeout))
                            {
                                sentCommandByte = 0;
                                // Resetting here also ends the hold loop in
                                // OnListenPortDataReceived, which releases receiveLock for the
                                // next frame.
                                receiveEvent.Reset();
                                resonseJsonString = replyText;
                                LogHelper.Info($"{GetType().ToString()} 命令执行{(replyOk ? "成功" : "失败")}");
                                return replyOk;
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
