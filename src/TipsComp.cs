/*
 * Adapts a TipsBase pipetting driver for callers that address tips and axes by name. Most methods
 * resolve each name to an HXTip or HXAxis with a linear lookup, make one driver call, and turn its
 * integer code into a bool where only zero means success. The driver is either the device
 * registered under deviceName in DeviceManager or a fresh simulated TipsBase, and the constructor
 * and SetSimulator rebuild tips, TipsAll, Axes and ChannelPosOffset together. Aspirate, Dispense
 * and SOPALiqDet first verify mounting and report NOTIPISMOUNT without calling the driver's liquid
 * operation.
 */
using DriverLibrary;
using DriverManager.DriverLibrary;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;

namespace DriverManager
{
    /// <summary>
    /// Connected comes from ComponentBase; IDisposable lets owners release the driver through
    /// Dispose, which reaches Close only once.
    /// </summary>
    public class TipsComp : ComponentBase, IDisposable
    {
        /// <summary>
        /// Driver that every name-based call forwards to. SetSimulator replaces this reference, so
        /// code holding the old value keeps addressing the previous driver while this object moves
        /// on.
        /// </summary>
        public TipsBase tips = null;
        /// <summary>
        /// Key into DeviceManager.Instance.DeviceDic, kept after construction so
        /// SetSimulator(false) can fetch the real device again.
        /// </summary>
        private string deviceName = string.Empty;
        private bool _isConnected;
        /// <summary>
        /// Set by Dispose(bool) after the first Close, so repeated Dispose calls return early and
        /// the driver is closed only once.
        /// </summary>
        private bool isDisposed;
        public bool IsEMGStop { get; set; } = false;
        /// <summary>
        /// Property initializers run before the constructor body, so the constructor always sees
        /// false here and takes the DeviceManager device; only SetSimulator switches to a simulated
        /// TipsBase.
        /// </summary>
        public bool IsSimulator { get; set; } = false;
        /// <summary>
        /// Starts as an empty collection but is replaced by a reference to the driver's
        /// TipsCollect, so changes the driver makes to that collection show up here. Its Count sets
        /// the channel total in one GetCorrectedChannelPos overload and the gap count in another.
        /// </summary>
        public ObservableCollection<HXTip> TipsAll = new ObservableCollection<HXTip>();
        /// <summary>
        /// Likewise replaced by the driver's AxisCollect reference; GetAxisByType searches
        /// tips.AxisCollect directly rather than this field.
        /// </summary>
        public ObservableCollection<HXAxis> Axes = new ObservableCollection<HXAxis>();

        /// <summary>
        /// Y通道对应的Z的位移项
        /// </summary>
        public Dictionary<int, Point3D> ChannelPosOffset { get; private set; } = new Dictionary<int, Point3D>();

        #region 构造函数
        /// <summary>
        /// Private, so code outside the class cannot create an instance without a device name and
        /// therefore without a driver.
        /// </summary>
        private TipsComp()
        {
        }

        /// <summary>
        /// Looks the driver up, mirrors its tip and axis collections and builds the per-channel
        /// offset table. Every step after the driver assignment dereferences tips, so that
        /// assignment has to come first.
        /// </summary>
        public TipsComp(string deviceName)
        {
            this.deviceName = deviceName;
            if (IsSimulator)
            {
                tips = new TipsBase();
            }
            else
            {
                // The as cast gives null when the registered device is not a TipsBase, and the
                // next line then throws NullReferenceException on tips.TipsCollect.
                tips = DeviceManager.Instance.DeviceDic[deviceName] as TipsBase;
            }
            TipsAll = tips.TipsCollect;
            Axes = tips.AxisCollect;
            // Clearing first means the table holds exactly the current driver's tips. Keys come
            // from UtilityHelper.UnitDigit applied to each TipId; if two tips map to the same key,
            // the later tip in TipsAll overwrites the earlier one because the indexer assigns
            // rather than adds.
            ChannelPosOffset.Clear();
            foreach (HXTip tip in TipsAll)
            {
                // Each entry stores the tip's ChannelPosOffsetX, Y and Z with 0 as the fourth
                // Point3D argument; GetCorrectedChannelPos adds only the X, Y and Z parts.
                ChannelPosOffset[UtilityHelper.UnitDigit(tip.TipId)] = new Point3D(tip.ChannelPosOffsetX, tip.ChannelPosOffsetY, tip.ChannelPosOffsetZ, 0);
            }
            // Seeds the inherited _connected cache with the driver's state at construction; the
            // Connected override refreshes it on every read.
            _connected = tips.Connected;
        }
        #endregion

        /// <summary>
        /// 设置仿真用
        /// </summary>
        /// <param name="isSimulator"></param>
        public void SetSimulator(bool isSimulator)
        {
            // Swaps the driver behind this object at run time and rebuilds every piece of state
            // derived from it, in the same order as the constructor.
            IsSimulator = isSimulator;
            if (IsSimulator)
            {
                // A new TipsBase is created on each call with true, so no state kept by an earlier
                // simulated instance carries over.
                tips = new TipsBase();
            }
            else
            {
                tips = DeviceManager.Instance.DeviceDic[deviceName] as TipsBase;
            }

            // Re-pointing TipsAll and Axes is what makes GetCorrectedChannelPos and other readers
            // of these fields follow the new driver; references handed out earlier still point at
            // the old collections.
            TipsAll = tips.TipsCollect;
            Axes = tips.AxisCollect;
            // Without this Clear, offsets for tips that exist only in the previous driver would
            // stay in the table and keep being applied by GetCorrectedChannelPos.
            ChannelPosOffset.Clear();
            //添加仿真工作台点位数据
            foreach (HXTip tip in TipsAll)
            {
                ChannelPosOffset[UtilityHelper.UnitDigit(tip.TipId)] = new Point3D(tip.ChannelPosOffsetX, tip.ChannelPosOffsetY, tip.ChannelPosOffsetZ, 0);
            }
        }

        #region 底层驱动接口
        /// <summary>
        /// Reading the property both returns tips.Connected and stores it in _connected, so the
        /// cached value is only as fresh as the last read.
        /// </summary>
        public override bool Connected => _connected = tips.Connected;

        /// <summary>
        /// 初始化控制器
        /// </summary>
        /// <returns></returns>
        public bool Initialize()
        {
            // Open and Initial are both called in that order, and Initial runs even when Open
            // returned a nonzero code. Their codes are summed, and success means the sum is zero:
            // 0 + 0 gives true, while 0 + 1 gives false.
            int returnCode = 0;
            returnCode += tips.Open();
            returnCode += tips.Initial();
            bool isSuccess = returnCode == 0;

            return isSuccess;
        }

        /// <summary>
        /// 端口关闭-释放资源
        /// </summary>
        public void Close()
        {
            // The null-conditional call makes Close a no-op when no driver is assigned. Outside
            // simulation, the instance disposed is the same object stored in
            // DeviceManager.Instance.DeviceDic.
            tips?.Dispose();
        }

        public void Dispose()
        {
            Dispose(true);
            // SuppressFinalize follows the standard dispose pattern; this class declares no
            // finalizer, so it matters only for derived types that add one.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Both values of disposing lead to Close; the flag alone is what makes repeated calls
            // harmless.
            if (isDisposed)
                return;
            Close();
            isDisposed = true;
        }
        #endregion

        #region 系统底层接口（内部调用）

        /// <summary>
        /// 执行原点回归（X,Y,Z）
        /// </summary>
        /// <param name="tipName"></param>
        /// <returns></returns>
        public bool HomeMove(string tipName)
        {
            // GetTipByType returns null for an unknown name. This method and most other single-tip
            // wrappers pass that result to the driver without checking it.
            HXTip tip = GetTipByType(tipName);
            var returnCode = 0;
            returnCode += tips.Home(tip);
            bool isSuccess = returnCode == 0;

            return isSuccess;
        }

        public bool HomeMove(IEnumerable<string> tipNames)
        {
            // Names are resolved in order into a list, so the driver receives tips in the caller's
            // order; unknown names become null entries.
            var tips_parma = tipNames.Select(b => this.GetTipByType(b)).ToList();
            var returnCode = 0;
            returnCode = tips.Home(tips_parma);
            bool isSuccess = returnCode == 0;

            return isSuccess;
        }


