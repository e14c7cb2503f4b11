/*
 * Drives a two-axis gripper, with a grip axis and a rotate axis, through a motor driver bus that
 * it looks up by name in the device manager. The public constructor builds the config path from
 * the software information and reads the device's GripperCfg node. From that node it takes the
 * motion device name and fills GrippersCollect. Initial must run before the other operations,
 * because it binds the bus they all use. Grip and Rotate issue an absolute move and then poll
 * IsMoveStop. The stop methods signal a running wait through the shared IsRunning and IsStop
 * flags.
 */
using DriverLibrary;
using DataRWDalDrive;
using DataRWDalDrive.Model;
using log4net;

using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using DriverManager.DriverLibrary;
using System.Threading;
using System.Diagnostics;

namespace DriverManager.HXGripper_HC
{
    public class HCGripper : GripperBase
    {
        #region "成员"

        /// <summary>
        /// Stays null until Initial runs. Connected reports false while it is null, but the motion
        /// methods use it directly.
        /// </summary>
        private HCMotorDriverBus ioMotionDev = null; // 电机驱动总线
        /// <summary>
        /// This field is static, so each public constructor call overwrites the path for every
        /// instance.
        /// </summary>
        public static string gripperFile = AppDomain.CurrentDomain.BaseDirectory + "Gripper.xml"; // 机械手配置路径
        private XmlNode m_XmlNode = null;

        public string MotionName { get; set; }

        private bool isDisposed = false;
        /// <summary>
        /// isRotate and isCancel are set by Rotate and reset by Open, Close and a completed
        /// HomeMove.
        /// </summary>
        private bool isRotate = false;
        private bool isCancel = false;
        /// <summary>
        /// Added to every Rotate target angle. Open, Close and a completed HomeMove reset it to 0.
        /// </summary>
        private float ioCurValue = 0.0f;
        private int ioPointCount = 0;
        #endregion
        /// <summary>
        /// 無參數構造函數
        /// </summary>
        private HCGripper()
        {
            MotionName = "";
            isDisposed = false;
            m_XmlNode = null;

            isCancel = false;
            isRotate = false;
            ioCurValue = 0.0f;

            ioPointCount = 0;
        }
        /// <summary>
        /// 有參數構造函數
        /// </summary>
        public HCGripper(string deviceName):base()
        {
            MotionName = "";
            isDisposed = false;

            isCancel = false;
            isRotate = false;
            ioCurValue = 0.0f;

            ioPointCount = 0;

            DeviceName = deviceName;

            SoftwareInformation softwareInfo = DBAccessor.GetAvailableSoftwareInformation();
            // With software_device_number "A1" and serial_number "007", the path ends in
            // "Configuration\MachineCfg\A1_007Gripper.xml". With an empty serial it ends in
            // "A1Gripper.xml".
            gripperFile = AppDomain.CurrentDomain.BaseDirectory + "Configuration\\MachineCfg\\" + softwareInfo.software_device_number
                + (string.IsNullOrEmpty(softwareInfo.serial_number) ? string.Empty : "_" + softwareInfo.serial_number)
                + "Gripper.xml";

            // Must come before ReadMotionName and GB_ReadConfig, because both read m_XmlNode
            // rather than the file.
            m_XmlNode = ReadGripperConfig(deviceName);

            ReadMotionName();
            GB_ReadConfig(gripperFile);
        }

