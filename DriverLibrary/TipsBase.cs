/*
 * Holds a tips driver's channels and axes and gives every tips command a default body that touches
 * only in-memory state. The volume methods keep TipState in step: homing and dropping zero
 * VolumePos and VolumePosTheoretical, aspirating adds, dispensing subtracts, mounting sets
 * MountState to 1, and the check and read methods report those fields back. Motion methods return
 * success and record nothing except XMove, YMove and ZMove, which store the target in the axis's
 * CurPos. Int-returning methods use 0 for success and list overloads add the per-tip results,
 * while bool-returning ones use true for success.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace DriverLibrary
{
    /// <summary>
    /// Base of the tips drivers. Its virtuals succeed without hardware and keep the tip state that
    /// callers read next: they are what a component runs in simulator mode.
    /// </summary>
    public class TipsBase : DeviceBase
    {
        /// <summary>
        /// ObservableCollection raises change notifications, so listeners see tips added or
        /// removed; TipCount reads its Count live.
        /// </summary>
        public ObservableCollection<HXTip> TipsCollect { get; set; } = new ObservableCollection<HXTip>();

        public ObservableCollection<HXAxis> AxisCollect { get; set; } = new ObservableCollection<HXAxis>();

        /// <summary>Serial port and baud rate, e.g. "COM3,115200".</summary>
        public string COM { get; set; }

        public string IP { get; set; }

        public int Port { get; set; }

        /// <summary>Gaps between neighbouring tips (one fewer than the tips).</summary>
        public float[] SeparationDistance { get; set; } = new float[0];

        public int TipCount => TipsCollect.Count;

        /// <summary>
        /// Nothing in this class sets IsAlarm.
        /// </summary>
        public bool IsAlarm { get; set; }

        /// <summary>
        /// Names the driver after its device.
        /// </summary>
        public int Init(string deviceName)
        {
            // Only names the driver and always returns 0; it opens no link, unlike the
            // parameterless Init hook below.
            DeviceName = deviceName;
            return 0;
        }

        /// <summary>
        /// Brings every tip to its start state.
        /// </summary>
        public virtual int InitTips()
        {
            // ToList snapshots TipsCollect into the List<HXTip> the list overload takes; an empty
            // collection gives 0.
            return Home(TipsCollect.ToList());
        }

        public virtual int Home(HXTip hXTip)
        {
            // Zeroes both the theoretical and the tracked volume position, so later Aspirate and
            // Dispense calls count from an empty plunger; MountState is left alone.
            hXTip.TipState.VolumePosTheoretical = 0;
            hXTip.TipState.VolumePos = 0;
            return 0;
        }

        public virtual int Home(List<HXTip> hXTips)
        {
            // Sum calls the single-tip Home through virtual dispatch, so a subclass overriding
            // only the single-tip version changes this one too; the result is the sum of the
            // per-tip codes, 0 when all succeed or the list is empty.
            return hXTips.Sum(Home);
        }

        public virtual int MountDiti(HXTip hXTip)
        {
            // Any nonzero MountState reads as mounted in CheckTipIsMounted; here it is always 1.
            hXTip.TipState.MountState = 1;
            return 0;
        }

        public virtual int MountDiti(List<HXTip> hXTips)
        {
            // Same summing pattern as the list Home.
            return hXTips.Sum(MountDiti);
        }

        public virtual int LoadTip(HXTip hXTip, int speedRatio = 100, int speedRatio2 = 100, int powerRatio = 80, float safePos = 0)
        {
            // Speeds, power, position and safe position are ignored in all four LoadTip overloads;
            // each only marks the tip or tips mounted through the virtual MountDiti.
            return MountDiti(hXTip);
        }

        public virtual int LoadTip(HXTip hXTip, float position, int speedRatio = 100, int speedRatio2 = 100, float safePos = 0)
        {
            return MountDiti(hXTip);
        }

        public virtual int LoadTip(List<HXTip> hXTips, int speedRatio = 100, int speedRatio2 = 100, int powerRatio = 80, float safePos = 0)
        {
            return MountDiti(hXTips);
        }

        public virtual int LoadTip(List<HXTip> hXTips, float[] positionArray, int speedRatio = 100, int speedRatio2 = 100, float safePos = 0)
        {
            return MountDiti(hXTips);
        }

        public virtual int DropDiti(HXTip hXTip)
        {
            // Clears the mount and zeroes both volume positions, so whatever was aspirated is
            // treated as gone with the tip.
            hXTip.TipState.MountState = 0;
            hXTip.TipState.VolumePosTheoretical = 0;
            hXTip.TipState.VolumePos = 0;
            return 0;
        }

        public virtual int DropDiti(List<HXTip> hXTips)
        {
            return hXTips.Sum(DropDiti);
        }

        public virtual int CheckTipIsMounted(HXTip hXTip, out bool check)
        {
            // Reads the state kept by MountDiti and DropDiti, not the device: after MountDiti then
            // DropDiti, check is false.
            check = hXTip.TipState.MountState != 0;
            return 0;
        }

        public virtual int CheckTipIsMounted(List<HXTip> hXTips, out bool[] check)
        {
            // One bool per tip, in list order.
            check = hXTips.Select(t => t.TipState.MountState != 0).ToArray();
            return 0;
        }

        public virtual int Aspirate(out AlarmCodeType alarmCode, HXTip hXTip, float volume, bool isAir = false, bool aspirateChk = false)
        {
            // isAir and aspirateChk don't change the result: the alarm is always NOALARM and the
            // volume is added to both positions, so VolumePos 10 plus volume 50 gives 60.
            alarmCode = AlarmCodeType.NOALARM;
            hXTip.TipState.VolumePosTheoretical += volume;
            hXTip.TipState.VolumePos += volume;
            return 0;
        }

        public virtual int Aspirate(out AlarmCodeType[] alarmCode, List<HXTip> hXTips, float[] volumes, bool isAir = false, bool aspirateChk = false)
        {
            alarmCode = new AlarmCodeType[hXTips.Count];
            // volumes is read by the same index as hXTips, so it needs at least as many entries; a
            // shorter array throws IndexOutOfRangeException partway, after earlier tips are
            // already updated.
            for (int i = 0; i < hXTips.Count; i++)
                Aspirate(out alarmCode[i], hXTips[i], volumes[i], isAir, aspirateChk);
            return 0;
        }

        public virtual int Aspirate(out AlarmCodeType alarmCode, HXTip hXTip, float volume, float speed, float accel, float decel, bool isAir = false, bool aspirateChk = false)
        {
            // Speed, acceleration and deceleration are dropped; the volume bookkeeping is the
            // plain overload's.
            return Aspirate(out alarmCode, hXTip, volume, isAir, aspirateChk);
        }

        public virtual int Aspirate(out AlarmCodeType alarmCode, HXTip hXTip, float volume, bool isFollowup, float followupSpeed, float followupDistance, float sectionalArea, bool isAir = false, bool aspirateChk = false)
        {
            // Follow-up settings are dropped here and in the list overload below.
            return Aspirate(out alarmCode, hXTip, volume, isAir, aspirateChk);
        }

        public virtual int Aspirate(out AlarmCodeType[] alarmCode, List<HXTip> hXTips, float[] volumes, bool isFollowup, float followupSpeed, float followupDistance, float sectionalArea, bool isAir = false, bool aspirateChk = false)
        {
            return Aspirate(out alarmCode, hXTips, volumes, isAir, aspirateChk);
        }

        public virtual int Dispense(out AlarmCodeType alarmCode, HXTip hXTip, float volume, float suckbackVolume = 0, bool isSOPAReset = false)
        {
            alarmCode = AlarmCodeType.NOALARM;
            // The net change is suckback minus volume: from VolumePos 60, dispensing 50 with a 5
            // suckback leaves 15; nothing stops the position going below 0.
            hXTip.TipState.VolumePosTheoretical += suckbackVolume - volume;
            hXTip.TipState.VolumePos += suckbackVolume - volume;
            return 0;
        }

        public virtual int Dispense(out AlarmCodeType[] alarmCode, List<HXTip> hXTips, float[] volumes, float[] suckbackVolumes = null, bool isSOPAReset = false)
        {
            alarmCode = new AlarmCodeType[hXTips.Count];
            for (int i = 0; i < hXTips.Count; i++)
                Dispense(out alarmCode[i], hXTips[i], volumes[i], suckbackVolumes == null ? 0 : suckbackVolumes[i], isSOPAReset);
            return 0;
        }

        public virtual int Dispense(out AlarmCodeType alarmCode, HXTip hXTip, float volume, bool isFollowup, float followupSpeed, float followupDistance, float sectionalArea, float suckbackVolume = 0, bool isSOPAReset = false)
        {
            return Dispense(out alarmCode, hXTip, volume, suckbackVolume, isSOPAReset);
        }

        public virtual int Dispense(out AlarmCodeType[] alarmCode, List<HXTip> hXTips, float[] volumes, bool isFollowup, float followupSpeed, float followupDistance, float sectionalArea, float[] suckbackVolumes = null, bool isSOPAReset = false)
        {
            return Dispense(out alarmCode, hXTips, volumes, suckbackVolumes, isSOPAReset);
        }

        /// <summary>
        /// Every position is safe: nothing to adjust.
        /// </summary>
        public virtual int CheckSafeMoveZ(List<HXTip> hXTips, float[] positionArray, out bool checkResult, out List<int> unsafeTipId, out bool isCanAdjust, out float[] positionArrayAdjust)
        {
            // Reports every position safe and hands back the same array instance as
            // positionArrayAdjust, so a change to one shows in the other.
            checkResult = true;
            unsafeTipId = new List<int>();
            isCanAdjust = false;
            positionArrayAdjust = positionArray;
            return 0;
        }

        public virtual int SOPALiqDet(out AlarmCodeType alarmCode, HXTip hXTip, int delaytimeAfterMove = 200, int coefficient = 10, bool isExistLiquidInTip = false, Func<object> func = null)
        {
            // The callback, if any, runs once and its return value is discarded; the alarm is
            // always NOALARM.
            alarmCode = AlarmCodeType.NOALARM;
            func?.Invoke();
            return 0;
        }

        public virtual int SOPALiqDet(out AlarmCodeType[] alarmCode, List<HXTip> hXTips, int delaytimeAfterMove = 200, int coefficient = 10, bool isExistLiquidInTip = false, List<Func<object>> funcs = null)
        {
            // The new array is zero-filled, which is NOALARM for each tip; every non-null callback
            // runs in list order, and a null list or entry is skipped.
            alarmCode = new AlarmCodeType[hXTips.Count];
            funcs?.ForEach(f => f?.Invoke());
            return 0;
        }

        public virtual int SOPALiqDet(out AlarmCodeType alarmCode, HXTip hXTip, float movetoSpeed, float detSpeed, float startPos, float maxPos, bool isMicroVol = true, int delaytimeAfterMove = 200, int coefficient = 10, bool isExistLiquidInTip = false, Func<object> func = null)
        {
            // Speeds and start and max positions are dropped; it forwards to the short overload.
            return SOPALiqDet(out alarmCode, hXTip, delaytimeAfterMove, coefficient, isExistLiquidInTip, func);
        }

        public virtual int SOPALiqDet(out AlarmCodeType[] alarmCode, List<HXTip> hXTips, float movetoSpeed, float detSpeed, float[] startPos, float[] maxPos, bool isMicroVol = true, int delaytimeAfterMove = 200, int coefficient = 10, bool isExistLiquidInTip = false, List<Func<object>> funcs = null)
        {
            return SOPALiqDet(out alarmCode, hXTips, delaytimeAfterMove, coefficient, isExistLiquidInTip, funcs);
        }

        public virtual int SetVelocity(HXTip hXTip, float speed, float accel, float decel)
        {
            // Uses the same speed, acceleration and deceleration for aspirating and dispensing.
            return SetVelocity(hXTip, speed, accel, decel, speed, accel, decel);
        }

        public virtual int SetVelocity(HXTip hXTip, float speedAspirate, float accelAspirate, float decelAspirate, float speedDispense, float accelDispense, float decelDispense)
        {
            // Only speed and acceleration are stored: SetVelocity(tip, 100, 500, 400) leaves
            // MaxSpeed 100 and Acc 500 in both AspirateParam and DispenseParam.
            hXTip.AspirateParam.MaxSpeed = speedAspirate;
            hXTip.AspirateParam.Acc = accelAspirate;
            hXTip.DispenseParam.MaxSpeed = speedDispense;
            hXTip.DispenseParam.Acc = accelDispense;
            return 0;
        }

        public virtual int SetAspirateCheckParam(HXTip hXTip, bool isCheckEmpty, bool isCheckBlock, bool isCheckFoam, float emptyThreshhold, float blockThreshhold, float foamThreshhold)
        {
            // IsCheck is on if any check is on, and a threshold whose check is off is stored as 0:
            // checking only empty with thresholds 5, 7 and 9 gives IsCheck true, empty 5, block 0
            // and foam 0, which the tip's threshold properties then read.
            hXTip.AspirateParam.IsCheck = isCheckEmpty | isCheckBlock | isCheckFoam;
            hXTip.AspirateParam.EmptyThreshhold = isCheckEmpty ? emptyThreshhold : 0;
            hXTip.AspirateParam.BlockThreshhold = isCheckBlock ? blockThreshhold : 0;
            hXTip.AspirateParam.FoamThreshhold = isCheckFoam ? foamThreshhold : 0;
            return 0;
        }

        public virtual int SetDispenseCheckParam(HXTip hXTip, bool isCheckEmpty, bool isCheckBlock, float emptyThreshhold, float blockThreshhold)
        {
            // Same rule for the dispense side, without a foam threshold.
            hXTip.DispenseParam.IsCheck = isCheckEmpty | isCheckBlock;
            hXTip.DispenseParam.EmptyThreshhold = isCheckEmpty ? emptyThreshhold : 0;
            hXTip.DispenseParam.BlockThreshhold = isCheckBlock ? blockThreshhold : 0;
            return 0;
        }

        public virtual int SetTipParam(HXTip hXTip)
        {
            return 0;
        }

        /// <summary>
        /// No pressure sensor: 0.
        /// </summary>
        public virtual int GetAirPressureValue(HXTip hXTip, out float value)
        {
            value = 0;
            return 0;
        }

        public virtual int GetAirPressureValue(List<HXTip> hXTips, out float[] value)
        {
            // A zero-filled array, one value per tip.
            value = new float[hXTips.Count];
            return 0;
        }

        /// <summary>
        /// The plunger's volume position.
        /// </summary>
        public virtual int GetLiquidPos(HXTip hXTip, out float value)
        {
            // Returns the tracked VolumePos, not VolumePosTheoretical; in this class every write
            // changes both by the same amount or to the same value.
            value = hXTip.TipState.VolumePos;
            return 0;
        }

        public virtual int GetLiquidPos(List<HXTip> hXTips, out float[] value)
        {
            value = hXTips.Select(t => t.TipState.VolumePos).ToArray();
            return 0;
        }

        public virtual int Stop(HXTip hXTip)
        {
            // The Stop, Home and move methods for X, Y, Z and the separation distance all return 0
            // and record no position; only XMove, YMove and ZMove store one.
            return 0;
        }

        public virtual int Stop(List<HXTip> hXTips)
        {
            return 0;
        }

        public virtual int HomeX(HXTip hXTip)
        {
            return 0;
        }

        public virtual int MoveAbsX(HXTip hXTip, float position, int speedRatio = 100)
        {
            return 0;
        }

        public virtual int StopMoveX(HXTip hXTip)
        {
            return 0;
        }

        public virtual int MoveAbsXY(HXTip hXTip, float positionX, float positionY, int speedRatio = 100)
        {
            return 0;
        }

        public virtual int HomeY(HXTip hXTip)
        {
            return 0;
        }

        public virtual int HomeY(List<HXTip> hXTips)
        {
            return 0;
        }

        public virtual int MoveAbsY(HXTip hXTip, float position, int speedRatio = 100)
        {
            return 0;
        }

        public virtual int MoveAbsY(List<HXTip> hXTips, float[] positionArray, int speedRatio = 100)
        {
            return 0;
        }

        public virtual int MoveRelativeY(HXTip hXTip, float distance, int speedRatio = 100)
        {
            return 0;
        }

        public virtual int MoveRelativeY(List<HXTip> hXTips, float[] distanceArray, int speedRatio = 100)
        {
            return 0;
        }

        public virtual int StopMoveY(HXTip hXTip)
        {
            return 0;
        }

        public virtual int StopMoveY(List<HXTip> hXTips)
        {
            return 0;
        }

        public virtual int HomeZ(HXTip hXTip)
        {
            return 0;
        }

        public virtual int HomeZ(List<HXTip> hXTips)
        {
            return 0;
        }

        public virtual int MoveAbsZ(HXTip hXTip, float position, int speedRatio = 100)
        {
            return 0;
        }

        public virtual int MoveAbsZ(List<HXTip> hXTips, float[] positionArray, int speedRatio = 100)
        {
            return 0;
        }

        public virtual int MoveRelativeZ(HXTip hXTip, float distance, int speedRatio = 100)
        {
            return 0;
        }

        public virtual int MoveRelativeZ(List<HXTip> hXTips, float[] distanceArray, int speedRatio = 100)
        {
            return 0;
        }

        public virtual int StopMoveZ(HXTip hXTip)
        {
            return 0;
        }

        public virtual int StopMoveZ(List<HXTip> hXTips)
        {
            return 0;
        }

        public virtual int HomeSeparationDistance()
        {
            return 0;
        }

        public virtual int MoveSeparationDistance(float distance, int speedRatio = 100)
        {
            return 0;
        }

        public virtual int MoveSeparationDistance(float startPos, float[] distance, int speedRatio = 100)
        {
            return 0;
        }

        public virtual int HomeAll()
        {
            return 0;
        }

        public virtual int HomeAllArm()
        {
            return 0;
        }

        /// <summary>
        /// Hooks of the tip-init sequence (the SCM4 driver's database mode).
        /// </summary>
        public virtual int Init()
        {
            // The parameterless Init and the AutoInitTip hooks do nothing and return 0;
            // AfterTipInited is the one hook that changes state.
            return 0;
        }

        public virtual int ResetTip(HXTip tip, bool async = false)
        {
            // async is ignored; the reset is a Home of the single tip, so its volume positions go
            // to 0.
            return Home(tip);
        }

        public virtual int SetTipsSystemOffset(HXTip tip, float offsetValue)
        {
            return 0;
        }

        protected virtual void AfterTipInited(HXTip tip)
        {
            // Protected, so only subclasses call it; the flag it sets is cleared nowhere here.
            tip.IsTipInited = true;
        }

        public virtual int AutoInitTipBegin(HXTip tip, int last_tip_id)
        {
            return 0;
        }

        public virtual int AutoInitTipEnd(HXTip tip, int last_tip_id)
        {
            return 0;
        }

        /// <summary>
        /// Tip commands of the XYZ driver's channel design.
        /// </summary>
        public virtual int GetDefaultParam(HXTip tip)
        {
            return 0;
        }

        public virtual int Aspirate(HXTip tip, float vol, AspirateContext context)
        {
            // context is ignored and the alarm code from the plain Aspirate is discarded; only its
            // int result is returned.
            return Aspirate(out AlarmCodeType alarmCode, tip, vol);
        }

        public virtual int Mix()
        {
            return 0;
        }

        /// <summary>
        /// Dispenses down to the aim volume position.
        /// </summary>
        public virtual int Dispense(HXTip tip, float aimPos)
        {
            // Unlike Dispense with a volume, this sets an absolute position: from VolumePos 60,
            // aimPos 20 gives 20, and an aimPos above the current position raises it.
            tip.TipState.VolumePosTheoretical = aimPos;
            tip.TipState.VolumePos = aimPos;
            return 0;
        }

        public virtual int LiquidLevelDetect()
        {
            return 0;
        }

        public virtual int SetAspirateEmptyThreshhold(HXTip tip, double vol)
        {
            // The double is narrowed to float, losing precision beyond float's.
            tip.AspirateParam.EmptyThreshhold = (float)vol;
            return 0;
        }

        public virtual int SetAspirateBlockThreshhold(HXTip tip, double vol)
        {
            tip.AspirateParam.BlockThreshhold = (float)vol;
            return 0;
        }

        public virtual int SetAspirateFoamThreshhold(HXTip tip, double vol)
        {
            tip.AspirateParam.FoamThreshhold = (float)vol;
            return 0;
        }

        public virtual bool SetDispenseEmptyThreshhold()
        {
            // These bool stubs return true for success, the opposite sense to the int methods,
            // where 0 means success.
            return true;
        }

        public virtual bool SetDispenseBlockThreshhold()
        {
            return true;
        }

        /// <summary>
        /// This parameterless overload reports true without looking at any tip, unlike the
        /// overloads that read MountState.
        /// </summary>
        public virtual bool CheckTipIsMounted()
        {
            return true;
        }

        public virtual void GetAttribut(string strAttribut)
        {
        }

        public virtual bool InitSOPA()
        {
            return true;
        }

        public virtual bool SOPAReset(HXTip pTip)
        {
            // Maps Home's int result to bool: 0 becomes true.
            return Home(pTip) == 0;
        }

        public virtual bool InitX()
        {
            return true;
        }

        public virtual bool InitY()
        {
            return true;
        }

        public virtual bool InitZ()
        {
            return true;
        }

        public virtual bool XMove(HXTip pTip, float Pos, float ReCalVol)
        {
            // The target is stored in CurPos only when the tip has an X axis; without one nothing
            // is recorded and true is still returned, and ReCalVol is ignored.
            if (pTip.XAxis != null)
                pTip.XAxis.CurPos = Pos;
            return true;
        }

        public virtual bool YMove(HXTip pTip, float Pos)
        {
            // Same as XMove, for the Y axis.
            if (pTip.YAxis != null)
                pTip.YAxis.CurPos = Pos;
            return true;
        }

        public virtual bool ZMove(HXTip pTip, float Pos)
        {
            if (pTip.ZAxis != null)
                pTip.ZAxis.CurPos = Pos;
            return true;
        }

        public virtual bool AxisXStop(HXTip pTip)
        {
            return true;
        }

        public virtual bool AxisYStop(HXTip pTip)
        {
            return true;
        }

        public virtual bool AxisZStop(HXTip pTip)
        {
            return true;
        }

        public virtual bool GetDiTiPos(HXTip pTip)
        {
            return true;
        }
    }
}
