/*
 * Drives grippers through a DHDriverBus taken from DeviceManager, with settings read from an XML
 * file. The constructor resolves the config path from the available software information, reads
 * this device's GripperConfig node, takes MotionName from it and builds HXGripper entries into
 * GrippersCollect. Initial must run before the other operations, since it binds busAxisCtrl and
 * the axis list. Open then pushes each gripper's parameters to the bus and starts its status
 * checking. Motion calls map a gripper to axes through its comma-separated MotionCaption and wait
 * in IsMoveStop, which IsStop can end early.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using DataRWDalDrive;
using DataRWDalDrive.Model;
using DriverLibrary;
using DriverManager.DriverLibrary;

namespace DriverManager.HXGripper_DH
{
    /// <summary>
    /// Shares IsRunning and IsStop with its base: motion methods raise IsRunning, stop methods
    /// raise IsStop only while IsRunning is true, and IsMoveStop reads IsStop to end a wait.
    /// </summary>
    public class DHGripper : GripperBase
    {
        /// <summary>
        /// Null until Initial assigns it. Every method except Close and the Connected getter
        /// dereferences it without a check.
        /// </summary>
        private DHDriverBus busAxisCtrl = null;
        /// <summary>
        /// Static, so all instances share it and each constructor overwrites it. The default under
        /// the base directory applies only before any instance is built.
        /// </summary>
        public static string gripperFile = AppDomain.CurrentDomain.BaseDirectory + "HXGripperConfig.xml";
        /// <summary>
        /// Null when the file or the device entry is missing. Both ParseMotionInformation and
        /// InitXmlNode read it.
        /// </summary>
        private XmlNode gripperConfigNode = null;
        /// <summary>
        /// Key that Initial uses to find the bus in DeviceManager.Instance.DeviceDic. It is
        /// replaced when the config has a MotionName element.
        /// </summary>
        public string MotionName { get; set; } = "夹爪运动";
        private bool _disposed = false;
        /// <summary>
        /// Read from the LIMITVELOCITYRATIO attribute of the HXGripper_DH node. If that attribute
        /// is absent, its conversion throws before any gripper is loaded.
        /// </summary>
        private int limitVelocityRatio = 0;


        /// <summary>
        /// Private, so instances can only be built with a device name.
        /// </summary>
        private DHGripper()
        {
        }

        public DHGripper(string deviceName)
        {
            DeviceName = deviceName;
            // The path becomes BaseDirectory\SOControl\<device
            // number>\<serial>\HXGripperConfig.xml, and the serial folder is left out when
            // serial_number is null or empty. For example, device number D1 and serial S2 give
            // ...SOControl\D1\S2\HXGripperConfig.xml.
            SoftwareInformation SoftInfo = DBAccessor.GetAvailableSoftwareInformation();
            gripperFile = AppDomain.CurrentDomain.BaseDirectory + "SOControl\\" + SoftInfo.software_device_number + (string.IsNullOrEmpty(SoftInfo.serial_number) ? string.Empty :string.Concat("\\",SoftInfo.serial_number)) + "\\HXGripperConfig.xml";
            // Returns null if the file or device entry is missing; the gripper then keeps its
            // default MotionName and loads no grippers.
            gripperConfigNode = LoadConfigXmlNode(deviceName);
            // Order matters: LoadConfigXmlNode reads the static gripperFile set just above, and
            // both later steps read gripperConfigNode.
            ParseMotionInformation();
            InitXmlNode(gripperFile);
        }

        /// <summary>
        /// 加载配置文件
        /// </summary>
        /// <param name="deviceName"></param>
        /// <returns></returns>
        private XmlNode LoadConfigXmlNode(string deviceName)
        {
            XmlNode node = null;
            XmlDocument xml = null;
            // A missing file yields null without an exception. A file that is not well-formed XML
            // makes LoadXml throw out of the constructor.
            if (File.Exists(gripperFile))
            {
                string xmlStream = ReadConfigText(gripperFile);
                xml = new XmlDocument();
                xml.LoadXml(xmlStream);
                // Takes the first device element under a devices element whose devicename
                // attribute equals deviceName exactly. Only its direct GripperConfig child is
                // returned.
                XmlNode deviceNode = xml.SelectSingleNode(string.Concat("//devices/device[@devicename='", deviceName, "']"));
                if (deviceNode != null)
                {
                    node = deviceNode.SelectSingleNode("GripperConfig");
                }
            }
            return node;
        }

        /// <summary>
        /// 读取配置文件内容
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private string ReadConfigText(string path)
        {
            // FileShare.ReadWrite lets the file be read while another process has it open for
            // writing.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }


        /// <summary>
        /// XmlNode属性获取
        /// </summary>
        /// <param name="xmlNode">传入的XmlNode(获取第index个)</param>
        /// <param name="attributeStr">需要查找的属性</param>
        /// <returns>返回根据属性确定的值</returns>
        private string GetXmlNodeAttribute(XmlNode xmlNode, string attributeStr, string defaultStr)
        {
            // Returns the trimmed attribute text, or defaultStr when the node or attribute is
            // absent. An attribute that is present but empty yields an empty string, not the
            // default.
            if ((xmlNode != null) && (xmlNode.Attributes[attributeStr] != null))
            {
                defaultStr = xmlNode.Attributes[attributeStr].Value.Trim();
            }
            return defaultStr;
        }

        /// <summary>
        /// 解析Motion的信息
        /// </summary>
        private void ParseMotionInformation()
        {
            // The null-conditional keeps a missing config node from throwing here. When the
            // element exists, its trimmed inner XML replaces MotionName.
            XmlNode node = gripperConfigNode?.SelectSingleNode("MotionName");
            if (node != null)
            {
                string motionName = node.InnerXml.Trim();
                MotionName = motionName;
            }
        }

        private void InitXmlNode(string str)
        {
            try
            {
                // When gripperConfigNode is null this throws, and the catch below logs it, leaving
                // GrippersCollect empty.
                var node = gripperConfigNode.SelectSingleNode("HXGripper_DH");
                limitVelocityRatio = Convert.ToInt32(GetXmlNodeAttribute(node, "LIMITVELOCITYRATIO", string.Empty));
                if (node != null)
                {
                    // Only element children count, and each one becomes one HXGripper; comments
                    // and whitespace between them are skipped.
                    foreach (XmlNode childNode in node)
                    {
                        if (childNode.NodeType != XmlNodeType.Element)
                        {
                            continue;
                        }
                        var obj = new HXGripper();
                        // Each Convert call throws FormatException on text that is not a number,
                        // including an empty default. The catch then ends the loop, so grippers
                        // added before the bad entry stay in GrippersCollect.
                        obj.GripperId = Convert.ToInt32(GetXmlNodeAttribute(childNode, "GRIPPERID", "0.0"));
                        obj.Name = GetXmlNodeAttribute(childNode, "NAME", string.Empty);
                        obj.MotionCaption = GetXmlNodeAttribute(childNode, "MOTIONCAPTION", string.Empty);
                        obj.BaseWidth = Convert.ToSingle(GetXmlNodeAttribute(childNode, "BASEWIDTH", "0.0"));
                        obj.BaseWidth2 = Convert.ToSingle(GetXmlNodeAttribute(childNode, "BASEWIDTH2", "0.0"));
                        obj.ReferencePanelWidth = Convert.ToSingle(GetXmlNodeAttribute(childNode, "REFERENCEPANELWIDTH", string.Empty));
                        obj.ReferencePanelLength = Convert.ToSingle(GetXmlNodeAttribute(childNode, "REFERENCEPANELLENGTH", string.Empty));
                        obj.Force = Convert.ToSingle(GetXmlNodeAttribute(childNode, "FORCE", "0.0"));
                        obj.YieldStartAxisxPos = Convert.ToSingle(GetXmlNodeAttribute(childNode, "YIELD_SE_AXISXPOS", string.Empty));
                        obj.YieldStartAxisyPos = Convert.ToSingle(GetXmlNodeAttribute(childNode, "YIELD_SE_AXISYPOS", string.Empty));
                        obj.YieldEndAxisxPos = Convert.ToSingle(GetXmlNodeAttribute(childNode, "YIELD_EE_AXISXPOS", string.Empty));
                        obj.YieldEndAxisyPos = Convert.ToSingle(GetXmlNodeAttribute(childNode, "REORIENT_SE_AXISYPOS", string.Empty));
                        obj.InvalidRotateStartAxisyPos = Convert.ToSingle(GetXmlNodeAttribute(childNode, "INVALIDROTATE_SE_AXISYPOS", string.Empty));
                        obj.YieldAxisYMovetoPos = Convert.ToSingle(GetXmlNodeAttribute(childNode, "YIELD_AXISYPOS", string.Empty));
                        obj.YieldTipStartGrabRotatePos = Convert.ToSingle(GetXmlNodeAttribute(childNode, "YIELD_TIP_SE_GRAB_ROTATEAXISPOS", string.Empty));
                        obj.YieldTipCenterGrabFBPos = Convert.ToSingle(GetXmlNodeAttribute(childNode, "YIELD_TIP_CENTER_GRAB_FBAXISPOS", string.Empty));
                        obj.YieldAxisGrabRotatetoPos = Convert.ToSingle(GetXmlNodeAttribute(childNode, "YIELD_AXIS_GRAB_ROTATEPOS", string.Empty));
                        // These flags are true only for the exact, case-sensitive text On.
                        obj.IsRotateInHoming = string.Equals("On", GetXmlNodeAttribute(childNode, "INCLUDEROTATE", string.Empty));
                        obj.IsCheckObjectInHand = string.Equals("On", GetXmlNodeAttribute(childNode, "CHECKHR", string.Empty));
                        obj.RotateEnable = string.Equals("On", GetXmlNodeAttribute(childNode, "ISROTATE", string.Empty));
                        // InstallDirection has an empty default, so a gripper entry without this
                        // attribute fails to convert.
                        obj.InstallDirection = Convert.ToInt32(GetXmlNodeAttribute(childNode, "INSTALLDIRECTION", string.Empty));
                        obj.ReferenceTipOffsetY = Convert.ToSingle(GetXmlNodeAttribute(childNode, "REFERENCETIPOFFSETY", "0.0"));
                        GrippersCollect.Add(obj);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged, not rethrown, so construction succeeds with whatever grippers
                // were parsed.
                LogHelper.Error("读取夹爪配置文件出错，请检查文件是否存在", ex);
            }
        }

        public override bool Connected
        {
            get
            {
                // Recomputed from the bus on every read, so a value written through the setter
                // lasts only until the next get.
                _connected = (busAxisCtrl != null) && busAxisCtrl.Connected;
                return _connected;
            }
            set
            {
                _connected = value;
            }
        }

        /// <summary>
        /// 初始化插补卡
        /// </summary>
        /// <returns></returns>
        public override int Initial()
        {
            int result = 0;
            // The as cast yields null when the entry is not a DHDriverBus, and the next line then
            // throws. MotionName must therefore name a registered DHDriverBus.
            busAxisCtrl = DeviceManager.Instance.DeviceDic[MotionName] as DHDriverBus;
            AxisCollect = busAxisCtrl.AxisCollect;
            result = busAxisCtrl.Initial();
            IsRunning = false;
            IsStop = false;
            return result;
        }

        /// <summary>
        /// 打开插补卡
        /// </summary>
        /// <returns></returns>
        public override int Open()
        {
            int result = 0;
            // Opening is skipped when the bus is already connected, but gripper parameters are
            // still pushed and status checking still started.
            if (!busAxisCtrl.Connected)
            {
                result = busAxisCtrl.Open();
            }
            // Return codes are summed, so any nonzero total means at least one step returned
            // nonzero. For example, Open returning 0 and two grippers returning 0 and -1 give -1.
            foreach (HXGripper gripper in GrippersCollect)
            {
                result += busAxisCtrl.SetGripperParam(gripper);
            }
            busAxisCtrl.StartCheckAxisStatus();
            IsRunning = false;
            IsStop = false;
            return result;
        }

        /// <summary>
        /// 关闭插补卡
        /// </summary>
        /// <returns></returns>
        public override int Close()
        {
            // The null check lets Close and Dispose run even if Initial never ran. Close always
            // returns 0.
            if (busAxisCtrl != null)
            {
                busAxisCtrl.Close();
            }
            IsRunning = false;
            IsStop = false;
            return 0;
        }

        /// <summary>
        /// 释放插补卡对象
        /// </summary>
        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// 释放插补卡对象
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // _disposed makes repeated Dispose calls close the bus only once.
            if (!_disposed)
            {
                this.Close();
                _disposed = true;
            }
        }

        private HXAxis GetAxis(string axisName)
        {
            // Searches a ToList snapshot of the bus axes. List.Find returns null when no Name
            // matches, and Grip, Rotate and CheckObjectInHand dereference the result unchecked.
            return busAxisCtrl.AxisCollect.ToList().Find(delegate (HXAxis axis)
            {
                return axis.Name == axisName;
            });
        }

        /// <summary>
        /// 夹爪回原点
        /// </summary>
        /// <param name="hXGripper"></param>
        /// <returns></returns>
        public override int HomeMove(HXGripper hXGripper, int timeOut = 60)
        {
            int num = 0;
            IsRunning = true;
            // MotionCaption such as "GripAxis,RotateAxis" maps to axes by position. Index 0 is the
            // grip axis, and index 1 is the rotate axis, read only when RotateEnable is set.
            var strs = hXGripper.MotionCaption.Trim().Split(',');
            string axisName1 = strs[0];
            var axis1 = GetAxis(axisName1);
            num = busAxisCtrl.HomeMove(axis1, timeOut);
            // Homing and force codes accumulate in num, and IsHomeComplete is set true only when
            // that total is 0.
            num += busAxisCtrl.SetForce(axis1, 0.0f);
            bool rotateEnable = hXGripper.RotateEnable;
            if (rotateEnable)
            {
                string axisName2 = strs[1];
                var axis2 = GetAxis(axisName2);
                num += busAxisCtrl.HomeMove(axis2, timeOut);
                num += busAxisCtrl.SetForce(axis2, 0.0f);
            }
            Thread.Sleep(1000);
            busAxisCtrl.IsHomeComplete = (num == 0);
            IsRunning = false;
            return num;
        }

        /// <summary>
        /// 夹爪回原点
        /// </summary>
        /// <param name="axis"></param>
        /// <returns></returns>
        public override int HomeMove(HXAxis axis, int timeOut = 60)
        {
            int result = 0;
            IsRunning = true;
            // Single-axis variant: it sets no force, and IsHomeComplete reflects only this axis's
            // homing result.
            result = busAxisCtrl.HomeMove(axis, timeOut);
            Thread.Sleep(1000);
            busAxisCtrl.IsHomeComplete = (result == 0);
            IsRunning = false;
            return result;
        }

        /// <summary>
        /// 夹爪急停
        /// </summary>
        /// <param name="hXGripper"></param>
        /// <returns></returns>
        public override int StopMove(HXGripper hXGripper)
        {
            int num = 0;
            var strs = hXGripper.MotionCaption.Trim().Split(',');
            string axisName = strs[0];
            var axis = GetAxis(axisName);
            num = busAxisCtrl.StopMove(axis);
            // Raising IsStop makes a running IsMoveStop wait end with isCancel true. It is raised
            // only while IsRunning is true.
            if (IsRunning) IsStop = true;
            return num;
        }

        /// <summary>
        /// 夹爪急停
        /// </summary>
        /// <param name="axis"></param>
        /// <returns></returns>
        public override int StopMove(HXAxis axis)
        {
            int num = 0;
            num = busAxisCtrl.StopMove(axis);
            if (IsRunning) IsStop = true;
            return num;
        }

        /// <summary>
        /// 夹爪轴急停
        /// </summary>
        /// <returns></returns>
        public override int StopMoveAll()
        {
            if (IsRunning) IsStop = true;
            // Stops every axis on the bus, not only one gripper's, and returns the sum of their
            // codes.
            return busAxisCtrl.AxisCollect.ToList().Sum(delegate (HXAxis axis) { return busAxisCtrl.StopMove(axis); });
        }

        /// <summary>
        /// 夹爪移动
        /// </summary>
        /// <param name="position"></param>
        /// <returns></returns>
        public override int Grip(HXGripper hXGripper, float position, int speedRatio = 100, float force = 0.0f, int timeOut = 60)
        {
            int num = 0;
            IsRunning = true;
            IsStop = false;
            var strs = hXGripper.MotionCaption.Trim().Split(',');
            string axisName = strs[0];
            var axis = GetAxis(axisName);
            // A force of 0 means use the axis's configured Force.
            if (force == 0.0f)
            {
                force = axis.Force;
            }
            // Clamp: with speedRatio 100 and MaxSpeed 80.6, the int cast gives 80, so the move
            // runs at ratio 80.
            if (speedRatio > (int)axis.MoveParam.MaxSpeed)
            {
                speedRatio = (int)axis.MoveParam.MaxSpeed;
            }
            // Force is sent only when it differs from the cached CurForce, and the cache is
            // updated only after SetForce returns 0.
            if (axis.CurForce != force)
            {
                num = busAxisCtrl.SetForce(axis, force);
                if (num != 0)
                {
                    return num;
                }
                axis.CurForce = force;
            }
            num = busAxisCtrl.MoveAbs(axis, position, speedRatio);
            if (num != 0)
            {
                return num;
            }
            bool isCancel;
            // IsMoveStop returns true on every exit, so the -1 comes from isCancel, which is set
            // by an alarm, a rotate stall, IsStop or a timeout.
            if (!IsMoveStop(new HXAxis[] { axis }, out isCancel, timeOut) || isCancel)
            {
                return -1;
            }
            return num;
        }

        /// <summary>
        /// 旋转夹爪
        /// </summary>
        /// <param name="hXGripper"></param>
        /// <param name="angle"></param>
        /// <param name="speedRatio"></param>
        /// <param name="force"></param>
        /// <returns></returns>
        public override int Rotate(HXGripper hXGripper, float angle, int speedRatio = 100, float force = 0.0f, int timeOut = 60)
        {
            int num = 0;
            bool rotateEnable = hXGripper.RotateEnable;
            // With rotation disabled this returns 0, the same code as a successful rotation,
            // without touching any axis.
            if (!rotateEnable)
            {
                return num;
            }
            IsRunning = true;
            IsStop = false;
            var strs = hXGripper.MotionCaption.Trim().Split(',');
            // The rotate axis is index 1, so a caption without a comma throws
            // IndexOutOfRangeException here.
            string axisName = strs[1];
            var axis = GetAxis(axisName);
            // Unlike Grip, a force of 0 keeps whatever force the axis already has instead of using
            // the axis default.
            if (force != 0.0f && axis.CurForce != force)
            {
                num = busAxisCtrl.SetForce(axis, force);
                if (num != 0)
                {
                    return num;
                }
                axis.CurForce = force;
            }
            if (speedRatio > (int)axis.MoveParam.MaxSpeed)
            {
                speedRatio = (int)axis.MoveParam.MaxSpeed;
            }
            num = busAxisCtrl.RotateAbs(axis, angle, speedRatio);
            if (num != 0)
            {
                return num;
            }
            bool isCancel;
            if (!IsMoveStop(new HXAxis[] { axis }, out isCancel, timeOut) || isCancel)
            {
                return -1;
            }
            return num;
        }

        /// <summary>
        /// 检查气爪夹持情况
        /// </summary>
        /// <param name="hXGripper"></param>
        /// <param name="check"></param>
        /// <param name="renew"></param>
        /// <returns></returns>
        public override int CheckObjectInHand(HXGripper hXGripper, out bool check, bool renew = false)
        {
            var strs = hXGripper.MotionCaption.Trim().Split(',');
            string axisName = strs[0];
            var axis = GetAxis(axisName);
            if (renew)
            {
                // renew clears IsUpdated so the loop waits for a fresh status instead of using the
                // last one.
                axis.AxisState.IsUpdated = false;
            }
            // There is no timeout: polling every 100 ms, this blocks until something else sets
            // IsUpdated.
            while (!axis.AxisState.IsUpdated)
            {
                Thread.Sleep(100);
            }
            // The object counts as held when the grip axis state is 2. The method always returns
            // 0.
            check = (axis.AxisState.State == 2);
            return 0;
        }

        /// <summary>
        /// 设置轴速度
        /// </summary>
        /// <param name="hXGripper"></param>
        /// <param name="speed"></param>
        /// <param name="accel"></param>
        /// <param name="decel"></param>
        /// <returns></returns>
        public override int SetVelocity(HXGripper hXGripper, float speed, float accel, float decel)
        {
            int result = 0;
            var strs = hXGripper.MotionCaption.Trim().Split(',');
            string axisName = strs[0];
            var axis = GetAxis(axisName);
            // Only the grip axis, index 0, gets the new speed and ramps.
            result = busAxisCtrl.SetVelocity(axis, speed, accel, decel);
            return result;
        }

        /// <summary>
        /// 获取错误描述
        /// </summary>
        /// <param name="axisState"></param>
        /// <returns></returns>
        private string GetErrorString(int axisState, bool isRotate)
        {
            // Maps a state code to the log text IsMoveStop writes. Rotate axes know codes 0 to 2,
            // grip axes 0 to 3, and any other code gives the unknown-state text.
            string result;
            if (isRotate)
            {
                switch (axisState)
                {
                    case 0:
                        result = "运动中";
                        break;
                    case 1:
                        result = "定位到坐标,任然有外力作用";
                        break;
                    case 2:
                        result = "旋转堵转";
                        break;
                    default:
                        result = "未知状态";
                        break;
                }
            }
            else
            {
                switch (axisState)
                {
                    case 0:
                        result = "运动中";
                        break;
                    case 1:
                        result = "定位到坐标,任然有外力作用";
                        break;
                    case 2:
                        result = "已达到自由松放";
                        break;
                    case 3:
                        result = "报警（负限位已触发）";
                        break;
                    default:
                        result = "未知状态";
                        break;
                }
            }
            return result;
        }

        /// <summary>
        /// 轴到位
        /// </summary>
        /// <param name="axisIds"></param>
        /// <returns></returns>
        public bool IsMoveStop(HXAxis[] axisIds, out bool isCancel, int timeOut = 60)
        {
            bool isAbnormal = false;
            bool result = false;
            isCancel = false;
            Stopwatch stopwatch = Stopwatch.StartNew();
            bool[] axisStatu = new bool[axisIds.Length];
            int[] axisValue = new int[axisIds.Length];
            string[] axisError = new string[axisIds.Length];
            // Marks each axis as moving and not updated, so a status from before the command
            // cannot satisfy the arrival check. Axes are looked up by AxisId in the bus's own
            // list, and a missing one throws.
            for (int i = 0; i < axisIds.Length; i++)
            {
                HXAxis axis = busAxisCtrl.AxisCollect.ToList().Find(a => a.AxisId == axisIds[i].AxisId);
                axis.AxisState.IsMove = true;
                axis.AxisState.IsUpdated = false;
            }
            // Gives a 1 s head start before the first poll. This time counts toward timeOut
            // because the stopwatch is already running.
            Thread.Sleep(1000);
            while (true)
            {
                // A lost connection is only logged, with an extra 1 s pause. The loop keeps
                // polling, and the timeout still ends it.
                if (!busAxisCtrl.Connected)
                {
                    LogHelper.Error("夹爪控制器未连接，轴：" + string.Join(",", axisIds.Select(a => a.ToString())));
                    Thread.Sleep(1000);
                }
                Thread.Sleep(100);
                for (int i = 0; i < axisIds.Length; i++)
                {
                    HXAxis axis = busAxisCtrl.AxisCollect.ToList().Find(a => a.AxisId == axisIds[i].AxisId);
                    // An alarm on any axis, or a fresh state 2 on a rotate axis, aborts the whole
                    // wait with isCancel true. The break leaves only the inner loop, so the
                    // isAbnormal check below ends the outer one.
                    if (axis.AxisState.IsAlarm || (axis.IsRotateAxis && axis.AxisState.State == 2 && axis.AxisState.IsUpdated))
                    {
                        isAbnormal = true;
                        result = true;
                        isCancel = true;
                        stopwatch.Stop();
                        LogHelper.Error("轴到位错误：" + (axis.AxisState.IsAlarm ? "报警" : "旋转堵转") + "，轴：" + string.Join(",", axisIds.Select(a => a.ToString())));
                        break;
                    }
                    // An axis has arrived when it is no longer moving and its status was refreshed
                    // after the command.
                    axisStatu[i] = (!axis.AxisState.IsMove) && axis.AxisState.IsUpdated;
                    axisValue[i] = axis.AxisState.State;
                    axisError[i] = GetErrorString(axis.AxisState.State, axis.IsRotateAxis);
                }
                if (isAbnormal)
                {
                    break;
                }
                // All axes must show arrival in the same poll.
                result = axisStatu.All(a => a);
                if (result)
                {
                    stopwatch.Stop();
                    break;
                }
                // Example: timeOut 60 ends the wait once more than 60000 ms have passed since the
                // start. IsStop is reset here so a stale stop does not cancel the next wait.
                if (IsStop || stopwatch.ElapsedMilliseconds > timeOut * 1000)
                {
                    bool stopped = IsStop;
                    IsStop = false;
                    result = true;
                    isCancel = true;
                    stopwatch.Stop();
                    LogHelper.Error("轴运动结束：" + (stopped ? "已停止" : "超时") + "，轴：" + string.Join(",", axisIds.Select(a => a.ToString())));
                    break;
                }
            }
            // Logs the state codes and messages from the last poll. After an abnormal exit,
            // entries for the failing axis and later ones keep values from the previous poll, or 0
            // and empty on the first poll.
            LogHelper.Debug("axis:" + string.Join(",", axisIds.Select(a => a.Name)) + "axm axis get state:" + string.Join(",", axisValue) + "axis error msg:" + string.Join(",", axisError));
            // IsRunning is cleared on every exit from the wait, whether the axes arrived or the
            // wait was cancelled.
            IsRunning = false;
            return result;
        }
    }
}