        /// <summary>
        /// 枪头装载指令
        /// </summary>
        /// <param name="tipName"></param>
        /// <returns></returns>
        public bool MountTip(string tipName)
        {
            HXTip tip = GetTipByType(tipName);
            var returnCode = 0;
            returnCode += tips.MountDiti(tip);
            bool isSuccess = returnCode == 0;

            return isSuccess;
        }

        /// <summary>
        /// Same pattern as the single-tip form, but the whole list goes to the driver in one call
        /// and the result reflects only that single return code.
        /// </summary>
        public bool MountTip(IEnumerable<string> tipNames)
        {
            var returnCode = 0;
            var tips_parma = tipNames.Select(b => this.GetTipByType(b)).ToList();
            returnCode = tips.MountDiti(tips_parma);
            bool isSuccess = returnCode == 0;

            return isSuccess;
        }

        /// <summary>
        /// 枪头卸载指令
        /// </summary>
        /// <param name="tipName"></param>
        /// <returns></returns>
        public bool DropTip(string tipName)
        {
            var returnCode = 0;
            HXTip tip = GetTipByType(tipName);
            // Unlike Aspirate and Dispense, no mount check is made first; the driver's DropDiti
            // code alone decides the result.
            returnCode = tips.DropDiti(tip);

            bool isSuccess = returnCode == 0;

            return isSuccess;
        }

        public bool DropTip(IEnumerable<string> tipNames)
        {
            var returnCode = 0;
            var tips_parma = tipNames.Select(b => this.GetTipByType(b)).ToList();
            returnCode += tips.DropDiti(tips_parma);
            bool isSuccess = returnCode == 0;

            return isSuccess;
        }


        /// <summary>
        /// 指定体积吸液
        /// </summary>
        /// <param name="volume"></param>
        /// <param name="tipName"></param>
        /// <returns></returns>
        public bool Aspirate(out AlarmCodeType alarmCode, string tipName, float volume, bool isAir = false, bool aspirateChk = true)
        {
            // Flow: resolve the tip, ask the driver whether it is mounted, stop with NOTIPISMOUNT
            // if it is not, and otherwise aspirate. This check runs for the tip regardless of
            // IsCheckTip or Enable, unlike the CheckTipMound overloads that take an expected
            // state.
            HXTip tip = GetTipByType(tipName);
            int returnCode = 0;

            bool isTipMount;
            alarmCode = AlarmCodeType.NOALARM;

            // The check's own return code is kept and the aspirate code is added to it, so a
            // failing check call also makes the method return false even when aspiration reports
            // zero.
            returnCode = tips.CheckTipIsMounted(tip, out isTipMount);
            if (!isTipMount)
            {
                alarmCode = AlarmCodeType.NOTIPISMOUNT;
                LogHelper.Error("枪头未装载！");
                return false;
            }

            // On this path alarmCode is whatever the driver reports; the method returns true only
            // when both the check code and the aspirate code are zero.
            returnCode += tips.Aspirate(out alarmCode, tip, volume, isAir, aspirateChk);
            return returnCode == 0;
        }

        /// <summary>
        /// 按孔索引多通道吸液
        /// </summary>
        /// <param name="volumes"></param>
        /// <param name="tipNames"></param>
        /// <returns></returns>
        public bool Aspirate(out AlarmCodeType[] alarmCode, IEnumerable<string> tipNames, float[] volumes, bool isAir = false, bool aspirateChk = true)
        {
            // The alarm array is sized to the number of names so its indexes line up with
            // tipNames; the driver call further down replaces it with the driver's own array.
            alarmCode = tipNames == null ? new AlarmCodeType[0] : new AlarmCodeType[tipNames.Count()];

            int returnCode = 0;
            var myTipArray = tipNames.Select(b => this.GetTipByType(b)).ToList();
            var checkResult = new bool[myTipArray.Count];

            var notMountTips = new List<string>();
            // This CheckTipMound overload inspects only tips with IsCheckTip and Enable set, so
            // tips that cannot be checked count as mounted and do not block aspiration. Its bool
            // becomes 0 or 1 and is added to the driver code below.
            returnCode = CheckTipMound(tipNames, true, out bool isAllMounted, out notMountTips) ? 0 : 1;
            if (!isAllMounted)
            {
                // Marks alarms by position. For names [A, B, C] with only B unmounted, alarmCode
                // becomes [default, NOTIPISMOUNT, default], where default is the enum's zero
                // value; a name listed twice is marked at both positions.
                for (int i = 0; i < tipNames.Count(); i++)
                {
                    if (notMountTips.Contains(tipNames.ElementAt(i)))
                        alarmCode[i] = AlarmCodeType.NOTIPISMOUNT;
                }

                LogHelper.Error("以下枪头未装载：" + string.Join(",", notMountTips));
                return false;
            }


            // Runs only when every checkable tip is mounted; volumes are forwarded unchanged, so
            // their order has to follow tipNames.
            returnCode += tips.Aspirate(out alarmCode, myTipArray, volumes, isAir, aspirateChk);
            return returnCode == 0;
        }

        /// <summary>
        /// 指定速度吸液
        /// </summary>
        /// <param name="tipName"></param>
        /// <param name="volume"></param>
        /// <param name="speed"></param>
        /// <param name="accel"></param>
        /// <param name="decel"></param>
        /// <param name="isAir"></param>
        /// <param name="aspirateChk"></param>
        /// <returns></returns>
        public bool Aspirate(out AlarmCodeType alarmCode, string tipName, float volume, float speed, float accel, float decel, bool isAir = false, bool aspirateChk = true)
        {
            // Same check-then-aspirate flow as the volume-only overload; speed, accel and decel
            // are passed to the driver together with the volume.
            HXTip tip = GetTipByType(tipName);
            int returnCode = 0;

            bool isTipMount;
            alarmCode = AlarmCodeType.NOALARM;

            returnCode = tips.CheckTipIsMounted(tip, out isTipMount);
            if (!isTipMount)
            {
                alarmCode = AlarmCodeType.NOTIPISMOUNT;
                LogHelper.Error("枪头未装载！");
                return false;
            }

            returnCode += tips.Aspirate(out alarmCode, tip, volume, speed, accel, decel, isAir, aspirateChk);
            return returnCode == 0;
        }

        /// <summary>
        /// 跟随液面吸液
        /// </summary>
        /// <param name="alarmCode"></param>
        /// <param name="tipName"></param>
        /// <param name="volume"></param>
        /// <param name="isFollowup"></param>
        /// <param name="followupSpeed"></param>
        /// <param name="followupDistance"></param>
        /// <param name="sectionalArea"></param>
        /// <param name="isAir"></param>
        /// <param name="aspirateChk"></param>
        /// <returns></returns>
        public bool Aspirate(out AlarmCodeType alarmCode, string tipName, float volume, bool isFollowup, float followupSpeed, float followupDistance, float sectionalArea, bool isAir = false, bool aspirateChk = false)
        {
            // Follow-up form with the same mount guard; isFollowup, followupSpeed,
            // followupDistance and sectionalArea go to the driver unchanged. Here aspirateChk
            // defaults to false, while the other single-tip Aspirate overloads default it to true.
            HXTip tip = GetTipByType(tipName);
            int returnCode = 0;

            returnCode = tips.CheckTipIsMounted(tip, out bool isTipMount);
            bool isSuccess = false;
            alarmCode = AlarmCodeType.NOALARM;
            if (!isTipMount)
            {
                alarmCode = AlarmCodeType.NOTIPISMOUNT;
                LogHelper.Error("枪头未装载！");
                return isSuccess;
            }

            returnCode += tips.Aspirate(out alarmCode, tip, volume, isFollowup, followupSpeed, followupDistance, sectionalArea, isAir, aspirateChk);
            isSuccess = returnCode == 0;
            return isSuccess;
        }

