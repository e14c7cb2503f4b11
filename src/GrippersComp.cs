/*
 * Wraps a GripperBase driver and turns its integer error codes into bool results, where zero means
 * success. The constructor or SetSimulator picks the driver: either a fresh GripperBase, or the
 * entry for the device name in the DeviceManager singleton. Every later call forwards to that one
 * gripper field. Grippers and axes are looked up by name in the driver's own collections on each
 * call, and Initialize initialises and opens the driver. Dispose releases the driver once; the
 * finalizer does not.
 */
using DriverLibrary;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace DriverManager
{
    public class GrippersComp : ComponentBase, IDisposable
    {
        /// <summary>
        /// Driver that every control, stop and lookup method forwards to; it is replaced whenever
        /// SetSimulator runs.
        /// </summary>
        public GripperBase gripper = null;

        /// <summary>
        /// Kept so SetSimulator can fetch the same device from DeviceManager again.
        /// </summary>
        string DeviceName = string.Empty;
        public bool IsSimulator { get; set; } = false;
        public bool IsEMGStop { get; set; } = false;
        /// <summary>
        /// Set by the first Dispose(bool) call so that later calls do nothing.
        /// </summary>
        private bool disposed = false;
        
        /// <summary>
        /// 夾持器種類列表(氣壓、電動)
        /// </summary>
        public ObservableCollection<HXGripper> Grippers = new ObservableCollection<HXGripper>();

        /// <summary>
        /// 所有軸信息
        /// </summary>
        public ObservableCollection<HXAxis> Axes { get; set; } = new ObservableCollection<HXAxis>();

        private GrippersComp()
        {
        }

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="deviceName">device name</param>
        public GrippersComp(string deviceName)
        {
            DeviceName = deviceName;

            // IsSimulator still holds its false initializer at this point, so construction always
            // takes the DeviceManager branch; simulation is switched on afterwards through
            // SetSimulator.
            var isSimulator = this.IsSimulator;
            if (isSimulator)
            {
                gripper = new GripperBase();
            }
            else
            {
                gripper = Singleton<DriverLibrary.DeviceManager>.Instance.DeviceDic[deviceName] as GripperBase;
                // Grippers and Axes are pointed at the driver's own collections rather than
                // copies, so later name lookups see the same data.
                Grippers = gripper.GrippersCollect;
                Axes = gripper.AxisCollect;
            }
            _connected = gripper.Connected;
        }

        /// <summary>
        /// 設置模擬
        /// </summary>
        public void SetSimulator(bool isSimulator)
        {
            IsSimulator = isSimulator;
            if (isSimulator)
            {
                // Only the driver is replaced here; Grippers and Axes keep whatever they
                // referenced before.
                gripper = new GripperBase(); 
            }
            else
            {
                gripper = Singleton<DriverLibrary.DeviceManager>.Instance.DeviceDic[DeviceName] as GripperBase;
                Grippers = gripper.GrippersCollect;
                Axes = gripper.AxisCollect;
            }
        }

        /// <summary>
        /// 連接狀態
        /// </summary>
        public override bool Connected
        {
            get
            {
                // Each read refreshes the cached state from the driver rather than returning the
                // last stored value.
                _connected = gripper.Connected;
                return _connected;
            }
        }
        /// <summary>
        /// 初始化 + 連接
        /// </summary>
        public bool Initialize()
        {
            // Error codes from Initial and Open are added, with a 100 ms pause between the two
            // calls. The result is true only when their sum is zero: 0 + 0 gives true and 0 + 3
            // gives false.
            var err = gripper.Initial();
            Thread.Sleep(100);
            err += gripper.Open();
            bool ret;
            ret = err == 0;
            // Axes is reassigned after Open so it refers to the driver's axis collection as it
            // stands at that point.
            Axes = gripper.AxisCollect;
            _connected = gripper.Connected;
            return ret;
        }
        /// <summary>
        /// 斷開連接
        /// </summary>
        public void Close()
        {
            // Dispose reaches this; the finalizer leaves the gripper to its other users.
            gripper?.Dispose();
        }



        public void Dispose()
        {
            this.Dispose(true);
            // The finalizer is skipped because the explicit call has already run the cleanup.
            GC.SuppressFinalize(this);
        }

        #region Destructor
        ~GrippersComp()
        {
            this.Dispose(false);
        }
        /// <summary>
        /// With disposing true the driver is closed; from the finalizer only the flag is set.
        /// Repeated calls return at once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                    this.Close();
                this.disposed = true;
            }
        }
        #endregion

        #region 控制夾具方法
        /// <summary>
        /// flip
        /// </summary>
        public bool Rotate(string gripperName, float angle, int speedRatio = 100, float force = 0, int timeOut = 60)
        {
            HXGripper gripperType;
            int err = 0;
            bool ret;

            gripperType = GetGripperByType(gripperName);

            // When RotateEnable is false, err stays 0 and the method returns true without moving.
            // An unknown name makes the lookup return null, and reading RotateEnable then throws
            // NullReferenceException.
            if (gripperType.RotateEnable)
                err = gripper.Rotate(gripperType, angle, speedRatio, force, timeOut);

            ret = err == 0;
            return ret;
        }

        /// <summary>
        /// 設置位置
        /// </summary>
        public bool Grip(string gripperName, float position, int speedRatio = 100, float force = 0, int timeOut = 60)
        {
            HXGripper gripperType;
            int err = 0;
            bool ret;

            gripperType = GetGripperByType(gripperName);
            // The looked-up gripper, null for an unknown name, is passed straight to the driver
            // without checks.
            err = gripper.Grip(gripperType, position, speedRatio, force, timeOut);

            ret = err == 0;
            return ret;
        }

        /// <summary>
        /// Gripper Home Position
        /// </summary>
        public bool HomeMove(string gripperName, int timeOut = 60)
        {
            HXGripper gripperType;
            int err = 0;
            bool ret;

            gripperType = GetGripperByType(gripperName);
            err = gripper.HomeMove(gripperType, timeOut);

            ret = err == 0;
            return ret;
        }

        /// <summary>
        /// Gripper Single Axis Home Position
        /// </summary>
        public bool HomeMoveSingleAxis(string axiseName, int timeOut = 60)
        {
            HXAxis axis;
            int err;
            bool ret;

            axis = GetAxisByType(axiseName);
            // Unlike the gripper methods, this one catches an unknown axis name and reports it as
            // failure.
            if (axis == null)
                return false;

            err = gripper.HomeMove(axis, timeOut);
            ret = err == 0;
            return ret;
        }
        #endregion

        #region Stop Func
        
        public bool StopMove(IEnumerable<string> axiseNames)
        {
            if (!gripper.Connected)
                return false;
            // Select is lazy, so each name is looked up inside the parallel loop. Names with no
            // matching axis become null and are skipped.
            var axis = axiseNames.Select(b => this.GetAxisByType(b));
            int err = 0;

            Parallel.ForEach(axis, (a) =>
            {
                if (a != null)
                {
                    // Interlocked.Add keeps the shared error total correct while several axes stop
                    // at once. The result is true only if the codes sum to zero, and an empty name
                    // list gives true.
                    Interlocked.Add(ref err, gripper.StopMove(a));
                }
            });

            return (err == 0);
        }

        /// <summary>
        /// stop 機構運動
        /// </summary>
        public bool StopMoveAll()
        {
            int err;
            bool ret;

            // With no connection the driver is not called and false is returned.
            if (!gripper.Connected)
                return false;

            err = gripper.StopMoveAll();
            ret = err == 0;
            return ret;
        }
        #endregion

        #region 取得夾具種類參數
        /// <summary>
        /// 根據 type 取得夾具種類參數
        /// </summary>
        public HXGripper GetGripperByType(string gripperName)
        {
            HXGripper gripperType;
            // ToList takes a snapshot, and Find returns the first exact, case-sensitive name
            // match, or null when none matches.
            gripperType = gripper.GrippersCollect.ToList().Find(b => b.Name == gripperName);
            return gripperType;
        }

        /// <summary>
        /// 根據 type 取得夾具種類參數
        /// </summary>
        public HXAxis GetAxisByType(string axisName)
        {
            HXAxis axisType;
            axisType = gripper.AxisCollect.ToList().Find(b => b.Name == axisName);
            return axisType;
        }

        #endregion

        #region 輔助參數

        public bool CheckPosIsInRange(string axisName,float pos)
        {
            HXAxis axis;
            axis = GetAxisByType(axisName);

            // The lifted comparisons give false when the axis is null; otherwise the range is
            // inclusive at both ends. With RsLimit 0 and FsLimit 50, a pos of 50 gives true and
            // 50.1 gives false.
            return pos <= axis?.FsLimit ? pos >= axis?.RsLimit : false;
        }

        #endregion

        #region 檢查方法
        /// <summary>
        /// 是否持取物件
        /// </summary>
        public bool CheckObjectInHand(string gripperName, bool expected, out bool checkResult, bool isRetry = true)
        {
            HXGripper gripperType;
            int err;
            bool isHoldObject, ret;

            // checkResult starts true, so a gripper without IsCheckObjectInHand reports the
            // expected state and success.
            checkResult = true;
            gripperType = GetGripperByType(gripperName);
            err = 0;
            if (gripperType.IsCheckObjectInHand)
            {
                isHoldObject = false;
                err = gripper.CheckObjectInHand(gripperType, out isHoldObject, false);
                checkResult = expected == isHoldObject;
                // A second check, with the last argument true, runs only when retry is allowed,
                // the first check succeeded and its result did not match. The return value
                // reflects only error codes, while checkResult carries the match.
                if (isRetry && err == 0 && !checkResult)
                {
                    err = gripper.CheckObjectInHand(gripperType, out isHoldObject, true);
                    checkResult = expected == isHoldObject;
                }
            }
            ret = err == 0;
            return ret;
        }
        #endregion
    }
}
