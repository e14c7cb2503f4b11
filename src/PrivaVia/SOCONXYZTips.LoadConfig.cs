/*
 * Loads the tip and axis setup for this sample-feed device from the m_xmlframe XML into
 * TipsCollect and AxisCollect. Initialize reads the tipsrange element's attributes first, then
 * builds one HXTip per element child, then reads pushandget and builds one HXAxis per element
 * child, in document order. Most numeric attributes go through TryParse, so a missing or malformed
 * value becomes 0. Any exception is logged and ends loading, leaving whatever was already added in
 * both collections.
 */
using DriverLibrary;
using System;
using System.Xml;

namespace DriverManager.PrivaVia
{
    /// <summary>
    /// 速控送样装置提示
    /// </summary>
    public partial class SOCONXYZTips : TipsBase
    {
        #region 方法
        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="basePath"></param>
        private void Initialize(string basePath)
        {
            try
            {
                // SelectSingleNode with a bare name looks for a direct child of m_xmlframe and
                // returns null when there is none.
                var node = m_xmlframe.SelectSingleNode("tipsrange");
                // The declared count only sizes SeparationDistance; the loop below adds one tip
                // per element child whatever this number says.
                tipsCount = Conversion.Int32(GetAttribute(node, "number", String.Empty));
                // The array holds one entry fewer than the tip count, e.g. number="4" gives 3
                // entries. A count of 0 asks for length -1, which throws, and the catch below then
                // ends loading before any tip is read.
                SeparationDistance = new Single[tipsCount - 1];
                // "100000" is passed as the fallback, so a missing inSpeed, inAcce, outSpeed or
                // outAcce attribute is read as 100000.
                oJNWwTCA4b = Conversion.Int32(GetAttribute(node, "inSpeed", "100000"));
                Y9jW6y4OLY = Conversion.Int32(GetAttribute(node, "inAcce", "100000"));
                xL7WrggIkS = Conversion.Int32(GetAttribute(node, "outSpeed", "100000"));
                // VR_HEATCLEAN receives the outAcce value.
                VR_HEATCLEAN = Conversion.Int32(GetAttribute(node, "outAcce", "100000"));
                if (node != null)
                {
                    // Every element child becomes a tip; comments and whitespace nodes are skipped.
                    foreach (XmlNode item in node.ChildNodes)
                    {
                        if (item.NodeType != XmlNodeType.Element)
                        {
                            continue;
                        }
                        HXTip tip = new HXTip();
                        tip.TipId = Conversion.Int32(GetAttribute(item, "TipIndex", String.Empty));
                        tip.TrayNo = GetAttribute(item, "TrayNo", String.Empty);
                        tip.PassageIndex = Conversion.Int32(GetAttribute(item, "passageIndex", String.Empty));
                        tip.StationCodeIndex = Conversion.Int32(GetAttribute(item, "stationCodeIndex", String.Empty));
                        // TrayNo is read a second time here and passed to UserTipNo, so the tip's
                        // number (its name) comes from the same attribute as the tray.
                        tip.UserTipNo(GetAttribute(item, "TrayNo", String.Empty));

                        // When parsing fails, Single.TryParse sets the out value to 0, so an
                        // absent or unparsable coordinate becomes 0. Parsing follows the current
                        // culture's number format.
                        Single.TryParse(GetAttribute(item, "XAxisCoordinates", String.Empty), out Single xAxisCoordinates);
                        tip.Coordinate.X = xAxisCoordinates;
                        Single.TryParse(GetAttribute(item, "YAxisCoordinates", String.Empty), out Single yAxisCoordinates);
                        tip.Coordinate.Y = yAxisCoordinates;
                        Single.TryParse(GetAttribute(item, "ZAxisCoordinates", String.Empty), out Single zAxisCoordinates);
                        tip.Coordinate.Z = zAxisCoordinates;
                        Single.TryParse(GetAttribute(item, "AAxisCoordinates", String.Empty), out Single aAxisCoordinates);
                        tip.Coordinate.A = aAxisCoordinates;

                        Single.TryParse(GetAttribute(item, "XDistance", String.Empty), out Single xDistance);
                        tip.Distance.X = xDistance;
                        Single.TryParse(GetAttribute(item, "YDistance", String.Empty), out Single yDistance);
                        tip.Distance.Y = yDistance;
                        Single.TryParse(GetAttribute(item, "ZDistance", String.Empty), out Single zDistance);
                        tip.Distance.Z = zDistance;
                        Single.TryParse(GetAttribute(item, "ADistance", String.Empty), out Single aDistance);
                        tip.Distance.A = aDistance;

                        /*偏移*/
                        Single.TryParse(GetAttribute(item, "OffsetX", String.Empty), out Single offsetX);
                        tip.ProcessXOffset = offsetX;
                        // These class fields are overwritten for each tip, so after the loop they
                        // hold the values of the last tip element.
                        TGhWbJMwBO = offsetX;
                        Single.TryParse(GetAttribute(item, "OffsetY", String.Empty), out Single offsetY);
                        tip.ProcessYOffset = offsetY;
                        mK4W15sXV7 = offsetY;
                        Single.TryParse(GetAttribute(item, "OffsetZ", String.Empty), out Single offsetZ);
                        tip.ProcessZOffset = offsetZ;
                        qyNWmpbkX8 = offsetZ;
                        Single.TryParse(GetAttribute(item, "OffsetA", String.Empty), out Single offsetA);
                        tip.ProcessAOffset = offsetA;
                        s0wWaUx4Ba = offsetA;
                        /*单拍停顿*/
                        Single.TryParse(GetAttribute(item, "SinglePaiTime", String.Empty), out Single singlePaiTime);
                        tip.SinglePaiTime = singlePaiTime;
                        WClWeXPehb = singlePaiTime;

                        Single.TryParse(GetAttribute(item, "inRange", String.Empty), out Single inRange);
                        tip.InRange = inRange;
                        Single.TryParse(GetAttribute(item, "outRange", String.Empty), out Single outRange);
                        tip.OutRange = outRange;
                        Single.TryParse(GetAttribute(item, "tipToRange", String.Empty), out Single tipToRange);
                        tip.TipToRange = tipToRange;
                        // Int32.TryParse rejects decimals, so OverpushCount="2.5" is stored as 0.
                        Int32.TryParse(GetAttribute(item, "OverpushCount", String.Empty), out Int32 pushCount);
                        tip.OverPush = pushCount;
                        Int32.TryParse(GetAttribute(item, "TimeOut", String.Empty), out Int32 overTime);
                        tip.TimeOut = overTime;
                        Single.TryParse(GetAttribute(item, "tipMinRange", String.Empty), out Single tipMinRange);
                        tip.TipMinRange = tipMinRange;
                        Single.TryParse(GetAttribute(item, "tipMaxRange", String.Empty), out Single tipMaxRange);
                        tip.TipMaxRange = tipMaxRange;
                        // Conversion.String is given String.Empty as its fallback, so the station
                        // codes default to an empty string rather than null.
                        tip.StationCode = Conversion.String(GetAttribute(item, "Station", String.Empty), String.Empty);
                        tip.XStationCode = Conversion.String(GetAttribute(item, "XStation", String.Empty), String.Empty);
                        tip.YStationCode = Conversion.String(GetAttribute(item, "YStation", String.Empty), String.Empty);
                        /*电机编号*/
                        Int32.TryParse(GetAttribute(item, "AxisIndex", String.Empty), out Int32 axisIndex);
                        tip.AxisIndex = axisIndex;
                        tip.TipType = Conversion.String(GetAttribute(item, "TipType", String.Empty), String.Empty);
                        tip.TipWhole = Conversion.String(GetAttribute(item, "TipWhole", String.Empty), String.Empty);
                        // The "1.5" fallback only covers a missing attribute. An attribute that is
                        // present but cannot be parsed still yields 0, because TryParse resets the
                        // out value.
                        Single.TryParse(GetAttribute(item, "tipSafeRange", "1.5"), out Single tipSafeRange);
                        tip.SafeRange = tipSafeRange;
                        Single.TryParse(GetAttribute(item, "sampleSafeRange", "1.5"), out Single sampleSafeRange);
                        tip.SampleSafeRange = sampleSafeRange;
                        Single.TryParse(GetAttribute(item, "TipRange", "1.5"), out Single tipRange);
                        tip.TipRange = tipRange;
                        // Tips keep the order of their elements in the XML, not the order of their
                        // TipIndex values.
                        TipsCollect.Add(tip);
                    }
                }

                // The node variable is reused; from here it refers to the pushandget element or is
                // null.
                node = m_xmlframe.SelectSingleNode("pushandget");
                // The declared count is stored as given. The loop below adds one axis per child
                // element regardless of this value.
                VR_HEIGHT = Conversion.Int32(GetAttribute(node, "count", String.Empty));

                if (node != null)
                {
                    foreach (XmlNode item in node.ChildNodes)
                    {
                        if (item.NodeType != XmlNodeType.Element)
                        {
                            continue;
                        }
                        HXAxis axis = new HXAxis();
                        // Every axis read here is put on passage 0, whatever the XML contains.
                        axis.PassageIndex = 0;
                        axis.AxisId = Conversion.Int32(GetAttribute(item, "AxisId", String.Empty));
                        // The gantry's axes are numbered 1 X, 2 Y, 3 Z (as StopMoveX/Y/Z address them).
                        axis.Axis = (EnumAxis)(axis.AxisId - 1);
                        // When AxisId falls outside the defined EnumAxis values, ToString returns
                        // the number itself, e.g. AxisId 7 gives the name "6".
                        axis.Name = axis.Axis.ToString();
                        axis.TrayNo = GetAttribute(item, "TrayNo", String.Empty);
                        axis.PerNum = Conversion.Int32(GetAttribute(item, "PerNum", String.Empty));
                        axis.InOut = Conversion.Int32(GetAttribute(item, "InOutState", String.Empty));
                        // InOut is clamped to 0 or 1, e.g. InOutState="5" becomes 1 and "-2"
                        // becomes 0.
                        if (axis.InOut > 1) axis.InOut = 1;
                        else if (axis.InOut < 0) axis.InOut = 0;
                        // The station code is copied from TrayNo, the same attribute read two
                        // lines above.
                        axis.StationCode = GetAttribute(item, "TrayNo", String.Empty);

                        Single.TryParse(GetAttribute(item, "XPosition", String.Empty), out Single xPosition);
                        axis.Coordinate.X = xPosition;
                        Single.TryParse(GetAttribute(item, "YPosition", String.Empty), out Single yPosition);
                        axis.Coordinate.Y = yPosition;
                        Single.TryParse(GetAttribute(item, "ZPosition", String.Empty), out Single zPosition);
                        axis.Coordinate.Z = zPosition;

                        // PushCount goes through Conversion.Int32 rather than TryParse, like
                        // AxisId, PerNum and InOutState.
                        axis.Push.Count = Conversion.Int32(GetAttribute(item, "PushCount", String.Empty));
                        /*针架高度*/
                        Single.TryParse(GetAttribute(item, "PushHeight", String.Empty), out Single pushHeight);
                        axis.Push.Height = pushHeight;

                        Single.TryParse(GetAttribute(item, "XStep", String.Empty), out Single xStep);
                        axis.XStep = xStep;
                        Single.TryParse(GetAttribute(item, "YStep", String.Empty), out Single yStep);
                        axis.YStep = yStep;
                        Single.TryParse(GetAttribute(item, "ZStep", String.Empty), out Single zStep);
                        axis.ZStep = zStep;
                        /*针退出去的位置*/
                        Single.TryParse(GetAttribute(item, "TipToGo", String.Empty), out Single tipToGo);
                        // TipToGo holds the position the tip moves back out to.
                        axis.TipToGo = tipToGo;
                        Single.TryParse(GetAttribute(item, "Speed", String.Empty), out Single speed);
                        axis.Speed = speed;
                        Single.TryParse(GetAttribute(item, "APosition", String.Empty), out Single aPosition);
                        // The A position is read after the other fields but is stored in the same
                        // Coordinate as X, Y and Z.
                        axis.Coordinate.A = aPosition;
                        axis.SingleDropTip = Conversion.String(GetAttribute(item, "SingleDropTip", String.Empty), String.Empty);
                        AxisCollect.Add(axis);
                    }
                }
            }
            catch (Exception ex)
            {
                // Only a log entry is written. Tips and axes added before the failure stay in
                // their collections, and the caller is not told that loading stopped early.
                WriteLog("加载速控送样装置提示出错", ex.ToString());
            }
        }
        #endregion
    }
}