        /// <summary>
        /// 跟随液面吸液（多通道）
        /// </summary>
        /// <param name="alarmCode"></param>
        /// <param name="tipNames"></param>
        /// <param name="volumes"></param>
        /// <param name="isFollowup"></param>
        /// <param name="followupSpeed"></param>
        /// <param name="followupDistance"></param>
        /// <param name="sectionalArea"></param>
        /// <param name="isAir"></param>
        /// <param name="aspirateChk"></param>
        /// <returns></returns>
        public bool Aspirate(out AlarmCodeType[] alarmCode, IEnumerable<string> tipNames, float[] volumes, bool isFollowup, float followupSpeed, float followupDistance, float sectionalArea, bool isAir = false, bool aspirateChk = true)
        {
            // Uses the same mount guard and positional alarm marking as the plain multi-tip
            // overload; one followupSpeed, followupDistance and sectionalArea serve every tip,
            // while volumes are per tip.
            alarmCode = tipNames == null ? new AlarmCodeType[0] : new AlarmCodeType[tipNames.Count()];

            int returnCode = 0;
            var myTipArray = tipNames.Select(b => this.GetTipByType(b)).ToList();
            var checkResult = new bool[myTipArray.Count];

            var notMountTips = new List<string>();
            returnCode = CheckTipMound(tipNames, true, out bool isAllMounted, out notMountTips) ? 0 : 1;
            if (!isAllMounted)
            {
                for (int i = 0; i < tipNames.Count(); i++)
                {
                    if (notMountTips.Contains(tipNames.ElementAt(i)))
                        alarmCode[i] = AlarmCodeType.NOTIPISMOUNT;
                }

                LogHelper.Error("以下枪头未装载：" + string.Join(",", notMountTips));
                return false;
            }

            returnCode += tips.Aspirate(out alarmCode, myTipArray, volumes, isFollowup, followupSpeed, followupDistance, sectionalArea, isAir, aspirateChk);
            return returnCode == 0;
        }

        /// <summary>
        /// 按指定体积分液
        /// </summary>
        /// <param name="volume"></param>
        /// <param name="tipName"></param>
        /// <returns></returns>
        public bool Dispense(out AlarmCodeType alarmCode, string tipName, float volume, float suckbackVolume = 0f, bool isSOPAReset = false)
        {
            // Guards on mount state exactly like Aspirate. suckbackVolume defaults to 0 and
            // isSOPAReset to false, and both are forwarded as given.
            HXTip tip = GetTipByType(tipName);
            int returnCode = 0;

            returnCode = tips.CheckTipIsMounted(tip, out bool isTipMount);
            bool isSuccess = false;
            alarmCode = AlarmCodeType.NOALARM;
            if (!isTipMount)
            {
                alarmCode = AlarmCodeType.NOTIPISMOUNT;
                LogHelper.Error("枪头未装载！");
                return isSuccess;
            }

            returnCode += tips.Dispense(out alarmCode, tip, volume, suckbackVolume, isSOPAReset);
            isSuccess = returnCode == 0;
            return isSuccess;
        }

        /// <summary>
        /// 按孔索引多通道分液
        /// </summary>
        /// <param name="volumes"></param>
        /// <param name="tipNames"></param>
        /// <returns></returns>
        public bool Dispense(out AlarmCodeType[] alarmCode, IEnumerable<string> tipNames, float[] volumes, float[] suckbackVolumes = null, bool isSOPAReset = false)
        {
            alarmCode = tipNames == null ? new AlarmCodeType[0] : new AlarmCodeType[tipNames.Count()];

            int returnCode = 0;
            var myTipArray = tipNames.Select(b => this.GetTipByType(b)).ToList();
            var checkResult = new bool[myTipArray.Count];

            var notMountTips = new List<string>();
            returnCode = CheckTipMound(tipNames, true, out bool isAllMounted, out notMountTips) ? 0 : 1;
            if (!isAllMounted)
            {
                for (int i = 0; i < tipNames.Count(); i++)
                {
                    if (notMountTips.Contains(tipNames.ElementAt(i)))
                        alarmCode[i] = AlarmCodeType.NOTIPISMOUNT;
                }

                LogHelper.Error("以下枪头未装载：" + string.Join(",", notMountTips));
                return false;
            }

            // suckbackVolumes may be null and is forwarded as is; the array the driver returns
            // replaces the positional alarm array built above.
            returnCode += tips.Dispense(out alarmCode, myTipArray, volumes, suckbackVolumes, isSOPAReset);
            return returnCode == 0;
        }

        /// <summary>
        /// 跟随液面分液
        /// </summary>
        /// <param name="alarmCode"></param>
        /// <param name="tipName"></param>
        /// <param name="volume"></param>
        /// <param name="isFollowup"></param>
        /// <param name="followupSpeed"></param>
        /// <param name="followupDistance"></param>
        /// <param name="sectionalArea"></param>
        /// <param name="suckbackVolume"></param>
        /// <returns></returns>
        public bool Dispense(out AlarmCodeType alarmCode, string tipName, float volume, bool isFollowup, float followupSpeed, float followupDistance, float sectionalArea, float suckbackVolume = 0, bool isSOPAReset = false)
        {
            // Follow-up dispense: the same mount guard as the other single-tip methods, then one
            // driver call carrying the follow-up and suckback values.
            HXTip tip = GetTipByType(tipName);
            int returnCode = 0;

            returnCode = tips.CheckTipIsMounted(tip, out bool isTipMount);
            bool isSuccess = false;
            alarmCode = AlarmCodeType.NOALARM;
            if (!isTipMount)
            {
                alarmCode = AlarmCodeType.NOTIPISMOUNT;
                LogHelper.Error("枪头未装载！");
                return isSuccess;
            }

            returnCode += tips.Dispense(out alarmCode, tip, volume, isFollowup, followupSpeed, followupDistance, sectionalArea, suckbackVolume, isSOPAReset);
            isSuccess = returnCode == 0;
            return isSuccess;
        }

        /// <summary>
        /// 跟随液面分液（多通道）
        /// </summary>
        /// <param name="alarmCode"></param>
        /// <param name="tipNames"></param>
        /// <param name="volumes"></param>
        /// <param name="isFollowup"></param>
        /// <param name="followupSpeed"></param>
        /// <param name="followupDistance"></param>
        /// <param name="sectionalArea"></param>
        /// <param name="suckbackVolumes"></param>
        /// <returns></returns>
        public bool Dispense(out AlarmCodeType[] alarmCode, IEnumerable<string> tipNames, float[] volumes, bool isFollowup, float followupSpeed, float followupDistance, float sectionalArea, float[] suckbackVolumes = null, bool isSOPAReset = false)
        {
            // Same guard sequence as the other multi-tip liquid methods: size the alarm array to
            // the names, check every checkable tip for mounting, and on failure mark missing tips
            // by position and return false before any dispense.
            alarmCode = tipNames == null ? new AlarmCodeType[0] : new AlarmCodeType[tipNames.Count()];

            int returnCode = 0;
            var myTipArray = tipNames.Select(b => this.GetTipByType(b)).ToList();
            var checkResult = new bool[myTipArray.Count];
            var notMountTips = new List<string>();
            returnCode = CheckTipMound(tipNames, true, out bool isAllMounted, out notMountTips) ? 0 : 1;
            if (!isAllMounted)
            {
                for (int i = 0; i < tipNames.Count(); i++)
                {
                    if (notMountTips.Contains(tipNames.ElementAt(i)))
                        alarmCode[i] = AlarmCodeType.NOTIPISMOUNT;
                }

                LogHelper.Error("以下枪头未装载：" + string.Join(",", notMountTips));
                return false;
            }

            returnCode += tips.Dispense(out alarmCode, myTipArray, volumes, isFollowup, followupSpeed, followupDistance, sectionalArea, suckbackVolumes, isSOPAReset);
            return returnCode == 0;
        }


        /// <summary>
        /// 检查枪头是否装载
        /// </summary>
        /// <param name="tipName"></param>
        /// <param name="checkResult"></param>
        /// <returns></returns>
        public bool CheckTipMound(string tipName, out bool checkResult)
        {
            // Raw query: asks the driver about the tip regardless of IsCheckTip or Enable. The
            // bool result tells only whether the query returned zero; the mount state is in
            // checkResult.
            HXTip tip = GetTipByType(tipName);
            int returnCode = 0;
            returnCode = tips.CheckTipIsMounted(tip, out checkResult);
            return returnCode == 0;
        }

