/*
 * Reads gripper settings from an XML file whose path is built from the software record in the
 * database, then drives each gripper's axes through an RMDriverBus taken from the device manager.
 * The constructor resolves the file, finds this device's node, and loads the motion name and the
 * gripper list from it. Only Initial assigns bus_RMDriver, so Open, the motion methods and the
 * status queries rely on it having run first. Grip sends a move or push command and then blocks in
 * IsMoveStop, which polls axis state flags refreshed by the bus. StopMove sets IsStop while
 * IsRunning is true, and that polling loop reads IsStop to cancel the wait.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Xml;
using System.IO;
using DriverLibrary;
using System.Threading;
using DataRWDalDrive;
using DataRWDalDrive.Model;

namespace DriverManager.HXGripper_RM
{
    /// <summary>
    /// RimY夹爪
    /// </summary>
    public class RMGripper : GripperBase
    {
        #region 私有字段

        /// <summary>
        /// Set by Initial from the device dictionary entry named by MotionName and cleared by
        /// Close; Connected reports false while it is null.
        /// </summary>
        private RMDriverBus bus_RMDriver = null;
        /// <summary>
        /// Static, so all instances share one path; each constructor overwrites it, and
        /// GetGripperNode reads whichever path was set last.
        /// </summary>
        public static string gripperFile = AppDomain.CurrentDomain.BaseDirectory + Constant.FileNameHXGripper;
        private XmlNode gripperData = null;
        private bool isDisposed = false;
        /// <summary>
        /// Taken from the default-force attribute of the gripper list node; a missing attribute
        /// gives "0" and thus 0.
        /// </summary>
        private int iDefaultForce = 0;
        /// <summary>
        /// Holds the force of the latest Grip call; both HomeMove overloads reset it to 0.
        /// </summary>
        private float fLastForce = 0.0f;

        #endregion


        #region 构造函数

        /// <summary>
        /// 构造函数
        /// </summary>
        private RMGripper()
        {
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="deviceName"></param>
        public RMGripper(string deviceName)
        {
            this.DeviceName = deviceName;
            SoftwareInformation softWareInformation = DBAccessor.GetAvailableSoftwareInformation();
            // Example: device number A and serial 5 give BaseDirectory + "Config\A_5.xml"; an
            // empty or null serial gives "Config\A.xml".
            gripperFile = AppDomain.CurrentDomain.BaseDirectory + "Config\\" + softWareInformation.software_device_number + (string.IsNullOrEmpty(softWareInformation.serial_number) ? string.Empty : "_" + softWareInformation.serial_number) + ".xml";

            // gripperData is null when the file or node is missing; no motion name or grippers
            // are loaded then.
            this.gripperData = GetGripperNode(deviceName);
            // Both loaders read gripperData, so GetGripperNode has to run before them.
            LoadMotionName();
            LoadGrippers(gripperFile);
        }



        /// <summary>
        /// 根据夹爪名称获取相应的XmlNode.
        /// </summary>
        /// <param name="deviceName"></param>
        private XmlNode GetGripperNode(string deviceName)
        {
            XmlNode nodeRMGripper = null;
            // A missing file is not an error here; the method just returns null.
            bool blFileExisted = File.Exists(gripperFile);
            if (blFileExisted)
            {
                string strData = ReadFileText(gripperFile);
                XmlDocument xmlDocGripper = new XmlDocument();
                // Malformed XML makes LoadXml throw XmlException, which nothing here catches, so
                // the constructor fails.
                xmlDocGripper.LoadXml(strData);

                // The XPath is built by concatenating constants around the device name, so each
                // device selects its own section of the shared file.
                XmlNode nodeGrippers = xmlDocGripper.SelectSingleNode(Constant.XmlNodeGrippers + deviceName + Constant.XmlNodeGripper);
                if (null != nodeGrippers)
                {
                    nodeRMGripper = nodeGrippers.SelectSingleNode(Constant.XmlNodeRMGripper);
                }
            }

            return nodeRMGripper;
        }


        /// <summary>
        /// 读取文件内容.
        /// </summary>
        /// <param name="fileName">文件完整路径名.</param>
        private string ReadFileText(string fileName)
        {
            // FileShare.ReadWrite lets the file be read even while another handle has it open for
            // writing.
            using (FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader streamReader = new StreamReader(fileStream, System.Text.Encoding.UTF8))
            {
                return streamReader.ReadToEnd();
            }

        }


        /// <summary>
        /// 根据属性名称获取属性值.
        /// </summary>
        /// <param name="xNode"></param>
        /// <param name="attName"></param>
        /// <param name="attDefaultValue"></param>
        /// <returns></returns>
        private string GetAttrValue(XmlNode xNode, string attName, string attDefaultValue)
        {
            // Returns the trimmed attribute value, for example " 12 " becomes "12"; the default is
            // used only when the node or the attribute is absent, so an empty attribute yields ""
            // rather than the default.
            bool blNodeIsNull = (null == xNode);
            if (!blNodeIsNull)
            {
                XmlNode node = xNode.Attributes[attName];
                bool blNodeNotNull = (null != node);
                if (blNodeNotNull)
                {
                    return node.Value.Trim();
                }
            }

            return attDefaultValue;
        }


        /// <summary>
        /// 加载控制器名称.
        /// </summary>
        private void LoadMotionName()
        {
            // The null-conditional leaves MotionName as its empty-string initial value when
            // gripperData is null or has no such child.
            XmlNode nodeMotion = gripperData?.SelectSingleNode(Constant.XmlNodeMotionDll);
            if (null != nodeMotion)
            {
                MotionName = nodeMotion.InnerXml.Trim();
            }
        }


        /// <summary>
        /// 从配置文件中加载夹爪
        /// </summary>
        /// <param name="fileName"></param>
        private void LoadGrippers(string fileName)
        {
            try
            {
                XmlNode nodeGripper = gripperData.SelectSingleNode(Constant.XmlNodeGripperX);
                // Read before the null check because GetAttrValue returns the "0" default for a
                // null node.
                iDefaultForce = Convert.ToInt32(GetAttrValue(nodeGripper, Constant.XmlRgitNodeDefaultForce, "0"));
                if (null != nodeGripper)
                {
                    foreach (XmlNode nodeItem in nodeGripper.ChildNodes)
                    {
                        // Comments and whitespace nodes are skipped, so only element children
                        // become grippers.
                        if (nodeItem.NodeType != XmlNodeType.Element)
                        {
                            continue;
                        }
                        HXGripper hXGripper = new HXGripper();
                        // Each gripper element's attributes map to one HXGripper; Convert uses the
                        // current culture for the number format.
                        hXGripper.GripperId = Convert.ToInt32(GetAttrValue(nodeItem, Constant.XmlNodeID, "0"));
                        hXGripper.Name = (GetAttrValue(nodeItem, Constant.XmlNodeName, string.Empty));
                        hXGripper.MotionCaption = (GetAttrValue(nodeItem, Constant.XmlNodeMotionCaption, string.Empty));
                        // Width defaults to an empty string, which Convert.ToSingle rejects with
                        // FormatException; the catch below then ends loading, and grippers added
                        // earlier stay in the collection.
                        hXGripper.BaseWidth = Convert.ToSingle(GetAttrValue(nodeItem, Constant.XmlNodeWidth, string.Empty));
                        hXGripper.Force = Convert.ToSingle(GetAttrValue(nodeItem, Constant.XmlNodeForce, "0"));
                        hXGripper.ForceThreshold = Convert.ToSingle(GetAttrValue(nodeItem, Constant.XmlRgitNodeForceThreshold, "0"));
                        hXGripper.ReferencePanelWidth = Convert.ToSingle(GetAttrValue(nodeItem, Constant.XmlRgitNodeReferencePanelWidth, "0"));
                        hXGripper.ReferencePanelLength = Convert.ToSingle(GetAttrValue(nodeItem, Constant.XmlRgitNodeReferencePanelLength, "0"));
                        hXGripper.YieldStartAxisxPos = Convert.ToSingle(GetAttrValue(nodeItem, Constant.XmlRgitNodeYieldStartAxisxPos, "0"));
                        hXGripper.YieldStartAxisyPos = Convert.ToSingle(GetAttrValue(nodeItem, Constant.XmlRgitNodeYieldStartAxisyPos, "0"));
                        hXGripper.InvalidRotateStartAxisyPos = Convert.ToSingle(GetAttrValue(nodeItem, Constant.XmlRgitNodeInvalidRotateStartAxisyPos, "0"));
                        hXGripper.YieldAxisYMovetoPos = Convert.ToSingle(GetAttrValue(nodeItem, Constant.XmlRgitNodeYieldAxisYMovetoPos, "0"));
                        hXGripper.YieldTipStartGrabRotatePos = Convert.ToSingle(GetAttrValue(nodeItem, Constant.XmlRgitNodeYieldTipStartGrabRotatePos, "0"));
                        hXGripper.YieldTipCenterGrabFBPos = Convert.ToSingle(GetAttrValue(nodeItem, Constant.XmlRgitNodeYieldTipCenterGrabFBPos, "0"));
                        hXGripper.YieldAxisGrabRotatetoPos = Convert.ToSingle(GetAttrValue(nodeItem, Constant.XmlRgitNodeYieldAxisGrabRotatetoPos, "0"));
                        // These flags are true only when the trimmed attribute equals
                        // Constant.XmlRgitNodeValueTrue exactly; a missing attribute gives false.
                        hXGripper.IsRotateInHoming = GetAttrValue(nodeItem, Constant.XmlRgitNodeIsRotateInHoming, string.Empty) == Constant.XmlRgitNodeValueTrue;
                        hXGripper.IsCheckObjectInHand = GetAttrValue(nodeItem, Constant.XmlRgitNodeIsCheckObjectInHand, string.Empty) == Constant.XmlRgitNodeValueTrue;
                        hXGripper.RotateEnable = GetAttrValue(nodeItem, Constant.XmlRgitNodeRotateEnable, string.Empty) == Constant.XmlRgitNodeValueTrue;
                        hXGripper.OffsetX = Convert.ToSingle(GetAttrValue(nodeItem, Constant.XmlRgitNodeOffsetX, "0"));
                        hXGripper.OffsetY = Convert.ToSingle(GetAttrValue(nodeItem, Constant.XmlRgitNodeOffsetY, "0"));
                        // Open and Close iterate this base collection to set parameters and switch
                        // servos.
                        base.GrippersCollect.Add(hXGripper);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception stops the loop at that element and is only logged, so construction
                // still succeeds with a partial list.
                LogHelper.Error(Constant.LogGripperExtractFromConfigError, ex);
            }
        }

        #endregion


        #region 属性

        /// <summary>
        /// 控制器名称.
        /// </summary>
        public string MotionName { get; set; } = string.Empty;

        /// <summary>
		/// 连接标识.
		/// </summary>
        public override bool Connected
        {
            get
            {
                // Recomputed from the bus on every read, so a value written through the setter is
                // overwritten by the next get.
                this._connected = (null != bus_RMDriver) && (bus_RMDriver.Connected);
                return this._connected;
            }

            set => this._connected = (value);
        }

        #endregion



        #region 方法体

        /// <summary>
        /// 初始化.
        /// </summary>
        public override int Initial()
        {
            int result = 0;
            // The as cast yields null when the entry is not an RMDriverBus, and the next line then
            // throws NullReferenceException.
            bus_RMDriver = Singleton<DriverManager.DriverLibrary.DeviceManager>.Instance.DeviceDic[MotionName] as RMDriverBus;

            // Exposes the bus's own axis list through this gripper, so both refer to the same axis
            // objects.
            this.AxisCollect = bus_RMDriver.AxisCollect;// 更新轴信息

            // 初始化控制器
            result = bus_RMDriver.Initial();
            this.IsRunning = false;
            this.IsStop = false;

            return (result);
        }


        /// <summary>
        /// 打开.
        /// </summary>
        public override int Open()
        {
            int result = 0;
            // The variable is true when the bus is not yet connected, so Open is sent only then
            // and an existing connection is reused.
            bool blConnected = !bus_RMDriver.Connected;
            if (blConnected)
            {
                result = bus_RMDriver.Open();
            }

            // Servo-on and parameter results are summed with the open result; when every step
            // returns 0 the total is 0.
            foreach (HXGripper hXGripper in GrippersCollect)
            {
                result += this.ServoOperation(hXGripper, true);
                result += bus_RMDriver.SetGripperParam(hXGripper);
            }
            this.IsRunning = false;
            this.IsStop = false;

            //
            return (result);
        }


        /// <summary>
        /// 关闭.
        /// </summary>
        public override int Close()
        {
            int result = 0;

            if (null != bus_RMDriver)
            {
                // Servos are switched off before the bus is closed; these results and Close's are
                // not collected, so this method returns 0.
                foreach (HXGripper hXGripper in GrippersCollect)
                {
                    this.ServoOperation(hXGripper, false);
                }
                bus_RMDriver.Close();
                // Clearing the reference makes repeat calls skip this block and makes Connected
                // report false.
                bus_RMDriver = null;
            }
            this.IsRunning = false;
            this.IsStop = false;

            return (result);
        }


        /// <summary>
		/// 释放资源.
		/// </summary>
		public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
		/// 释放资源.
		/// </summary>
		protected virtual void Dispose(bool disposing)
        {
            // The flag makes Close run once even if Dispose is called again; Dispose also
            // suppresses the finalizer.
            if (!this.isDisposed)
            {
                this.Close();
                this.isDisposed = true;
            }
        }

        /// <summary>
		/// 析构函数.
		/// </summary>
		~RMGripper()
        {
            // The finalizer runs the same Close path when Dispose was never called.
            Dispose(false);
        }

        #endregion

        
        #region 轴操作

        /// <summary>
        /// 根据轴名称获取轴对象.
        /// </summary>
        /// <param name="axisName"></param>
        /// <returns></returns>
        private HXAxis GetAxisByName(string axisName)
        {
            // List.Find returns the first axis with that name, or null when none matches; callers
            // pass the result on unchecked.
            return bus_RMDriver.AxisCollect.ToList().Find(axis => axis.Name == axisName);
        }
        #endregion

        /// <summary>
        /// 清除报警
        /// </summary>
        /// <param name="hXGripper">夹爪对象。</param>
        public override int ClearAlarm(HXGripper hXGripper)
        {
            int result = this.bus_RMDriver.ClearAlarm(hXGripper);

            // 返回结果
            return result;
        }


        /// <summary>
        /// 伺服上使能或下使能。
        /// </summary>
        /// <param name="hXGripper">夹爪对象。</param>
        public override int ServoOperation(HXGripper hXGripper, bool servoOn)
        {
            int result = this.bus_RMDriver.ServoOperation(hXGripper, servoOn);

            // 返回结果
            return result;
        }


        #region 伸缩控制


        /// <summary>
        /// 回零.
        /// </summary>
        public override int HomeMove(HXGripper hXGripper, int timeOut = 60)
        {
            int result = 0;
            this.IsRunning = true;
            this.fLastForce = 0;
            this.ClearAlarm(hXGripper);//清除夹爪报警

            // MotionCaption is split on commas: index 0 names the gripper axis and index 1 the
            // rotation axis, which is read only when RotateEnable is set.
            string[] motionNameParams = hXGripper.MotionCaption.Trim().Split(',');
            //伸缩轴回零
            string gripperAxis = motionNameParams[0];
            HXAxis gripperAxisObj = this.GetAxisByName(gripperAxis);
            // Each homing result is added to result, so a zero total means both axes returned 0.
            result = bus_RMDriver.HomeMove(gripperAxisObj, timeOut);

            if (hXGripper.RotateEnable)
            {
                //转轴回零
                string rotateAxis = motionNameParams[1];
                HXAxis rotateAxisObj = this.GetAxisByName(rotateAxis);
                result += bus_RMDriver.HomeMove(rotateAxisObj, timeOut);
            }

            // Called after homing in both overloads, before IsRunning is cleared.
            bus_RMDriver.StartCheckAxisStatus();
            this.IsRunning = false;

            return result;
        }

        /// <summary>
        /// 回零.
        /// </summary>
        public override int HomeMove(HXAxis axis, int timeOut = 60)
        {
            this.IsRunning = true;
            this.fLastForce = 0;
            int result = bus_RMDriver.HomeMove(axis, timeOut);
            bus_RMDriver.StartCheckAxisStatus();

            // 返回函数执行结果.
            this.IsRunning = false;
            return result;
        }

        /// <summary>
        /// 停止运动.
        /// </summary>
        public override int StopMove(HXGripper hXGripper)
        {
            int result = 0;
            HXAxis axisTemp;
            string[] motionNameParams = hXGripper.MotionCaption.Trim().Split(',');
            string gripperAxis = motionNameParams[0];
            axisTemp = this.GetAxisByName(gripperAxis);
            result = bus_RMDriver.StopMove(axisTemp);
            // IsStop is raised only during a tracked motion; IsMoveStop polls it to cancel its
            // wait.
            if (IsRunning) IsStop = true;
            return result;
        }

        /// <summary>
        /// 停止运动.
        /// </summary>
        public override int StopMove(HXAxis axis)
        {
            int result = 0;
            result = bus_RMDriver.StopMove(axis);
            if (IsRunning) IsStop = true;
            return result;
        }

        /// <summary>
        /// 停止运动.
        /// </summary>
        public override int StopMoveAll()
        {
            int result = 0;
            // Stops every axis on the bus, not only this gripper's, and sums the results.
            bus_RMDriver.AxisCollect.ToList().ForEach(x => result += bus_RMDriver.StopMove(x));
            if (IsRunning) IsStop = true;
            return result;
        }
        #endregion
        /// <summary>
        /// 夹持。
        /// </summary>
        /// <param name="position">限制位置。</param>
        /// <param name="speedRatio">速度百分比。</param>
        /// <param name="force">夹持力。</param>
        public override int Grip(HXGripper hXGripper, float position, int speedRatio = 100, float force = 0f, int timeOut = 60)
        {
            // Stays -1 unless the command succeeds and the wait ends without cancellation.
            int retVal = -1;
            int result = 0;
            this.IsRunning = true;
            this.IsStop = false;
            string[] motionNameParams = hXGripper.MotionCaption.Trim().Split(',');
            string gripperAxis = motionNameParams[0];
            fLastForce = force;//保存上次操作力度
            HXAxis axis = GetAxisByName(gripperAxis);
            // A zero force means a plain absolute move; any other value selects the push command.
            if (force == 0f)
            {
                result = bus_RMDriver.MoveAbs(axis, 0, position, speedRatio);
            }
            else
            {
                // Splits the target into approach and push parts: position 10 gives approach 7 and
                // push 3, while position 2 gives approach 0 and push 2. The second speed is
                // speedRatio / 2 in integer division, so 75 becomes 37.
                float pushDistance = 3;
                if (position <= pushDistance)
                {
                    pushDistance = position;
                    position = 0f;
                }
                else
                {
                    position -= pushDistance;
                }
                result = bus_RMDriver.Push(axis, 1, position, pushDistance, speedRatio, speedRatio / 2, force);
            }

            // A nonzero command code is returned as is without waiting; otherwise the wait
            // decides, and alarm, stop request or timeout all give -1.
            if (result != 0)
            {
                retVal = result;
            }
            else
            {
                bool isCancel = false;
                bool isStopped = this.IsMoveStop(new HXAxis[] { axis }, out isCancel, timeOut);
                retVal = (!isStopped || isCancel) ? -1 : result;
            }
            return retVal;
        }

        /// <summary>
        /// 夹持.
        /// </summary>
        public override int Grip(HXGripper hXGripper, float position, float distance, int speedRatio = 100, int speedRatio2 = 50, float force = 0, int timeOut = 60)
        {
            int retVal = -1;
            int result = 0;
            this.IsRunning = true;
            this.IsStop = false;
            string[] motionNameParams = hXGripper.MotionCaption.Trim().Split(',');
            string gripperAxis = motionNameParams[0];
            fLastForce = force;//保存上次操作力度
            HXAxis axis = GetAxisByName(gripperAxis);
            if (force == 0f)
            {
                result = bus_RMDriver.MoveAbs(axis, 0, position, speedRatio);
            }
            else
            {
                // The caller supplies the approach position, push distance and second speed
                // directly; no 3-unit split is applied.
                result = bus_RMDriver.Push(axis, 1, position, distance, speedRatio, speedRatio2, force);
            }

            if (result != 0)
            {
                retVal = result;
            }
            else
            {
                bool isCancel = false;
                bool isStopped = this.IsMoveStop(new HXAxis[] { axis }, out isCancel, timeOut);
                retVal = (!isStopped || isCancel) ? -1 : result;
            }
            return retVal;
        }

        /// <summary>
        /// 是否有物体在手.
        /// </summary>
        public override int CheckObjectInHand(HXGripper hXGripper, out bool check, bool renew = false)
        {
            int count = 0;
            string[] motionNameParams = hXGripper.MotionCaption.Trim().Split(',');
            string gripperAxis = motionNameParams[0];
            HXAxis axis = GetAxisByName(gripperAxis);
            if (renew)
            {
                // Clearing the flag forces the loop below to wait for a force reading the bus
                // delivers after this call.
                axis.IsCurPosUpdated = false;     //重获力值数据
            }
            // This loop waits at most 60 seconds for the bus to set IsCurPosUpdated again, for
            // example after renew=true on a disconnected controller, and then returns -1.
            Stopwatch stopWatch = Stopwatch.StartNew();
            while (true)
            {
                if (axis.IsCurPosUpdated) break;
                else if (stopWatch.ElapsedMilliseconds > 60 * 1000)
                {
                    check = false;
                    return -1;
                }
                else Thread.Sleep(100);
            }
            // Strictly greater: with ForceThreshold 5 and CurForce 5, check is false.
            check = axis.CurForce > hXGripper.ForceThreshold;
            LogHelper.Debug($"{this.DeviceName}的当前力值是{axis.CurForce}");
            // count is never changed, so this method returns 0 once the force value arrives. The
            // result is passed only through check.
            return count;
        }

        /// <summary>
        /// 判断运动轴是否已经停止.
        /// </summary>
        public bool IsMoveStop(HXAxis[] axisIds, out bool isCancel, int timeOut = 60)
        {
            bool isAlarm = false;
            bool isStopped = false;
            isCancel = false;
            Stopwatch stopWatch = Stopwatch.StartNew();
            // One entry per axis, true once that axis is seen as stopped.
            bool[] mvStatusArr = new bool[axisIds.Length];
            int[] stateValueArr = new int[axisIds.Length];

            // 复位轴状态,等待状态刷新
            for (int i = 0; i < axisIds.Length; i++)
            {
                // Each axis is looked up by AxisId in the bus list and marked as moving and not
                // refreshed, so a stale stopped state from before the command cannot end the wait
                // at once; the following 1 s sleep gives the bus time to refresh.
                HXAxis axis = bus_RMDriver.AxisCollect.ToList().Find(x => x.AxisId == axisIds[i].AxisId);
                axis.AxisState.IsMove = true;
                axis.AxisState.IsUpdated = false;
            }
            Thread.Sleep(1000);

            while (true)
            {
                // A lost connection is only logged with an extra 1 s pause; the loop keeps going
                // until stop, timeout, alarm or completion.
                if (!bus_RMDriver.Connected)
                {
                    LogHelper.Error($"控制器未连接,轴{string.Join(",", axisIds.Select(x => x.ToString()))}无法获取状态！");
                    Thread.Sleep(1000);
                }
                Thread.Sleep(100);

                for (int i = 0; i < axisIds.Length; i++)
                {
                    HXAxis axis = bus_RMDriver.AxisCollect.ToList().Find(x => x.AxisId == axisIds[i].AxisId);
                    // An alarm on any axis ends the wait with isStopped and isCancel both true.
                    if (axis.AxisState.IsAlarm)
                    {
                        isAlarm = true;
                        isStopped = true;
                        isCancel = true;
                        stopWatch.Stop();
                        LogHelper.Error($"轴{string.Join(",", axisIds.Select(x => x.ToString()))}报警,异常中断运动！");
                        break;
                    }
                    // An axis counts as stopped only when the bus has refreshed it and cleared
                    // IsMove.
                    mvStatusArr[i] = !axis.AxisState.IsMove && axis.AxisState.IsUpdated;
                    stateValueArr[i] = axis.AxisState.State;
                }

                if (isAlarm)
                {
                    break;
                }

                // All() needs every axis stopped; one moving axis keeps the loop running.
                isStopped = mvStatusArr.All(x => x);
                if (isStopped)
                {
                    stopWatch.Stop();
                    break;
                }

                // timeOut is in seconds and counts from the start, including the first 1 s sleep:
                // 60 means more than 60000 ms. IsStop is reset so the next motion is not
                // cancelled.
                if (this.IsStop || (stopWatch.ElapsedMilliseconds > timeOut * 1000))
                {
                    this.IsStop = false;
                    isStopped = true;
                    isCancel = true;
                    stopWatch.Stop();
                    LogHelper.Error("运动" + (this.IsStop ? "被停止" : "超时") + ",异常中断运动的轴:" + string.Join(",", axisIds.Select(x => x.ToString())));
                    break;
                }
            }

            LogHelper.Debug($"轴{string.Join(",", axisIds.Select(x => x.Name))}的报警状态为{string.Join(",", stateValueArr)}");
            // After this, IsRunning is false, so a StopMove call arriving later does not set
            // IsStop.
            this.IsRunning = false;
            // Each exit of the loop sets isStopped true, so callers learn from isCancel whether
            // the motion completed or was ended by alarm, stop or timeout.
            return (isStopped);
        }

    }
}
