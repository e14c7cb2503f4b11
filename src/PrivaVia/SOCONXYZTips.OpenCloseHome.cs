/*
 * Manages the lifecycle of the tip controller and moves its tips to their start positions. Open
 * connects over a serial port or the network and checks the link by reading the ID of the first
 * tip. Initial and Home then act only on enabled tips, and Close and Dispose tear the connection
 * down. The methods share _connected, soconDevice and the IsStop/IsAlarm flags, and Initial and
 * Home return -1 until Open has succeeded. Device calls report errors as text: an empty string
 * means success, and any text collected makes the method return -1.
 */
using DriverLibrary;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Text;
using System.Linq;
using System.Net.NetworkInformation;
using DriverManager.VelroTec;
using SOCON.API;
using SOCON.API.Utility;

namespace DriverManager.PrivaVia
{
    public partial class SOCONXYZTips : TipsBase
    {
        #region Public Methods

        /// <summary>
        /// 初始化
        /// </summary>
        /// <returns></returns>
        public override int Initial()
        {
            if (!_connected) return -1;
            IsStop = false;
            IsAlarm = false;
            var res = new StringBuilder();
            foreach (HXTip tip in TipsCollect)
            {
                if (!tip.Enable) continue;
                res.Append(soconDevice?.dos_INITIAL(tip.TipId, tip.SpeedXY_Initial));
                GetPosition(tip);
                // Besides re-reading the actual position, the theoretical volume position is reset
                // to zero for each enabled tip.
                tip.TipState.VolumePosTheoretical = 0;
            }

            WriteLog("初始化", res.ToString());
            // All enabled tips are initialised even if an earlier one reports an error, and their
            // messages are joined into a single log entry.
            return string.IsNullOrEmpty(res.ToString()) ? 0 : -1;
        }

        /// <summary>
        /// 打开Socon设备
        /// </summary>
        /// <returns></returns>
        public override int Open()
        {
            if (_connected) return 0;
            var r = -1;
            if (m_nConnectType == 0)
            {
                // On the serial path tipName holds "port,baud": for "COM3,115200" the port "COM3"
                // must be among the system's port names, Substring(3) gives port number 3, and
                // baudRate becomes 115200.
                var comParams = tipName.Split(new char[] { ',' });
                var portMissing = !SerialPort.GetPortNames().Any(p => p == comParams[0]);
                if (portMissing)
                {
                    System.Windows.MessageBox.Show("串口不存在：" + tipName);
                    return -1;
                }
                var comNo = int.Parse(comParams[0].Substring(3));
                baudRate = int.Parse(comParams[1]);
                r = soconDevice.SOPAConnect(comNo, baudRate) ? 0 : -1;
            }
            else
            {
                int flags;
                // The network path connects only if the machine reports a connection and a ping to
                // DeviceAddress succeeds; otherwise r stays -1. The device object is created here
                // if it does not yet exist.
                var ipsFine = NativeMethods.InternetGetConnectedState(out flags, 0) && new Ping().Send(DeviceAddress).Status == IPStatus.Success;
                if (ipsFine)
                {
                    if (soconDevice is null)
                    {
                        soconDevice = new SCDeviceMA();
                        soconDevice.ConnectType = (e_ConnectType)m_nConnectType;
                    }
                    r = soconDevice.SOPAConnect(DeviceAddress, DevicePort) ? 0 : -1;
                }
            }

            if (r == 0)
            {
                //检查机械手id
                var currentId = soconDevice?.SOPAGetId(TipsCollect[0].TipId);
                r += currentId.Length > 0 ? 0 : -1;
                if (currentId.Length > 0)
                {
                    Console.WriteLine("枪头控制器[" + currentId + "] IP：" + DeviceAddress);
                    foreach (HXTip tip in TipsCollect)
                    {
                        GetPosition(tip);
                    }
                }
                else
                {
                    soconDevice.Disconnect();
                }
            }

            // _connected is true only if both the connection and the ID check passed, but axis
            // status checking is started whatever the result.
            _connected = r == 0;
            StartCheckAxisStatus();
            IsStop = false;
            IsAlarm = false;
            return r;
        }

        /// <summary>
        /// 关闭Socon设备
        /// </summary>
        /// <returns></returns>
        public override int Close()
        {
            IsStop = false;
            IsAlarm = false;
            // The serial path only closes the port and keeps the device object. The network path
            // disconnects, ignores any exception from that, disposes the device and sets it to
            // null, so the next Open creates a new one.
            if (m_nConnectType == 0)
            {
                soconDevice?.ClosePort();
            }
            else if (soconDevice != null)
            {
                try
                {
                    soconDevice.SOPADisconnect();
                }
                catch (Exception) {; }
                soconDevice.Dispose();
                GC.SuppressFinalize(soconDevice);
                soconDevice = null;
            }
            _connected = false;
            return 0;
        }

