/*
 * Drives single-row SOCON XYZ tip channels: it fills a tip's default speeds and pressure
 * thresholds, initialises and resets each enabled channel, and runs aspirate and dispense moves
 * through lower-level id-based calls. Each action reads its settings from the HXTip passed in,
 * gets a target position from CalYPos, issues the move, then blocks in WaitActionDone. Step
 * results are OR-ed together, so any nonzero step makes the whole return nonzero. Threshold
 * setters send the value to the channel first and copy it into the tip only when that call returns
 * 0.
 */
using DriverLibrary;
using SOCON.API;
using System;
using System.IO.Ports;
using System.Linq;
using System.Runtime.ExceptionServices;

namespace DriverManager.PrivaVia
{
    /// <summary> SOCON导管驱动类: 单排  <br/>描述:用于驱动SOCON XYZ的导管 </summary>
    public partial class SOCONXYZTips : TipsBase
    {
        # region -- Tips Init --

        /// <summary> 重写GetDefaultParam </summary>
        public override int GetDefaultParam(HXTip tip)
        {
            //基本信息
            tip.LiqDecMode = 0;
            // Overwrites the given tip's fields in place and always returns 0; these values are
            // what Aspirate and Dispense later read.
            tip.Description = "";

            // 吸液口下降速度参数
            tip.AspirateParam = new HXAspirateParam
            {
                MaxSpeed = 0.4f,
                Acc = 2,
                StopSpeed = 0.004f,
                StartSpeed = 0.01f,
            };

            // 排液通道参数
            tip.DispenseParam = new HXDispenseParam
            {
                MaxSpeed = 43,
                Acc = 1000,
                StopSpeed = 5,
            };

            tip.EmptyThreshhold = 3000f;//空枪头压力值阈值
            tip.BlockThreshhold = 3500f;//堵针压力值阈值
            // 9999 is above 0, so Aspirate turns its foam check on by default; a value of 0 or
            // less turns it off.
            tip.FoamThreshhold = 9999;  //起泡压力值阈值
            // The two Dispense thresholds are passed by Dispense as lvl and lbl, separate from the
            // aspirate thresholds above.
            tip.DispenseEmptyThreshhold = 3500f;  //空枪头阈值
            tip.DispenseBlockThreshhold = 300f;  //堵针阈值

            tip.CalRatio = 1;//定标控制参数 
            tip.CalOffset = 0;
            tip.MaxVolume = 300;  //最大量程  
            tip.LiqDecSens = 50;//液面灵敏度
            tip.LiqDetSpeed = 30; //液面探测速度

            tip.InitialPos = -1;  //起始位置
            tip.DropDitiPos = 363;  //弹deti位置

            //驱动相关
            tip.IsCheckTip = true;
            tip.IsCheckAspirate = true;
            tip.IsCheckDispense = false;

            tip.AspirateCheckMode = 0;
            tip.Enable = true;

            // With this false, Aspirate passes levelMode 0.
            tip.LiqDetEnable = false;
            tip.ChannelPosOffsetX = 0;
            tip.ChannelPosOffsetY = 0;
            tip.ChannelPosOffsetZ = 0;
            return 0;
        }
        /// <summary> 重写InitTips  </summary>
        public override int InitTips()
        {
            // CalYPos is evaluated for every tip, but only enabled tips get InitSOPA followed by
            // SOPAReset at that Y position.
            for (int i = 0; i < TipsCollect.Count; i++)
            {
                HXTip tip = this.TipsCollect[i];
                int socaId = tip.TipId;
                float channelPos = CalYPos(tip);

                if (tip.Enable)
                {
                    //➢传入实例化类的最大单轴脉冲速度
                    InitSOPA(socaId, tip.MaxSpeed);

                    SOPAReset(socaId,
                                 channelPos,    //设置Y位置
                                 100,           //    Spd
                                 (float)tip.AspirateParam.StopSpeed,      //速度
                                 50,            //    Acc
                                 false,         //    Dec
                                 10,//              minStop
                                 0.2f,//           minStopRecHeight
                                 0,//               maxStop
                                 -200);//           extraLen
                }
            }
            // Returns 0 whatever InitSOPA or SOPAReset report, because their results are not kept.
            return 0;
        }

        # endregion

