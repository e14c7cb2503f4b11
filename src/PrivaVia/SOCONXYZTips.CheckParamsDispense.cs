/*
 * Configures and drives per-tip pressure checking and dispensing on a device reached through
 * soconDevice, using the tip objects to cache thresholds and to track volume position. The two
 * check-parameter setters first normalise the thresholds. A disabled check gets 0, and an
 * out-of-range value gets a value held in a field. They then send only values that differ from the
 * cached ones, and update the cache only when the device reply is empty. An empty reply string
 * means success throughout, and any returned text is mapped to -1. The dispense methods issue the
 * action, wait on the tip, adjust VolumePosTheoretical, refresh the position with GetPosition and
 * log the replies.
 */
using DriverLibrary;
using DriverLogRecorder;
using SOCON.API;
using System;
using System.Collections.Generic;
using System.Text;

namespace DriverManager.PrivaVia
{
    public partial class SOCONXYZTips : TipsBase
    {
        /// <summary>
        /// Set aspirate check parameters
        /// </summary>
        /// <param name="hXTip">Tip to be configured</param>
        /// <param name="isCheckEmpty">Enable empty check</param>
        /// <param name="isCheckBlock">Enable block check</param>
        /// <param name="isCheckFoam">Enable foam check</param>
        /// <param name="emptyThreshhold">Empty threshhold. If pressure drop less then this value, it will be thought as empty</param>
        /// <param name="blockThreshhold">Block threshhold. If pressure raise greater than this value, it will be thought as block</param>
        /// <returns>0 for success. Any thing else shows fail</returns>
        public override int SetAspirateCheckParam(HXTip hXTip, bool isCheckEmpty, bool isCheckBlock, bool isCheckFoam, float emptyThreshhold, float blockThreshhold, float foamThreshhold)
        {
            int errCode;
            bool isConnected = _connected;
            if (isConnected)
            {
                // The flag is stored on the tip before any threshold is sent, so it stays set even
                // if a later device write fails.
                hXTip.IsCheckAspirate = isCheckEmpty | isCheckBlock | isCheckFoam;
                if (hXTip.IsCheckAspirate)
                {
                    StringBuilder recvBuilder = new StringBuilder();
                    string recvStr = string.Empty;
                    // empty
                    if (!isCheckEmpty)
                    {
                        // A disabled check sends 0 as its threshold instead of the caller's value.
                        emptyThreshhold = 0;
                    }
                    else if (emptyThreshhold < 0)
                    {
                        // Only a negative value is replaced; for example, an enabled empty check
                        // with -1 gets the value held in TGhWbJMwBO, while 0 or any positive value
                        // is kept.
                        emptyThreshhold = TGhWbJMwBO;
                    }
                    //suckPress
                    if (!isCheckBlock)
                    {
                        blockThreshhold = 0;
                    }
                    else if (blockThreshhold < 0)
                    {
                        blockThreshhold = mK4W15sXV7;
                    }
                    // foam
                    if (!isCheckFoam)
                    {
                        foamThreshhold = 0;
                    }
                    else if (foamThreshhold < 0)
                    {
                        foamThreshhold = qyNWmpbkX8;
                    }

                    // The device is written only when the normalised value differs from the cached
                    // one, so repeating a call with the same values sends nothing and returns 0.
                    if (hXTip.EmptyThreshhold != emptyThreshhold)
                    {
                        recvStr = soconDevice?.SetCerrParEmpty(hXTip.TipId, emptyThreshhold.ToString());
                        recvBuilder.Append(recvStr);
                        // The cache is updated only on an empty reply, so a rejected write leaves
                        // the old value in place and is sent again on the next call.
                        if (recvStr.Length == 0)
                        {
                            hXTip.EmptyThreshhold = emptyThreshhold;
                        }
                    }
                    if (hXTip.BlockThreshhold != blockThreshhold)
                    {
                        recvStr = soconDevice?.SetCerrParSuckPress(hXTip.TipId, blockThreshhold.ToString());
                        recvBuilder.Append(recvStr);
                        if (recvStr.Length == 0)
                        {
                            hXTip.BlockThreshhold = blockThreshhold;
                        }
                    }
                    if (hXTip.FoamThreshhold != foamThreshhold)
                    {
                        recvStr = soconDevice?.SetCerrParFoam(hXTip.TipId, foamThreshhold.ToString());
                        recvBuilder.Append(recvStr);
                        if (recvStr.Length == 0)
                        {
                            hXTip.FoamThreshhold = foamThreshhold;
                        }
                    }

                    // Any reply text from any of the three writes fails the whole call, but writes
                    // that succeeded before it stay cached.
                    return recvBuilder.Length == 0 ? 0 : -1;
                }
                else
                {
                    // With all checks disabled, nothing is sent, so the thresholds already on the
                    // device and in the cache are left unchanged.
                    errCode = 0;
                }
            }
            else
            {
                errCode = -1;
            }
            return errCode;
        }