        public bool CheckTipMound(IEnumerable<string> tipNames, out bool[] checkResult)
        {
            var returnCode = 0;
            checkResult = new bool[tipNames.Count()];
            var myTipList = tipNames.Select(b => this.GetTipByType(b)).ToList();

            // As soon as one tip has checking enabled, the driver receives the full list,
            // including tips whose checking is off. When none is checkable, every entry is set to
            // true without contacting the driver.
            if (myTipList.Exists(t => t.IsCheckTip && t.Enable))
                returnCode = tips.CheckTipIsMounted(myTipList, out checkResult);
            else
            {
                for (int i = 0; i < checkResult.Length; i++)
                    checkResult[i] = true;
            }

            return returnCode == 0;
        }

        public bool CheckTipMound(string tipName, bool expected, out bool checkResult)
        {
            int returnCode = 0;
            var tip = GetTipByType(tipName);
            // A tip with checking disabled or not enabled counts as matching, so the caller gets
            // checkResult true and success without a hardware query. For a checked tip,
            // checkResult is true when the reading equals expected; expected false with reading
            // false gives true.
            if (tip.IsCheckTip && tip.Enable)
            {
                returnCode = tips.CheckTipIsMounted(tip, out var result);
                checkResult = expected == result;
            }
            else
            {
                checkResult = true;
                returnCode = 0;
            }

            return returnCode == 0;
        }

        /// <summary>
        /// 检查枪头装载状态或脱落状态（循环检测，每次间隔1000ms）
        /// </summary>
        /// <param name="tipName">枪头名称</param>
        /// <param name="expected">枪头状态，true为挂载，false为拿起</param>
        /// <param name="checkResult">检测结果</param>
        /// <param name="retryCount">重试次数</param>
        /// <returns></returns>
        public bool CheckTipMound(string tipName, bool expected, out bool checkResult, int retryCount)
        {
            // Starting at true means a tip without checking enabled returns a match without any
            // query.
            checkResult = true;
            var tip = GetTipByType(tipName);
            int returnCode = 0;
            if (tip.IsCheckTip && tip.Enable)
            {
                bool result = false;
                // Incrementing a positive count makes retryCount the number of retries after the
                // first read: 3 becomes 4, giving at most four reads and three one-second pauses.
                // Zero or a negative count is left alone and gives exactly one read.
                if (retryCount > 0)
                    retryCount++;
                // Stops on the first reading that matches expected or when the count runs out;
                // returnCode and checkResult come from the last read only.
                while (true)
                {
                    returnCode = tips.CheckTipIsMounted(tip, out result);
                    checkResult = expected == result;
                    retryCount--;
                    if (checkResult || retryCount <= 0)
                        break;
                    // Blocks the calling thread for one second between reads; with retryCount 3
                    // and no match, the call takes about three seconds plus the read times.
                    Thread.Sleep(1000);
                }
            }

            return returnCode == 0;
        }

        /// <summary>
        /// 检查枪头装载状态或脱落状态
        /// </summary>
        /// <param name="tipNames">枪头名称</param>
        /// <param name="expected">枪头状态，true为挂载，false为拿起</param>
        /// <param name="checkResult">检测结果</param>
        /// <param name="tipNamesFailed">失败的枪头名称</param>
        /// <returns></returns>
        public bool CheckTipMound(IEnumerable<string> tipNames, bool expected, out bool checkResult, out List<string> tipNamesFailed)
        {
            // Only tips with IsCheckTip and Enable are compared; the others are skipped and never
            // fail. If no tip in the list is checkable, the driver is not called and the result is
            // a match with an empty failure list.
            int returnCode = 0;
            checkResult = true;
            tipNamesFailed = new List<string>();

            bool result = true;


            var myTipList = tipNames.Select(b => this.GetTipByType(b)).ToList();
            if (myTipList.Exists(t => t.IsCheckTip && t.Enable))
            {
                returnCode = tips.CheckTipIsMounted(myTipList, out bool[] myCheckResult);
                // Indexes myTipList and the driver's result array by the same position as
                // tipNames, so the driver's array must hold one entry per tip in that order.
                for (int i = 0; i < tipNames.Count(); i++)
                {
                    HXTip hxTip = myTipList[i];
                    if (hxTip.IsCheckTip && hxTip.Enable)
                    {
                        // result is ANDed across checked tips: with expected true and readings
                        // [true, false, true], result ends false and the second tip's name goes
                        // into tipNamesFailed.
                        result &= expected == myCheckResult[i];

                        if (expected != myCheckResult[i])
                        {
                            tipNamesFailed.Add(hxTip.Name);
                        }
                    }
                }
            }
            // The return value and checkResult differ: the return says only whether the driver
            // query returned zero, while checkResult says whether every checked tip matched. The
            // multi-tip liquid methods use checkResult as their all-mounted flag.
            checkResult = result;
            return returnCode == 0;
        }

        /// <summary>
        /// Pure pass-through: the driver call overwrites the defaults assigned to the out
        /// parameters and decides safety, the unsafe tip ids, whether adjustment is possible, and
        /// the adjusted positions.
        /// </summary>
        public bool CheckSafeMoveZ(IEnumerable<string> tipNames, float[] positionArray, out bool checkResult, out List<int> unsafeTipId, out bool isCanAdjust, out float[] positionArrayAdjust)
        {
            var returnCode = 0;
            checkResult = true;
            isCanAdjust = false;
            unsafeTipId = new List<int>();
            var myTipList = tipNames.Select(b => this.GetTipByType(b)).ToList();

            returnCode = tips.CheckSafeMoveZ(myTipList, positionArray, out checkResult, out unsafeTipId, out isCanAdjust, out positionArrayAdjust);

            return returnCode == 0;
        }

        /// <summary>
        /// SOPA液面检知
        /// </summary>
        /// <param name="alarmCode"></param>
        /// <param name="tipName"></param>
        /// <param name="delaytimeAfterMove"></param>
        /// <param name="coefficient"></param>
        /// <param name="isExistLiquidInTip"></param>
        /// <param name="func"></param>
        /// <returns></returns>
        public bool SOPALiqDet(out AlarmCodeType alarmCode, string tipName, int delaytimeAfterMove = 200,
            int coefficient = 10, bool isExistLiquidInTip = false, Func<object> func = null)
        {
            alarmCode = AlarmCodeType.NOALARM;
            HXTip tip = GetTipByType(tipName);

            bool _isTipMount;
            int returnCode = 0;
            // The mount guard matches aspiration, but this check code is later replaced rather
            // than added, so only the detection call's code decides the result.
            returnCode = tips.CheckTipIsMounted(tip, out _isTipMount);
            if (!_isTipMount)
            {
                alarmCode = AlarmCodeType.NOTIPISMOUNT;
                LogHelper.Error("枪头未装载！");
                return false;
            }
            // delaytimeAfterMove, coefficient, isExistLiquidInTip and the optional func callback
            // are forwarded unchanged; alarmCode then holds the driver's report.
            returnCode = tips.SOPALiqDet(out alarmCode, tip,
                delaytimeAfterMove, coefficient, isExistLiquidInTip, func);

            return returnCode == 0;
        }

        /// <summary>
        /// 多通道的SOPA液面检知
        /// </summary>
        /// <param name="alarmCode"></param>
        /// <param name="tipNames"></param>
        /// <param name="delaytimeAfterMove"></param>
        /// <param name="coefficient"></param>
        /// <param name="isExistLiquidInTip"></param>
        /// <param name="funcs"></param>
        /// <returns></returns>
        public bool SOPALiqDet(out AlarmCodeType[] alarmCode, IEnumerable<string> tipNames,
            int delaytimeAfterMove = 200, int coefficient = 10, bool isExistLiquidInTip = false, List<Func<object>> funcs = null)
        {
            // Repeats the guard of the multi-tip Aspirate. Here the 0 or 1 from CheckTipMound is
            // overwritten by the detection code instead of being added to it.
            alarmCode = tipNames == null ? new AlarmCodeType[0] : new AlarmCodeType[tipNames.Count()];

            int returnCode = 0;
            var myTipArray = tipNames.Select(b => this.GetTipByType(b)).ToList();
            var checkResult = new bool[myTipArray.Count];

            var notMountTips = new List<string>();
            returnCode = CheckTipMound(tipNames, true, out bool isAllMounted, out notMountTips) ? 0 : 1;
            if (!isAllMounted)
            {
                for (int i = 0; i < tipNames.Count(); i++)
                {
                    if (notMountTips.Contains(tipNames.ElementAt(i)))
                        alarmCode[i] = AlarmCodeType.NOTIPISMOUNT;
                }

                LogHelper.Error("以下枪头未装载：" + string.Join(",", notMountTips));
                return false;
            }

            // funcs may be null and is forwarded as is, together with the resolved tips in the
            // caller's order.
            returnCode = tips.SOPALiqDet(out alarmCode, myTipArray, delaytimeAfterMove, coefficient, isExistLiquidInTip, funcs);
            return returnCode == 0;
        }

