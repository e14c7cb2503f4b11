/*
 * Runs pipetting-channel operations for a SOCON tip driver: setting liquid-check thresholds for
 * aspirate and dispense, checking whether disposable tips are mounted, dispensing, and dropping
 * disposable tips, each for one tip or a list. Most operations return -1 at once when _connected
 * is false, and device calls go through soconDevice. Any text a device call returns is treated as
 * error text, so an empty result means success. Motion commands send the action, call
 * WaitActionDone, update the tip's theoretical volume, refresh state through GetPosition and pass
 * the collected text to WriteLog. The list versions send commands to all tips before waiting on
 * any of them.
 */
using DriverLibrary;
using SOCON.API;
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.CompilerServices;

namespace DriverManager.HXTip_SOCON_ST1000
{
    public partial class SOCONTips : TipsBase
    {
        /// <summary>
        /// Turns on aspirate checking if any of the three checks is requested and pushes only the
        /// thresholds that differ from the values cached on the tip; returns 0 when checking is off
        /// or every sent command returned empty text, otherwise -1.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int SetAspirateCheckParam(HXTip hXTip, bool isCheckEmpty, bool isCheckBlock, bool isCheckFoam, float emptyThreshhold, float blockThreshhold, float foamThreshhold)
        {
            if (!_connected)
                return -1;

            // With all three flags false, IsCheck is cleared and the cached thresholds are left
            // untouched.
            hXTip.AspirateParam.IsCheck = isCheckEmpty | isCheckBlock | isCheckFoam;
            if (!hXTip.AspirateParam.IsCheck)
                return 0;

            StringBuilder sb_ChkLqlSensR0_100_cmd = new StringBuilder();
            string log_ChkLqlSensR0_100 = string.Empty;

            // A disabled check sends 0, and a negative value asks for the class default in
            // mldq2e4kPA (likewise XKlqQBUFi8 and GpQqv4gTy1 below).
            if (!isCheckEmpty)
                emptyThreshhold = 0f;
            else if (emptyThreshhold < 0f)
                emptyThreshhold = mldq2e4kPA;

            if (!isCheckBlock)
                blockThreshhold = 0f;
            else if (blockThreshhold < 0f)
                blockThreshhold = XKlqQBUFi8;

            if (!isCheckFoam)
                foamThreshhold = 0f;
            else if (foamThreshhold < 0f)
                foamThreshhold = GpQqv4gTy1;

            // Skipping unchanged values avoids resending; for example, a cached empty threshold of
            // 30 with a new value of 30 sends nothing.
            if (hXTip.AspirateParam.EmptyThreshhold != emptyThreshhold)
            {
                log_ChkLqlSensR0_100 = soconDevice?.SetCPTMO(hXTip.TipId, emptyThreshhold.ToString());
                sb_ChkLqlSensR0_100_cmd.Append(log_ChkLqlSensR0_100);
                // The cache is updated only on success, so a failed value differs from the cache
                // and is sent again on the next call.
                if (log_ChkLqlSensR0_100.Length == 0)
                    hXTip.AspirateParam.EmptyThreshhold = emptyThreshhold;
            }

            if (hXTip.AspirateParam.BlockThreshhold != blockThreshhold)
            {
                log_ChkLqlSensR0_100 = soconDevice?.SetCHMO(hXTip.TipId, blockThreshhold.ToString());
                sb_ChkLqlSensR0_100_cmd.Append(log_ChkLqlSensR0_100);
                if (log_ChkLqlSensR0_100.Length == 0)
                    hXTip.AspirateParam.BlockThreshhold = blockThreshhold;
            }

            if (hXTip.AspirateParam.FoamThreshhold != foamThreshhold)
            {
                log_ChkLqlSensR0_100 = soconDevice?.SetCAMO(hXTip.TipId, foamThreshhold.ToString());
                sb_ChkLqlSensR0_100_cmd.Append(log_ChkLqlSensR0_100);
                if (log_ChkLqlSensR0_100.Length == 0)
                    hXTip.AspirateParam.FoamThreshhold = foamThreshhold;
            }

            // Any device text collected from the three commands makes the call fail.
            return sb_ChkLqlSensR0_100_cmd.Length == 0 ? 0 : -1;
        }

