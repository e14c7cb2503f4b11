/*
 * Wraps the ZMotion controller calls behind the card interface: reading and setting axis
 * positions, stopping one or all axes, bringing the bus and its axes up, and a background ping
 * loop. Every motion call first checks that the controller handle is set and returns -1 without
 * touching the controller if it is not. IniBus is a handshake through controller user variables,
 * and IniAxis then configures each axis in order. The static members at the end are object-typed
 * wrappers over framework calls, used by the static constructor and IniBus to build text and
 * paths.
 */
using DriverLibrary;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using DataRWDalDrive;
using System.Xml;
using cszmcaux;

namespace DriverManager.VelroTec
{
    public partial class ZMotionCardBus : CardBase
    {
        /// <summary>
        /// 读取脉冲位置
        /// </summary>
        /// <param name="axis">需要获取脉冲位置的轴</param>
        /// <returns></returns>
        public override int GetPosition(HXAxis axis)
        {
            int receiver = 0;
            float feedBack = 0;
            float mFeedBack = 0;
            int state = receiver;
            bool noHandle = g_handle == IntPtr.Zero;
            if (noHandle)
            {
                state = -1;
                return state;
            }
            feedBack = 0;
            mFeedBack = 0;
            // DPOS is read into the command position and MPOS into the measured position. The
            // returned code is the one from the second read, because receiver is overwritten.
            receiver = zmcaux.ZAux_Direct_GetDpos(g_handle, axis.AxisId, ref feedBack);
            receiver = zmcaux.ZAux_Direct_GetMpos(g_handle, axis.AxisId, ref mFeedBack);
            axis.CommandPosition = feedBack;
            axis.Position = mFeedBack;
            // The axis is marked updated and time-stamped after both reads, whatever codes they
            // returned.
            axis.IsPositionUpdated = true;
            axis.PositionUpdateTime = DateTime.Now;
            state = receiver;
            return state;
        }
        /// <summary>
        /// 设置脉冲位置
        /// </summary>
        /// <param name="axis"></param>
        /// <param name="position">脉冲位置</param>
        /// <param name="selectedPosType"></param>
        /// <returns></returns>
        public override int SetPosition(HXAxis axis, float position, int selectedPosType = 3)
        {
            int ret = 0;
            bool noHandle = g_handle == IntPtr.Zero;
            bool mechanismFlag = false;
            bool virtualFlag = false;
            if (noHandle)
            {
                return -1;
            }
            // selectedPosType is read as two bit flags. Bit 0 writes DPOS and the value 2 writes
            // MPOS. For example, 3 writes both, 1 only DPOS, 2 only MPOS, and 0 neither, which
            // returns 0. Values such as 4 or negatives match neither test.
            mechanismFlag = selectedPosType % 2 == 1;
            if (mechanismFlag)
            {
                // Return codes are summed, so the result is 0 only when every call that was made
                // returned 0.
                ret += zmcaux.ZAux_Direct_SetDpos(g_handle, axis.AxisId, position);
            }
            virtualFlag = (selectedPosType / 2 == 1);
            if (virtualFlag)
            {
                ret += zmcaux.ZAux_Direct_SetMpos(g_handle, axis.AxisId, position);
            }
            return ret;
        }
        /// <summary>
        /// 停止轴
        /// </summary>
        /// <param name="axis"></param>
        /// <param name="mode"></param>
        /// <returns></returns>
        public override int StopMove(HXAxis axis, int mode = 2)
        {
            int receiver = 0, result = 0;
            bool noHandle = g_handle == IntPtr.Zero;
            if (noHandle)
            {
                result = -1;
                return result;
            }
            // mode is passed unchanged to the controller's cancel call for this single axis.
            receiver = zmcaux.ZAux_Direct_Single_Cancel(g_handle, axis.AxisId, mode);
            result = receiver;
            return result;
        }
        /// <summary>
        /// 停止所有轴
        /// </summary>
        /// <param name="mode"></param>
        /// <returns></returns>
        public override int StopMoveAll(int mode = 2)
        {
            int receiver = 0, result = 0;
            bool noHandle = g_handle == IntPtr.Zero;
            if (noHandle)
            {
                result = -1;
                return result;
            }
            // Stops every axis on the controller at once with the given mode, independent of
            // AxisCollect.
            receiver = zmcaux.ZAux_Direct_Rapidstop(g_handle, mode);
            result = receiver;
            return result;
        }