        /// <summary>
        /// SOPA液面检知
        /// </summary>
        /// <param name="alarmCode"></param>
        /// <param name="tipName"></param>
        /// <param name="movetoSpeed"></param>
        /// <param name="detSpeed"></param>
        /// <param name="startPos"></param>
        /// <param name="maxPos"></param>
        /// <param name="isMicroVol"></param>
        /// <param name="func"></param>
        /// <returns></returns>
        public bool SOPALiqDet(out AlarmCodeType alarmCode, string tipName,
            float movetoSpeed, float detSpeed, float startPos, float maxPos, bool isMicroVol = true,
            int delaytimeAfterMove = 200, int coefficient = 10, bool isExistLiquidInTip = false, Func<object> func = null)
        {
            // Explicit-motion variant: after the same mount guard it forwards movetoSpeed,
            // detSpeed, startPos, maxPos and isMicroVol, followed by the shared delay, coefficient
            // and callback arguments.
            alarmCode = AlarmCodeType.NOALARM;
            HXTip tip = GetTipByType(tipName);

            bool _isTipMount;
            int returnCode = 0;
            returnCode = tips.CheckTipIsMounted(tip, out _isTipMount);
            if (!_isTipMount)
            {
                alarmCode = AlarmCodeType.NOTIPISMOUNT;
                LogHelper.Error("枪头未装载！");
                return false;
            }

            returnCode = tips.SOPALiqDet(out alarmCode, tip, movetoSpeed, detSpeed, startPos, maxPos, isMicroVol,
                delaytimeAfterMove, coefficient, isExistLiquidInTip, func);

            return returnCode == 0;
        }

        /// <summary>
        /// 多通道的SOPA液面检知
        /// </summary>
        /// <param name="alarmCode"></param>
        /// <param name="tipNames"></param>
        /// <param name="movetoSpeed"></param>
        /// <param name="detSpeed"></param>
        /// <param name="startPos"></param>
        /// <param name="maxPos"></param>
        /// <param name="isMicroVol"></param>
        /// <param name="funcs"></param>
        /// <returns></returns>
        public bool SOPALiqDet(out AlarmCodeType[] alarmCode, IEnumerable<string> tipNames,
            float movetoSpeed, float detSpeed, float[] startPos, float[] maxPos, bool isMicroVol = true,
            int delaytimeAfterMove = 200, int coefficient = 10, bool isExistLiquidInTip = false, List<Func<object>> funcs = null)
        {
            // Per-tip startPos and maxPos arrays go with the name list, while movetoSpeed and
            // detSpeed are shared; the guard and alarm marking match the other multi-tip methods.
            alarmCode = tipNames == null ? new AlarmCodeType[0] : new AlarmCodeType[tipNames.Count()];

            int returnCode = 0;
            var myTipArray = tipNames.Select(b => this.GetTipByType(b)).ToList();
            var checkResult = new bool[myTipArray.Count];

            var notMountTips = new List<string>();
            returnCode = CheckTipMound(tipNames, true, out bool isAllMounted, out notMountTips) ? 0 : 1;
            if (!isAllMounted)
            {
                for (int i = 0; i < tipNames.Count(); i++)
                {
                    if (notMountTips.Contains(tipNames.ElementAt(i)))
                        alarmCode[i] = AlarmCodeType.NOTIPISMOUNT;
                }

                LogHelper.Error("以下枪头未装载：" + string.Join(",", notMountTips));
                return false;
            }


            returnCode = tips.SOPALiqDet(out alarmCode, myTipArray, movetoSpeed, detSpeed, startPos, maxPos, isMicroVol,
                delaytimeAfterMove, coefficient, isExistLiquidInTip, funcs);

            return returnCode == 0;
        }
        #endregion

        /// <summary>
        /// Passes one speed, acceleration and deceleration set for the tip to the driver; the next
        /// overload takes separate aspirate and dispense values.
        /// </summary>
        public bool SetVelocity(string tipName, float speed, float accel, float decel)
        {
            HXTip tip = GetTipByType(tipName);
            int returnCode = 0;
            returnCode = tips.SetVelocity(tip, speed, accel, decel);

            bool isSuccess = returnCode == 0;
            return isSuccess;
        }

        public bool SetVelocity(string tipName, float speedAspirate, float accelAspirate, float decelAspirate,
            float speedDispense, float accelDispense, float decelDispense)
        {
            HXTip tip = GetTipByType(tipName);
            int returnCode = 0;
            returnCode = tips.SetVelocity(tip, speedAspirate, accelAspirate, decelAspirate,
                speedDispense, accelDispense, decelDispense);

            bool isSuccess = returnCode == 0;
            return isSuccess;
        }

        /// <summary>
        /// Disabled tips are skipped rather than sent to the driver, and the remaining codes are
        /// summed. A list containing only disabled tips therefore returns true without any driver
        /// call.
        /// </summary>
        public bool SetVelocity(IEnumerable<string> tipNames, float speed, float accel, float decel)
        {
            var returnCode = 0;
            var myTipList = tipNames.Select(b => this.GetTipByType(b)).ToList();
            foreach (HXTip tip in myTipList)
            {
                if (!tip.Enable)
                    continue;
                returnCode += tips.SetVelocity(tip, speed, accel, decel);
            }
            bool isSuccess = returnCode == 0;
            return isSuccess;
        }

        public bool SetVelocity(IEnumerable<string> tipNames, float speedAspirate, float accelAspirate, float decelAspirate,
            float speedDispense, float accelDispense, float decelDispense)
        {
            var returnCode = 0;
            var myTipList = tipNames.Select(b => this.GetTipByType(b)).ToList();
            foreach (HXTip tip in myTipList)
            {
                if (!tip.Enable)
                    continue;
                returnCode += tips.SetVelocity(tip, speedAspirate, accelAspirate, decelAspirate,
                    speedDispense, accelDispense, decelDispense);
            }
            bool isSuccess = returnCode == 0;
            return isSuccess;
        }

        /// <summary>
        /// Forwards the three flags and three thresholds as given; no Enable test is made here,
        /// unlike the list overloads.
        /// </summary>
        public bool SetAspirateCheckParam(string tipName, bool isCheckEmpty, bool isCheckBlock, bool isCheckFoam,
            int emptyThreshhold, int blockThreshhold, int foamThreshhold)
        {
            HXTip tip = GetTipByType(tipName);
            int returnCode = 0;
            returnCode = tips.SetAspirateCheckParam(tip, isCheckEmpty, isCheckBlock, isCheckFoam,
                emptyThreshhold, blockThreshhold, foamThreshhold);

            bool isSuccess = returnCode == 0;
            return isSuccess;
        }

        /// <summary>
        /// 设置分液检测相关参数
        /// </summary>
        /// <param name="tipName">枪头名称</param>
        /// <param name="isCheckEmpty">检测空吸</param>
        /// <param name="isCheckBlock">检测堵头</param>
        /// <param name="emptyThreshhold">空吸阈值</param>
        /// <param name="blockThreshhold">堵头阈值</param>
        /// <returns></returns>
        public bool SetDispenseCheckParam(string tipName, bool isCheckEmpty, bool isCheckBlock, int emptyThreshhold, int blockThreshhold)
        {
            HXTip tip = GetTipByType(tipName);
            int returnCode = 0;
            returnCode = tips.SetDispenseCheckParam(tip, isCheckEmpty, isCheckBlock, emptyThreshhold, blockThreshhold);

            bool isSuccess = returnCode == 0;
            return isSuccess;
        }