        /// <summary>
        /// Set dispense check parameters
        /// </summary>
        /// <param name="hXTip">Tip to be configured</param>
        /// <param name="isCheckEmpty">Enable empty check</param>
        /// <param name="isCheckBlock">Enable block check</param>
        /// <param name="emptyThreshhold">Empty threshhold. If pressure drop less then this value, it will be thought as empty</param>
        /// <param name="blockThreshhold">Block threshhold. If pressure raise greater than this value, it will be thought as block</param>
        /// <returns>0 for success. Any thing else shows fail</returns>
        public override int SetDispenseCheckParam(HXTip hXTip, bool isCheckEmpty, bool isCheckBlock, float emptyThreshhold, float blockThreshhold)
        {
            int errCode;
            bool isConnected = _connected;
            if (isConnected)
            {
                hXTip.IsCheckDispense = isCheckEmpty | isCheckBlock;
                if (hXTip.IsCheckDispense)
                {
                    StringBuilder recvBuilder = new StringBuilder();
                    string recvStr = string.Empty;
                    // empty
                    if (!isCheckEmpty)
                    {
                        emptyThreshhold = 0;
                    }
                    else if (emptyThreshhold < 0 || emptyThreshhold > 800)
                    {
                        emptyThreshhold = s0wWaUx4Ba;
                    }
                    // block
                    if (!isCheckBlock)
                    {
                        blockThreshhold = 0;
                    }
                    else if (blockThreshhold < 0 || blockThreshhold > 800)
                    {
                        blockThreshhold = WClWeXPehb;
                    }

                    // These use the separate Dispense* cache fields, so dispense and aspirate
                    // thresholds never affect each other's skip check.
                    if (hXTip.DispenseEmptyThreshhold != emptyThreshhold)
                    {
                        recvStr = soconDevice?.SetCerrParOutputEmpty(hXTip.TipId, emptyThreshhold.ToString());
                        recvBuilder.Append(recvStr);
                        if (recvStr.Length == 0)
                        {
                            hXTip.DispenseEmptyThreshhold = emptyThreshhold;
                        }
                    }
                    if (hXTip.DispenseBlockThreshhold != blockThreshhold)
                    {
                        recvStr = soconDevice?.SetCerrParOutputPress(hXTip.TipId, blockThreshhold.ToString());
                        recvBuilder.Append(recvStr);
                        if (recvStr.Length == 0)
                        {
                            hXTip.DispenseBlockThreshhold = blockThreshhold;
                        }
                    }

                    // Returns -1 if either write replied with text; a successful write of the
                    // other threshold remains cached.
                    return recvBuilder.Length == 0 ? 0 : -1;
                }
                else
                {
                    errCode = 0;
                }
            }
            else
            {
                errCode = -1;
            }
            return errCode;
        }

        /// <summary>
        /// 状态落后于现场,这里是查询吸头状态
        /// </summary>
        public override int CheckTipIsMounted(HXTip hXTip, out bool check)
        {
            int errCode;
            // 非有效吸头默认已安装
            if (!hXTip.IsCheckTip || !hXTip.Enable)
            {
                check = true;
                errCode = 0;
            }
            else
            {
                check = false;
                bool isConnected = _connected;
                if (isConnected)
                {
                    // The ReadCerr result is taken directly as the mounted flag, and the error
                    // code is 0 whatever it returns.
                    check = soconDevice.ReadCerr(hXTip.TipId);
                    errCode = 0;
                }
                else
                {
                    errCode = -1;
                }
            }
            return errCode;
        }

        /// <summary>
        /// 状态落后于现场,这里是查询吸头状态
        /// </summary>
        public override int CheckTipIsMounted(List<HXTip> hXTips, out bool[] check)
        {
            int errCode = 0;
            check = new bool[hXTips.Count];
            for (int i = 0; i < hXTips.Count; i++)
                errCode += CheckTipIsMounted(hXTips[i], out check[i]);
            return errCode;
        }

