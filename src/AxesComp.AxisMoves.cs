/*
 * Moves and stops motion axes that are identified by name, resolving each name with GetAxisByType
 * and sending the command to the shared card object. The move methods share one guard order: they
 * return false if card is not connected or _isEMGStop is set, and only then issue the card
 * command. A card return code of zero counts as success. The Sync variants then block in
 * IsMoveStop on the moved axes and fail if it returns false or sets its out flag, while the Async
 * variants return as soon as the command is issued. The multi-axis variants issue the per-axis
 * commands through Parallel.ForEach and add the return codes together with Interlocked.Add.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using DriverLibrary;

namespace DriverManager
{
    public partial class AxesComp:ComponentBase
    {
        #region 类私有函数

        #endregion

        #region 类公共属性


        #endregion

        #region 类公共函数
        public bool MergeMoveToXYAsync(string XName, string YName, float xPos, float yPos)
        {
            bool isSuccess = false;
            // This method checks _isHomed before the connection; the other moves skip that
            // check.
            if (!_isHomed)
            {
                return isSuccess;
            }
            if (!card.Connected)
            {
                return isSuccess;
            }
            // X and Y are paired with pos by index, so the card receives xPos for the first axis
            // and yPos for the second.
            HXAxis[] axes = new HXAxis[] { GetAxisByType(XName), GetAxisByType(YName) };
            float[] pos = new float[] { xPos, yPos };
            if (_isEMGStop)
            {
                return isSuccess;
            }
            var tempresuit = card.MergeMoveToXYAsync(axes, pos);

            // The card's return code is not waited on, so true only means the merged move was
            // accepted, not that it finished.
            return tempresuit == 0;
        }
        public bool MoveAbsSingleSync(string axisName, float pos, int speedRadio = 100, bool isPosDeviationCheckEnable = true, int timeOut = 60)
        {
            if (!card.Connected)
            {
                return false;
            }
            // The axis is resolved before the emergency-stop check, so a name lookup happens even
            // when the move is then refused.
            HXAxis axisByType = GetAxisByType(axisName);
            int tempresuit = 0;
            if (_isEMGStop)
            {
                return false;
            }
            tempresuit = card.MoveAbsSingleAsync(axisByType, pos, speedRadio);

            bool isCancel = false;
            // Waits on the one moved axis with the caller's timeOut and deviation-check flag; the
            // result is false if the wait fails or its out flag reports a cancel, even when the
            // command itself returned zero.
            if (!IsMoveStop(new[] { axisByType }, out isCancel, timeOut, 500, isPosDeviationCheckEnable))
            {
                return false;
            }
            if (isCancel) return false;
            return tempresuit == 0;
        }
        public bool MoveAbsSingleAsync(string axisName, float pos, int speedRadio = 100)
        {
            int result;

            if (!card.Connected)
            {
                return false;
            }
            HXAxis axisByType = GetAxisByType(axisName);
            result = 0;
            if (_isEMGStop)
            {
                return false;
            }
            // Returns right after issuing the command; the caller must poll or use the Sync
            // overload to learn when the axis arrives.
            result = card.MoveAbsSingleAsync(axisByType, pos, speedRadio);

            return result == 0;
        }

        public bool MoveAbsSingleSync(IEnumerable<string> axisNames, float[] pos, int speedRadio = 100, bool isPosDeviationCheckEnable = true, int timeOut = 60)
        {
            if (!card.Connected) return false;
            // ToList fixes the axis order, so axisList[i] pairs with pos[i]; pos must have at
            // least as many entries as axisNames or the indexer throws inside the parallel loop.
            List<HXAxis> axisList = axisNames.Select(a => GetAxisByType(a)).ToList();
            int result = 0;
            if (_isEMGStop)
                return false;
            // Axes are started concurrently in no fixed order, and the codes are summed
            // atomically, so codes 0 and 0 give 0 (success) while 0 and 3 give 3 (failure).
            System.Threading.Tasks.Parallel.ForEach(axisList, 
                (axis, loopState, i) => {
                    Interlocked.Add(ref result, card.MoveAbsSingleAsync(axis, pos[i], speedRadio)); });
             
            bool isCancel = false;
            // The wait only begins after Parallel.ForEach has returned, that is, once every axis
            // command has been issued.
            if (!IsMoveStop(axisList.ToArray(), out isCancel, timeOut, 500, isPosDeviationCheckEnable))
                return false;
            if (isCancel)
                return false;
            return result == 0;
        }
        public bool MoveAbsSingleAsync(IEnumerable<string> axisNames, float[] pos, int speedRadio = 100)
        {
            if (!card.Connected) return false;
            List<HXAxis> axisList = axisNames.Select(a => GetAxisByType(a)).ToList();
            int retVal = 0;
            if (_isEMGStop)
                return false;
            // Same parallel start as the Sync overload, but with no wait, so the true result only
            // reflects the issued commands.
            System.Threading.Tasks.Parallel.ForEach(axisList,
                   (axis, loopState, i) => {
                       Interlocked.Add(ref retVal, card.MoveAbsSingleAsync(axis, pos[i], speedRadio));
                   });

            return (retVal == 0) ;
        }
        public bool MoveRelSingleSync(string axiseName, float pos, int speedRadio = 100, bool isPosDeviationCheckEnable = true)
        {
            if (!card.Connected)
            {
                return false;
            }
            HXAxis axis = GetAxisByType(axiseName);
            int axiesRetVal = 0;
            if (_isEMGStop)
                return false;
            axiesRetVal = card.MoveRelSingleAsync(axis, pos, speedRadio);
            bool isCancel = false;
            // Unlike the absolute Sync move, the timeout here is fixed at 60 and cannot be set by
            // the caller.
            if (!IsMoveStop(new[] { axis }, out isCancel, 60, 500, isPosDeviationCheckEnable))
            {
                return false;
            }
            // The command code and the cancel flag are checked together only after the wait has
            // succeeded.
            return (axiesRetVal == 0 && !isCancel);
        }
        public bool MoveRelSingleSync(IEnumerable<string> axisNames, float[] pos, int speedRadio = 100, bool isPosDeviationCheckEnable = true)
        {
            if (!card.Connected) return false;
            List<HXAxis> axisList = axisNames.Select(a => GetAxisByType(a)).ToList();
            int retVal = 0;
            if (_isEMGStop)
                return false;
            System.Threading.Tasks.Parallel.ForEach(axisList,
               (axis, loopState, i) => {
                   // pos holds offsets from each axis's current position, indexed like axisList.
                   Interlocked.Add(ref retVal, card.MoveRelSingleAsync(axis, pos[i], speedRadio));
               });
            bool isCancel = false;
            if (!IsMoveStop(axisList.ToArray(), out isCancel, 60, 500, isPosDeviationCheckEnable))
            {
                return false;
            }
            return retVal == 0 && !isCancel;
        }

        public bool MoveToXYZCurAsync(string XName, string YName, string ZName, float[] middlePos, float[] endPos, int speedRatio = 100)
        {
            int result = 0;
            bool isSuccess = false;
            if (!card.Connected)
            {
                return isSuccess;
            }
            // The three axes are passed in X, Y, Z order, matching the element order the card
            // expects in middlePos and endPos.
            HXAxis[] axes = new HXAxis[] { GetAxisByType(XName), GetAxisByType(YName), GetAxisByType(ZName) };
            if (_isEMGStop)
                return isSuccess;
            result = card.MoveToXYZCurAsync(axes, middlePos, endPos, speedRatio);
  
            return result == 0;
        }
        public bool MoveToXYZCur(string XName, string YName, string ZName, float[] middlePos, float[] endPos, int speedRatio = 100)
        {
            int result = 0;
            bool isSuccess = false;
            if (!card.Connected)
            {
                return isSuccess;
            }
            HXAxis[] axes = new HXAxis[] { GetAxisByType(XName), GetAxisByType(YName), GetAxisByType(ZName) };
            if (_isEMGStop)
                return isSuccess;
            // The card call is the same as in MoveToXYZCurAsync; the difference is the wait on all
            // three axes that follows, with the deviation check always on.
            result = card.MoveToXYZCurAsync(axes, middlePos, endPos, speedRatio);

            bool timeout = false;

            if (!IsMoveStop(axes, out timeout, 60, 500, true))
            {
                return false;
            }

            // Despite its name, timeout receives the same out flag that the other methods call
            // isCancel.
            if (timeout) return false;

            return result == 0;
        }
        public bool MoveToXYZSpiral(string XName, string YName, string ZName, float[] posCenter, float circles, float pitch, float height = 0, int speedRatio=100)
        {
            int result = 0;
            bool isSuccess = false;
            if (!card.Connected)
            {
                return isSuccess;
            }
            HXAxis[] axes = new HXAxis[] { GetAxisByType(XName), GetAxisByType(YName), GetAxisByType(ZName) };
            if (_isEMGStop)
                return isSuccess;
            // posCenter, circles, pitch and height are passed to the card unchanged; this method
            // only adds the guards and the wait on X, Y and Z.
            result = card.MoveToXYZSpiral(axes, posCenter, circles, pitch, height, speedRatio);

            bool timeout = false;

            if (!IsMoveStop(axes, out timeout, 60, 500, true))
            {
                return false;
            }

            if (timeout) return false;

            return result == 0;
        }
        public bool StopMoveXYZ(string XName, string YName, string ZName)
        {
            bool isSuccess = false;
            if (!card.Connected)
            {
                return isSuccess;
            }
            // No _isEMGStop check is made before stopping, so the stop commands are still sent
            // while an emergency stop is set.
            HXAxis[] axes = new HXAxis[] { GetAxisByType(XName), GetAxisByType(YName), GetAxisByType(ZName) };

            int result = 0;
            Parallel.ForEach(axes, (axis) =>
             {
                 Interlocked.Add(ref result, card.StopMove(axis));
             });

            return result == 0;
        }
        public bool MoveASynmoveSync(string XName, string YName, IEnumerable<string> ZAxisNames, float[] axisPosCurrent, float[] axisPosTrigger, float[] axisPosTarget, float[] axisPosSafe,int[] speedRatio,Point3D[] posOffset)
        {
            if (!card.Connected)
            {
                return false;
            }

            var x = GetAxisByType(XName);
            var y = GetAxisByType(YName);
            // Only the Z axes are waited on below; X and Y are commanded by the card call but not
            // checked for stop.
            var z = ZAxisNames.Select(a => GetAxisByType(a)).ToArray();

            int result = 0;
            if (_isEMGStop)
                return false;
            result += card.MoveASynmoveAsync(x, y, z, axisPosCurrent, axisPosTrigger, axisPosTarget, axisPosSafe, speedRatio, posOffset);
            

            bool isCancel = false;
            if (!IsMoveStop(z, out isCancel, 60, 500, true))
            {
                return false;
            }
            if (isCancel) return false;
            // A second wait on the Z axes, passing 10 where the first passed 500; both waits must
            // succeed without a cancel for the method to return true.
            if (!IsMoveStop(z, out isCancel, 60, 10, true))
            {
                return false;
            }
            if (isCancel) return false;
            return result == 0;
        }
        public bool MoveASynmoveSync(IEnumerable<string> axisNames, float[] axisPosCurrent, float[] axisPosTrigger, float[] axisPosTarget, float[] axisPosSafe, int[] speedRatio)
        {
            if (!card.Connected)
            {
                return false;
            }

            var axis = axisNames.Select(a => GetAxisByType(a)).ToArray();

            int result = 0;
            if (_isEMGStop)
                return false;
            // All axes go to the card in one call, so there is a single return code and no
            // parallel issue here.
            result += card.MoveASynmoveAsync(axis, axisPosCurrent, axisPosTrigger, axisPosTarget, axisPosSafe, speedRatio);

            bool isCancel = false;
            if (!IsMoveStop(axis, out isCancel, 60, 500, true))
            {
                return false;
            }
            if (isCancel) return false;
            return result == 0;
        }
        public bool StopMove(IEnumerable<string> axiseNames)
        {
            if (!card.Connected)
            {
                return false;
            }
            // Select is deferred, so GetAxisByType runs while Parallel.ForEach enumerates the
            // names, not at this line.
            var axies = axiseNames.Select(a => GetAxisByType(a));
            int result = 0;

            Parallel.ForEach(axies, (axis) => {
                Interlocked.Add(ref result, card.StopMove(axis));
            });
            // After the per-axis stops, IsStop is set on the card only when it reports IsRunning;
            // the return value still depends only on the summed stop codes.
            if (card.IsRunning) card.IsStop = true;
            return result == 0;
        } 
        #endregion
    }
}
