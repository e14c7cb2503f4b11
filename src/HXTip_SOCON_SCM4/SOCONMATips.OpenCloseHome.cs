/*
 * Manages the device connection and brings the tip axes to a known position. Open connects over a
 * serial port or the network, confirms the link by reading a version string, reads every tip's
 * position and starts axis status checking. Initial and the two Home overloads send one combined
 * command when IsAllTips holds, otherwise one command per enabled tip. Each of them treats any
 * non-empty text returned by a device call as an error, and sets VolumePosTheoretical to zero
 * before reading positions back. Close and Dispose end the link, and Dispose runs its teardown
 * only once.
 */
using DriverLibrary;
using SOCON.API;
using SOCON.API.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DriverManager.HXTip_SOCON_SCM4
{
    public partial class SOCONMATips : TipsBase
    {
        /// <summary>
        /// 初始化
        /// </summary>
        /// <returns></returns>
        public override int Initial()
        {
            // Stays -1 when there is no connection, so nothing is sent to an unconnected device.
            int Result = -1;

            if (_connected)
            {
                IsRunning = true;
                IsStop = false;
                StringBuilder msg = new StringBuilder();
                // The limit array and channel count are both sized from tipsCount, e.g. 4 gives
                // four limits of 1.0 and four channels, before any initialise command is sent.
                soconDevice.SOPALimitMag(Enumerable.ToArray<float>(Enumerable.Repeat<float>(1f, tipsCount)));
                soconDevice.ChannelNumber = (SCDeviceMA.ChannelNumberEnum)tipsCount;
                // When IsAllTips holds, one combined initialise is sent using the first tip's
                // InitialMode. Otherwise each enabled tip is initialised with its own mode.
                if (IsAllTips(TipsCollect.ToList()))
                {
                    msg.Append(soconDevice?.SOPAInitialByMult(TipsCollect[0].InitialMode));
                    TipsCollect.ToList().ForEach(GetTipPosition);
                    TipsCollect.ToList().ForEach(t => t.TipState.VolumePosTheoretical = 0);
                }
                else
                {
                    foreach (var tip in TipsCollect)
                    {
                        if (!tip.Enable)
                            continue;
                        msg.Append(soconDevice?.SOPAInitial(tip.TipId, tip.InitialMode));
                        GetPosition(tip);
                        tip.TipState.VolumePosTheoretical = 0;
                    }
                }
                IsRunning = false;
                LogHelperRecord("初始化", msg.ToString());
                // Every device call returns text, and empty text means success, so any text
                // collected here makes the result -1.
                Result = string.IsNullOrEmpty(msg.ToString()) ? 0 : -1;
            }

            return Result;
        }

        /// <summary>
        /// 连接
        /// </summary>
        /// <returns></returns>
        public override int Open()
        {
            int connResult = -1;

            // When already connected, the device is not touched and the method returns 0 at the
            // end.
            if (_connected == false)//如果没有连接,则进行新的连接
            {
                if (conType == 0)//串口模式
                {
                    string[] ConnectNameArr = System.IO.Ports.SerialPort.GetPortNames();
                    // The setting is comma separated: the port name, then the baud rate.
                    string[] comParams = GetComSetting().Split(new char[] { ',' });
                    // Passes when an existing port name equals the configured first field.
                    bool notFound = !Enumerable.Any<string>(ConnectNameArr, new Func<string, bool>(str => comParams[0] == str));
                    if (notFound)
                    {
                        LogHelper.Error($"串口不存在：{GetComSetting()}");
                        return -1;
                    }
                    // The port number is the name with its first three characters dropped, so a
                    // setting of "COM3,9600" opens port 3 at 9600 baud.
                    int portNo = int.Parse(comParams[0].Substring(3));
                    baudRate = int.Parse(comParams[1]);
                    connResult = soconDevice.OpenPort(portNo, baudRate) ? 0 : -1;
                }
                else//IP模式
                {
                    // The address counts as reachable only when the system reports a connection
                    // and CheckNetStatus accepts the configured IP.
                    var isReachable = VelroTec.NativeMethods.InternetGetConnectedState(out int dwFlag, 0) ? VelroTec.NativeMethods.CheckNetStatus(GetIPAddress()) : false;

                    if (isReachable)
                    {
                        // The device object is created only here, and only when none exists. The
                        // serial branch uses the existing object as it is.
                        if (soconDevice == null)
                        {
                            soconDevice = new SCDeviceMA();
                            soconDevice.ConnectType = (e_ConnectType)conType;
                        }
                        connResult = soconDevice.Connect(GetIPAddress(), GetNetPort()) ? 0 : -1;
                    }
                }

                if (connResult == 0)
                {
                    string version = soconDevice.ReadVersion(TipsCollect[0].TipId);
                    // An empty version turns a successful connect into -1, because a link that
                    // cannot answer a read is not treated as connected.
                    connResult += version.Length > 0 ? 0 : -1;
                    if (version.Length > 0)
                    {
                        LogHelper.Info("连接成功，版本：" + version + "，IP：" + GetIPAddress());
                        foreach (var tip in TipsCollect)
                        {
                            GetPosition(tip);
                        }
                    }
                    else
                    {
                        soconDevice.CheckConnect();
                    }
                }
                // StartCheckAxisStatus is called whether the connect succeeded or failed.
                _connected = connResult == 0;
                StartCheckAxisStatus();
                IsRunning = false;
                IsStop = false;
                return connResult;
            }
            return 0;
        }

        /// <summary>
        /// 断开
        /// </summary>
        /// <returns></returns>
        public override int Close()
        {
            IsRunning = false;
            IsStop = false;
            // In serial mode the port is closed but the device object is kept for the next Open.
            if (conType == 0)
            {
                soconDevice?.ClosePort();
            }
            else
            {
                SCDeviceMA device = soconDevice;
                if (device != null)
                {
                    try
                    {
                        // Exceptions from Stop are ignored, so the disconnect still runs.
                        device.Stop();
                    }
                    catch (Exception)
                    {
                    }
                    soconDevice.DisConnect();
                    GC.SuppressFinalize(soconDevice);
                    // Dropping the reference makes the next network Open create a fresh device
                    // object.
                    soconDevice = null;
                }
            }
            _connected = false;
            return 0;
        }

        /// <summary>
        /// 释放
        /// </summary>
        public override void Dispose()
        {
            // Status checking stops before the link is closed, and the connection is logged before
            // teardown.
            StopCheckTipStatus();
            LogHelper.Info("断开连接 " + (conType == 0 ? "串口" + GetComSetting() : "网络" + GetIPAddress()));
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            // FJFUJecHIv is set only after teardown, so later calls to Dispose skip Close and
            // DisConnect.
            if (!FJFUJecHIv)
            {
                this.Close();

                // After Close this is still non-null only in serial mode, because the network
                // branch of Close clears the reference.
                if (soconDevice != null)
                {
                    soconDevice.DisConnect();
                }

                FJFUJecHIv = true;
            }
        }
        /// <summary>
        /// 单针复位
        /// </summary>
        /// <param name="hXTip"></param>
        /// <returns></returns>
        public override int Home(HXTip hXTip)
        {
            int Result = -1;
            // A disabled tip is reported as success (0) without any command being sent.
            if (!_connected)
                Result = -1;
            else if (!hXTip.Enable)
                Result = 0;
            else
            {
                IsRunning = true;
                string msg = soconDevice?.SOPAReset(hXTip.TipId, 5000f, 2000f, 300000f, 0f, false, 10f, 3f, 0f, 0);
                // The theoretical volume position is zeroed before the actual position is read
                // back.
                hXTip.TipState.VolumePosTheoretical = 0;
                GetPosition(hXTip);
                IsRunning = false;
                LogHelperRecord("复位", msg);
                Result = string.IsNullOrEmpty(msg) ? 0 : -1;
            }
            return Result;
        }

        /// <summary>
        /// 多针复位
        /// </summary>
        /// <param name="hXTips"></param>
        /// <returns></returns>
        public override int Home(List<HXTip> hXTips)
        {
            if (!_connected)
                return -1;
            IsRunning = true;
            string msg = string.Empty;
            StringBuilder errors = new StringBuilder();
            bool singleTipWaitAll = IsAllTips(hXTips);
            // In this path one combined reset and one wait cover the whole list, and Enable is not
            // checked.
            if (singleTipWaitAll)
            {
                errors.Append(soconDevice?.SOPAResetByMult(5000, 2000, 300000, 0));
                errors.Append(soconDevice?.WaitActionDone(hXTips.Select(t => t.TipId).ToList(), 10000));
                hXTips.ForEach(t => t.TipState.VolumePosTheoretical = 0);
                hXTips.ForEach(t => GetPosition(t));
            }
            else
            {
                // In the first pass, resets go to every enabled tip without waiting, so the tips
                // move together. The second pass then waits up to 10000 for each tip and reads its
                // position.
                for (int i = 0; i < hXTips.Count; i++)
                {
                    HXTip tip = hXTips[i];
                    if (!tip.Enable)
                        continue;
                    msg = soconDevice?.SOPAReset(tip.TipId, 5000f, 2000f, 300000f, 0f, false, 10f, 3f, 0f, 0);
                    tip.TipState.VolumePosTheoretical = 0;
                    if (msg != "")
                        errors.Append(msg);
                }
                for (int i = 0; i < hXTips.Count; i++)
                {
                    HXTip tip = hXTips[i];
                    if (!tip.Enable)
                        continue;
                    errors.Append(soconDevice?.WaitActionDone(tip.TipId, 10000));
                    GetPosition(tip);
                }
            }
            IsRunning = false;
            LogHelperRecord("复位", errors.ToString());
            // The result is 0 only if no reset or wait returned any text.
            return string.IsNullOrEmpty(errors.ToString()) ? 0 : -1;
        }
    }
}