        public override int Dispense(out AlarmCodeType alarmCode, HXTip hXTip, float volume, float suckbackVolume = 0, bool isSOPAReset = false)
        {
            // The alarm code is set once here and not changed anywhere else in this method.
            alarmCode = AlarmCodeType.正常返回;
            //喷液
            int errCode;
            bool isConnected = _connected;
            if (isConnected)
            {
                string recvStr = string.Empty;
                if (isSOPAReset)
                {
                    // A reset sets the theoretical position absolutely to suckbackVolume, ignoring
                    // volume.
                    recvStr = soconDevice?.SOPAReset(hXTip.TipId, (int)hXTip.DispenseParam.MaxSpeed, (int)hXTip.DispenseParam.StartSpeed, (int)hXTip.DispenseParam.Acc, suckbackVolume);
                    // Replies from the command and the wait are concatenated, so text from either
                    // one marks the dispense as failed.
                    recvStr += soconDevice?.WaitActionDone(hXTip.TipId);
                    hXTip.TipState.VolumePosTheoretical = suckbackVolume;
                }
                else
                {
                    recvStr = soconDevice?.Dispense(hXTip.TipId, volume, (int)hXTip.DispenseParam.MaxSpeed, (int)hXTip.DispenseParam.StartSpeed, (int)hXTip.DispenseParam.Acc, suckbackVolume);
                    recvStr += soconDevice?.WaitActionDone(hXTip.TipId);
                    // The normal path moves the position relatively; for example, 100 with volume
                    // 30 and suckback 5 becomes 75.
                    hXTip.TipState.VolumePosTheoretical += suckbackVolume - volume;
                }
                // The position is refreshed and the reply logged even when the reply indicates an
                // error.
                GetPosition(hXTip);
                WriteLog($"{LoggerNameController.HXTipName}-Dispense", recvStr);
                if (string.IsNullOrEmpty(recvStr))
                {
                    errCode = 0;
                }
                else
                {
                    errCode = -1;
                }
            }
            else
            {
                errCode = -1;
            }
            return errCode;
        }

        public override int Dispense(out AlarmCodeType[] alarmCode, List<HXTip> hXTips, float[] volumes, float[] suckbackVolumes = null, bool isSOPAReset = false)
        {
            // The alarm array matches the tip count and keeps default values, because nothing
            // below writes to it.
            alarmCode = hXTips == null ? new AlarmCodeType[0] : new AlarmCodeType[hXTips.Count];
            bool isConnected = _connected;
            if (isConnected)
            {
                StringBuilder recvBuilder = new StringBuilder();
                HXTip hXTip;
                // Every tip's command is sent before any wait, and the waits in the next loop only
                // start once all commands are out.
                for (int i = 0; i < hXTips.Count; i++)
                {
                    hXTip = hXTips[i];
                    if (isSOPAReset)
                    {
                        // Per-tip suckback is used only when the array length equals the tip
                        // count; otherwise 0 is sent for every tip.
                        recvBuilder.Append(soconDevice?.SOPAReset(hXTip.TipId, (int)hXTip.DispenseParam.MaxSpeed, (int)hXTip.DispenseParam.StartSpeed, (int)hXTip.DispenseParam.Acc, suckbackVolumes != null && suckbackVolumes.Length == hXTips.Count ? suckbackVolumes[i] : 0));
                    }
                    else
                    {
                        // Here volumes must have at least as many entries as hXTips, because it is
                        // indexed by the tip position.
                        recvBuilder.Append(soconDevice?.Dispense(hXTip.TipId, volumes[i], (int)hXTip.DispenseParam.MaxSpeed, (int)hXTip.DispenseParam.StartSpeed, (int)hXTip.DispenseParam.Acc, suckbackVolumes != null && suckbackVolumes.Length == hXTips.Count ? suckbackVolumes[i] : 0));
                    }
                }
                for (int i = 0; i < hXTips.Count; i++)
                {
                    hXTip = hXTips[i];
                    recvBuilder.Append(soconDevice?.WaitActionDone(hXTip.TipId));
                    if (isSOPAReset)
                    {
                        // A reset in the batch starts from 0, and the suckback added below gives
                        // the same result as the single-tip reset; for example, a suckback of 5
                        // leaves a position of 5.
                        hXTip.TipState.VolumePosTheoretical = 0;
                    }
                    else
                    {
                        hXTip.TipState.VolumePosTheoretical -= volumes[i];
                    }
                    // The same length rule as when sending applies, so a mismatched suckback array
                    // leaves the position adjusted by volume alone.
                    if (suckbackVolumes != null && suckbackVolumes.Length == hXTips.Count) hXTip.TipState.VolumePosTheoretical += suckbackVolumes[i];
                    GetPosition(hXTip);
                }
                WriteLog($"{LoggerNameController.HXTipName}-Dispense", recvBuilder.ToString());
                // Reply text from any tip fails the whole batch with -1, although every tip's
                // position has already been updated and refreshed.
                return string.IsNullOrEmpty(recvBuilder.ToString()) ? 0 : -1;
            }
            else
            {
                return -1;
            }
        }
    }
}
