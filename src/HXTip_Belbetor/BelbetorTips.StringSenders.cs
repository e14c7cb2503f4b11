/*
 * Sends text commands to a peripheral over a TCP link and waits for its replies, with one method
 * per command code: 0x45, 0x65, 0x63, 0x43 and 0x71. Each method holds CriticalSectionObj for the
 * whole exchange and repeats the same steps: a stop check through EndEvent, a connection check
 * with Open, clearing of the shared receive buffers, framing the text with header, length and CRC,
 * sending, then waiting on CmdQueueResetEvent for a reply. Cmd, IsGetData and _responseText are
 * shared with the code that signals that event; Cmd is set to the command code after sending and
 * cleared once a reply arrives. Send failures and reply timeouts are retried while _bIsStop is
 * false and the counter is below nSleepCount, while a failed connection or a stop request ends the
 * call with false at once.
 */
using System;
using System.Text;
using DriverLibrary;
using log4net;
using System.Threading;
using System.Net.Sockets;
using System.Windows;
using Newtonsoft.Json;
using System.Net.NetworkInformation;

namespace DriverManager.HXTip_Belbetor
{
    public partial class BelbetorTips : TipsBase
    {
        /// <summary>
        /// Sends command code 0x45 and waits for two signals on CmdQueueResetEvent. After the
        /// first, Cmd becomes 0x3F and the method waits again. After the second, Cmd goes back to 0
        /// and IsGetData becomes the result. Only a timeout on the first wait leads to a resend; a
        /// timeout on the second wait returns false without sending again.
        /// </summary>
        bool SendString(string item)
        {
            // Held across the whole send and wait, so two commands on the same instance can never
            // interleave their frames or share one reply signal.
            lock (CriticalSectionObj)
            {
                // Counts resends for this call. With nSleepCount = 2 the frame is sent at most
                // three times, on passes with n = 0, 1 and 2, before false is returned.
                int n = 0;
                while (true)
                {
                    // WaitAny returns 0 only when EndEvent is signaled within 1 ms. Checking it at
                    // the top of each pass means a stop request also cuts off any pending resend.
                    if (WaitHandle.WaitAny(new WaitHandle[] { EndEvent }, 1, false)==0)
                    {
                        return false;
                    }

                    // A null helper counts as disconnected, so Send below is reached only through
                    // a non-null drvTcpHelper.
                    this._connected = drvTcpHelper != null && drvTcpHelper.Connected;

                    if (!this._connected)
                    {

                        // Whether this pass goes on is decided by reading _connected again below,
                        // so only a change Open makes to that field lets the command proceed.
                        Open();
                    }



                    // When this is still false after Open, the call logs and returns false with no
                    // resend, unlike a failed send or a timeout.
                    if (this._connected)
                    {
                        lock (DrvCommunObj)
                        {
                            // Emptying both buffers before sending means any reply handling starts
                            // from nothing, not from bytes left by an earlier command. The
                            // DrvCommunObj lock keeps this from interleaving with other code that
                            // takes the same lock.
                            _receiveBytes = new byte[0];
                            _frameBytes = new byte[0];
                        }

                        //重置事件，防止设备正好在发送所接收的数据
                        CmdQueueResetEvent.Reset();
                        // The m_nDelay pause comes after the event is cleared, so a late reply to
                        // an earlier command that lands during the pause can still set the event
                        // before this frame goes out.
                        Thread.Sleep(m_nDelay);

                        //指令组成
                        // Length and copy count the encoded bytes (the aspirate texts hold α, β).
                        byte[] payload = Encoding.Default.GetBytes(item);
                        // Example with an empty item: payload is 0 bytes, the frame is 6 bytes, AA
                        // 45 00 00 followed by two CRC bytes, and the CRC covers the first 4. A
                        // null item makes GetBytes throw before anything is sent.
                        byte[] datas = new byte[6 + payload.Length];
                        // Frame layout, 6 + payload bytes: [0] fixed header, [1] command code,
                        // [2..3] payload length, [4..] payload, last two bytes the CRC.
                        datas[0] = 0xAA;
                        datas[1] = 0x45;
                        // Example with a 300-byte payload: 300 is 0x012C; on a little-endian host
                        // GetBytes gives 2C 01 and the reverse puts 01 2C into bytes 2 and 3, high
                        // byte first.
                        byte[] byChkID = BitConverter.GetBytes((ushort)payload.Length);
                        Array.Reverse(byChkID);
                        Array.Copy(byChkID, 0, datas, 2, 2);
                        Array.Copy(payload, 0, datas, 4, payload.Length);
                        // The CRC covers the header, command, length and payload, from offset 0
                        // for payload + 4 bytes. Its two bytes are appended in the order
                        // CrcVerify returns them.
                        byte[] crcdata = CrcVerify.CRC(datas, 0, payload.Length + 4);
                        datas[payload.Length + 4] = crcdata[0];
                        datas[payload.Length + 5] = crcdata[1];

                        //发送指令，如果为true，则说明发送成功
                        if (drvTcpHelper.Send(datas))
                        {
                            // Cmd is set only after Send reports success, so a failed send leaves
                            // it unchanged.
                            Cmd = datas[1];
                            LogHelper.Info($"{this}向外设({item}):{GetHexString(datas)}");
                            // m_nTimeOut is the wait in milliseconds for the first signal. A true
                            // result means the event was set, not that the device accepted the
                            // command; that is what IsGetData shows.
                            if (CmdQueueResetEvent.WaitOne(m_nTimeOut))
                            {
                                // Cmd holds 0x3F while the second reply is awaited, in place of
                                // the command code 0x45.
                                Cmd = 0x3F;
                                // Without this Reset the second WaitOne could return on the signal
                                // already consumed here, rather than on a new one.
                                CmdQueueResetEvent.Reset();
                                LogHelper.Info($"{this}外设响应（{(IsGetData ? "已做响应" : "未做响应")}）");
                            }
                            else
                            {
                                LogHelper.Info($"{this}外设响应（响应不成功!）:{item}");
                                //超时，且小于设置的超时时间，那么就重新来一次，大于次数，则返回false
                                if (!_bIsStop && n < nSleepCount)
                                {
                                    n++;
                                    continue;
                                }

                                // Reached once n equals nSleepCount or _bIsStop is set; the frame
                                // has then been sent n + 1 times.
                                return false;
                            }

                            // Second wait, with the same m_nTimeOut, for the follow-up signal.
                            if (CmdQueueResetEvent.WaitOne(m_nTimeOut))
                            {
                                Cmd = 0;
                                CmdQueueResetEvent.Reset();
                                LogHelper.Info($"{this}外设响应（{(IsGetData ? "已做响应" : "未做响应")}）");
                                return IsGetData;
                            }

                            LogHelper.Info($"{this}外设响应（响应不成功!）:{item}");
                            // A timeout here returns false without a resend, even though the first
                            // signal arrived.
                            return false;
                        }
                        else
                        {
                            LogHelper.Info($"{this}向外设发送失败({item})");
                            // Send failures and reply timeouts share n, so together they count
                            // against one nSleepCount limit.
                            if (!_bIsStop && n < nSleepCount)
                            {
                                n++;
                                continue;
                            }
                            return false;
                        }
                    }
                    else
                    {
                        // No resend on a failed connection; the call ends on its first pass that
                        // finds the link down after Open.
                        LogHelper.Info($"{this}打不开设备,执行指令失败");


                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Sends command code 0x65 with a single wait. Any reply within m_nTimeOut gives true
        /// whatever IsGetData holds, so callers learn only that the device answered; IsGetData
        /// appears only in the log.
        /// </summary>
        bool SendStringAndGetResult(string item)
        {
            lock (CriticalSectionObj)
            {
                int n = 0;
                while (true)
                {
                    if (WaitHandle.WaitAny(new WaitHandle[] { EndEvent }, 1, false) == 0)
                    {
                        return false;
                    }

                    this._connected = drvTcpHelper != null && drvTcpHelper.Connected;

                    if (!this._connected)
                    {

                        Open();
                    }

                    if (this._connected)
                    {
                        lock (DrvCommunObj)
                        {
                            _receiveBytes = new byte[0];
                            _frameBytes = new byte[0];
                        }

                        //重置事件，防止设备正好在发送所接收的数据
                        CmdQueueResetEvent.Reset();
                        Thread.Sleep(m_nDelay);

                        //指令组成
                        byte[] payload = Encoding.Default.GetBytes(item);
                        byte[] datas = new byte[6 + payload.Length];
                        datas[0] = 0xAA;
                        // 0x65 marks this frame; everything else in the frame layout matches the
                        // other methods.
                        datas[1] = 0x65;
                        byte[] byChkID = BitConverter.GetBytes((ushort)payload.Length);
                        Array.Reverse(byChkID);
                        Array.Copy(byChkID, 0, datas, 2, 2);
                        Array.Copy(payload, 0, datas, 4, payload.Length);
                        byte[] crcdata = CrcVerify.CRC(datas, 0, payload.Length + 4);
                        datas[payload.Length + 4] = crcdata[0];
                        datas[payload.Length + 5] = crcdata[1];

                        //发送指令，如果为true，则说明发送成功
                        if (drvTcpHelper.Send(datas))
                        {
                            Cmd = datas[1];
                            LogHelper.Info($"{this}向外设({item}):{GetHexString(datas)}");
                            if (CmdQueueResetEvent.WaitOne(m_nTimeOut))
                            {
                                Cmd = 0;
                                CmdQueueResetEvent.Reset();
                                LogHelper.Info($"{this}外设响应（{(IsGetData ? "已做响应" : "未做响应")}）");
                                // IsGetData is only logged here; the return is true for every
                                // reply.
                                return true;
                            }
                            else
                            {
                                LogHelper.Info($"{this}外设响应（响应不成功!）:{item}");
                                //超时，且小于设置的超时时间，那么就重新来一次，大于次数，则返回false
                                if (!_bIsStop && n < nSleepCount)
                                {
                                    n++;
                                    continue;
                                }

                                // Reached after nSleepCount resends, or at once if _bIsStop is
                                // set.
                                return false;
                            }
                        }
                        else
                        {
                            LogHelper.Info($"{this}向外设发送失败({item})");
                            if (!_bIsStop && n < nSleepCount)
                            {
                                n++;
                                continue;
                            }
                            return false;
                        }
                    }
                    else
                    {
                        LogHelper.Info($"{this}打不开设备,执行指令失败");


                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Sends command code 0x63 with a single wait and passes back the text from the reply.
        /// IsGetData decides the return, as in SendStringAndSetLabelData.
        /// </summary>
        bool SendStringAndGetString(string item,out string result)
        {
            lock (CriticalSectionObj)
            {
                // Set before the loop, so result is an empty string on every path that ends
                // without a reply: stop, failed open, send failure or timeout.
                result = string.Empty;
                int n = 0;
                while (true)
                {
                    if (WaitHandle.WaitAny(new WaitHandle[] { EndEvent }, 1, false) == 0)
                    {
                        return false;
                    }

                    this._connected = drvTcpHelper != null && drvTcpHelper.Connected;

                    if (!this._connected)
                    {

                        Open();
                    }

                    if (this._connected)
                    {
                        lock (DrvCommunObj)
                        {
                            _receiveBytes = new byte[0];
                            _frameBytes = new byte[0];
                        }

                        //重置事件，防止设备正好在发送所接收的数据
                        CmdQueueResetEvent.Reset();
                        Thread.Sleep(m_nDelay);

                        //指令组成
                        byte[] payload = Encoding.Default.GetBytes(item);
                        byte[] datas = new byte[6 + payload.Length];
                        datas[0] = 0xAA;
                        // 0x63 is the only byte that differs from the 0x43 and 0x71 frames.
                        datas[1] = 0x63;
                        byte[] byChkID = BitConverter.GetBytes((ushort)payload.Length);
                        Array.Reverse(byChkID);
                        Array.Copy(byChkID, 0, datas, 2, 2);
                        Array.Copy(payload, 0, datas, 4, payload.Length);
                        byte[] crcdata = CrcVerify.CRC(datas, 0, payload.Length + 4);
                        datas[payload.Length + 4] = crcdata[0];
                        datas[payload.Length + 5] = crcdata[1];

                        //发送指令，如果为true，则说明发送成功
                        if (drvTcpHelper.Send(datas))
                        {
                            Cmd = datas[1];
                            LogHelper.Info($"{this}向外设({item}):{GetHexString(datas)}");
                            if (CmdQueueResetEvent.WaitOne(m_nTimeOut))
                            {
                                Cmd = 0;
                                CmdQueueResetEvent.Reset();
                                // _responseText is read after the event fires and before the next
                                // command can take the lock, so it belongs to this exchange.
                                result = _responseText;
                                LogHelper.Info($"{this}外设响应（{(IsGetData ? "已做响应" : "未做响应")}）");
                                // A reply can arrive with IsGetData false. In that case result may
                                // still hold _responseText while the method returns false.
                                return IsGetData;
                            }
                            else
                            {
                                LogHelper.Info($"{this}外设响应（响应不成功!）:{item}");
                                //超时，且小于设置的超时时间，那么就重新来一次，大于次数，则返回false
                                if (!_bIsStop && n < nSleepCount)
                                {
                                    n++;
                                    continue;
                                }

                                // result is still the empty string from the start of the call
                                // here.
                                return false;
                            }
                        }
                        else
                        {
                            LogHelper.Info($"{this}向外设发送失败({item})");
                            if (!_bIsStop && n < nSleepCount)
                            {
                                n++;
                                continue;
                            }
                            return false;
                        }
                    }
                    else
                    {
                        LogHelper.Info($"{this}打不开设备,执行指令失败");


                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Sends command code 0x43 with a single wait and returns IsGetData when a reply arrives.
        /// It follows the same steps as SendStringAndGetString but passes no reply text back.
        /// </summary>
        bool SendStringAndSetLabelData(string item)
        {
            lock (CriticalSectionObj)
            {
                int n = 0;
                while (true)
                {
                    if (WaitHandle.WaitAny(new WaitHandle[] { EndEvent }, 1, false) == 0)
                    {
                        return false;
                    }

                    this._connected = drvTcpHelper != null && drvTcpHelper.Connected;

                    if (!this._connected)
                    {

                        Open();
                    }

                    if (this._connected)
                    {
                        lock (DrvCommunObj)
                        {
                            _receiveBytes = new byte[0];
                            _frameBytes = new byte[0];
                        }

                        //重置事件，防止设备正好在发送所接收的数据
                        CmdQueueResetEvent.Reset();
                        Thread.Sleep(m_nDelay);

                        //指令组成
                        byte[] payload = Encoding.Default.GetBytes(item);
                        byte[] datas = new byte[6 + payload.Length];
                        datas[0] = 0xAA;
                        // 0x43 marks this frame.
                        datas[1] = 0x43;
                        byte[] byChkID = BitConverter.GetBytes((ushort)payload.Length);
                        Array.Reverse(byChkID);
                        Array.Copy(byChkID, 0, datas, 2, 2);
                        Array.Copy(payload, 0, datas, 4, payload.Length);
                        byte[] crcdata = CrcVerify.CRC(datas, 0, payload.Length + 4);
                        datas[payload.Length + 4] = crcdata[0];
                        datas[payload.Length + 5] = crcdata[1];

                        //发送指令，如果为true，则说明发送成功
                        if (drvTcpHelper.Send(datas))
                        {
                            Cmd = datas[1];
                            LogHelper.Info($"{this}向外设({item}):{GetHexString(datas)}");
                            if (CmdQueueResetEvent.WaitOne(m_nTimeOut))
                            {
                                Cmd = 0;
                                CmdQueueResetEvent.Reset();
                                LogHelper.Info($"{this}外设响应（{(IsGetData ? "已做响应" : "未做响应")}）");
                                // A reply with IsGetData false also ends the call without a
                                // resend, since only timeouts and send failures retry.
                                return IsGetData;
                            }
                            else
                            {
                                LogHelper.Info($"{this}外设响应（响应不成功!）:{item}");
                                //超时，且小于设置的超时时间，那么就重新来一次，大于次数，则返回false
                                if (!_bIsStop && n < nSleepCount)
                                {
                                    n++;
                                    continue;
                                }

                                // Reached once n equals nSleepCount or _bIsStop is set.
                                return false;
                            }
                        }
                        else
                        {
                            LogHelper.Info($"{this}向外设发送失败({item})");
                            if (!_bIsStop && n < nSleepCount)
                            {
                                n++;
                                continue;
                            }
                            return false;
                        }
                    }
                    else
                    {
                        LogHelper.Info($"{this}打不开设备,执行指令失败");


                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Command code 0x71. It clears label data and passes back _responseText through result, with
        /// IsGetData deciding the return value.
        /// </summary>
        bool SendStringAndClearLabelData(string item, out string result)
        {
            lock (CriticalSectionObj)
            {
                // An empty result distinguishes the no-reply paths only from replies whose text is
                // empty; the return value alone does not tell a stop, a failed open and a timeout
                // apart.
                result = string.Empty;
                int n = 0;
                while (true)
                {
                    if (WaitHandle.WaitAny(new WaitHandle[] { EndEvent }, 1, false) == 0)
                    {
                        return false;
                    }

                    this._connected = drvTcpHelper != null && drvTcpHelper.Connected;

                    if (!this._connected)
                    {

                        Open();
                    }

                    if (this._connected)
                    {
                        lock (DrvCommunObj)
                        {
                            _receiveBytes = new byte[0];
                            _frameBytes = new byte[0];
                        }

                        //重置事件，防止设备正好在发送所接收的数据
                        CmdQueueResetEvent.Reset();
                        Thread.Sleep(m_nDelay);

                        //指令组成
                        byte[] payload = Encoding.Default.GetBytes(item);
                        byte[] datas = new byte[6 + payload.Length];
                        datas[0] = 0xAA;
                        // 0x71 marks this frame; length and CRC are built as in the other methods.
                        datas[1] = 0x71;
                        byte[] byChkID = BitConverter.GetBytes((ushort)payload.Length);
                        Array.Reverse(byChkID);
                        Array.Copy(byChkID, 0, datas, 2, 2);
                        Array.Copy(payload, 0, datas, 4, payload.Length);
                        byte[] crcdata = CrcVerify.CRC(datas, 0, payload.Length + 4);
                        datas[payload.Length + 4] = crcdata[0];
                        datas[payload.Length + 5] = crcdata[1];

                        //发送指令，如果为true，则说明发送成功
                        if (drvTcpHelper.Send(datas))
                        {
                            Cmd = datas[1];
                            LogHelper.Info($"{this}向外设({item}):{GetHexString(datas)}");
                            if (CmdQueueResetEvent.WaitOne(m_nTimeOut))
                            {
                                Cmd = 0;
                                CmdQueueResetEvent.Reset();
                                // Read after the event fires and while CriticalSectionObj is still
                                // held, so no later command on this instance can replace
                                // _responseText first.
                                result = _responseText;
                                LogHelper.Info($"{this}外设响应（{(IsGetData ? "已做响应" : "未做响应")}）");
                                return IsGetData;
                            }
                            else
                            {
                                LogHelper.Info($"{this}外设响应（响应不成功!）:{item}");
                                //超时，且小于设置的超时时间，那么就重新来一次，大于次数，则返回false
                                if (!_bIsStop && n < nSleepCount)
                                {
                                    n++;
                                    continue;
                                }

                                // result stays empty here, as on every other path that ends
                                // without a reply.
                                return false;
                            }
                        }
                        else
                        {
                            LogHelper.Info($"{this}向外设发送失败({item})");
                            if (!_bIsStop && n < nSleepCount)
                            {
                                n++;
                                continue;
                            }
                            return false;
                        }
                    }
                    else
                    {
                        LogHelper.Info($"{this}打不开设备,执行指令失败");


                        // Returns false on this first pass without a resend, as in the other four
                        // methods.
                        return false;
                    }
                }
            }
        }

    }

}