        /// <summary>
        /// 多通道设置吸液相关参数
        /// </summary>
        /// <param name="tipNames">枪头名称</param>
        /// <param name="isCheckEmpty">检测空吸</param>
        /// <param name="isCheckBlock">检测堵头</param>
        /// <param name="isCheckFoam">检测泡沫</param>
        /// <param name="emptyThreshhold">空吸阈值</param>
        /// <param name="blockThreshhold">堵头阈值</param>
        /// <param name="foamThreshhold">泡沫阈值</param>
        /// <returns></returns>
        public bool SetAspirateCheckParam(IEnumerable<string> tipNames, bool isCheckEmpty, bool isCheckBlock, bool isCheckFoam,
             int[] emptyThreshhold, int[] blockThreshhold, int[] foamThreshhold)
        {
            // Thresholds are read by the tip's position in tipNames, and the index still advances
            // past skipped disabled tips, so entries stay aligned with names. With emptyThreshhold
            // [5, 6] and blockThreshhold null, the second tip gets empty 6 and block -1.
            int returnCode = 0;
            var tipArray = tipNames.Select(b => this.GetTipByType(b)).ToArray();
            for (int i = 0; i < tipArray.Length; i++)
            {
                if (!tipArray[i].Enable)
                    continue;
                // A null array sends -1 for that threshold to every tip; a non-null array must be
                // at least as long as the name list.
                returnCode += tips.SetAspirateCheckParam(tipArray[i], isCheckEmpty, isCheckBlock, isCheckFoam,
                    emptyThreshhold == null ? -1 : emptyThreshhold[i],
                    blockThreshhold == null ? -1 : blockThreshhold[i],
                    foamThreshhold == null ? -1 : foamThreshhold[i]);
            }

            return returnCode == 0;
        }

        /// <summary>
        /// 设置分液检测相关参数
        /// </summary>
        /// <param name="tipNames">枪头名称</param>
        /// <param name="isCheckEmpty">检测空吸</param>
        /// <param name="isCheckBlock">检测堵头</param>
        /// <param name="emptyThreshhold">空吸阈值</param>
        /// <param name="blockThreshhold">堵头阈值</param>
        /// <returns></returns>
        public bool SetDispenseCheckParam(IEnumerable<string> tipNames, bool isCheckEmpty, bool isCheckBlock,
            int[] emptyThreshhold, int[] blockThreshhold)
        {
            int returnCode = 0;
            var tipArray = tipNames.Select(b => this.GetTipByType(b)).ToArray();
            for (int i = 0; i < tipArray.Length; i++)
            {
                if (!tipArray[i].Enable)
                    continue;
                // Same per-position reading and -1 substitution for null arrays as the list form
                // of SetAspirateCheckParam, limited to the empty and block thresholds.
                returnCode += tips.SetDispenseCheckParam(tipArray[i], isCheckEmpty, isCheckBlock,
                    emptyThreshhold == null ? -1 : emptyThreshhold[i],
                    blockThreshhold == null ? -1 : blockThreshhold[i]);
            }

            return returnCode == 0;
        }

        /// <summary>
        /// 立即停止
        /// </summary>
        /// <returns></returns>
        public bool Stop()
        {
            // IsStop is raised only when the driver reports it is running; the Z stop below is
            // sent in every case.
            int returnCode = 0;
            bool isRunning = tips.IsRunning;
            if (isRunning)
            {
                tips.IsStop = true;
            }
            // Stops Z for every tip in the driver's collection, not just enabled ones; the result
            // reflects only this stop call.
            returnCode = tips.StopMoveZ(tips.TipsCollect.ToList());

            bool isSuccess = returnCode == 0;
            return isSuccess;
        }

        /// <summary>
        /// 气压值
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public bool GetAirPressureValue(string tipName, out float value)
        {
            // value comes straight from the driver's out parameter, whatever code the call
            // returns.
            HXTip tip = GetTipByType(tipName);
            int returnCode = 0;
            returnCode = tips.GetAirPressureValue(tip, out value);
            bool isSuccess = returnCode == 0;
            return isSuccess;
        }

        /// <summary>
        /// 气压值（按枪头序号）
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public bool GetAirPressureValue(IEnumerable<string> tipNames, out float[] value)
        {
            // Tips are passed in the caller's order, and the driver fills the value array.
            List<HXTip> tips_parma = tipNames.Select(b => this.GetTipByType(b)).ToList();
            int returnCode = tips.GetAirPressureValue(tips_parma, out value);
            bool isSuccess = returnCode == 0;
            return isSuccess;
        }

        /// <summary>
        /// 根据Tips名称获取Tip实例
        /// </summary>
        /// <param name="tipName"></param>
        /// <returns></returns>
        public HXTip GetTipByType(string tipName)
        {
            // Copies the driver's collection into a list and returns the first tip whose Name
            // equals tipName exactly, or null when none matches.
            var tip = tips.TipsCollect.ToList().Find(a => a.Name == tipName);

            return tip;
        }

        /// <summary>
        /// 根据通道ID获取校正后的通道坐标
        /// </summary>
        /// <param name="channelId"></param>
        /// <param name="point"></param>
        /// <returns></returns>
        public Point3D GetCorrectedChannelPos(int channelId, Point3D point)
        {
            // Spreads channels along X: channel 1 sits at point.X and each further channel adds
            // 18, then the stored offset for that channel is added on all three axes. Channel 3
            // with point.X 100 gives X 136 before the offset.
            Point3D cPos = new Point3D();
            cPos.X = point.X + (channelId - 1) * 18f;
            cPos.Y = point.Y;
            cPos.Z = point.Z;
            // Channels with no entry in ChannelPosOffset are returned uncorrected rather than
            // rejected.
            if (ChannelPosOffset.ContainsKey(channelId))
            {
                cPos.X = cPos.X + ChannelPosOffset[channelId].X;
                cPos.Y = cPos.Y + ChannelPosOffset[channelId].Y;
                cPos.Z = cPos.Z + ChannelPosOffset[channelId].Z;
            }
            return cPos;
        }

        /// <summary>
        /// 根据通道ID获取校正后的通道坐标
        /// </summary>
        /// <param name="channelId"></param>
        /// <param name="point"></param>
        /// <param name="distance"></param>
        /// <returns></returns>
        public Point3D GetCorrectedChannelPos(int channelId, Point3D point, float distance)
        {
            // Applies the formula in the comment below to Y, with Np taken from TipsAll.Count.
            // With 8 tips and distance 9, the first term is 0, so channel 1 stays at point.Y and
            // channel 8 lands 63 lower. With distance 18, the first term is 3.5 × 9 = 31.5, so
            // channel 1 is at +31.5 and channel 8 at 31.5 − 126 = −94.5.
            Point3D cPos = new Point3D();
            cPos.X = point.X;
            //8道以内，Tips间距为9mm，且Tips1位于中心(x,y)的右侧，故对应的坐标偏移公式为：X = Xc + (Np/2-0.5)(Tp-9) - (np-1)Tp，
            //其中Xc为中心坐标X，Np为Tips通道总数，Tp为Tips间距，np为当前Tips通道序数。
            cPos.Y = point.Y + (TipsAll.Count / 2f - 0.5f) * (distance - 9f) - (channelId - 1) * distance;
            cPos.Z = point.Z;
            if (ChannelPosOffset.ContainsKey(channelId))
            {
                cPos.X = cPos.X + ChannelPosOffset[channelId].X;
                cPos.Y = cPos.Y + ChannelPosOffset[channelId].Y;
                cPos.Z = cPos.Z + ChannelPosOffset[channelId].Z;
            }
            return cPos;
        }