        #region 初始化
        static ZMotionCardBus()
        {
            // Runs once per type, before the first use of ZMotionCardBus. InitializeModule is
            // called before GetText is used to build axisFile, the base directory with a text
            // appended.
            UpdateAvailableCardInfoWhenCreate();
            InitializeModule();
            axisFile = (string)ConcatText(GetBaseDirectory(GetCurrentDomain()), GetText(4292));
        }
        public override int IniBus()
        {
            int ret = 0;
            float feedBack = 0;
            // If the first user-variable read fails, or the value is already 1, the method returns
            // 0 at once without writing or waiting.
            if (ReadUserVar(0, GetText(16452), out feedBack) != 0 || feedBack == 1)
            {
                return ret;
            }
            LogHelper.Info((string)ConcatText(GetText(16484), IP));
            // Writes 1 to a second user variable, then polls the first one until the controller
            // sets it to 1.
            WriteUserVar(0, GetText(16526), 1f);
            Stopwatch timeTest = new Stopwatch();
            timeTest.Start();
            //开始等待板卡初始化完成
            while (true)
            {
                if (ReadUserVar(0, GetText(16452), out feedBack) == 0 && feedBack == 1)
                {
                    break;
                }
                // Polling runs once per second for at most 60 seconds, so about 60 reads before it
                // gives up.
                if (timeTest.ElapsedMilliseconds >= 60000)
                {
                    break;
                }
                Thread.Sleep(1000);
            }
            // 0 only when the last value read was 1, otherwise -1.
            ret = feedBack == 1 ? 0 : -1;
            LogHelper.Info(string.Concat(GetText(16554), (feedBack == 1 ? GetText(5996) : GetText(5918)), GetText(16580), IP));
            return ret;
        }

        private void StartCardScanThread()
        {
            // The thread is created only once per instance. As a background thread it does not
            // keep the process alive.
            if (trdHeartbeat == null)
            {
                trdHeartbeat = new Thread(CardScan);
                trdHeartbeat.IsBackground = true;
                //启动线程
                trdHeartbeat.Start();
            }
        }
        private void CardScan()
        {
            int failCount = 0;
            while (true)
            {
                // Pings the card every second and counts consecutive failures. The count returns
                // to 0 after a successful ping or after reaching 5.
                bool pingFailed = !PingCard(IP);
                if (pingFailed)
                {
                    failCount++;
                    if (failCount >= 5)
                    {
                        failCount = 0;
                    }
                }
                else
                {
                    failCount = 0;
                }
                Thread.Sleep(1000);
            }
        }
        #endregion
        #region 轴锁定
        //加载参数
        public override int IniAxis()
        {
            int ret = 0;
            HXAxis hxAxis;
            int axisIndex = 0;
            // Axes are set up in index order from 0 to AxesCount - 1. The first nonzero code stops
            // the loop and is returned, so later axes stay unconfigured. With no axes the method
            // returns 0.
            while (axisIndex < AxesCount)
            {
                //循环构建控制卡的轴实例
                hxAxis = AxisCollect[axisIndex];
                ret = SetAxisParam(hxAxis);
                if (ret != 0)
                {
                    return ret;
                }
                // Alarms are cleared after the parameters are written and before the servo is
                // switched on.
                ret = ClearAxisAlarm(hxAxis);
                if (ret != 0)
                {
                    return ret;
                }
                ret = ServoOperation(hxAxis, true);
                if (ret != 0)
                {
                    return ret;
                }
                axisIndex++;
            }
            return ret;
        }
        #endregion

        #region 网络检测
        private bool CheckNetworkStable(int maxErrorCount)
        {
            return true;
        }
        private bool PingCard(string ip)
        {
            bool flagResult = false;
            try
            {
                Ping ping = new Ping();
                // Uses a 500 ms timeout. Any status other than Success counts as unreachable.
                PingReply pingReply = ping.Send(ip, 500);
                if (pingReply.Status == IPStatus.Success)
                {
                    flagResult = true;
                }
            }
            catch (Exception)
            {
                // Exceptions from Send, such as an unusable address, are reported as unreachable
                // rather than thrown.
                flagResult = false;
            }
            return flagResult;
        }
        #endregion

