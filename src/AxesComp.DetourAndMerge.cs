/*
 * Checks whether a straight move on two axes would cross or end inside a rectangular no-fly zone,
 * and runs interpolated XY moves through a list of points. CheckForDetour turns the zone into a
 * rectangle and passes the line from the axes' current positions to the target to
 * LineThroughRegion. LineThroughRegion settles the easy cases itself and sends the rest to a pixel
 * scan in LineIntersectsRegion. Each merge method turns merge on for both axes, sends the points
 * in order, waits for the stop, then turns merge off.
 */
using DriverLibrary;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading;

namespace DriverManager
{
    public partial class AxesComp : ComponentBase, IDisposable
    {
        /// <summary>
        /// Returns 0 when no zone matches this exact axis order (X first, Y second). Otherwise it
        /// returns the LineThroughRegion code: 0 clear, 1 crosses the zone, -1 ends in a zone that
        /// forbids entry. noFlyZone is set whenever a zone matches, even if the result is 0.
        /// </summary>
        public int CheckForDetour(string XName, string YName, float xPos, float yPos, out HXNoFlyZone noFlyZone)
        {
            int result = 0;
            noFlyZone = null;
            if (card.NoFlyZonesCollect == null || card.NoFlyZonesCollect.Count == 0)
            {
                return result;
            }
            HXNoFlyZone hXNoFlyZone = card.NoFlyZonesCollect.FirstOrDefault((HXNoFlyZone o) => o.AxisName[0] == XName && o.AxisName[1] == YName);
            if (hXNoFlyZone != null)
            {
                noFlyZone = hXNoFlyZone;
                HXAxis[] axes = new HXAxis[2]
                {
                    GetAxisByType(XName),
                    GetAxisByType(YName)
                };
                // Both corners in Area belong to the zone, so width and height get +1. Corners
                // (10,20) and (50,80) give a 41 by 61 rectangle at (10,20).
                Rectangle rect = new Rectangle((int)hXNoFlyZone.Area[0].X, (int)hXNoFlyZone.Area[0].Y, (int)(hXNoFlyZone.Area[1].X - hXNoFlyZone.Area[0].X + 1f), (int)(hXNoFlyZone.Area[1].Y - hXNoFlyZone.Area[0].Y + 1f));
                result = LineThroughRegion(rect, new Point((int)axes[0].AbsPosition, (int)axes[1].AbsPosition), new Point((int)xPos, (int)yPos), hXNoFlyZone);
            }
            return result;
        }
        
        public int LineThroughRegion(Rectangle regionRect, Point lineStart, Point lineEnd, HXNoFlyZone noFlyZone)
        {
            int result = -1;
            int right = regionRect.X + regionRect.Width - 1;
            int bottom = regionRect.Y + regionRect.Height - 1;
            // If both ends lie beyond the same edge, the line cannot touch the rectangle, so no
            // scan is needed.
            if ((lineStart.X < regionRect.X && lineEnd.X < regionRect.X)
                || (lineStart.X > right && lineEnd.X > right)
                || (lineStart.Y < regionRect.Y && lineEnd.Y < regionRect.Y)
                || (lineStart.Y > bottom && lineEnd.Y > bottom))
            {
                result = 0;
            }
            else if (regionRect.Contains(lineStart))
            {
                // A move that starts inside the zone passes, so an axis already in it can leave.
                result = 0;
            }
            else if (regionRect.Contains(lineEnd))
            {
                // A move that ends inside depends only on AllowEnter, and its path is not scanned.
                result = noFlyZone.AllowEnter ? 0 : -1;
            }
            else
            {
                // The ends lie outside on different sides, so the line may still pass a corner and
                // is tested point by point.
                result = LineIntersectsRegion(regionRect, lineStart, lineEnd);
            }
            return result;
        }
        