        #region -- Tip Action --
        /// <summary> 重写Aspirate</summary>
        public override int Aspirate(HXTip tip, float vol, AspirateContext context)
        {
            int result = 0;
            int id = tip.TipId;
            float dis = CalYPos(tip, vol);
            float stopSpeed = (float)tip.AspirateParam.StopSpeed;
            float startSpeed = (float)tip.AspirateParam.StartSpeed;
            float acc = (float)tip.AspirateParam.Acc;
            // Empty and block checks are always on here; only the foam check depends on the tip's
            // setting.
            bool isFoamThreshhold = tip.FoamThreshhold > 0;  //起泡
            bool isEmptyThreshhold = true;  //空枪头
            bool isBlockThreshhold = true;  //堵针
            int levelMode = tip.LiqDetEnable ? 1 : 0;
            float probeSpeed = tip.LiqDetSpeed;
            // Lower volume limit sent with the move is 10 below the request, clamped at 0: vol 50
            // gives 40, vol 5 gives 0.
            float vLimit = Math.Max((vol - 10), 0);
            int id1 = 1;
            result |= AspirateSOCA(
                id,
                dis,
                (float)tip.AspirateParam.MaxSpeed,
                stopSpeed,
                acc,
                isFoamThreshhold,
                isEmptyThreshhold,
                isBlockThreshhold,
                (float)tip.EmptyThreshhold,
                (float)tip.BlockThreshhold,
                (float)tip.FoamThreshhold,
                levelMode,
                probeSpeed,
                id1,
                8000,
                0,
                vLimit
               );

            // Results accumulate with |=, so a failed or timed-out wait does not stop the later
            // steps; it only makes the return nonzero.
            result |= WaitActionDone(id, 3000);
            // The theoretical volume position is recorded only for the last operation in the
            // context.
            if (context.IsLastOperation)
                tip.TipState.VolumePosTheoretical = vol;
            result |= WaitActionDone(id, 3000);
            return result;
        }
        /// <summary> 重写Mix</summary>
        public override int Mix()
        {
            // Mix issues no device command and always reports success.
            int flag = 0;
            return flag;
        }
        /// <summary> 重写Dispense </summary>
        public override int Dispense(HXTip tip, float aimPos)
        {
            int result = 0;
            int id = tip.TipId;
            float dis = -CalYPos(tip);  //注意：当针头向下运动时是负方向

            float maxSpeed = tip.DispenseParam.MaxSpeed;
            float startSpeed = tip.DispenseParam.StartSpeed;
            float stopSpeed = (float)tip.DispenseParam.StopSpeed;
            float acc = (float)tip.DispenseParam.Acc;
            bool isEmptyThreshhold = true;  //空枪头
            bool isBlockThreshhold = true;  //堵针
            float lvl = (float)tip.DispenseEmptyThreshhold;
            float lbl = (float)tip.DispenseBlockThreshhold;

            // The dispense move goes through the id-based Aspirate overload with foam detection
            // off and empty and block checks on, using the dispense thresholds (defaults 3500 and
            // 300) instead of the aspirate ones.
            result |= Aspirate(
                id,
                dis,
                maxSpeed,
                stopSpeed,
                acc,
                false,
                isEmptyThreshhold,
                isBlockThreshhold,
                lvl,
                1,
                30000,
                lbl,
                0);

            //取走残留状态
            result |= WaitActionDone(id, 30000);

            //弹出
            result |= Move(id, 30, maxSpeed, "y");
            // After the dispense, the tip moves 30 along "y" at the dispense MaxSpeed, and this
            // wait ends the sequence; every step runs even if an earlier one failed.
            result |= WaitActionDone(id, 3000);



            return result;
        }
        /// <summary> 重写LiquidLevelDetect</summary>
        public override int LiquidLevelDetect()
        {
            // Performs no detection and always reports success.
            int flag = 0;
            return flag;
        }
        # endregion

        #region -- Experiments Action --
        /// <summary> 重写SetAspirateEmptyThreshhold</summary>
        public override int SetAspirateEmptyThreshhold(HXTip tip, double vol)
        {
            int result = 0;
            int tipId = tip.TipId;
            // "#0.#" keeps at least one integer digit and rounds to one decimal: 3000 gives
            // "3000", 12.36 gives "12.4", 0.04 gives "0".
            string strVol = vol.ToString("#0.#");
            strVol = strVol == "" ? "0" : strVol;
            result |= SetAspirateEmptyThreshhold(tipId, strVol);

            // Tip keeps its previous threshold when the set call returns nonzero, so the object
            // only ever holds values whose set call succeeded.
            if (result == 0) tip.EmptyThreshhold = (float)vol;
            return result;
        }
        /// <summary> 重写SetAspirateBlockThreshhold</summary>
        public override int SetAspirateBlockThreshhold(HXTip tip, double vol)
        {
            int result = 0;
            int tipId = tip.TipId;
            string strVol = vol.ToString("#0.#");
            strVol = strVol == "" ? "0" : strVol;
            result |= SetAspirateBlockThreshhold(tipId, strVol);

            // Same rule as the empty threshold: the tip's block threshold changes only after the
            // set call returns 0.
            if (result == 0) tip.BlockThreshhold = (float)vol;
            return result;
        }
        /// <summary> 重写SetAspirateFoamThreshhold</summary>
        public override int SetAspirateFoamThreshhold(HXTip tip, double vol)
        {
            int result = 0;
            int tipId = tip.TipId;
            string strVol = vol.ToString("#0.#");
            strVol = strVol == "" ? "0" : strVol;
            result |= SetAspirateFoamThreshhold(tipId, strVol);
            // A value of 0 or below stored here disables the foam check in later Aspirate calls.
            if (result == 0) tip.FoamThreshhold = (float)vol;
            return result;
        }
        #endregion
    }
}
