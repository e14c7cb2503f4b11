using DriverLibrary;
using log4net;
using SOCON.API;
using System;
using System.Linq;
using System.Xml;

namespace DriverManager.VelroTec
{
    public partial class ZMotionCardBus : CardBase
    {
        /// <summary>
        /// Fills the card's axis, input, output and zone collections from configDocument; sPath is
        /// not read in this body. Collections are appended to, not cleared, so calling this twice
        /// adds every entry again.
        /// </summary>
        private void ReadConfig(string sPath)
        {
            // One try covers all four sections, so the first exception stops the rest of the load
            // and anything added before it stays in the collections.
            try
            {
                #region 轴参数配置
                XmlNode AxisRoot = this.SelectConfigNode(this.configDocument, this.GetText(3250));
                // The count comes from the section node itself, read before the null check below.
                this.axisCount = this.ToInt(this.GetNodeValue(AxisRoot, this.GetText(3262), string.Empty));
                if (AxisRoot != null)
                {
                    // Every child node counts as an axis, and the earlier axis count is not
                    // compared with how many are read here.
                    foreach (XmlNode axisNode in AxisRoot)
                    {
                        global::DriverLibrary.HXAxis axis = new global::DriverLibrary.HXAxis();
                        this.SetAxisCardId(axis, this.CardId);
                        // ToInt handles the axis number; its result on an empty string depends on
                        // ToInt.
                        this.SetAxisNo(axis, this.ToInt(this.GetNodeValue(axisNode, this.GetText(3280), string.Empty)));
                        this.SetAxisName(axis, this.GetNodeValue(axisNode, this.GetText(2350), string.Empty));
                        string text = this.GetNodeValue(axisNode, this.GetText(3296), string.Empty);
                        this.SetAxisIntValue1(axis, this.ToInt(text));
                        string text2 = this.GetNodeValue(axisNode, this.GetText(3316), string.Empty);
                        this.SetAxisIntValue2(axis, this.ToInt(text2));
                        string baseInputs = this.GetNodeValue(axisNode, this.GetText(14164), string.Empty);
                        this.SetAxisBaseInputs(axis, baseInputs);
                        string text3 = this.GetNodeValue(axisNode, this.GetText(3340), string.Empty);
                        float num;
                        // TryParse's result is ignored; an empty or malformed value leaves 0, and
                        // this pattern repeats for the float fields below.
                        float.TryParse(text3, out num);
                        this.SetMotionValue1(this.GetMotionSettings(axis), num);
                        string text4 = this.GetNodeValue(axisNode, this.GetText(3356), string.Empty);
                        float num2;
                        float.TryParse(text4, out num2);
                        this.SetMotionValue2(this.GetMotionSettings(axis), num2);
                        string text5 = this.GetNodeValue(axisNode, this.GetText(3374), string.Empty);
                        float num3;
                        float.TryParse(text5, out num3);
                        this.SetMotionValue3(this.GetMotionSettings(axis), num3);
                        string text6 = this.GetNodeValue(axisNode, this.GetText(3392), string.Empty);
                        this.SetHomeValue1(this.GetHomeSettings(axis), this.ToInt(text6));
                        string text7 = this.GetNodeValue(axisNode, this.GetText(3412), string.Empty);
                        float homeValue2;
                        float.TryParse(text7, out homeValue2);
                        this.SetHomeValue2(this.GetHomeSettings(axis), homeValue2);

                        // These two flags fall back to a configured default text when the node is
                        // absent; if that text does not parse either, the flag becomes 0.
                        string strIsUseAxisHardLimit = this.GetNodeValue(axisNode, this.GetText(14190), this.GetText(1926));
                        float useHardLimit;
                        float.TryParse(strIsUseAxisHardLimit, out useHardLimit);
                        this.SetUseHardLimit(this.GetHomeSettings(axis), useHardLimit);
                        string strIsUseAxisHomeSensor = this.GetNodeValue(axisNode, this.GetText(14208), this.GetText(1926));
                        float useHomeSensor;
                        float.TryParse(strIsUseAxisHomeSensor, out useHomeSensor);
                        this.SetUseHomeSensor(this.GetHomeSettings(axis), useHomeSensor);
                        string text14 = this.GetNodeValue(axisNode, this.GetText(14226), string.Empty);
                        float homeValue3;
                        float.TryParse(text14, out homeValue3);
                        this.SetHomeValue3(this.GetHomeSettings(axis), homeValue3);
                        string text15 = this.GetNodeValue(axisNode, this.GetText(14250), this.GetText(14276));
                        float homeValue4;
                        float.TryParse(text15, out homeValue4);
                        this.SetHomeValue4(this.GetHomeSettings(axis), homeValue4);

                        string text8 = this.GetNodeValue(axisNode, this.GetText(3434), string.Empty);
                        float axisValue1;
                        float.TryParse(text8, out axisValue1);
                        this.SetAxisFloatValue1(axis, axisValue1);
                        string text9 = this.GetNodeValue(axisNode, this.GetText(3452), string.Empty);
                        float axisValue2;
                        float.TryParse(text9, out axisValue2);
                        this.SetAxisFloatValue2(axis, axisValue2);
                        string text10 = this.GetNodeValue(axisNode, this.GetText(3470), string.Empty);
                        float axisValue3;
                        float.TryParse(text10, out axisValue3);
                        this.SetAxisFloatValue3(axis, axisValue3);
                        string text11 = this.GetNodeValue(axisNode, this.GetText(3488), string.Empty);
                        float axisValue4;
                        float.TryParse(text11, out axisValue4);
                        this.SetAxisFloatValue4(axis, axisValue4);
                        string text12 = this.GetNodeValue(axisNode, this.GetText(3526), string.Empty);
                        float motionValue4;
                        float.TryParse(text12, out motionValue4);
                        this.SetMotionValue4(this.GetMotionSettings(axis), motionValue4);

                        string text16 = this.GetNodeValue(axisNode, this.GetText(14284), this.GetText(14302));
                        // The axis is marked linked only when its value differs from the default;
                        // the raw text is kept in the map either way.
                        if (this.TextDiffers(text16, this.GetText(14302)))
                        {
                            this.SetAxisLinked(axis, true);
                        }
                        // Dictionary Add throws on a repeated key, but each axis is a new object,
                        // so one loop pass cannot collide with an earlier one unless the map
                        // already held entries from a previous call.
                        this.axisLinkMap.Add(axis, text16);
                        string strCombineAxis = this.GetNodeValue(axisNode, this.GetText(14314), this.GetText(14302));
                        if (this.TextDiffers(strCombineAxis, this.GetText(14302)))
                        {
                            this.SetAxisCombined(axis, true);
                        }
                        this.combineAxisMap.Add(axis, strCombineAxis);
                        string text13 = this.GetNodeValue(axisNode, this.GetText(3540), string.Empty);
                        this.SetAxisText1(axis, this.NormalizeText(text13, this.GetText(110)));

                        string strAxisType = this.GetNodeValue(axisNode, this.GetText(14332), string.Empty);
                        float axisType;
                        float.TryParse(strAxisType, out axisType);
                        this.SetAxisType(this.GetMotionSettings(axis), axisType);

                        string strIsCloseAxisWhenMcStop = this.GetNodeValue(axisNode, this.GetText(14356), string.Empty);
                        float closeAxisWhenMcStop;
                        float.TryParse(strIsCloseAxisWhenMcStop, out closeAxisWhenMcStop);
                        this.SetCloseAxisWhenMcStop(this.GetMotionSettings(axis), closeAxisWhenMcStop);

                        string strIsLatchHomeSensorPhaseZ = this.GetNodeValue(axisNode, this.GetText(14380), string.Empty);
                        float latchHomeSensorPhaseZ;
                        float.TryParse(strIsLatchHomeSensorPhaseZ, out latchHomeSensorPhaseZ);
                        this.SetLatchHomeSensorPhaseZ(this.GetMotionSettings(axis), latchHomeSensorPhaseZ);

                        string strIsUseLatchFunction = this.GetNodeValue(axisNode, this.GetText(14400), this.GetText(14438));
                        float useLatchFunction;
                        float.TryParse(strIsUseLatchFunction, out useLatchFunction);
                        this.SetUseLatchFunction(axis, useLatchFunction);

                        string text17 = this.GetNodeValue(axisNode, this.GetText(14448), this.GetText(110));
                        this.SetAxisText2(axis, this.NormalizeText(text17, this.GetText(110)));

                        // The axis is added before the last six settings are read, so if a later
                        // Add throws, the axis stays in the collection without them.
                        base.AxisCollect.Add(axis);
                        string text18 = this.GetNodeValue(axisNode, this.GetText(14490), this.GetText(14302));
                        this.axisSettings1.Add(axis, text18);
                        string text19 = this.GetNodeValue(axisNode, this.GetText(14510), this.GetText(14302));
                        this.axisSettings2.Add(axis, text19);
                        string text20 = this.GetNodeValue(axisNode, this.GetText(14524), this.GetText(14302));
                        this.axisSettings3.Add(axis, text20);
                        string text21 = this.GetNodeValue(axisNode, this.GetText(14538), this.GetText(14302));
                        this.axisSettings4.Add(axis, text21);
                        string text22 = this.GetNodeValue(axisNode, this.GetText(14556), this.GetText(14302));
                        this.axisSettings5.Add(axis, text22);
                        string text23 = this.GetNodeValue(axisNode, this.GetText(14576), this.GetText(14302));
                        this.axisSettings6.Add(axis, text23);
                    }
                }

                #endregion

                #region 数字输入配置
                AxisRoot = this.SelectConfigNode(this.configDocument, this.GetText(11718));
                // These options are read from the section node even when it is missing, falling
                // back to their default texts.
                this.SetInputOption1(this, this.GetNodeValue(AxisRoot, this.GetText(14604), this.GetText(14648)));
                this.SetInputOption2(this, this.GetNodeValue(AxisRoot, this.GetText(14674), this.GetText(14714)));
                if (AxisRoot != null)
                {
                    foreach (XmlNode axisNode in AxisRoot)
                    {
                        global::DriverLibrary.HXDI di = new global::DriverLibrary.HXDI();
                        this.SetInputCardId(di, this.CardId);
                        string axisState = this.GetNodeValue(axisNode, this.GetText(11728), string.Empty);
                        float num;
                        // This explicit reset is redundant with TryParse, which already sets 0 on
                        // failure; the input state stays 0 either way.
                        if (!float.TryParse(axisState, out num))
                        {
                            num = 0f;
                        }
                        this.SetInputState(di, num);
                        this.SetInputName(di, this.GetNodeValue(axisNode, this.GetText(11754), string.Empty));
                        this.SetInputAddress(di, this.NormalizeText(this.GetNodeValue(axisNode, this.GetText(11778), string.Empty), this.GetText(110)));
                        base.DIsCollect.Add(di);
                    }
                }
                #endregion

                #region 数字输出配置
                AxisRoot = this.SelectConfigNode(this.configDocument, this.GetText(11806));
                if (AxisRoot != null)
                {
                    foreach (XmlNode axisNode in AxisRoot)
                    {
                        global::DriverLibrary.HXDO dout = new global::DriverLibrary.HXDO();
                        this.SetOutputCardId(dout, this.CardId);
                        string initState = this.GetNodeValue(axisNode, this.GetText(11728), string.Empty);
                        float initValue;
                        float.TryParse(initState, out initValue);
                        this.SetOutputInitState(dout, initValue);
                        this.SetOutputName(dout, this.GetNodeValue(axisNode, this.GetText(11754), string.Empty));
                        this.SetOutputAddress(dout, this.NormalizeText(this.GetNodeValue(axisNode, this.GetText(11778), string.Empty), this.GetText(110)));
                        int num;
                        // num is reused for both values; a failed parse sets it to 0 rather than
                        // keeping the first value.
                        int.TryParse(this.GetNodeValue(axisNode, this.GetText(14736), this.GetText(1926)), out num);
                        this.SetOutputValue1(dout, num);
                        int.TryParse(this.GetNodeValue(axisNode, this.GetText(14758), this.GetText(1926)), out num);
                        this.SetOutputValue2(dout, num);
                        base.DOsCollect.Add(dout);
                    }
                }
                #endregion

                #region 限位区域配置
                AxisRoot = this.SelectConfigNode(this.configDocument, this.GetText(14790));
                if (AxisRoot != null)
                {
                    foreach (XmlNode axisNode in AxisRoot)
                    {
                        global::DriverLibrary.HXNoFlyZone area = new global::DriverLibrary.HXNoFlyZone();
                        this.SetZoneType(area, this.ParseZoneType(this.GetNodeValue(axisNode, this.GetText(14814), string.Empty)));
                        // int.Parse throws on any non-numeric entry, which ends the whole load
                        // through the catch below, unlike the TryParse calls elsewhere. Empty
                        // entries are dropped first, so "1,,2" yields [1, 2].
                        area.ActionTypes = this.GetNodeValue(axisNode, this.GetText(14828), string.Empty).Split(new char[]
                        {
                        ','
                        }, StringSplitOptions.RemoveEmptyEntries).Select(s => int.Parse(s)).ToList();
                        this.SetZoneName(area, this.GetNodeValue(axisNode, this.GetText(2350), string.Empty));
                        // No RemoveEmptyEntries here, so an empty value gives a single empty tag
                        // and "a,,b" gives three tags.
                        this.SetZoneTags(area, this.GetNodeValue(axisNode, this.GetText(14854), string.Empty).Split(new char[]
                        {
                        ','
                        }));
                        string[] set4 = this.GetNodeValue(axisNode, this.GetText(14882), string.Empty).Split(new char[]
                        {
                        ';'
                        }, StringSplitOptions.RemoveEmptyEntries);
                        // A zone with fewer than two first points is skipped before it is added,
                        // so it never reaches NoFlyZonesCollect.
                        bool tooFewPoints = set4.Length < 2;
                        if (tooFewPoints)
                        {
                            continue;
                        }
                        // The array is sized to the entry count before parsing, so a malformed
                        // entry leaves a null slot at its index rather than shortening the array.
                        // Example: "1,2,3;bad;4,5,6" gives three slots with the middle one null.
                        this.SetZoneFirstPoints(area, new global::DriverLibrary.Point3D[set4.Length]);
                        for (int n = 0; n < set4.Length; n++)
                        {
                            string[] valueSet = set4[n].Split(new char[]
                            {
                            ','
                            });
                            float x;
                            float y;
                            float z;
                            // A point needs exactly three comma-separated numbers; "1,2" or
                            // "1,2,3,4" is left unset.
                            if (valueSet.Length == 3 && float.TryParse(valueSet[0], out x) && float.TryParse(valueSet[1], out y) && float.TryParse(valueSet[2], out z))
                            {
                                global::DriverLibrary.Point3D point3D = new global::DriverLibrary.Point3D();
                                this.SetPointX(point3D, x);
                                this.SetPointY(point3D, y);
                                this.SetPointZ(point3D, z);
                                this.GetZoneFirstPoints(area)[n] = point3D;
                            }
                        }
                        string[] set5 = this.GetNodeValue(axisNode, this.GetText(14908), string.Empty).Split(new char[]
                        {
                        ';'
                        }, StringSplitOptions.RemoveEmptyEntries);
                        // A zone with no second points is also skipped, after its first points
                        // were already set, so it is never added.
                        if (set5.Length == 0)
                        {
                            continue;
                        }
                        this.SetZoneSecondPoints(area, new global::DriverLibrary.Point3D[set5.Length]);
                        for (int m = 0; m < set5.Length; m++)
                        {
                            string[] valueSet = set5[m].Split(new char[]
                            {
                            ','
                            });
                            float x;
                            float y;
                            float z;
                            if (valueSet.Length == 3 && float.TryParse(valueSet[0], out x) && float.TryParse(valueSet[1], out y) && float.TryParse(valueSet[2], out z))
                            {
                                global::DriverLibrary.Point3D point3D = new global::DriverLibrary.Point3D();
                                this.SetPointX(point3D, x);
                                this.SetPointY(point3D, y);
                                this.SetPointZ(point3D, z);
                                this.GetZoneSecondPoints(area)[m] = point3D;
                            }
                        }
                        this.SetZoneValue1(area, this.NormalizeText(this.GetNodeValue(axisNode, this.GetText(14944), string.Empty), this.GetText(110)));
                        this.SetZoneValue2(area, this.NormalizeText(this.GetNodeValue(axisNode, this.GetText(3092), string.Empty), this.GetText(110)));
                        base.NoFlyZonesCollect.Add(area);
                    }
                }
                #endregion
            }
            catch(Exception err)
            {
                // Errors are logged, not rethrown, so callers get no signal that the configuration
                // was only partly loaded.
                this.LogError(this.GetText(3568), err);
            }
        }
    }
}
