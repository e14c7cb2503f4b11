/*
 * Wraps one motion card, either the one registered under a device name or a simulated CardBase,
 * and exposes its axes, digital inputs and digital outputs as observable collections. The
 * constructor binds the card and its collections, then builds three joint-name lists sized by the
 * card's axis count. Initialize starts the card and its virtual IO, and only on success passes the
 * card's heartbeat setting to a controller variable. SetSimulator can swap the card at runtime.
 * Connected reads the card's state live, and Close and Dispose both end by closing whichever card
 * is current.
 */
using DriverLibrary;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;

namespace DriverManager
{
    public partial class AxesComp : ComponentBase, IDisposable
    {
        string deviceName = string.Empty;
        public CardBase card;
        bool _manualCommand = false;
        bool _exitAlarmOccur = false;
        /// <summary>
        /// 暂停信号量.
        /// </summary>
        public bool _isPause = false;
        /// <summary>
        /// 急停信号量.
        /// </summary>
        public bool _isEMGStop = false;
        /// <summary>
        /// 是否已释放资源.
        /// </summary>
        bool _disposed = false;
        /// <summary>
        /// 当前执行的点位编号.
        /// </summary>
        int _currentActionID = 1;
        /// <summary>
        /// 急停触发标志
        /// </summary>
        public bool IsEMGStop
        {
            get { return _isEMGStop; }
            set { _isEMGStop = value; }
        }
        /// <summary>
        /// 电控当前动作的点位编号
        /// </summary>
        public int CurrentMoveArmID
        {
            get { return _currentActionID; }
            set { _currentActionID = value; }
        }
        /// <summary>
        /// 电控当前任务类型
        /// </summary>
        public int CurrentActionType
        {
            get { return _ActionType; }
            set { _ActionType = value; }
        }
        public event SignalChangedEventHandler SignalChanged;
        /// <summary>
        /// Being private, this stops code outside the class from building an instance without a
        /// device name, so every outside caller must go through AxesComp(string).
        /// </summary>
        private AxesComp()
        {
        }
        private object locker = new object();
        private object stateLocker = new object();
        /// <summary>
        /// 初始化.
        /// </summary>
        /// <param name="deviceName">指定加载到哪一个设备</param>
        public AxesComp(string deviceName)
        {
            this.deviceName = deviceName;
            if (this.IsSimulator)
            {
                this.card = new CardBase();
            }
            else
            {
                // The entry under deviceName must be a CardBase, because as yields null otherwise
                // and reading AxisCollect on the next line then throws. Axes, DIs and DOs are
                // assigned by reference, so they become the card's own collection objects rather
                // than copies.
                this.card = Singleton<DriverLibrary.DeviceManager>.Instance.DeviceDic[deviceName] as CardBase;
                this.Axes = card.AxisCollect;
                this.DIs = card.DIsCollect;
                this.DOs = card.DOsCollect;
            }
            // This is a snapshot taken at construction; the Connected getter refreshes it from the
            // card on each read.
            this._connected = this.card.Connected;
            // 关节轴分组
            InitJointGroups();
        }
        public override bool Connected
        {
            get
            {
                // The cached field is overwritten on every read, so _connected holds whatever the
                // last call to this getter saw.
                this._connected = this.card.Connected;
                return this._connected;
            }
        }
        /// <summary>
        /// 轴卡初始化操作.
        /// </summary>
        /// <returns></returns>
        public bool Initialize()
        {
            bool _success = false;
            int ret = 0;
            // 初始化动作卡
            ret = this.card.Init();
            Thread.Sleep(100);
            // 初始化虚拟IO
            ret += this.card.InitializeVirtualIO();
            _success = ret == 0;
            if (_success)
            {
                //将动作卡的心跳设置给控制器
                SetUserVar("_reserveParam_2", this.card.HeartbeatEnable ? 1 : 0, 0);
            }
            return _success;
        }
        /// <summary>
        /// 关闭功能，用于程序 退出使用.
        /// </summary>
        public void Close()
        {
            // The null-conditional makes Close a no-op when no card is bound.
            this.card?.Close();
        }
        /// <summary>
        /// 回收资源.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// 释放资源.
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls close the card only once.
            if (_disposed)
            {
                return;
            }
            Close();
            _disposed = true;
        }

        #region Public Properties
        int _ActionType = 1;
        string _operateSignalStartName = null;
        string _operateSignalEndName = null;

        /// <summary>
        /// 是否为模拟模式.
        /// </summary>
        public bool IsSimulator { get; set; }

        Thread _monitorThread;

        /// <summary>
        /// Keeps the status monitor thread running.
        /// </summary>
        volatile bool _isMonitorRunning;

        /// <summary>
        /// Set when the last homing succeeded; moves to XY/XYZ need it.
        /// </summary>
        bool _isHomed;

        public ObservableCollection<HXAxis> Axes = new ObservableCollection<HXAxis>();
        public ObservableCollection<HXDI> DIs = new ObservableCollection<HXDI>();
        public ObservableCollection<HXDO> DOs = new ObservableCollection<HXDO>();

        /// <summary>
        /// 三组关节轴名称.
        /// </summary>
        List<string> Part2OneJoint = new List<string>();
        List<string> Part2TwoJoint = new List<string>();
        List<string> Part2ThreeJoint = new List<string>();
        #endregion