        #region "普通"
        /// <summary>
        /// 读取机械手配置
        /// </summary>
        /// <param name="atDeviceName"></param>
        /// <returns></returns>
        private XmlNode ReadGripperConfig(string atDeviceName)
        {
            string configText = "";
            XmlNode deviceNode = null;
            // A missing file yields null. ReadMotionName tolerates that with ?., and
            // GB_ReadConfig's try block catches and logs the resulting exception.
            if (!File.Exists(gripperFile))
                return null;
            configText = ReadConfigFile(gripperFile);
            XmlDocument xml = new XmlDocument();
            // With no resolver, external DTDs and entities referenced by the file are not fetched.
            xml.XmlResolver = null;
            xml.LoadXml(configText);
            // The leading "//" matches the path anywhere in the document, and only the first
            // DevCfg whose Name equals the device name is used.
            deviceNode = xml.SelectSingleNode("//FENTATRAWinObj/DriversCfg/DevCfg[@Name='" + atDeviceName + "']");
            if (deviceNode == null)
            {
                return null;
            }
            return deviceNode.SelectSingleNode("GripperCfg");
        }
        /// <summary>
        /// 设备读文件
        /// </summary>
        /// <param name="atFileName"></param>
        /// <returns></returns>
        private String ReadConfigFile(string atFileName)
        {
            // FileShare.ReadWrite lets the file be read while another process still has it open
            // for writing.
            using (FileStream fs = new FileStream(atFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader sr = new StreamReader(fs, Encoding.UTF8))
                return sr.ReadToEnd();
        }
        /// <summary>
        /// 获取配置信息
        /// </summary>
        /// <param name="atConfigNode"></param>
        /// <param name="atConfigName"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        private String GetConfigValue(XmlNode atConfigNode, String atConfigName, string defaultValue)
        {
            // Returns the default untouched when the node or the attribute is missing; otherwise
            // it returns the attribute value trimmed. For example, BaseWidth=" 12.5 " gives
            // "12.5".
            bool breakFlag = false;
            string tempStr = defaultValue;
            if (atConfigNode == null)
            {
                return tempStr;
            }
            XmlAttribute valueAttribute = atConfigNode.Attributes[atConfigName];
            breakFlag = valueAttribute == null;
            if (breakFlag)
            {
                return tempStr;
            }
            tempStr = valueAttribute.Value.Trim();
            return tempStr;
        }
        /// <summary>
        /// 读取运动控制设备名称
        /// </summary>
        private void ReadMotionName()
        {
            // m_XmlNode is null when the file or device entry is missing; MotionName then stays
            // as it is.
            XmlNode motionNode = m_XmlNode?.SelectSingleNode("MotionName");
            if (motionNode != null)
            {
                MotionName = motionNode.InnerXml.Trim();
            }
        }
        /// <summary>
        /// 读取夹爪
        /// </summary>
        /// <param name="atFile"></param>
        private void GB_ReadConfig(string atFile)
        {
            try
            {
                XmlNode gripperCollection = m_XmlNode.SelectSingleNode("GripperCollection");
                // A missing pointCount converts to 0 through the default value. Any conversion
                // error is caught below, leaving GrippersCollect partly filled.
                ioPointCount = Convert.ToInt32(GetConfigValue(gripperCollection, "pointCount", "0"));

                if (gripperCollection != null)
                {
                    // Comments and whitespace nodes inside GripperCollection are skipped, so only
                    // elements become grippers.
                    foreach (XmlNode nodeChildNodes in gripperCollection.ChildNodes)
                    {
                        if (nodeChildNodes.NodeType != XmlNodeType.Element)
                        {
                            continue;
                        }
                        HXGripper hXGripper = new HXGripper();
                        // Missing numeric attributes fall back to "0". A value that does not parse
                        // throws, and the catch below ends the loop with only the earlier grippers
                        // added.
                        hXGripper.GripperId = Convert.ToInt32(GetConfigValue(nodeChildNodes, "id", "0"));
                        hXGripper.Name = GetConfigValue(nodeChildNodes, "name", string.Empty);
                        hXGripper.MotionCaption = GetConfigValue(nodeChildNodes, "MotionCaption", string.Empty);
                        hXGripper.BaseWidth = Convert.ToSingle(GetConfigValue(nodeChildNodes, "BaseWidth", "0"));
                        hXGripper.ReferencePanelWidth = Convert.ToSingle(GetConfigValue(nodeChildNodes, "ReferencePanelWidth", "0"));
                        hXGripper.ReferencePanelLength = Convert.ToSingle(GetConfigValue(nodeChildNodes, "ReferencePanelLength", "0"));
                        hXGripper.YieldStartAxisxPos = Convert.ToSingle(GetConfigValue(nodeChildNodes, "YieldStartAxisxPos", "0"));
                        hXGripper.YieldAxisYMovetoPos = Convert.ToSingle(GetConfigValue(nodeChildNodes, "YieldAxisYMovetoPos", "0"));
                        hXGripper.YieldTipStartGrabRotatePos = Convert.ToSingle(GetConfigValue(nodeChildNodes, "YieldTipStartGrabRotatePos", "0"));
                        hXGripper.YieldTipCenterGrabFBPos = Convert.ToSingle(GetConfigValue(nodeChildNodes, "YieldTipCenterGrabFBPos", "0"));
                        hXGripper.YieldAxisGrabRotatetoPos = Convert.ToSingle(GetConfigValue(nodeChildNodes, "YieldAxisGrabRotatetoPos", "0"));
                        // A flag is true only when the trimmed value is exactly "true". "True" or
                        // "1" gives false.
                        hXGripper.IsRotateInHoming = GetConfigValue(nodeChildNodes, "IsRotateInHoming", string.Empty) == "true";
                        hXGripper.CurrentValueObjectInHand = Convert.ToSingle(GetConfigValue(nodeChildNodes, "CurrentValueObjectInHand", "0"));
                        hXGripper.IsCheckObjectInHand = GetConfigValue(nodeChildNodes, "IsCheckObjectInHand", string.Empty) == "true";
                        hXGripper.RotateEnable = GetConfigValue(nodeChildNodes, "RotateEnable", string.Empty) == "true";

                        GrippersCollect.Add(hXGripper);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("读取夹爪配置异常", ex);
            }
        }

        /// <summary>
        /// 按名称获取轴
        /// </summary>
        /// <param name="axisName"></param>
        /// <returns></returns>
        private HXAxis GetAxis(string axisName)
        {
            // Returns the first axis whose Name matches exactly, or null when none does.
            HXAxis axis = ioMotionDev.AxisCollect.ToList().Find(item => item.Name == axisName);
            return axis;
        }

        #endregion
        #region "属性"
        public override bool Connected
        {
            get
            {
                // Recomputed from the bus on every read, so a value written through the setter
                // lasts only until the next get.
                _connected = ioMotionDev != null && ioMotionDev.Connected;
                return _connected;
            }
            set
            {
                _connected = value;
            }
        }
        #endregion
       
        #region "继承基类"
        public override int Initial()
        {
            int ret = 0;
            // The "as" cast gives null when the registered device is not an HCMotorDriverBus.
            ioMotionDev = Singleton<DeviceManager>.Instance.DeviceDic[MotionName] as HCMotorDriverBus;
            AxisCollect = ioMotionDev.AxisCollect;
            ret = ioMotionDev.Initial();
            IsRunning = false;
            IsStop = false;
            return ret;
        }
        public override int Open()
        {
            int ret = 0;
            // The bus is opened only when it is not already connected. The gripper's state flags
            // are reset in either case.
            if (!ioMotionDev.Connected)
            {
                ret = ioMotionDev.Open();
            }
            IsRunning = false;
            IsStop = false;
            isRotate = false;
            isCancel = false;
            ioCurValue = 0.0f;
            return ret;
        }
        public override int Close()
        {
            int ret = 0;
            if (ioMotionDev != null)
            {
                ioMotionDev.Close();
            }
            IsRunning = false;
            // Setting IsStop to true here makes any IsMoveStop poll still running end as
            // cancelled.
            IsStop = true;
            isRotate = false;
            isCancel = false;
            ioCurValue = 0.0f;
            return ret;
        }


        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            // Repeat calls are no-ops. The disposing argument is not consulted, so Close runs on
            // the first call either way.
            if (isDisposed)
            {
                return;
            }
            Close();
            isDisposed = true;
        }

        #endregion

        #region "继承基类"——夹爪

        public override int HomeMove(HXGripper hXGripper, int timeOut = 60)
        {
            int ret = 0;
            IsRunning = true;
            IsStop = false;
            // MotionCaption holds "grip,rotate". For example, "X1, R1" gives grip axis "X1" and
            // rotate axis "R1". A caption with no comma makes IndexOf return -1, and Substring(0,
            // -1) then throws.
            string gripAxisName = hXGripper.MotionCaption.Substring(0, hXGripper.MotionCaption.IndexOf(',')).Trim();
            string rotateAxisName = hXGripper.MotionCaption.Substring(hXGripper.MotionCaption.IndexOf(',') + 1).Trim();
            HXAxis gripAxis = GetAxis(gripAxisName);
            // The grip axis is homed first. The rotate axis is homed only if that succeeds, and
            // the first nonzero code is returned.
            ret = ioMotionDev.HomeMove(gripAxis, timeOut);
            if (ret != 0)
            {
                IsRunning = false;
                return ret;
            }
            HXAxis rotateAxis = GetAxis(rotateAxisName);
            ret = ioMotionDev.HomeMove(rotateAxis, timeOut);
            if (ret != 0)
            {
                IsRunning = false;
                return ret;
            }
            // The rotation offset and flags are cleared only after both axes have homed
            // successfully.
            isRotate = false;
            isCancel = false;
            ioCurValue = 0.0f;
            IsRunning = false;
            return ret;
        }

        public override int HomeMove(HXAxis axis, int timeOut = 60)
        {
            int ret = 0;
            IsRunning = true;
            IsStop = false;
            ret = ioMotionDev.HomeMove(axis, timeOut);
            IsRunning = false;
            return ret;
        }

        public override int StopMove(HXGripper hXGripper)
        {
            int ret = 0;
            string gripAxisName = hXGripper.MotionCaption.Substring(0, hXGripper.MotionCaption.IndexOf(',')).Trim();
            string rotateAxisName = hXGripper.MotionCaption.Substring(hXGripper.MotionCaption.IndexOf(',') + 1).Trim();
            HXAxis gripAxis = GetAxis(gripAxisName);
            // If stopping the grip axis fails, the rotate axis is still stopped and the grip error is returned.
            ret = ioMotionDev.StopMove(gripAxis);
            HXAxis rotateAxis = GetAxis(rotateAxisName);
            int rotateRet = ioMotionDev.StopMove(rotateAxis);
            // A grip-axis error takes priority; the rotate result is reported only when the grip
            // stop returned 0.
            if (ret == 0)
            {
                ret = rotateRet;
            }
            // IsStop is raised only while a motion is in progress, so a waiting IsMoveStop sees it
            // and cancels. A stop while idle leaves IsStop false.
            if (IsRunning)
            {
                IsStop = true;
            }
            return ret;
        }

        public override int StopMove(HXAxis axis)
        {
            int ret = 0;
            ret = ioMotionDev.StopMove(axis);
            if (IsRunning)
            {
                IsStop = true;
            }
            return ret;
        }

        public override int StopMoveAll()
        {
            int ret = 0;
            // The return codes are added together. For example, one axis returning -1 and the rest
            // 0 gives -1.
            ioMotionDev.AxisCollect.ToList().ForEach(axis => ret += ioMotionDev.StopMove(axis));
            if (IsRunning)
            {
                IsStop = true;
            }
            return ret;
        }

        public override int Grip(HXGripper hXGripper, float position, int speedRatio = 100, float force = 0, int timeOut = 60)
        {
            int ret = 0;
            IsRunning = true;
            IsStop = false;
            string gripAxisName = hXGripper.MotionCaption.Substring(0, hXGripper.MotionCaption.IndexOf(',')).Trim();
            HXAxis gripAxis = GetAxis(gripAxisName);
            ret = ioMotionDev.MoveAbs(gripAxis, position, speedRatio);
            if (ret != 0)
            {
                return ret;
            }
            bool cancel = false;
            int retryCount = 0;
            // The loop waits at most twice and does not reissue the move. For example, with target
            // 10 and CurPos 9.98 after the first wait, the gap of 0.02 exceeds 0.01, so it waits
            // once more. It then returns ret even if the axis is still off target.
            do
            {
                if (!IsMoveStop(new HXAxis[] { gripAxis }, out cancel, timeOut))
                {
                    return -1;
                }
                // Cancel covers a lost connection, a servo alarm, a raised IsStop or the timeout.
                if (cancel)
                {
                    return -1;
                }
                retryCount++;
            } while (Math.Abs(gripAxis.CurPos - position) > 0.01 && retryCount < 2);
            return ret;
        }

        public override int CheckObjectInHand(HXGripper hXGripper, out bool check, bool renew = false)
        {
            int ret = 0;
            string gripAxisName = hXGripper.MotionCaption.Substring(0, hXGripper.MotionCaption.IndexOf(',')).Trim();
            HXAxis gripAxis = GetAxis(gripAxisName);
            float curValue = 0.0f;
            ret = ioMotionDev.GetMotorCurrent(gripAxis, out curValue);
            // The check is a strict comparison. With a threshold of 1.5, a current of 1.6 gives
            // true and a current of exactly 1.5 gives false.
            check = curValue > hXGripper.CurrentValueObjectInHand;
            return ret;
        }

        public override int Rotate(HXGripper hXGripper, float angle, int speedRatio = 100, float force = 0, int timeOut = 60)
        {
            int ret = 0;
            // A gripper with rotation disabled reports success without moving, and IsRunning and
            // IsStop are left unchanged.
            if (!hXGripper.RotateEnable)
            {
                return 0;
            }
            IsRunning = true;
            IsStop = false;
            string rotateAxisName = hXGripper.MotionCaption.Substring(hXGripper.MotionCaption.IndexOf(',') + 1).Trim();
            HXAxis rotateAxis = GetAxis(rotateAxisName);
            // isRotate is false only when the current position exceeds the target by more than 1.
            // For example, CurPos 90 with angle 0 gives 90 > 1, so false. CurPos 0 with angle 90
            // gives -90, so true.
            if (rotateAxis.CurPos - angle > 1f)
                isRotate = false;
            else
                isRotate = true;
            isCancel = isRotate;
            // The offset is added before the move, so the settle check below compares against the
            // offset target.
            angle += ioCurValue;
            ret = ioMotionDev.RotateAbs(rotateAxis, angle, speedRatio);
            if (ret != 0)
            {
                return ret;
            }
            bool cancel = false;
            int retryCount = 0;
            do
            {
                if (!IsMoveStop(new HXAxis[] { rotateAxis }, out cancel, timeOut))
                {
                    return -1;
                }
                if (cancel)
                {
                    return -1;
                }
                retryCount++;
            } while (Math.Abs(rotateAxis.CurPos - angle) > 0.01 && retryCount < 2);
            return ret;
        }
        #endregion

        /// <summary>
        /// 设置夹爪的运动速度
        /// </summary>
        /// <param name="speed"></param>
        /// <returns></returns>
        public override int SetVelocity(HXGripper hXGripper, float speed, float accel, float decel)
        {
            int ret = 0;
            // Only the grip axis, the part of MotionCaption before the comma, receives the new
            // speed, acceleration and deceleration.
            HXAxis axis = GetAxis(hXGripper.MotionCaption.Substring(0, hXGripper.MotionCaption.IndexOf(',')).Trim());
            ret = ioMotionDev.SetVelocity(axis, speed, accel, decel);
            return ret;
        }
        #region IMotionDriver
        /// <summary>
        /// The out parameter isCancel hides the isCancel field inside this method. Every exit path
        /// sets the result to true, so isCancel is what tells a finished move from a lost
        /// connection, an alarm, a stop or a timeout. Axes are looked up in the bus collection by
        /// AxisId, so the passed objects supply only their ids.
        /// </summary>
        public bool IsMoveStop(HXAxis[] axisIds, out bool isCancel, int timeOut = 60)
        {
            bool isAlarm = false;
            bool ret = false;
            isCancel = false;
            Stopwatch stopwatch = Stopwatch.StartNew();
            bool[] IsMoveStops = new bool[axisIds.Length];
            for (int ioIndex = 0; ioIndex < axisIds.Length; ioIndex++)
            {
                HXAxis axis = ioMotionDev.AxisCollect.ToList().Find(item => item.AxisId == axisIds[ioIndex].AxisId);
                // Clearing IsUpdated means an axis counts as stopped only after a fresh state
                // report. Without it, a stale "not moving" state from before the move could end
                // the wait at once.
                axis.AxisState.IsUpdated = false;
            }
            // This fixed one-second delay runs before polling on every call, giving the move time
            // to start.
            Thread.Sleep(1000);
            while (true)
            {
                if (!ioMotionDev.Connected)
                {
                    ret = true;
                    isCancel = true;
                    stopwatch.Stop();
                    break;
                }
                Thread.Sleep(100);
                for (int ioIndex = 0; ioIndex < axisIds.Length; ioIndex++)
                {
                    HXAxis axis = ioMotionDev.AxisCollect.ToList().Find(item => item.AxisId == axisIds[ioIndex].AxisId);
                    if (axis.AxisState.IsServoAlarm)
                    {
                        isAlarm = true;
                        ret = true;
                        isCancel = true;
                        stopwatch.Stop();
                        break;
                    }
                    // An axis is stopped only when it is not moving and its state has been updated
                    // since the reset above.
                    IsMoveStops[ioIndex] = !axis.AxisState.IsMove && axis.AxisState.IsUpdated;
                }
                if (isAlarm)
                {
                    break;
                }
                ret = IsMoveStops.All(item => item);
                if (ret)
                {
                    stopwatch.Stop();
                    break;
                }
                // timeOut is in seconds, so 60 means 60000 ms. This includes the initial
                // one-second sleep, because the stopwatch starts before it. IsStop is cleared here
                // so the next wait is not cancelled by the same stop.
                if (IsStop || stopwatch.ElapsedMilliseconds > timeOut * 1000)
                {
                    IsStop = false;
                    ret = true;
                    isCancel = true;
                    stopwatch.Stop();
                    break;
                }
            }
            // IsRunning is cleared on every exit, so a later StopMove no longer raises IsStop.
            IsRunning = false;
            return ret;
        }

        #endregion

    }
}
