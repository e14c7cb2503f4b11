/*
 * Drives chained multi-axis moves on a ZMotion controller through the zmcaux library. Each axis in
 * the chain moves to its trigger position, and a queued synchronous move then starts the next
 * axis. The caller polls until that next axis has really started before it goes on. Merge (move
 * blending) is switched on for every involved axis first and switched off at the end.
 * SetMergeParam configures the corner handling that merged moves use. The controller handle
 * g_handle must be open, or every method returns -1 at once.
 */
using cszmcaux;
using DriverLibrary;
using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace DriverManager.VelroTec
{
    public partial class ZMotionCardBus : CardBase
    {
        /// <summary>
        /// Chains the axes in array order and returns the sum of the controller return codes. The
        /// sum is 0 when every summed call returned 0, and the method returns -1 on a closed
        /// handle, mismatched arrays or a stop request.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int MoveASynmoveAsync(HXAxis[] axises, float[] axisPosCurrent, float[] axisPosTrigger, float[] axisPosTarget, float[] axisPosSafe, int[] speedRatio)
        {
            if (g_handle == IntPtr.Zero)
            {
                return -1;
            }
            // Only the position arrays are checked against each other; speedRatio is read at
            // indices 0 and 1 without a check.
            if (axises.Length != axisPosCurrent.Length || axisPosCurrent.Length != axisPosTrigger.Length ||
               axisPosTrigger.Length != axisPosTarget.Length || axisPosTarget.Length != axisPosSafe.Length)
            {
                return -1;
            }
            // IsStop is cleared here, so only a stop raised after this point ends the wait loops
            // below.
            IsRunning = true;
            IsStop = false;
            int ret = 0;
            float posX = -1, v = 0;
            for (int i = 0; i < axises.Length; i++)
            {
                SetMerge(axises[i], true);
                // The setup pass and the first move use speedRatio[0], with zeros for the last two
                // SetVelocity arguments. The chained moves later use speedRatio[1] with 1000 and
                // 1000.
                v = TransformerSpeed(axises[i].axisParam.axisSpeed, speedRatio[0]);
                ret += SetVelocity(axises[i], v, 0, 0);
            }
            // Only the first axis is sent to its final target. Each following axis reaches its
            // target only through the synchronous move queued on the axis before it.
            ret += cszmcaux.zmcaux.ZAux_Direct_MoveAbsSp(g_handle, 1, new int[] { axises[0].nodeId }, new float[] { axisPosTarget[0] });
            for (int i = 0; i < axises.Length - 1; i++)
            {
                // Snapshots the next axis's command position so the loop below can tell when it
                // has started moving.
                posX = axises[i + 1].axisPosCurrentCommandValue;
                axises[i + 1].axisStatus.axisIsOnTrigger = false;
                v = TransformerSpeed(axises[i].axisParam.axisSpeed, speedRatio[1]);
                ret += SetVelocity(axises[i], v, 1000, 1000);
                ret += cszmcaux.zmcaux.ZAux_Direct_MoveAbsSp(g_handle, 1, new int[] { axises[i].nodeId }, new float[] { axisPosTrigger[i] });
                // The next axis's move is relative: its target minus its current position. For
                // example, current 10 and target 25 give a distance of 15. Because the call sits
                // between the trigger move and the safe move of axis i, it starts the next axis
                // once axis i reaches its trigger point.
                ret += cszmcaux.zmcaux.ZAux_Direct_MoveASynmove(g_handle, (uint)axises[i].nodeId, (uint)axises[i + 1].nodeId, axisPosTarget[i + 1] - axisPosCurrent[i + 1], 1);
                ret += cszmcaux.zmcaux.ZAux_Direct_MoveAbsSp(g_handle, 1, new int[] { axises[i].nodeId }, new float[] { axisPosSafe[i] });
                // Keeps waiting until the next axis's trigger flag, cleared above, is true again.
                // The axis must also be either in motion or at a command position at least 0.01
                // from the snapshot. The flag is checked every 100 ms.
                while ((!axises[i + 1].axisStatus.axisInMotion && Math.Abs(posX - axises[i + 1].axisPosCurrentCommandValue) < 0.01) || !axises[i + 1].axisStatus.axisIsOnTrigger)
                {
                    // A stop request ends the whole chain with -1 and clears the request so the
                    // next call is not aborted.
                    if (IsStop)
                    {
                        IsStop = false;
                        return -1;
                    }
                    Thread.Sleep(100);
                }
            }
            // The last axis has no successor, so after its synchronous move has started, it only
            // goes to its safe position.
            v = TransformerSpeed(axises[axises.Length - 1].axisParam.axisSpeed, speedRatio[1]);
            ret += SetVelocity(axises[axises.Length - 1], v, 1000, 1000);
            ret += cszmcaux.zmcaux.ZAux_Direct_MoveAbsSp(g_handle, 1, new int[] { axises[axises.Length - 1].nodeId }, new float[] { axisPosSafe[axises.Length - 1] });
            for (int i = 0; i < axises.Length; i++)
            {
                SetMerge(axises[i], false);
            }
            return ret;
        }

        /// <summary>
        /// Works like the overload above, but it also moves axisX and axisY by the change in
        /// posOffset between consecutive chain steps. Those offset moves are queued on the same
        /// trigger as the next axis.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int MoveASynmoveAsync(HXAxis axisX, HXAxis axisY, HXAxis[] axises, float[] axisPosCurrent, float[] axisPosTrigger, float[] axisPosTarget, float[] axisPosSafe, int[] speedRatio, Point3D[] posOffset)
        {
            if (g_handle == IntPtr.Zero)
            {
                return -1;
            }
            if (axises.Length != axisPosCurrent.Length || axisPosCurrent.Length != axisPosTrigger.Length ||
               axisPosTrigger.Length != axisPosTarget.Length || axisPosTarget.Length != axisPosSafe.Length)
            {
                return -1;
            }
            IsRunning = true;
            IsStop = false;
            int ret = 0;
            float posX = -1, v = 0;
            // posOffset needs axises.Length entries. Entry 0 is the baseline that the first step's
            // deltas are measured from.
            float posOffsetLastX = posOffset[0].X, posOffsetLastY = posOffset[0].Y;
            float posOffsetDecode = 0;
            ret += SetMerge(axisX, true);
            ret += SetMerge(axisY, true);
            v = TransformerSpeed(axisX.axisParam.axisSpeed, speedRatio[0]);
            ret += SetVelocity(axisX, v, 0, 0);
            v = TransformerSpeed(axisY.axisParam.axisSpeed, speedRatio[0]);
            ret += SetVelocity(axisY, v, 0, 0);
            for (int i = 0; i < axises.Length; i++)
            {
                ret += SetMerge(axises[i], true);
                v = TransformerSpeed(axises[i].axisParam.axisSpeed, speedRatio[0]);
                ret += SetVelocity(axises[i], v, 0, 0);
            }
            ret += cszmcaux.zmcaux.ZAux_Direct_MoveAbsSp(g_handle, 1, new int[] { axises[0].nodeId }, new float[] { axisPosTarget[0] });
            for (int i = 0; i < axises.Length - 1; i++)
            {
                posX = axises[i + 1].axisPosCurrentCommandValue;
                axises[i + 1].axisStatus.axisIsOnTrigger = false;
                v = TransformerSpeed(axises[i].axisParam.axisSpeed, speedRatio[1]);
                ret += SetVelocity(axises[i], v, 1000, 1000);
                ret += cszmcaux.zmcaux.ZAux_Direct_MoveAbsSp(g_handle, 1, new int[] { axises[i].nodeId }, new float[] { axisPosTrigger[i] });
                // Delta example: if posOffset[0].X is 2 and posOffset[1].X is 5, axisX moves by 3.
                // A zero delta queues no move at all.
                posOffsetDecode = posOffset[i + 1].X - posOffsetLastX;
                if (posOffsetDecode != 0)
                {
                    ret += cszmcaux.zmcaux.ZAux_Direct_MoveASynmove(g_handle, (uint)axises[i].nodeId, (uint)axisX.nodeId, posOffsetDecode, 1);
                }
                posOffsetDecode = posOffset[i + 1].Y - posOffsetLastY;
                if (posOffsetDecode != 0)
                {
                    ret += cszmcaux.zmcaux.ZAux_Direct_MoveASynmove(g_handle, (uint)axises[i].nodeId, (uint)axisY.nodeId, posOffsetDecode, 1);
                }
                // The next chain axis is queued after the X and Y offset moves, and all three hang
                // off the trigger of axis i.
                ret += cszmcaux.zmcaux.ZAux_Direct_MoveASynmove(g_handle, (uint)axises[i].nodeId, (uint)axises[i + 1].nodeId, axisPosTarget[i + 1] - axisPosCurrent[i + 1], 1);
                ret += cszmcaux.zmcaux.ZAux_Direct_MoveAbsSp(g_handle, 1, new int[] { axises[i].nodeId }, new float[] { axisPosSafe[i] });
                // The last offsets are advanced only after the moves are queued, so each delta is
                // relative to the previous step and not to entry 0.
                posOffsetLastX = posOffset[i + 1].X;
                posOffsetLastY = posOffset[i + 1].Y;
                while ((!axises[i + 1].axisStatus.axisInMotion && Math.Abs(posX - axises[i + 1].axisPosCurrentCommandValue) < 0.01) || !axises[i + 1].axisStatus.axisIsOnTrigger)
                {
                    if (IsStop)
                    {
                        IsStop = false;
                        return -1;
                    }
                    Thread.Sleep(100);
                }
            }
            v = TransformerSpeed(axises[axises.Length - 1].axisParam.axisSpeed, speedRatio[1]);
            ret += SetVelocity(axises[axises.Length - 1], v, 1000, 1000);
            ret += cszmcaux.zmcaux.ZAux_Direct_MoveAbsSp(g_handle, 1, new int[] { axises[axises.Length - 1].nodeId }, new float[] { axisPosSafe[axises.Length - 1] });
            // Here the X and Y merge return codes go into ret, but the chain axes' return codes do
            // not.
            ret += SetMerge(axisX, false);
            ret += SetMerge(axisY, false);
            for (int i = 0; i < axises.Length; i++)
            {
                SetMerge(axises[i], false);
            }
            return ret;
        }

        /// <summary>
        /// Applies corner-blending settings to one axis. Each optional setting is sent only when
        /// its bit is set in cornerMode. The default 42 is 32 + 8 + 2, so by default all three
        /// branches run.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int SetMergeParam(HXAxis axis, int cornerMode = 42, int lspeedRatio = 50, float decelAngle = 15, int stopAngle = 45, float fullSpRadius = 1, float zsmooth = 1)
        {
            if (g_handle == IntPtr.Zero)
            {
                return -1;
            }
            int ret = 0;
            ret += cszmcaux.zmcaux.ZAux_Direct_SetCornerMode(g_handle, axis.nodeId, cornerMode);
            // Bit 2 sends the angles. The defaults give 15 * 3.14 / 180 ≈ 0.262 for decelAngle and
            // 45 * 3.14 / 180 ≈ 0.785 for stopAngle.
            if ((cornerMode & 2) > 0)
            {
                // 单位：度 转弧度
                ret += cszmcaux.zmcaux.ZAux_Direct_SetDecelAngle(g_handle, axis.nodeId, decelAngle * 3.14f / 180);
                ret += cszmcaux.zmcaux.ZAux_Direct_SetStopAngle(g_handle, axis.nodeId, stopAngle * 3.14f / 180);
            }
            // Bit 8 sends fullSpRadius, and bit 32 below sends zsmooth; both are passed through
            // unchanged.
            if ((cornerMode & 8) > 0)
            {
                ret += cszmcaux.zmcaux.ZAux_Direct_SetFullSpRadius(g_handle, axis.nodeId, fullSpRadius);
            }
            if ((cornerMode & 32) > 0)
            {
                ret += cszmcaux.zmcaux.ZAux_Direct_SetZsmooth(g_handle, axis.nodeId, zsmooth);
            }
            return ret;
        }

        /// <summary>
        /// Turns merge on or off for one axis, sending 1 or 0 to the controller, and returns the
        /// controller's code, or -1 if the handle is closed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int SetMerge(HXAxis axis, bool status)
        {
            if (g_handle == IntPtr.Zero)
            {
                return -1;
            }
            int ret = 0;
            return ret = cszmcaux.zmcaux.ZAux_Direct_SetMerge(g_handle, axis.nodeId, status ? 1 : 0);
        }
    }
}