        /// <summary>
        /// 释放SOCON资源
        /// </summary>
        /// <returns></returns>
        public override void Dispose()
        {
            // Status checking is stopped before the connection is closed.
            StopCheckTipStatus();
            Console.WriteLine("释放枪头控制器" + (m_nConnectType == 0 ? "串口：" + tipName : "IP：" + DeviceAddress));
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// 释放SOCON资源
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated calls do nothing. UnInit runs only if the device object
            // still exists after Close, which is the case on the serial path.
            if (VPBWhMJE9L) return;
            Close();
            if (soconDevice != null)
            {
                soconDevice.UnInit();
            }
            VPBWhMJE9L = true;
        }

        /// <summary>
        /// 单Tip回原点
        /// </summary>
        /// <param name="hXTip"></param>
        /// <returns></returns>
        public override int Home(HXTip hXTip)
        {
            if (!_connected) return -1;
            // A disabled tip counts as success without moving. Unlike the list overload, this one
            // does not wait for the move to finish before reading the position.
            if (!hXTip.Enable) return 0;
            var msg = soconDevice?.SOPAReset(hXTip.TipId, 5000, 2000, 300000, 0, false, 10, 3, 0, 0);
            hXTip.TipState.VolumePosTheoretical = 0;
            GetPosition(hXTip);
            WriteLog("回原点", msg);
            return string.IsNullOrEmpty(msg) ? 0 : -1;
        }

        /// <summary>
        /// 多Tip回原点
        /// </summary>
        /// <param name="hXTips"></param>
        /// <returns></returns>
        public override int Home(List<HXTip> hXTips)
        {
            if (!_connected) return -1;
            var msg = string.Empty;
            var strMessageAll = new StringBuilder();
            // The first loop sends a reset to every enabled tip before any waiting. The second
            // loop then waits on each tip with a timeout argument of 10000 and reads its position,
            // adding any wait errors to the reset messages.
            foreach (var tip in hXTips)
            {
                if (!tip.Enable) continue;
                msg = soconDevice?.SOPAReset(tip.TipId, 5000, 2000, 300000, 0, false, 10, 3, 0, 0);
                tip.TipState.VolumePosTheoretical = 0;
                if (msg != "") strMessageAll.Append(msg);
            }
            foreach (var tip in hXTips)
            {
                if (!tip.Enable) continue;
                strMessageAll.Append(soconDevice?.WaitActionDone(tip.TipId, 10000));
                GetPosition(tip);
            }
            WriteLog("回原点", strMessageAll.ToString());
            return string.IsNullOrEmpty(strMessageAll.ToString()) ? 0 : -1;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// 报警状态码解析
        /// </summary>
        /// <param name="alarmcode"></param>
        /// <returns></returns>
        private AlarmCodeType AlarmMsg2Code(string alarmcode)
        {
            // Takes the text between ':' and ','. For "ALM:OUT_LMT_POS_X,3", pos1 moves from 3 to
            // 4 and pos2 from 17 to 16, so Substring(4, 13) gives "OUT_LMT_POS_X". Without ',' the
            // text runs to the end; without ':' it starts at 0; with neither the whole string is
            // kept.
            int pos1 = alarmcode.IndexOf(':');
            int pos2 = alarmcode.IndexOf(',');
            if (pos1 != -1 || pos2 != -1)
            {
                if (pos1 == -1)
                {
                    pos1 = 0;
                }
                else
                {
                    pos1++;
                }
                if (pos2 == -1)
                {
                    pos2 = alarmcode.Length - 1;
                }
                else
                {
                    pos2--;
                }
                alarmcode = alarmcode.Substring(pos1, pos2 - pos1 + 1);
            }

            // "ALM:," reduces to an empty string and maps to None. Any text not listed maps to
            // AxisStatusInvalid.
            switch (alarmcode)
            {
                case "":
                    return AlarmCodeType.None;
                case "OUT_LMT_POS_X":
                    return AlarmCodeType.AlmLmtPosX;
                case "OUT_LMT_POS_Z":
                    return AlarmCodeType.AlmLmtPosZ;
                case "OUT_LMT_POS_Y":
                    return AlarmCodeType.AlmLmtPosY;
                case "OUT_LMT_POS_J1":
                    return AlarmCodeType.AlmLmtPosJ1;
                case "OUT_LMT_POS_J2":
                    return AlarmCodeType.AlmLmtPosJ2;
                case "OUT_LMT_POS_J3":
                    return AlarmCodeType.AlmLmtPosJ3;
                default:
                    return AlarmCodeType.AxisStatusInvalid;
            }
        }

        #endregion
    }
}