        /// <summary>
        /// Works like SetAspirateCheckParam for empty and block checks, except that thresholds
        /// outside 0 to 800 fall back to tbwqqlyrpt or F2MqWOZR8d; for example, 900 is replaced by
        /// the default.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int SetDispenseCheckParam(HXTip hXTip, bool isCheckEmpty, bool isCheckBlock, float emptyThreshhold, float blockThreshhold)
        {
            if (!_connected)
                return -1;

            hXTip.DispenseParam.IsCheck = isCheckEmpty | isCheckBlock;
            if (!hXTip.DispenseParam.IsCheck)
                return 0;

            StringBuilder sb_ChkLqlSensR0_100_cmd = new StringBuilder();
            string log_ChkLqlSensR0_100 = string.Empty;

            if (!isCheckEmpty)
                emptyThreshhold = 0f;
            else if (emptyThreshhold < 0f || emptyThreshhold > 800f)
                emptyThreshhold = tbwqqlyrpt;

            if (!isCheckBlock)
                blockThreshhold = 0f;
            else if (blockThreshhold < 0f || blockThreshhold > 800f)
                blockThreshhold = F2MqWOZR8d;

            // As for aspirate, the cached value changes only when the device call returns empty
            // text.
            if (hXTip.DispenseParam.EmptyThreshhold != emptyThreshhold)
            {
                log_ChkLqlSensR0_100 = soconDevice?.SetDPMO(hXTip.TipId, emptyThreshhold.ToString());
                sb_ChkLqlSensR0_100_cmd.Append(log_ChkLqlSensR0_100);
                if (log_ChkLqlSensR0_100.Length == 0)
                    hXTip.DispenseParam.EmptyThreshhold = emptyThreshhold;
            }

            if (hXTip.DispenseParam.BlockThreshhold != blockThreshhold)
            {
                log_ChkLqlSensR0_100 = soconDevice?.SetDPFO(hXTip.TipId, blockThreshhold.ToString());
                sb_ChkLqlSensR0_100_cmd.Append(log_ChkLqlSensR0_100);
                if (log_ChkLqlSensR0_100.Length == 0)
                    hXTip.DispenseParam.BlockThreshhold = blockThreshhold;
            }

            return sb_ChkLqlSensR0_100_cmd.Length == 0 ? 0 : -1;
        }

        /// <summary>
        /// Reports through check whether a disposable tip is mounted on this channel; the return
        /// value only shows whether the query could run.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int CheckTipIsMounted(HXTip hXTip, out bool check)
        {
            // Disabled or non-disposable tips count as mounted without asking the device, even
            // when disconnected.
            if (!hXTip.Enable || !hXTip.IsDiti)
            {
                check = true;
                return 0;
            }

            // Set before the connection checks, so a failed query reports not mounted.
            check = false;

            if (!_connected)
                return -1;

            if (soconDevice == null)
                return -1;

            check = soconDevice.CheckTipIsMounted(hXTip.TipId);
            return 0;
        }

        /// <summary>
        /// Checks each tip in order and fills check by index.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int CheckTipIsMounted(List<HXTip> hXTips, out bool[] check)
        {
            int result = 0;
            check = new bool[hXTips.Count];
            for (int i = 0; i < hXTips.Count; i++)
            {
                // Each call returns 0 or -1, so the sum is minus the number of failed tips; for
                // example, three failures give -3.
                result += this.CheckTipIsMounted(hXTips[i], out check[i]);
            }
            return result;
        }

        /// <summary>
        /// Dispenses volume from one tip, waits for the motion and updates the theoretical volume;
        /// alarmCode is always left at its default.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int Dispense(out AlarmCodeType alarmCode, HXTip hXTip, float volume, float suckbackVolume = 0f, bool isSOPAReset = false)
        {
            string log = null;

            alarmCode = default(AlarmCodeType);

            if (!_connected)
                return -1;

            log = soconDevice?.Dispense(hXTip.TipId, volume, (int)hXTip.DispenseParam.MaxSpeed, (int)hXTip.DispenseParam.StartSpeed, (int)hXTip.DispenseParam.Acc, suckbackVolume, 9000.0f, 7000.0f, 30, false, 0f, 0, 5000, 100f);
            // The wait time scales with volume over MaxSpeed and never drops below 10000; volume
            // 100 at MaxSpeed 50 gives 100/50*10*2000 = 40000, while volume 10 at MaxSpeed 100
            // gives 2000, raised to 10000.
            int timeout = Math.Max((int)(volume / hXTip.DispenseParam.MaxSpeed * 10f * 2000f), 10000);

            log = log + soconDevice?.WaitActionDone(hXTip.TipId, timeout);

            // The theoretical volume drops by the dispensed amount minus the suckback; volume 50
            // with suckback 5 lowers it by 45.
            hXTip.TipState.VolumePosTheoretical = hXTip.TipState.VolumePosTheoretical + (suckbackVolume - volume);

            GetPosition(hXTip);

            WriteLog(beWcuif8CwO8SXnX8qM.qDFJfafRNZVqbPx63gX.IhVlJicxwu(4076), log);

            // Returns -1 if either the dispense command or the wait returned any text.
            return string.IsNullOrEmpty(log) ? 0 : -1;
        }

