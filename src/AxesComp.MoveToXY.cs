/*
 * Moves named X/Y (and optionally Z) axes to absolute targets on the card, refusing to move unless
 * the axes are homed, the card is ready and no emergency stop is set. MoveToXY and MoveToXYZ first
 * ask CheckForDetour whether the path must avoid a no-fly zone. On 1 they go through
 * DetourMoveToXY, which builds waypoints from the zone's safe points and passes them to
 * MergeMoveToXY_SP or MergeMoveToXY; otherwise MoveAsync_Line_Abs issues a straight line. Blocking
 * variants then wait on IsMoveStop and succeed only when motion has stopped and the command
 * returned 0. MoveToXYZ finishes X/Y before moving Z.
 */
using System;
using System.Drawing;
using DriverLibrary;
using System.Runtime.CompilerServices;

namespace DriverManager
{
	public partial class AxesComp : ComponentBase, IDisposable
	{
		#region  +[Method]

		/// <summary>
		/// 非同时运动到X/Y，当前只支持2轴运动
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public Int32 DetourMoveToXY(String XName, String YName, Single xPos, Single yPos,
			HXNoFlyZone noFlyZone, Boolean isSP = true)
		{
			// Stays -1 and is returned without motion when the zone has neither one nor two safe
			// points.
			Int32 result = -1; // 返回值
			HXAxis[] axes = { GetAxisByType(XName), GetAxisByType(YName) };
			// The casts to Int32 truncate, so a position of 12.7 becomes 12. The distances below
			// use these truncated values; the final waypoint keeps the target as given.
			var srcPoint = new Point((Int32) GetAxisPosition(axes[0]), (Int32) GetAxisPosition(axes[1]));

			// 目标点
			var desPoint = new PointF(xPos, yPos);

			// With one safe point the path is two waypoints, the safe point and then the target.
			// The merge speed argument is fixed at 100, since this method takes no speedRadio.
			if (noFlyZone.SafePoints.Length == 1)
			{
				Point3D[] p = new Point3D[2];
				p[0] = new Point3D { X = noFlyZone.SafePoints[0].X, Y = noFlyZone.SafePoints[0].Y };
				p[1] = new Point3D { X = desPoint.X, Y = desPoint.Y };
				// isSP picks MergeMoveToXY_SP over MergeMoveToXY; both callers in this class pass
				// true.
				if (isSP)
				{
					result = MergeMoveToXY_SP(XName, YName, p, 100);
				}
				else
				{
					result = MergeMoveToXY(XName, YName, p, 100);
				}

				return result;
			}

			if (noFlyZone.SafePoints.Length != 2)
			{
				return result;
			}

			// 起始点到两个避让点的距离
			var distanceToFirst = Single.Parse(Math.Round(Math.Sqrt(
				Math.Pow(srcPoint.X - noFlyZone.SafePoints[0].X, 2) + Math.Pow(srcPoint.Y - noFlyZone.SafePoints[0].Y, 2)), 3).ToString());
			// Each distance is rounded to three decimals through a string round trip before the
			// two are compared.
			var distanceToSecond = Single.Parse(Math.Round(Math.Sqrt(
				Math.Pow(srcPoint.X - noFlyZone.SafePoints[1].X, 2) + Math.Pow(srcPoint.Y - noFlyZone.SafePoints[1].Y, 2)), 3).ToString());

			// Example: starting at (0,0) with safe points (10,0) and (3,4), the distances are 10
			// and 5, so the path is (3,4), (10,0), then the target. On a tie the first safe point
			// is visited first.
			Point3D[] poss = new Point3D[3];

			// 先走到距离起始点较近的避让点
			if (distanceToFirst <= distanceToSecond)
			{
				poss[0] = new Point3D { X = noFlyZone.SafePoints[0].X, Y = noFlyZone.SafePoints[0].Y };
				poss[1] = new Point3D { X = noFlyZone.SafePoints[1].X, Y = noFlyZone.SafePoints[1].Y };
			}
			else
			{
				poss[0] = new Point3D { X = noFlyZone.SafePoints[1].X, Y = noFlyZone.SafePoints[1].Y };
				poss[1] = new Point3D { X = noFlyZone.SafePoints[0].X, Y = noFlyZone.SafePoints[0].Y };
			}

			poss[2] = new Point3D { X = desPoint.X, Y = desPoint.Y };

			if (isSP)
			{
				result = MergeMoveToXY_SP(XName, YName, poss, 100);
			}
			else
			{
				result = MergeMoveToXY(XName, YName, poss, 100);
			}

			return result;
		}