        /// <summary>
        /// Returns 1 if the thin band along the line covers any integer point of the rectangle. The
        /// scan makes up to width times height IsVisible calls and stops at the first hit.
        /// </summary>
        public int LineIntersectsRegion(Rectangle regionRect, Point lineStart, Point lineEnd)
        {
            bool intersects = false;
            GraphicsPath graphicsPath = new GraphicsPath();
            // The band's far edge is the line shifted by (1, offsetY). When dx equals dy, a (1,1)
            // shift lies on the line and the polygon has no area, so (1,-1) is used: (0,0) to
            // (5,5) gives (0,0),(5,5),(6,4),(1,-1).
            int offsetY = (lineEnd.X - lineStart.X == lineEnd.Y - lineStart.Y) ? -1 : 1;
            graphicsPath.AddPolygon(new Point[4]
            {
                lineStart,
                lineEnd,
                new Point(lineEnd.X + 1, lineEnd.Y + offsetY),
                new Point(lineStart.X + 1, lineStart.Y + offsetY)
            });
            GraphicsPath graphicsPath2 = new GraphicsPath();
            graphicsPath2.AddRectangle(regionRect);
            Region region = new Region(graphicsPath);
            int i = regionRect.X;
            while (i < regionRect.X + regionRect.Width)
            {
                int num = regionRect.Y;
                while (num < regionRect.Y + regionRect.Height)
                {
                    if (region.IsVisible(i, num))
                    {
                        intersects = true;
                        break;
                    }
                    num++;
                }
                // The inner break leaves only the Y loop, so this check ends the X loop.
                if (!intersects)
                {
                    i++;
                    continue;
                }
                break;
            }
            region.Dispose();
            graphicsPath2.Dispose();
            graphicsPath.Dispose();
            return intersects ? 1 : 0;
        }
        
        public int MergeMoveToXY(string XName, string YName, Point3D[] points, int speedRatio = 100)
        {
            string[] axisNames = new string[2]
            {
                XName,
                YName
            };
            // The result of each setup call is kept in isSuccess, and any failure makes it false.
            bool isSuccess = SetMerge(axisNames, true);
            isSuccess &= SetMergeParam(XName, 2, speedRatio);
            for (int i = 0; i < axisNames.Length; i++)
            {
                string para = axisNames[i];
                isSuccess &= SetVelocity(para, speedRatio);
            }
            for (int i = 0; i < points.Length; i++)
            {
                Point3D point3D = points[i];
                // A failed move returns -1 at once, without the stop wait or SetMerge(false).
                isSuccess = MergeMoveToXYAsync(XName, YName, point3D.X, point3D.Y);
                if (!isSuccess)
                {
                    return -1;
                }
            }
            Thread.Sleep(300);
            bool limitAlarm = false;
            HXAxis[] axes = new HXAxis[2]
            {
                GetAxisByType(XName),
                GetAxisByType(YName)
            };
            isSuccess &= IsMoveStop(axes, out limitAlarm, 100, 500, true);
            // Merge is turned off even when the stop wait failed, and a limit alarm alone also
            // gives -1.
            isSuccess &= SetMerge(axisNames, false);
            if (!isSuccess || limitAlarm)
            {
                return -1;
            }
            return 0;
        }
        
        /// <summary>
        /// Follows the same sequence as MergeMoveToXY, but sends each point straight to
        /// card.MergeMoveToXY with speedRatio, and a move succeeds only when that call returns 0.
        /// It does not call SetVelocity.
        /// </summary>
        public int MergeMoveToXY_SP(string XName, string YName, Point3D[] points, int speedRatio = 100)
        {
            HXAxis[] axes = new HXAxis[2]
            {
                GetAxisByType(XName),
                GetAxisByType(YName)
            };
            string[] axisNames = new string[2]
            {
                XName,
                YName
            };
            bool isSuccess = SetMerge(axisNames, true);
            isSuccess &= SetMergeParam(XName, 2, speedRatio);
            bool limitAlarm = false;
            for (int i = 0; i < points.Length; i++)
            {
                Point3D point3D = points[i];
                isSuccess = card.MergeMoveToXY(axes, new float[2]
                {
                    point3D.X,
                    point3D.Y
                }, speedRatio) == 0;
                if (!isSuccess)
                {
                    return -1;
                }
            }
            Thread.Sleep(300);
            limitAlarm = false;
            isSuccess &= IsMoveStop(axes, out limitAlarm, 100, 500, true);
            isSuccess &= SetMerge(axisNames, false);
            if (!isSuccess || limitAlarm)
            {
                return -1;
            }
            return 0;
        }
    }
}
