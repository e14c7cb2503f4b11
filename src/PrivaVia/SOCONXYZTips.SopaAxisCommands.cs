/*
 * Sends per-tip SOPA and X/Y/Z axis commands to soconDevice, using TipsCollect for the tips and
 * m_Attribut for per-tip attribute entries. Most multi-tip methods first keep only the tips whose
 * Enable flag is true and walk them in list order. They return false at the first device call that
 * returns null, so the tips after that one never receive the command. When no tip is enabled, the
 * init and check methods return true without calling the device. The single-tip move and stop
 * methods return false before any device call when the axis object they need is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using SOCON.API;
using SOCON.API.Utility;
using DriverLibrary;

namespace DriverManager.PrivaVia
{
    public partial class SOCONXYZTips : TipsBase
    {
        #region SOPA
        /// <summary>
        /// 设置稀释液空吸判断阈值
        /// </summary>
        /// <returns></returns>
        public override bool SetDispenseEmptyThreshhold()
        {
            // Max throws InvalidOperationException when TipsCollect is empty, so the tip list must hold
            // at least one tip before this is called. This also applies to the other methods that
            // begin the same way.
            int iEnable = TipsCollect.Max(n => n.TipId);
            int iTotal = TipsCollect.Max(n => UtilityHelper.UnitDigit(n.TipId) + 10);
            int iTotalHighLevel = TipsCollect.Max(n => UtilityHelper.UnitDigit(n.TipId) + 20);
            // Disabled tips are skipped. Each enabled tip's threshold is sent as the ToString text
            // of its DispenseEmptyThreshhold.
            List<HXTip> SetTipEnable = TipsCollect.Where(n => n.Enable == true).ToList();
            foreach (HXTip item in SetTipEnable)
            {
                var ret = soconDevice.SetDispenseEmptyThreshhold(item.TipId, item.DispenseEmptyThreshhold.ToString());
                if (ret == null)
                {
                    // Returning here leaves every later tip without a new threshold, while the
                    // tips before it keep the value already sent.
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// 设置稀释液堵针判断阈值
        /// </summary>
        /// <returns></returns>
        public override bool SetDispenseBlockThreshhold()
        {
            // Unlike the empty-threshold method, this walks every tip in TipsCollect whether
            // enabled or not. An empty collection yields true without any device call.
            foreach (HXTip item in TipsCollect)
            {
                var ret = soconDevice.SetDispenseBlockThreshhold(item.TipId, item.DispenseBlockThreshhold.ToString());
                if (ret == null)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// 检查是否带tip
        /// </summary>
        /// <returns></returns>
        public override bool CheckTipIsMounted()
        {
            int iEnable = TipsCollect.Max(n => n.TipId);
            int iTotal = TipsCollect.Max(n => UtilityHelper.UnitDigit(n.TipId) + 10);
            int iTotalHighLevel = TipsCollect.Max(n => UtilityHelper.UnitDigit(n.TipId) + 20);
            List<HXTip> SetTipEnable = TipsCollect.Where(n => n.Enable == true).ToList();
            // With no enabled tip there is nothing to check, so this case counts as mounted.
            if (SetTipEnable.Count == 0)
            {
                return true;
            }
            List<int> EnableTipids = SetTipEnable.Select(n => n.TipId).ToList();
            // Only attribute entries whose Device equals the IsCheckTip code are used, and their
            // ID is matched against the enabled TipIds. A tip is checked once per matching entry,
            // so two IsCheckTip entries with the same ID mean two device checks for that tip.
            foreach (HXTipAttribut item in m_Attribut)
            {
                if (item.Device == (int)HX_Tip_Attribut.IsCheckTip)
                {
                    if (EnableTipids.Contains(item.ID))
                    {
                        // pTip is found because EnableTipids was built from SetTipEnable. If
                        // several enabled tips share an ID, the first one's IsCheckTip flag
                        // decides.
                        HXTip pTip = SetTipEnable.Where(n => n.TipId == item.ID).FirstOrDefault();
                        if (pTip.IsCheckTip == false)
                        {
                            continue;
                        }
                        // The first tip reported as not mounted ends the scan with false, and
                        // later entries are not checked.
                        var TipMounted = soconDevice.CheckTipIsMounted(item.ID);
                        if (!TipMounted)
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// 获取TIP的一些属性
        /// </summary>
        /// <param name="strAttribut"></param>
        public override void GetAttribut(string strAttribut)
        {
            int iEnable = TipsCollect.Max(n => n.TipId);
            int iTotal = TipsCollect.Max(n => UtilityHelper.UnitDigit(n.TipId) + 10);
            int iTotalHighLevel = TipsCollect.Max(n => UtilityHelper.UnitDigit(n.TipId) + 20);
            List<HXTip> SetTipEnable = TipsCollect.Where(n => n.Enable == true).ToList();
            if (SetTipEnable.Count == 0)
            {
                return;
            }

            // These are independent substring tests on the lower-cased text, so one string can
            // trigger several GetData calls. For example, "MaxVolume,AspirationVolume" calls
            // GetData twice, and "all" does not stop the specific checks from also running. A null
            // strAttribut makes ToLower throw.
            if (strAttribut.ToLower().Contains("all") == true)
            {
                GetData("all");
            }

            if (strAttribut.ToLower().Contains("maxvolume") == true)
            {
                GetData("maxvolume");
            }

            if (strAttribut.ToLower().Contains("aspirationvolume") == true)
            {
                GetData("aspirationvolume");
            }
        }

        /// <summary>
        /// 初始化TIP的SOPA
        /// </summary>
        /// <returns></returns>
        public override bool InitSOPA()
        {
            int iEnable = TipsCollect.Max(n => n.TipId);
            int iTotal = TipsCollect.Max(n => UtilityHelper.UnitDigit(n.TipId) + 10);
            int iTotalHighLevel = TipsCollect.Max(n => UtilityHelper.UnitDigit(n.TipId) + 20);
            List<HXTip> SetTipEnable = TipsCollect.Where(n => n.Enable == true).ToList();
            if (SetTipEnable.Count == 0)
            {
                return true;
            }
            
            foreach (HXTip item in SetTipEnable)
            {
                StringBuilder sb = new StringBuilder();
                // iEnable is the largest TipId in TipsCollect, so every enabled tip passes this test.
                if (item.TipId <= iEnable)
                {
                    // Each enabled tip is initialised with its own MaxVolume. A null reply stops
                    // the loop and returns false, leaving the later tips uninitialised.
                    var p_sb = soconDevice.InitSOPA(item.TipId, item.MaxVolume);
                    if (p_sb == null)
                    {
                        return false;
                    }
                    else
                    {
                        sb.Append(p_sb);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// 复位SOPA
        /// </summary>
        /// <returns></returns>
        public override bool SOPAReset(HXTip pTip)
        {
            StringBuilder sb = new StringBuilder();
            HXTipState pStateY = pTip.TipState as HXTipState;
            // The theoretical volume position is cleared before the device call, so it stays zero
            // even when the reset fails. Because the cast uses as, a TipState that is not an
            // HXTipState gives null, and this assignment then throws.
            pStateY.VolumePosTheoretical = 0;    //修正位置数据，供后续验证使用
            // These numeric arguments are the same for every tip and are not read from the tip's
            // settings.
            var p_sb = soconDevice.SOPAReset(pTip.TipId, 5000, 2000, 300000, 0, false, 10, 3, 0, 0);
            if (p_sb == null)
            {
                return false;
            }
            else
            {
                sb.Append(p_sb);
            }
            return true;
        }
        #endregion

        #region XYZ
        public override bool InitX()
        {
            float fpAcc = 10;
            List<HXTip> SetTipEnable = TipsCollect.Where(n => n.Enable == true).ToList();
            if (SetTipEnable.Count == 0)
            {
                return true;
            }
            foreach (var item in SetTipEnable)
            {
                // A tip missing its X or Y axis is skipped rather than failing, so it does not
                // change the result.
                if (item.XAxis == null || item.YAxis == null) continue;
                // Homing uses the X axis parameter set keyed "0". HomeVh, HomeVm and HomeAcc come
                // from that set, and DaLiang, ApproachLimitSensor and ReverseDirection come from
                // the axis itself.
                HXAxis.HomeParams pHomeParam = item.XAxis.GetHomeParams("0");
                fpAcc = pHomeParam.HomeVm;
                int iHomeMode = 0;
                int dCalTime = 30000;
                var iRes = soconDevice.InitX(item.TipId, pHomeParam.HomeVh, pHomeParam.HomeVm,
                    item.XAxis.DaLiang, pHomeParam.HomeAcc, 1000, 1000, 30000, dCalTime,
                    item.XAxis.ApproachLimitSensor, item.XAxis.ReverseDirection, iHomeMode);
                if (iRes == null)
                {
                    return false;
                }
            }
            return true;
        }

        public override bool XMove(HXTip pTip, float Pos, float ReCalVol)
        {     
            if (pTip.XAxis == null)
            {
                return false;
            }
            // X moves read the "Move" parameter set, and only its MaxSpeed is passed to the
            // device.
            HXAxis.MotionParams[] pMoveParam = new HXAxis.MotionParams[1];
            pMoveParam[0] = pTip.XAxis.GetMoveParams("Move");
            {
                  float fMaxSpeed = pMoveParam[0].MaxSpeed;
                  // ReCalVol chooses the alarm settings. Zero sends a default AlarmSettings, and
                  // any other value turns on deviation checking with a limit of 200. For example,
                  // ReCalVol 0.5 gives UseDeviation true and DeviationLimit 200.
                  if ((float)ReCalVol == 0.0f)
                  {
                      SOCON.API.Utility.AlarmSettings AlarmSettings = new SOCON.API.Utility.AlarmSettings();
                      var p_sb = soconDevice.MoveX(pTip.TipId, Pos, fMaxSpeed, AlarmSettings);
                      if (p_sb == null)
                      {
                          return false;
                      }
                  }
                  else
                  {
                      SOCON.API.Utility.AlarmSettings AlarmSettings = new SOCON.API.Utility.AlarmSettings();
                      AlarmSettings.UseDeviation = true;
                      AlarmSettings.DeviationLimit = 200;
                      var p_sb = soconDevice.MoveX(pTip.TipId, Pos, fMaxSpeed, AlarmSettings);
                      if (p_sb == null)
                      {
                          return false;
                      }
                  }
                  return true;
            }
        }
  
        public override bool InitY()
        {
            float fpAcc = 10;
            List<HXTip> SetTipEnable = TipsCollect.Where(n => n.Enable == true).ToList();
            if (SetTipEnable.Count == 0)
            {
                return true;
            }
            foreach (var item in SetTipEnable)
            {
                // As in InitX, a tip needs both X and Y axes to be homed. The Y set "0" supplies
                // the homing speeds, and the remaining motion arguments are fixed values.
                if (item.XAxis == null || item.YAxis == null) continue;
                HXAxis.HomeParams pHomeParam = item.YAxis.GetHomeParams("0");
                fpAcc = pHomeParam.HomeVm;
                var iRes = soconDevice.InitY(item.TipId, pHomeParam.HomeVh, pHomeParam.HomeVm,
                     item.YAxis.DaLiang, 3000, 1000, 1000, item.YAxis.ReverseDirection, 30000,
                    item.YAxis.ApproachLimitSensor, false, 0);
                if (iRes == null)
                {
                    return false;
                }
            }
            return true;
        }
       
        public override bool YMove(HXTip pTip, float Pos)
        {
            if (pTip.YAxis == null)
            {
                return false;
            }
            HXAxis.MotionParams[] pMoveParam = new HXAxis.MotionParams[1];
            // Y moves use the "Normal" parameter set, while X uses "Move" and Z uses "Idle". No
            // alarm settings are passed here.
            pMoveParam[0] = pTip.YAxis.GetMoveParams("Normal");
            {
                float fMaxSpeed = pMoveParam[0].MaxSpeed;
                var p_sb = soconDevice.MoveY(pTip.TipId, Pos, fMaxSpeed);
                if (p_sb == null)
                {
                    return false;
                }
            }
            return true;
        }
       
        public override bool ZMove(HXTip pTip, float Pos)
        {
            if (pTip.ZAxis == null)
            {
                return false;
            }
            HXAxis.MotionParams[] pMoveParam = new HXAxis.MotionParams[1];
            pMoveParam[0] = pTip.ZAxis.GetMoveParams("Idle");
            {
                float fMaxSpeed = pMoveParam[0].MaxSpeed;
                var p_sb = soconDevice.ZMove(pTip.TipId, Pos, fMaxSpeed);
                if (p_sb == null)
                {
                    return false;
                }
            }
            return true;
        }
       
        public override bool InitZ()
        {
            float fpAcc = 10;
            List<HXTip> SetTipEnable = TipsCollect.Where(n => n.Enable == true).ToList();
            if (SetTipEnable.Count == 0)
            {
                return true;
            }
            foreach (var item in SetTipEnable)
            {
                // Z homing requires all three axes on the tip, and a tip lacking any of them is
                // skipped.
                if (item.XAxis == null || item.YAxis == null || item.ZAxis == null) continue;
                HXAxis.HomeParams pHomeParam = item.ZAxis.GetHomeParams("0");
                fpAcc = pHomeParam.HomeVm;
                var iRes = soconDevice.InitZ(item.TipId, pHomeParam.HomeVh, pHomeParam.HomeVm,
                    item.ZAxis.DaLiang, 30000, 0, 1, item.ZAxis.ReverseDirection,
                    false, false, 0);
                if (iRes == null)
                {
                    return false;
                }
            }
            return true;
        }
      
        public override bool AxisXStop(HXTip pTip)
        {
            if (pTip.XAxis == null)
            {
                return false;
            }
            // The axis null check only gates the call. Stop receives just the TipId, so all three
            // axis stop methods send the same device request for a given tip.
            var p_sb = soconDevice.Stop(pTip.TipId);
            if (p_sb == null)
            {
                return false;
            }
            return true;
        }
     
        public override bool AxisYStop(HXTip pTip)
        {
            if (pTip.YAxis == null)
            {
                return false;
            }
            var p_sb = soconDevice.Stop(pTip.TipId);
            if (p_sb == null)
            {
                return false;
            }
            return true;
        }
     
        public override bool AxisZStop(HXTip pTip)
        {
            if (pTip.ZAxis == null)
            {
                return false;
            }
            var p_sb = soconDevice.Stop(pTip.TipId);
            if (p_sb == null)
            {
                return false;
            }
            return true;
        }
     
        public override bool GetDiTiPos(HXTip pTip)
        {
            int iEnable = TipsCollect.Max(n => n.TipId);
            // CmdID decides whether the position is reported. A CmdID containing "GetDiTi" always
            // sends it, while "AspirateWaste" and "Dispense" send it only when FinishPoint is not
            // 1. The tests run in this order, so a CmdID containing both "GetDiTi" and "Dispense"
            // takes the first branch. Any other CmdID returns true with no device call.
            if (pTip.TipState.CmdID.Contains("GetDiTi"))
            {
                // The current X, Y and Z CurPos are read directly, so this method requires all
                // three axes to be set on the tip.
                var p_sb = soconDevice.GetDiTi(pTip.TipId, pTip.XAxis.CurPos, pTip.YAxis.CurPos, pTip.ZAxis.CurPos, false, false, false, 10);
                if (p_sb == null)
                {
                    return false;
                }
            }
            else if (pTip.TipState.CmdID.Contains("AspirateWaste") && pTip.FinishPoint != 1)
            {
                var p_sb = soconDevice.GetDiTi(pTip.TipId, pTip.XAxis.CurPos, pTip.YAxis.CurPos, pTip.ZAxis.CurPos, false, false, false, 10);
                if (p_sb == null)
                {
                    return false;
                }
            }
            else if (pTip.TipState.CmdID.Contains("Dispense") && pTip.FinishPoint != 1)
            {
                var p_sb = soconDevice.GetDiTi(pTip.TipId, pTip.XAxis.CurPos, pTip.YAxis.CurPos, pTip.ZAxis.CurPos, false, false, false, 10);
                if (p_sb == null)
                {
                    return false;
                }
            }
            return true;
        }
        #endregion
    }
}