        #region Private Methods

        /// <summary>
        /// Adds one name per joint to each of the three groups, up to eight joints, so all three
        /// lists end with the same length. For example, AxesCount 3 puts joints 1 to 3 in each
        /// list, any count above 8 still stops at 8, and a count of 0 or less leaves all three
        /// lists empty. Repeated calls would append the names again.
        /// </summary>
        void InitJointGroups()
        {
            if (card.AxesCount > 0)
            {
                Part2ThreeJoint.Add(AxisType.Part2ThreeJoint1.ToString());
                Part2OneJoint.Add(AxisType.Part2OneJoint1.ToString());
                Part2TwoJoint.Add(AxisType.Part2TwoJoint1.ToString());
            }
            if (card.AxesCount > 1)
            {
                Part2ThreeJoint.Add(AxisType.Part2ThreeJoint2.ToString());
                Part2OneJoint.Add(AxisType.Part2OneJoint2.ToString());
                Part2TwoJoint.Add(AxisType.Part2TwoJoint2.ToString());
            }
            if (card.AxesCount > 2)
            {
                Part2ThreeJoint.Add(AxisType.Part2ThreeJoint3.ToString());
                Part2OneJoint.Add(AxisType.Part2OneJoint3.ToString());
                Part2TwoJoint.Add(AxisType.Part2TwoJoint3.ToString());
            }
            if (card.AxesCount > 3)
            {
                Part2ThreeJoint.Add(AxisType.Part2ThreeJoint4.ToString());
                Part2OneJoint.Add(AxisType.Part2OneJoint4.ToString());
                Part2TwoJoint.Add(AxisType.Part2TwoJoint4.ToString());
            }
            if (card.AxesCount > 4)
            {
                Part2ThreeJoint.Add(AxisType.Part2ThreeJoint5.ToString());
                Part2OneJoint.Add(AxisType.Part2OneJoint5.ToString());
                Part2TwoJoint.Add(AxisType.Part2TwoJoint5.ToString());
            }
            if (card.AxesCount > 5)
            {
                Part2ThreeJoint.Add(AxisType.Part2ThreeJoint6.ToString());
                Part2OneJoint.Add(AxisType.Part2OneJoint6.ToString());
                Part2TwoJoint.Add(AxisType.Part2TwoJoint6.ToString());
            }
            if (card.AxesCount > 6)
            {
                Part2ThreeJoint.Add(AxisType.Part2ThreeJoint7.ToString());
                Part2OneJoint.Add(AxisType.Part2OneJoint7.ToString());
                Part2TwoJoint.Add(AxisType.Part2TwoJoint7.ToString());
            }
            if (card.AxesCount > 7)
            {
                Part2ThreeJoint.Add(AxisType.Part2ThreeJoint8.ToString());
                Part2OneJoint.Add(AxisType.Part2OneJoint8.ToString());
                Part2TwoJoint.Add(AxisType.Part2TwoJoint8.ToString());
            }
        }

        /// <summary>
        /// Reads the axis position from the card.
        /// </summary>
        float GetAxisPosition(HXAxis axis)
        {
            // GetPosition is called first and the position is then read back from the axis object,
            // so the value returned is whatever the card wrote into axis.Position.
            card.GetPosition(axis);
            return axis.Position;
        }

        bool IsCardReady(CardBase card)
        {
            return card.Connected;
        }

        /// <summary>
        /// Text of a string-table entry: the id.
        /// </summary>
        string GetString(int id)
        {
            // Returns only the number as text, so for example id 12 gives "12".
            return id.ToString();
        }

        void WriteLog(string message)
        {
            LogHelper.Info(message);
        }

        /// <summary>
        /// Being static, this can be attached without an instance, and it logs at error level,
        /// whereas WriteLog logs at info level.
        /// </summary>
        static void Fb_LogMessage(string message)
        {
            LogHelper.Error(message);
        }
        #endregion
        /// <summary>
        /// In simulator mode a new CardBase is created that holds the same axes, and Axes, DIs and
        /// DOs keep their current contents. In card mode the card is fetched by device name again
        /// and the three collections are rebound to it.
        /// </summary>
        public void SetSimulator(bool isSimulator)
        {
            this.IsSimulator = isSimulator;
            if (this.IsSimulator)
            {
                // The simulated card drives the same axes.
                this.card = new CardBase();
                // The new card's AxisCollect is filled with the same HXAxis instances that Axes
                // holds, so changes made to those objects through either collection are seen by
                // both.
                foreach (HXAxis axis in Axes)
                {
                    this.card.AxisCollect.Add(axis);
                }
            }
            // 轴控制卡
            else
            {
                // This is the same lookup as in the constructor, with the same requirement that
                // the entry be a CardBase. Axes, DIs and DOs are replaced with the card's
                // collections, so anything still holding the old collection objects no longer sees
                // the current card. The joint-name groups are not rebuilt here.
                this.card = Singleton<DriverLibrary.DeviceManager>.Instance.DeviceDic[deviceName] as CardBase;
                this.Axes = card.AxisCollect;
                this.DIs = card.DIsCollect;
                this.DOs = card.DOsCollect;
            }
        }

    }
}