        /// <summary>
        /// 根据通道ID获取校正后的通道坐标
        /// </summary>
        /// <param name="channelId"></param>
        /// <param name="point"></param>
        /// <param name="distance"></param>
        /// <param name="channelCount"></param>
        /// <returns></returns>
        public Point3D GetCorrectedChannelPos(int channelId, Point3D point, float distance, int channelCount)
        {
            // Same as the previous overload, except channelCount replaces TipsAll.Count. With
            // channelCount 4 and distance 12, the first term is 1.5 × 3 = 4.5, so channel 1 is at
            // +4.5 and channel 4 at 4.5 − 36 = −31.5.
            Point3D cPos = new Point3D();
            cPos.X = point.X;
            //8道以内，Tips间距为9mm，且Tips1位于中心(x,y)的右侧，故对应的坐标偏移公式为：X = Xc + (Np/2-0.5)(Tp-9) - (np-1)Tp，
            //其中Xc为中心坐标X，Np为Tips通道总数，Tp为Tips间距，np为当前Tips通道序数。
            cPos.Y = point.Y + (channelCount / 2f - 0.5f) * (distance - 9f) - (channelId - 1) * distance;
            cPos.Z = point.Z;
            if (ChannelPosOffset.ContainsKey(channelId))
            {
                cPos.X = cPos.X + ChannelPosOffset[channelId].X;
                cPos.Y = cPos.Y + ChannelPosOffset[channelId].Y;
                cPos.Z = cPos.Z + ChannelPosOffset[channelId].Z;
            }

            return cPos;
        }

        /// <summary>
        /// 多通道GetCorrectedChannelPos(方法五)
        /// </summary>
        /// <param name="channelId"></param>
        /// <param name="point"></param>
        /// <param name="distance"></param>
        /// <param name="isChannelReverseY"></param>
        /// <returns></returns>
        public Point3D GetCorrectedChannelPos(int channelId, Point3D point, float[] distance, bool isChannelReverseY = false)
        {
            // Y is placed on a fixed pitch of 9, and Rx and Ry start from that Y before being
            // shifted by the extra spacing of the gaps on either side of the channel.
            // ChannelPosOffset is not applied here. distance needs at least TipsAll.Count − 1
            // entries, one per gap.
            Point3D cPos = new Point3D();
            cPos.X = point.X;
            // The sign factor is +1 when isChannelReverseY is true and −1 otherwise. By default,
            // channel n sits (n − 1) × 9 above point.Y; in reverse mode it sits that far below.
            cPos.Y = point.Y - (isChannelReverseY ? 1f : -1f) * (channelId - 1) * 9f;
            cPos.Z = point.Z;
            cPos.Rx = cPos.Ry = cPos.Y;

            // Gaps before the channel (index below channelId − 1) adjust Rx, and the rest adjust
            // Ry. With 4 tips, channel 2, the default direction, point.Y 50 and distance [10, 12,
            // 9]: Y = 59, gap 0 moves Rx to 60, gap 1 moves Ry to 56 and gap 2 adds 0.
            for (int i = 0; i < TipsAll.Count - 1; i++)
            {
                if (i < channelId - 1)
                    cPos.Rx = cPos.Rx - (isChannelReverseY ? 1f : -1f) * (distance[i] - 9f);
                else
                    cPos.Ry = cPos.Ry + (isChannelReverseY ? 1f : -1f) * (distance[i] - 9f);
            }
            Point3D ret_cPos = cPos;
            return ret_cPos;
        }
        #region 电机控制
        /// <summary>
        /// 获取Axis实例
        /// </summary>
        /// <param name="axisName"></param>
        /// <returns></returns>
        public HXAxis GetAxisByType(string axisName)
        {
            // Same lookup as GetTipByType, but over tips.AxisCollect; returns null when no axis
            // has that exact name.
            var axis = tips.AxisCollect.ToList().Find(a => a.Name == axisName);
            return axis;
        }

        /// <summary>
        /// 检查位置是否在轴范围内
        /// </summary>
        /// <param name="axisName"></param>
        /// <returns></returns>
        public bool CheckPosIsInRange(string axisName, float pos)
        {
            HXAxis axis = GetAxisByType(axisName);
            if (axis == null)
            {
                return false;
            }

            // An unknown axis name yields false above. Both limits are inclusive: with RsLimit 0
            // and FsLimit 200, 0 and 200 pass, while −0.1 and 200.1 fail.
            return pos <= axis.FsLimit && pos >= axis.RsLimit;
        }

        /// <summary>
        /// 回原点X
        /// </summary>
        /// <param name="tipName"></param>
        /// <returns></returns>
        public bool HomeX(string tipName)
        {
            // The single-axis motion wrappers from here on share one shape: resolve the tip, make
            // one driver call, and report true only for a zero code.
            int returnCode = 0;
            HXTip tip = GetTipByType(tipName);
            returnCode = tips.HomeX(tip);

            bool isSuccess = returnCode == 0;
            return isSuccess;
        }

        /// <summary>
        /// X轴绝对移动
        /// </summary>
        /// <param name="tipName"></param>
        /// <param name="position"></param>
        /// <param name="speedRatio"></param>
        /// <returns></returns>
        public bool MoveAbsX(string tipName, float position, int speedRatio = 100)
        {
            int returnCode = 0;
            HXTip tip = GetTipByType(tipName);
            // speedRatio is forwarded unchanged, and no CheckPosIsInRange test is made before the
            // move.
            returnCode = tips.MoveAbsX(tip, position, speedRatio);

            bool isSuccess = returnCode == 0;
            return isSuccess;
        }

        /// <summary>
        /// 立即停止X运动
        /// </summary>
        /// <param name="tipName"></param>
        /// <returns></returns>
        public bool StopMoveX(string tipName)
        {
            int returnCode = 0;
            HXTip tip = GetTipByType(tipName);
            returnCode = tips.StopMoveX(tip);

            bool isSuccess = returnCode == 0;
            return isSuccess;
        }

        /// <summary>
        /// XY轴绝对移动
        /// </summary>
        /// <param name="tipName"></param>
        /// <param name="positionX"></param>
        /// <param name="positionY"></param>
        /// <param name="speedRatio"></param>
        /// <returns></returns>
        public bool MoveAbsXY(string tipName, float positionX, float positionY, int speedRatio = 100)
        {
            int returnCode = 0;
            HXTip tip = GetTipByType(tipName);
            returnCode = tips.MoveAbsXY(tip, positionX, positionY, speedRatio);

            bool isSuccess = returnCode == 0;
            return isSuccess;
        }

        /// <summary>
        /// 回原点Y
        /// </summary>
        /// <param name="tipName"></param>
        /// <returns></returns>
        public bool HomeY(string tipName)
        {
            int returnCode = 0;
            HXTip tip = GetTipByType(tipName);
            returnCode = tips.HomeY(tip);

            bool isSuccess = returnCode == 0;
            return isSuccess;
        }

        /// <summary>
        /// 回原点Y
        /// </summary>
        /// <param name="tipNames"></param>
        /// <returns></returns>
        public bool HomeY(IEnumerable<string> tipNames)
        {
            // The list form sends all resolved tips to the driver in one call rather than homing
            // them one at a time.
            var returnCode = 0;
            var myTipList = tipNames.Select(b => this.GetTipByType(b)).ToList();
            returnCode = tips.HomeY(myTipList);

            bool isSuccess = returnCode == 0;
            return isSuccess;
        }

        /// <summary>
        /// Y轴绝对移动
        /// </summary>
        /// <param name="tipName"></param>
        /// <param name="position"></param>
        /// <param name="speedRatio"></param>
        /// <returns></returns>
        public bool MoveAbsY(string tipName, float position, int speedRatio = 100)
        {
            int returnCode = 0;
            HXTip tip = GetTipByType(tipName);
            returnCode = tips.MoveAbsY(tip, position, speedRatio);

            bool isSuccess = returnCode == 0;
            return isSuccess;
        }

        /// <summary>
        /// Y轴绝对移动
        /// </summary>
        /// <param name="tipNames"></param>
        /// <param name="positionArray"></param>
        /// <param name="speedRatio"></param>
        /// <returns></returns>
        public bool MoveAbsY(IEnumerable<string> tipNames, float[] positionArray, int speedRatio = 100)
        {
            // positionArray and the resolved tip list are passed together, both in the order of
            // tipNames.
            var returnCode = 0;
            var tips_parma= tipNames.Select(b => this.GetTipByType(b)).ToList();
            returnCode += tips.MoveAbsY(tips_parma, positionArray, speedRatio);

            bool isSuccess = returnCode == 0;
            return isSuccess;
        }