		/// <summary>
		/// 支持3轴
		/// </summary>
		/// <returns></returns>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public Boolean MoveToXYZ(String XName, String YName, String ZName, Single xPos, Single yPos, Single zPos,
			Int32 speedRadio = 100, Boolean isPosDeviationCheckEnable = true)
		{
			Boolean result = false;

			Int32 moveRet = 0;

			// Each guard below returns false without issuing any motion.
			if (!_isHomed)
			{
				return result;
			}

			if (!IsCardReady(card))
			{
				return result;
			}

			HXAxis[] axesResult =
			{
				GetAxisByType(XName), GetAxisByType(YName)
			};
			float[] poss = { xPos, yPos };

			if (_isEMGStop)
			{
				return result;
			}

			// -1 is an error and is logged; 1 means the path needs a detour; any other value takes
			// the straight line.
			Int32 detourRet = CheckForDetour(XName, YName, xPos, yPos, out HXNoFlyZone noFlyZone);

			if (detourRet == -1)
			{
				LogHelper.Error(GetString(516));
				return result;
			}

			if (detourRet == 1)
			{
				// The detour path does not use speedRadio.
				moveRet = DetourMoveToXY(XName, YName, xPos, yPos, noFlyZone, true);
			}
			else
			{
				moveRet = card.MoveAsync_Line_Abs(axesResult, poss, speedRadio);
			}

			// The position deviation check is always on for X/Y here; isPosDeviationCheckEnable
			// only affects the Z wait.
			if (!IsMoveStop(axesResult, out Boolean isMove, 60, 500, true))
			{
				return result;
			}

			if (isMove)
			{
				return result;
			}

			if (moveRet != 0)
			{
				return result;
			}

			// The flag is checked again after the X/Y wait, so an emergency stop raised during
			// that motion keeps Z from moving.
			if (_isEMGStop)
			{
				return result;
			}

			// Z runs with a fixed 100, not speedRadio.
			moveRet = card.MoveAbsAsync(GetAxisByType(ZName), zPos, 100);

			if (!IsMoveStop(new[] { GetAxisByType(ZName) }, out isMove, 60, 500, isPosDeviationCheckEnable))
			{
				return result;
			}

			if (isMove)
			{
				return result;
			}

			// moveRet now holds only the Z command's return; a failed X/Y command has already
			// returned above.
			result = moveRet == 0;

			return result;
		}


		/// <summary>
		/// 支持3轴
		/// </summary>
		/// <returns></returns>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public Boolean MoveToXYZConcurrently(String XName, String YName, String ZName, Single xPos, Single yPos,
			Single zPos, Int32 speedRadio = 100, Boolean isPosDeviationCheckEnable = true)
		{
			Int32 moveRet = 0;

			var result = false;

			if (!_isHomed)
			{
				return result;
			}

			if (!IsCardReady(card))
			{
				return result;
			}

			HXAxis[] axesResult =
			{
				GetAxisByType(XName), GetAxisByType(YName), GetAxisByType(ZName)
			};
			float[] poss = { xPos, yPos, zPos };

			if (_isEMGStop)
			{
				return result;
			}

			// All three axes move in one linear interpolation with no no-fly-zone check, so the
			// path is a straight line even if a zone lies on it.
			moveRet = card.MoveAsync_Line_Abs(axesResult, poss, speedRadio);

			if (!IsMoveStop(axesResult, out Boolean isMove, 60, 500, true))
			{
				return result;
			}

			if (isMove)
			{
				return result;
			}

			result = moveRet == 0;

			return result;
		}

		/// <summary>
		/// 委托CoordMoveTo接口，支持<b>2轴</b>同时平面插补，自带工装避让（如有）、运动停稳和机器Ready检查。
		/// </summary>
		/// <param name="XName">X轴的轴向类型</param>
		/// <param name="YName">Y轴的轴向类型</param>
		/// <param name="xPos">X轴的目标位置</param>
		/// <param name="yPos">Y轴的目标位置</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public Boolean MoveToXY(String XName, String YName, Single xPos, Single yPos,
			Int32 speedRadio = 100, Boolean isPosDeviationCheckEnable = true)
		{
			var result = false;

			var moveRet = 0;

			if (!_isHomed)
			{
				return result;
			}

			if (!IsCardReady(card))
			{
				return result;
			}

			HXAxis[] axesResult =
			{
				GetAxisByType(XName), GetAxisByType(YName),
			};
			float[] poss = { xPos, yPos };

			if (_isEMGStop)
			{
				return result;
			}

			Int32 detourRet = CheckForDetour(XName, YName, xPos, yPos, out HXNoFlyZone noFlyZone);

			if (detourRet == -1)
			{
				LogHelper.Error(GetString(516));
				return result;
			}

			if (detourRet == 1)
			{
				moveRet = DetourMoveToXY(XName, YName, xPos, yPos, noFlyZone, true);
			}
			else
			{
				moveRet = card.MoveAsync_Line_Abs(axesResult, poss, speedRadio);
			}

			// Here the deviation check follows the caller's flag.
			if (!IsMoveStop(axesResult, out Boolean isMove, 60, 500, isPosDeviationCheckEnable))
			{
				return result;
			}

			if (isMove)
			{
				return result;
			}

			// moveRet can be -1 from DetourMoveToXY when the zone has an unusable number of safe
			// points; the wait still runs, then the result is false.
			result = moveRet == 0;

			return result;
		}

		/// <summary>
		/// 委托CoordMoveTo接口，支持<b>2轴</b>同时平面插补，带机器Ready检查，不等待运动停稳。
		/// </summary>
		/// <param name="XName">X轴的轴向类型</param>
		/// <param name="YName">Y轴的轴向类型</param>
		/// <param name="xPos">X轴的目标位置</param>
		/// <param name="yPos">Y轴的目标位置</param>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public Boolean MoveToXYAsync(String XName, String YName, Single xPos, Single yPos,
			Int32 speedRadio = 100)
		{
			var result = false;

			var moveRet = 0;

			if (!_isHomed)
			{
				return result;
			}

			if (!IsCardReady(card))
			{
				return result;
			}

			HXAxis[] axesResult =
			{
				GetAxisByType(XName), GetAxisByType(YName),
			};
			float[] poss = { xPos, yPos };

			if (_isEMGStop)
			{
				// 急停状态则不允许轴运动
				return result;
			}

			// No detour check and no wait: true means only that the command returned 0, and the
			// axes may still be moving.
			moveRet = card.MoveAsync_Line_Abs(axesResult, poss, speedRadio);

			result = moveRet == 0;

			return result;
		}
		#endregion
	}
}