        /// <summary>
        /// Dispenses from several tips, using volumes and suckbackVolumes by the same index as
        /// hXTips.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int Dispense(out AlarmCodeType[] alarmCode, List<HXTip> hXTips, float[] volumes, float[] suckbackVolumes = null, bool isSOPAReset = false)
        {
            alarmCode = ((hXTips != null) ? new global::DriverLibrary.AlarmCodeType[hXTips.Count] : new global::DriverLibrary.AlarmCodeType[0]);
            int result;
            if (!_connected)
            {
                result = -1;
            }
            else
            {
                StringBuilder stringBuilder = new StringBuilder();
                // All dispense commands go out before any wait, so the tips can move together.
                for (int i = 0; i < hXTips.Count; i++)
                {
                    HXTip hXTip = hXTips[i];
                    // Suckback volumes are used only when the array has exactly one entry per tip;
                    // otherwise every tip uses 0.
                    stringBuilder.Append(soconDevice?.Dispense(hXTip.TipId, volumes[i], (int)hXTip.DispenseParam.MaxSpeed, (int)hXTip.DispenseParam.StartSpeed, (int)hXTip.DispenseParam.Acc, (suckbackVolumes != null && suckbackVolumes.Length == hXTips.Count) ? suckbackVolumes[i] : 0f, 9000f, 7000f, 30, false, 0f, 0, 5000, 100f));
                }
                // Waits on each tip in list order, each with the same timeout formula as the
                // single-tip dispense.
                for (int j = 0; j < hXTips.Count; j++)
                {
                    HXTip hXTip2 = hXTips[j];
                    int num = Math.Max((int)(volumes[j] / hXTip2.DispenseParam.MaxSpeed * 10f * 2000f), 10000);
                    stringBuilder.Append(soconDevice?.WaitActionDone(hXTip2.TipId, num));
                    hXTip2.TipState.VolumePosTheoretical -= volumes[j];
                    if (suckbackVolumes != null && suckbackVolumes.Length == hXTips.Count)
                    {
                        hXTip2.TipState.VolumePosTheoretical += suckbackVolumes[j];
                    }
                    GetPosition(hXTip2);
                }
                WriteLog(beWcuif8CwO8SXnX8qM.qDFJfafRNZVqbPx63gX.IhVlJicxwu(4076), stringBuilder.ToString());
                result = string.IsNullOrEmpty(stringBuilder.ToString()) ? 0 : -1;
            }

            return result;
        }

        /// <summary>
        /// Ejects the disposable tip, waits up to 10000 for completion and resets the theoretical
        /// volume.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int DropDiti(HXTip hXTip)
        {
            string reasult = null;

            if (!_connected)
                return -1;

            reasult = soconDevice?.DropDiti(hXTip.TipId);
            reasult = reasult + soconDevice?.WaitActionDone(hXTip.TipId, 10000);

            // Reset even if the drop reported an error, because the volume is cleared before the
            // result is checked.
            hXTip.TipState.VolumePosTheoretical = 0;

            GetPosition(hXTip);

            WriteLog(beWcuif8CwO8SXnX8qM.qDFJfafRNZVqbPx63gX.IhVlJicxwu(4096), reasult);

            // Device errors return 1 here, while a missing connection returns -1.
            return string.IsNullOrEmpty(reasult) ? 0 : 1;
        }

        /// <summary>
        /// Drops disposable tips on all enabled tips in the list: it sends every drop first, then
        /// waits on each one.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int DropDiti(List<HXTip> hXTips)
        {
            int result;
            if (!_connected)
            {
                result = -1;
            }
            else
            {
                StringBuilder stringBuilder = new StringBuilder();
                for (int i = 0; i < hXTips.Count; i++)
                {
                    HXTip hXTip = hXTips[i];
                    // Disabled tips get no command, no wait and no volume reset.
                    if (hXTip.Enable)
                    {
                        stringBuilder.Append(soconDevice?.DropDiti(hXTip.TipId));
                    }
                }
                for (int j = 0; j < hXTips.Count; j++)
                {
                    HXTip hXTip2 = hXTips[j];
                    if (hXTip2.Enable)
                    {
                        stringBuilder.Append(soconDevice?.WaitActionDone(hXTip2.TipId, 10000));
                        hXTip2.TipState.VolumePosTheoretical = 0f;
                        GetPosition(hXTip2);
                    }
                }
                WriteLog(beWcuif8CwO8SXnX8qM.qDFJfafRNZVqbPx63gX.IhVlJicxwu(4096), stringBuilder.ToString());
                // Any collected device text gives 1, and none gives 0, matching the single-tip
                // overload.
                result = ((!string.IsNullOrEmpty(stringBuilder.ToString())) ? 1 : 0);
            }
            return result;
        }

        /// <summary>
        /// The out value is 0 in every case; the result only shows whether the driver is connected.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int GetAirPressureValue(HXTip hXTip, out float value)
        {
            value = 0.0f;

            if (!_connected)
                return -1;

            return 0;
        }
    }
}