        /// <summary>
        /// 立即停止Y运动
        /// </summary>
        /// <param name="tipName"></param>
        /// <returns></returns>
        public bool StopMoveY(string tipName)
        {
            int returnCode = 0;
            HXTip tip = GetTipByType(tipName);
            returnCode = tips.StopMoveY(tip);

            bool isSuccess = returnCode == 0;
            return isSuccess;
        }

        /// <summary>
        /// 立即停止Y运动
        /// </summary>
        /// <param name="tipNames"></param>
        /// <returns></returns>
        public bool StopMoveY(IEnumerable<string> tipNames)
        {
            int returnCode = 0;
            var myTipList = tipNames.Select(b => this.GetTipByType(b)).ToList();
            returnCode = tips.StopMoveY(myTipList);

            bool isSuccess = returnCode == 0;
            return isSuccess;
        }

        /// <summary>
        /// 回原点 Z
        /// </summary>
        /// <param name="tipName"></param>
        /// <returns></returns>
        public bool HomeZ(string tipName)
        {
            int returnCode = 0;
            HXTip tip = GetTipByType(tipName);
            returnCode = tips.HomeZ(tip);

            bool isSuccess = returnCode == 0;
            return isSuccess;
        }

        /// <summary>
        /// 回原点 Z
        /// </summary>
        /// <param name="tipNames"></param>
        /// <returns></returns>
        public bool HomeZ(IEnumerable<string> tipNames)
        {
            var returnCode = 0;
            var myTipList = tipNames.Select(b => this.GetTipByType(b)).ToList();
            returnCode = tips.HomeZ(myTipList);

            bool isSuccess = returnCode == 0;
            return isSuccess;
        }

        /// <summary>
        /// Z轴绝对移动
        /// </summary>
        /// <param name="tipName"></param>
        /// <param name="position"></param>
        /// <param name="speedRatio"></param>
        /// <returns></returns>
        public bool MoveAbsZ(string tipName, float position, int speedRatio = 100)
        {
            int returnCode = 0;
            HXTip tip = GetTipByType(tipName);
            returnCode = tips.MoveAbsZ(tip, position, speedRatio);

            bool isSuccess = returnCode == 0;
            return isSuccess;
        }

        /// <summary>
        /// Z轴绝对移动
        /// </summary>
        /// <param name="tipNames"></param>
        /// <param name="positionArray"></param>
        /// <param name="speedRatio"></param>
        /// <returns></returns>
        public bool MoveAbsZ(IEnumerable<string> tipNames, float[] positionArray, int speedRatio = 100)
        {
            var returnCode = 0;
            var myTipList = tipNames.Select(b => this.GetTipByType(b)).ToList();
            // As in the list form of MoveAbsY, the tips and positions go to the driver in one
            // call; CheckSafeMoveZ takes the same names and position array and returns an adjusted
            // array.
            returnCode += tips.MoveAbsZ(myTipList, positionArray, speedRatio);

            bool isSuccess = returnCode == 0;
            return isSuccess;
        }

        /// <summary>
        /// 立即停止Z运动
        /// </summary>
        /// <param name="tipName"></param>
        /// <returns></returns>
        public bool StopMoveZ(string tipName)
        {
            int returnCode = 0;
            HXTip tip = GetTipByType(tipName);
            returnCode = tips.StopMoveZ(tip);

            bool isSuccess = returnCode == 0;
            return isSuccess;
        }

        /// <summary>
        /// 立即停止Z运动
        /// </summary>
        /// <param name="tipNames"></param>
        /// <returns></returns>
        public bool StopMoveZ(IEnumerable<string> tipNames)
        {
            int returnCode = 0;
            var myTipList = tipNames.Select(b => this.GetTipByType(b)).ToList();
            returnCode = tips.StopMoveZ(myTipList);

            bool isSuccess = returnCode == 0;
            return isSuccess;
        }

        /// <summary>
        /// 取枪运动
        /// </summary>
        /// <param name="tipName"></param>
        /// <param name="speedRatio"></param>
        /// <param name="powerRatio"></param>
        /// <param name="safePos"></param>
        /// <returns></returns>
        public bool LoadTip(string tipName, int speedRatio = 100, int speedRatio2 = 100, int powerRatio = 80, float safePos = 0)
        {
            // speedRatio, speedRatio2, powerRatio (default 80) and safePos (default 0) are
            // forwarded unchanged for one tip.
            int returnCode = 0;
            HXTip tip = GetTipByType(tipName);
            returnCode = tips.LoadTip(tip, speedRatio, speedRatio2, powerRatio, safePos);

            bool isSuccess = returnCode == 0;
            return isSuccess;
        }

        /// <summary>
        /// 取枪运动（多通道）
        /// </summary>
        /// <param name="tipNames"></param>
        /// <param name="speedRatio"></param>
        /// <param name="powerRatio"></param>
        /// <param name="safePos"></param>
        /// <returns></returns>
        public bool LoadTip(IEnumerable<string> tipNames, int speedRatio = 100, int speedRatio2 = 100, int powerRatio = 80, float safePos = 0)
        {
            var myTipList = tipNames.Select(b => this.GetTipByType(b)).ToList();
            int returnCode = tips.LoadTip(myTipList, speedRatio, speedRatio2, powerRatio, safePos);

            bool isSuccess = returnCode == 0;
            return isSuccess;
        }

        /// <summary>
        /// 取枪运动（PosArray，多通道）
        /// </summary>
        /// <param name="tipNames"></param>
        /// <param name="positionArray"></param>
        /// <param name="speedRatio"></param>
        /// <param name="safePos"></param>
        /// <returns></returns>
        public bool LoadTip(IEnumerable<string> tipNames, float[] positionArray, int speedRatio = 100, int speedRatio2 = 100, float safePos = 0)
        {
            // This position-array variant has no powerRatio parameter; the per-tip positions go to
            // the driver with the shared speed ratios and safePos.
            var myTipList = tipNames.Select(b => this.GetTipByType(b)).ToList();
            int returnCode = tips.LoadTip(myTipList, positionArray, speedRatio, speedRatio2, safePos);

            bool isSuccess = returnCode == 0;
            return isSuccess;
        }

        /// <summary>
        /// 间距回原点
        /// </summary>
        /// <returns></returns>
        public bool HomeSeparationDistance()
        {
            int returnCode = 0;
            // The separation and whole-system homing calls act on the driver as a whole, so no tip
            // name is resolved.
            returnCode = tips.HomeSeparationDistance();

            bool isSuccess = returnCode == 0;
            return isSuccess;
        }

        /// <summary>
        /// 移动到指定间距
        /// </summary>
        /// <param name="distance"></param>
        /// <param name="speedRatio"></param>
        /// <returns></returns>
        public bool MoveSeparationDistance(float distance, int speedRatio = 100)
        {
            int returnCode = 0;
            // Sends one spacing value; the overload below sends a start position and an array of
            // spacings instead.
            returnCode = tips.MoveSeparationDistance(distance, speedRatio);

            bool isSuccess = returnCode == 0;
            return isSuccess;
        }

        /// <summary>
        /// 移动到指定间距
        /// </summary>
        /// <param name="startPos"></param>
        /// <param name="distance"></param>
        /// <param name="speedRatio"></param>
        /// <returns></returns>
        public bool MoveSeparationDistance(float startPos, float[] distance, int speedRatio = 100)
        {
            int returnCode = 0;
            returnCode = tips.MoveSeparationDistance(startPos, distance, speedRatio);

            bool isSuccess = returnCode == 0;
            return isSuccess;
        }

        /// <summary>
        /// 全部回原点
        /// </summary>
        /// <returns></returns>
        public bool HomeAll()
        {
            int returnCode = 0;
            // HomeAll and HomeAllArm differ only in the driver method they call; each reports that
            // single return code.
            returnCode = tips.HomeAll();

            bool isSuccess = returnCode == 0;
            return isSuccess;
        }

        /// <summary>
        /// 手爪回原点
        /// </summary>
        /// <returns></returns>
        public bool HomeAllArm()
        {
            int returnCode = 0;
            returnCode = tips.HomeAllArm();

            bool isSuccess = returnCode == 0;
            return isSuccess;
        }
        #endregion
    }
}