        #region 中断启动
        private bool IsCheckIntervalElapsed(int interval = 1000)
        {
            int tick = GetTickCount();
            bool flagOK;
            // In the normal case, true only when more than interval ms have passed. For example,
            // with lastCheckTick 1000 and tick 2500, 1500 > 1000 gives true, while tick 1800 gives
            // false.
            if (tick > lastCheckTick)
            {
                flagOK = tick - lastCheckTick > interval;
            }
            else
            {
                // Environment.TickCount wraps to negative values. A tick below the last one is
                // taken as a wrap and counts as elapsed, while an equal tick does not.
                flagOK = tick < lastCheckTick;
            }
            if (!flagOK)
            {
                return false;
            }
            // The reference tick moves only on success, so failed checks keep measuring from the
            // last accepted one.
            lastCheckTick = tick;
            return true;
        }
        #endregion
        internal static void InitializeModule()
        {
            mlk6V0My5dP7y7U6vpo.ap9A8MfzjhjSB2M7ebq.JE5xT3ezel5EV();
        }
        internal static string GetText(int id)
        {
            // The result is cast to string, so a non-string result throws InvalidCastException.
            return (string)beWcuif8CwO8SXnX8qM.qDFJfafRNZVqbPx63gX.IhVlJicxwu(id);
        }
        internal static int GetTickCount()
        {
            return Environment.TickCount;
        }
        /// <summary>
        /// Like the other object-typed wrappers here, this casts its arguments and throws
        /// InvalidCastException when an argument is of another type.
        /// </summary>
        internal static void SetDeviceName(object device, object deviceName) => ((DeviceBase)device).DeviceName = (string)deviceName;
        internal static object GetSoftwareInformation()
        {
            return DBAccessor.GetAvailableSoftwareInformation();
        }
        internal static object GetCurrentDomain()
        {
            return AppDomain.CurrentDomain;
        }
        internal static object GetBaseDirectory(object domain) => ((AppDomain)domain).BaseDirectory;
        internal static object GetSoftwareDeviceNumber(object information) => ((DataRWDalDrive.Model.SoftwareInformation)information).software_device_number;
        internal static object GetSerialNumber(object information) => ((DataRWDalDrive.Model.SoftwareInformation)information).serial_number;
        internal static bool IsNullOrEmptyText(object text)
        {
            return string.IsNullOrEmpty((string)text);
        }
        internal static object ConcatText(object first, object second)
        {
            return string.Concat((string)first, (string)second);
        }
        /// <summary>
        /// parts must be a string array. Null elements are treated as empty by string.Concat.
        /// </summary>
        internal static object ConcatAll(object parts)
        {
            return string.Concat((string[])parts);
        }
        internal static bool FileExists(object path)
        {
            return File.Exists((string)path);
        }
        /// <summary>
        /// Replaces the document's content with the parsed text and throws XmlException on
        /// malformed input.
        /// </summary>
        internal static void LoadXmlText(object document, object xml) => ((XmlDocument)document).LoadXml((string)xml);
        internal static object ConcatText(object first, object second, object third)
        {
            return string.Concat((string)first, (string)second, (string)third);
        }
        /// <summary>
        /// Returns null when no node matches the XPath.
        /// </summary>
        internal static object SelectNode(object node, object xpath) => ((XmlNode)node).SelectSingleNode((string)xpath);
        internal static object GetUtf8Encoding()
        {
            return Encoding.UTF8;
        }
        internal static object ReadAllText(object reader) => ((TextReader)reader).ReadToEnd();
        internal static void DisposeObject(object disposable) => ((IDisposable)disposable).Dispose();
        internal static object GetAttributes(object node) => ((XmlNode)node).Attributes;
        /// <summary>
        /// Returns null when the attribute is missing.
        /// </summary>
        internal static object GetAttribute(object attributes, object name) => ((XmlAttributeCollection)attributes)[(string)name];
        internal static object GetNodeValue(object node) => ((XmlNode)node).Value;
        internal static object TrimText(object text) => ((string)text).Trim();
        internal static object GetInnerXml(object node) => ((XmlNode)node).InnerXml;
        internal static void SetTipNum(object card, int tipNum) => ((CardBase)card).TipNum = tipNum;
        internal static int ToInt32Value(object text)
        {
            // A null string gives 0. Non-numeric text throws FormatException, and out-of-range
            // numbers throw OverflowException.
            return Convert.ToInt32((string)text);
        }
    }
}
