/*
 * Drives the Z axes of a set of tips and reads their sensor status by building text commands,
 * sending them with SendString, and reading values back through GetTipVolume or GetMultTipsVolume.
 * Group methods pick one of up to four forms: "z.N" for one id, "z.[min-max]" when IsContinuous
 * reports consecutive ids, an explicit id list, or, for moves with differing targets, chained
 * per-tip segments. Moves and homing update each axis's cached CurPos only after SendString
 * reports success, so the cache holds the commanded position rather than a measured one. Both
 * status queries share _runStatusLock, and most methods return 0 for success and -1 for failure.
 */
using DriverLibrary;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace DriverManager.HXTip_Belbetor
{
    /// <summary>
    /// Keyto枪头通道类
    /// </summary>
    public partial class BelbetorTips : TipsBase
    {
        /// <summary>
        /// Reads the axis whose AxisId is 15 and returns only the query's status code; First throws
        /// when no such axis exists, and the catch turns that into -1.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetSDPosition()
        {
            try
            {

                var ret = GetAxisSinglePosition(AxisCollect.First(t => t.AxisId == 15), out float axisPos);
                var f = ret == 0;
                return ret;
            }
            catch (Exception ex)
            {
                return -1;
            }
        }

        /// <summary>
        /// Axis position goes through the same volume query as tip status, keyed by the axis id as
        /// text, with 101 as the selector where the status queries use 1.
        /// </summary>
        private int GetAxisSinglePosition(HXAxis axis, out float pos) => GetTipVolume(axis.AxisId.ToString(), 8192, 101, out pos);

        /// <summary>
        /// Because this returns false, every absolute move below is gated by CheckTipPos.
        /// </summary>
        private bool IsSimulation() => false;

        /// <summary>
        /// Pairs tip i with positions[i] and requires 0 &lt;= position &lt;= that axis's
        /// PositiveSoftLimit; for example, with a limit of 50, {10, 60} fails. An empty tip list
        /// passes, and a positions array shorter than the tip list throws.
        /// </summary>
        private bool CheckTipPos(List<HXTip> hXTips, float[] positions) => hXTips.Select((t, i) => positions[i] >= 0 && positions[i] <= GetAxis(t).PositiveSoftLimit).All(ok => ok);

        /// <summary>
        /// 获取枪头状态
        /// </summary>
        /// <param name="hXTip"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetTipRunStatus(HXTip hXTip)
        {
            // The same lock object guards the list overload, so single and group status queries
            // never interleave.
            lock (_runStatusLock)
            {
                try
                {
                    int ret = 0;
                    float state = 0f;
                    // A disabled tip reports success without querying, and its State keeps its
                    // previous value.
                    if (!hXTip.Enable)
                        return 0;
                    // The float reading is truncated into State by the int cast, so 1.00 becomes
                    // 1.
                    ret = GetTipVolume(hXTip.TipId.ToString(), 8192, 1, out state);//查询传感器状态
                    if (ret == 0)
                    {
                        hXTip.TipState.State = (int)state;
                    }
                    return ret;
                }
                catch (Exception ex)
                {
                    return -1;
                }
            }
        }

        /// <summary>
        /// 获取限位传感器状态
        /// </summary>
        /// <param name="hXTips"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetTipRunStatus(List<HXTip> hXTips)
        {
            lock (_runStatusLock)
            {
                try
                {
                    int ret = 0;//返回值
                    float[] poss = new float[hXTips.Count];

                    // The contiguous path does not check Enable, and it maps poss[i] onto
                    // hXTips[i], so results land correctly only if the list is in id order. For
                    // example, ids 3, 4 and 5 are queried as "z.[3-5]".
                    if (IsContinuous(hXTips, out int minId, out int maxId))//连续编号的Tip
                    {
                        if (minId == maxId)// 一个枪头
                            ret = GetMultTipsVolume( $@"z.{minId}", 8192, 1, hXTips.Count, out poss);//查询传感器状态
                        else
                            ret = GetMultTipsVolume($@"z.[{minId}-{maxId}]", 8192, 1, hXTips.Count, out poss);//查询传感器状态
                        if (ret == 0)
                        {
                            for (int i = 0; i < hXTips.Count; i++)
                            {
                                hXTips[i].TipState.State = (int)poss[i];//返回的是1.00|1.00格式，实际是1/0状态
                            }
                        }
                    }
                    else
                    {
                        // Only enabled tips are queried here, as a plain list such as "1,3,6", and
                        // results are written back to enabledTips in the same order.
                        var enabledTips = hXTips.FindAll(t => t.Enable);
                        var ids = enabledTips.Select(t => t.TipId).ToArray();
                        ret = GetMultTipsVolume(string.Join(",", ids) ?? "", 8192, 1, ids.Length, out poss);//查询传感器状态
                        if (ret == 0)
                        {
                            for (int i = 0; i < ids.Length; i++)
                            {
                                enabledTips[i].TipState.State = (int)poss[i];//返回的是1.00|1.00格式，实际是1/0状态
                            }
                        }
                    }
                    return ret;
                }
                catch (Exception ex)
                {
                    return -1;
                }
            }
        }

        /// <summary>
        /// z轴归零
        /// </summary>
        /// <param name="hXTip"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int HomeZ(HXTip hXTip)
        {
            // Unlike the status query, homing a disabled tip counts as a failure.
            if (!hXTip.Enable)
                return -1;
            // The bare "z.<id>" form with no action is the home command, and a successful send
            // zeroes the cached position.
            bool sent = SendString($"z.{hXTip.TipId}");
            if (sent)
                GetAxis(hXTip).CurPos = 0;
            return sent ? 0 : -1;
        }

        /// <summary>
        /// z轴归零
        /// </summary>
        /// <param name="hXTip"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int HomeZ(List<HXTip> hXTips)
        {
            StringBuilder sb = new StringBuilder();
            // Only the non-contiguous branch filters out disabled tips, but every tip in the list
            // has its cache reset afterwards.
            if (IsContinuous(hXTips, out int minId, out int maxId))//连续编号的Tip
            {
                if (minId == maxId)// 一个枪头
                    sb.Append($"z.{minId}");
                else
                    sb.Append($"z.[{minId}-{maxId}]");
            }
            else
            {
                // Non-contiguous ids are sent as a comma list such as "1,3,6", with no "z."
                // prefix.
                var ids = hXTips.FindAll(t => t.Enable).Select(t => t.TipId).ToArray();
                sb.Append(string.Join(",", ids) + "");
            }
            var sent = SendString(sb.ToString());
            // After a group home succeeds, each tip's cached position is reset.
            if (sent)
                hXTips.ForEach(t => GetAxis(t).CurPos = 0);
            return sent ? 0 : -1;
        }

        /// <summary>
        /// z轴绝对移动
        /// </summary>
        /// <param name="hXTip"></param>
        /// <param name="position"></param>
        /// <param name="speedRatio"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int MoveAbsZ(HXTip hXTip, float position, int speedRatio = 100)
        {
            bool sent = false;
            if (!hXTip.Enable)
                return -1;
            HXAxis hXAxis = GetAxis(hXTip);
            // A zero ratio is replaced by the value of e9w56amhPh before GetSpeed turns the ratio
            // into a speed for this axis.
            if (speedRatio == 0) speedRatio = e9w56amhPh;
            float speedValue = GetSpeed(hXAxis, speedRatio);

            // Without the position-limit check nothing is sent and the method returns -1. When
            // IsSimulation() is true, the limit check is never evaluated.
            if (IsSimulation() || CheckTipPos(new List<HXTip>() { hXTip }, new float[] { position }))
            {
                // Position and speed are scaled by 1000 and truncated, so 12.3456 is sent as
                // 12345.
                sent = SendString($"z.{hXTip.TipId},pos,{(int)(position * 1000)},{(int)(speedValue * 1000)}");
                if (sent)
                    hXAxis.CurPos = position;//更改轴的状态
            }
            return sent ? 0 : -1;
        }

        /// <summary>
        /// z轴绝对移动
        /// </summary>
        /// <param name="hXTips"></param>
        /// <param name="positionArray"></param>
        /// <param name="speedRatio"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int MoveAbsZ(List<HXTip> hXTips, float[] positionArray, int speedRatio = 100)
        {
            bool sent = false;
            StringBuilder sb = new StringBuilder();
            HXTip tip;
            // The speed for every tip comes from the first tip's axis, and an empty list throws
            // here because there is no try block.
            HXAxis hXAxis = GetAxis(hXTips[0]);
            if (speedRatio == 0) speedRatio = e9w56amhPh;
            float speedValue = GetSpeed(hXAxis, speedRatio);
            if (IsSimulation() || CheckTipPos(hXTips, positionArray))
            {
                // A single range command is used only when the ids are consecutive and all targets
                // are equal, so positionArray[0] stands for every tip.
                if (IsContinuous(hXTips, out int minId, out int maxId) && positionArray.Min() == positionArray.Max())//连续编号的Tip
                {
                    if (minId == maxId)// 一个枪头
                        sb.Append($"z.{minId},pos,{(int)(positionArray[0] * 1000)},{(int)(speedValue * 1000)}");
                    else
                        sb.Append($"z.[{minId}-{maxId}],pos,{(int)(positionArray[0] * 1000)},{(int)(speedValue * 1000)}");
                }
                else if (positionArray.Min() == positionArray.Max())
                {
                    var ids = hXTips.FindAll(t => t.Enable).Select(t => t.TipId).ToArray();
                    sb.Append($"[{string.Join(",", ids)}],pos,{(int)(positionArray[0] * 1000)},{(int)(speedValue * 1000)}");
                }
                else
                {
                    // lastIdx marks the last enabled tip. For tips 1 (enabled), 2 (disabled) and 3
                    // (enabled) with targets 5 and 7, the command becomes
                    // "z.1>>pos,keep,5000,S|z.3>>pos,,7000,S|Z>>seq,[1,3]".
                    int lastIdx = hXTips.FindLastIndex(t => t.Enable);
                    for (int i = 0; i < hXTips.Count; i++)
                    {
                        tip = hXTips[i];
                        if (!tip.Enable)
                            continue;
                        // Each enabled tip gets its own "z.<id>>>pos" segment; every segment but
                        // the last carries "keep", and the final "|Z>>seq,[ids]" names the enabled
                        // tips that run together. The seq segment follows the last enabled tip.
                        sb.Append($"z.{tip.TipId}>>pos,{((i < lastIdx) ? "keep" : "")},{(int)(positionArray[i] * 1000)},{(int)(speedValue * 1000)}");
                        if (i < lastIdx)
                            sb.Append('|');
                        else
                            sb.Append("|Z>>seq,[" + string.Join(",", hXTips.FindAll(t => t.Enable).Select(t => t.TipId).ToArray()) + "]");
                    }
                }
                sent = SendString(sb.ToString());
                if (sent)
                {
                    // The cache is updated for every listed tip, including disabled ones that were
                    // left out of the command.
                    for (int i = 0; i < hXTips.Count; i++)
                    {
                        GetAxis(hXTips[i]).CurPos = positionArray[i];
                    }
                }
            }
            return sent ? 0 : -1;
        }

        /// <summary>
        /// z轴相对移动
        /// </summary>
        /// <param name="hXTip"></param>
        /// <param name="distance"></param>
        /// <param name="speedRatio"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int MoveRelativeZ(HXTip hXTip, float distance, int speedRatio = 100)
        {
            if (!hXTip.Enable)
                return -1;
            HXAxis hXAxis = GetAxis(hXTip);
            if (speedRatio == 0) speedRatio = e9w56amhPh;
            float speedValue = GetSpeed(hXAxis, speedRatio);
            // Any distance that is not positive is sent as "down", and zero becomes "down" with
            // magnitude 0. Unlike MoveAbsZ, no soft-limit check is made.
            bool sent = SendString($"z.{hXTip.TipId},rel,{(distance > 0 ? "up" : "down")},{(int)(System.Math.Abs(distance) * 1000)},{(int)(speedValue * 1000)}");

            if (sent)
            {
                // The cached position moves by the signed distance, so a move of -2.5 from 10
                // leaves 7.5.
                hXAxis.CurPos = hXAxis.CurPos + distance;
            }

            return sent ? 0 : -1;
        }

        /// <summary>
        /// z轴相对移动
        /// </summary>
        /// <param name="hXTips"></param>
        /// <param name="distanceArray"></param>
        /// <param name="speedRatio"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int MoveRelativeZ(List<HXTip> hXTips, float[] distanceArray, int speedRatio = 100)
        {
            StringBuilder sb = new StringBuilder();
            HXTip tip;
            HXAxis hXAxis = GetAxis(hXTips[0]);
            if (speedRatio == 0) speedRatio = e9w56amhPh;
            float speedValue = GetSpeed(hXAxis, speedRatio);
            // As with absolute moves, one range command needs both consecutive ids and identical
            // distances. Abs is applied after scaling, so -1.5 is sent as down,1500.
            if (IsContinuous(hXTips, out int minId, out int maxId) && distanceArray.Min() == distanceArray.Max())//连续编号的Tip
            {
                if (minId == maxId)// 一个枪头
                    sb.Append($"z.{minId},rel,{(distanceArray[0] > 0 ? "up" : "down")},{(int)System.Math.Abs(distanceArray[0] * 1000)},{(int)(speedValue * 1000)}");
                else
                    sb.Append($"z.[{minId}-{maxId}],rel,{(distanceArray[0] > 0 ? "up" : "down")},{(int)System.Math.Abs(distanceArray[0] * 1000)},{(int)(speedValue * 1000)}");
            }
            else if (distanceArray.Min() == distanceArray.Max())
            {
                int[] ids = hXTips.FindAll(t => t.Enable).Select(t => t.TipId).ToArray();
                sb.Append($"[{string.Join(",", ids)}],rel,{(distanceArray[0] > 0 ? "up" : "down")},{(int)Math.Abs(distanceArray[0] * 1000)},{(int)(speedValue * 1000)}");
            }
            else
            {
                // Differing distances use the same chained "keep" and "|Z>>seq" layout as
                // MoveAbsZ, with each segment carrying its own direction.
                int lastIdx = hXTips.FindLastIndex(t => t.Enable);
                for (int i = 0; i < hXTips.Count; i++)
                {
                    tip = hXTips[i];
                    if (!tip.Enable)
                        continue;
                    sb.Append($"z.{tip.TipId}>>rel,{((i < lastIdx) ? "keep" : "")},{(distanceArray[i] > 0 ? "up" : "down")},{(int)Math.Abs(distanceArray[i] * 1000)},{(int)(speedValue * 1000)}");
                    if (i < lastIdx)
                        sb.Append('|');
                    else
                        sb.Append("|Z>>seq,[" + string.Join(",", hXTips.FindAll(t => t.Enable).Select(t => t.TipId).ToArray()) + "]");
                }
            }
            bool sent = SendString(sb.ToString());

            if (sent)
            {
                for (int i = 0; i < hXTips.Count; i++)
                {
                    // Each listed tip's cache, including any disabled tip, is shifted by its own
                    // distance.
                    GetAxis(hXTips[i]).CurPos = distanceArray[i] + GetAxis(hXTips[i]).CurPos;
                }
            }
            return sent ? 0 : -1;
        }
    }
}
