/*
 * Reads a motion card's XML configuration file into the card's in-memory objects. Element children
 * under four sections become axes, digital inputs, digital outputs and restricted zones.
 * ReadConfig loads the whole file, keeps its root in configDocument, then walks each section,
 * reading attributes through GetNodeValue, which turns a missing node or attribute into a
 * caller-supplied default. Most numeric text is parsed with TryParse, so bad text becomes 0; zone
 * ids and action types use int.Parse instead. Each axis is also stored as the key for several
 * per-axis signal texts, and any exception is logged and ends the read, leaving entries already
 * added in place.
 */
using DriverLibrary;
using log4net;
using SOCON.API;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace DriverManager.VelroTec
{
    public partial class ZMotionCardBus : CardBase
    {
        /// <summary>
        /// Fills the card's axis, input, output and zone collections from the root element of the
        /// file sPath (configDocument); a missing file leaves them empty. Collections are appended
        /// to, not cleared, so calling this twice adds every entry again.
        /// </summary>
        private void ReadConfig(string sPath)
        {
            // All four sections share this one try block, so an exception in any of them stops the
            // read at that point and skips every later section.
            try
            {
                // A missing file returns without logging anything and without touching
                // configDocument.
                if (!FileExists(sPath))
                {
                    return;
                }
                XmlDocument document = new XmlDocument();
                // The file is read as UTF-8 text and loaded in one step, so malformed XML throws
                // here and reaches the catch before any collection is changed.
                LoadXmlText(document, File.ReadAllText(sPath, Encoding.UTF8));
                // The root is stored before any section is parsed, so it stays set even when a
                // later section fails.
                this.configDocument = document.DocumentElement;
                #region 轴参数配置
                XmlNode AxisRoot = (XmlNode)SelectNode(this.configDocument, GetText(3250));
                // GetNodeValue accepts a null node and returns the empty default, which is why
                // this count can be read before the null check below.
                this.axisCount = ToInt32Value(this.GetNodeValue(AxisRoot, GetText(3262), string.Empty));
                if (AxisRoot != null)
                {
                    // Every element child counts as an axis, and the earlier axis count is not
                    // compared with how many are read here.
                    foreach (XmlNode axisNode in AxisRoot)
                    {
                        if (axisNode.NodeType != XmlNodeType.Element)
                        {
                            continue;
                        }
                        // Each axis is a new object, and that object is the key passed to every
                        // per-axis Add call further down.
                        global::DriverLibrary.HXAxis axis = new global::DriverLibrary.HXAxis();
                        axis.CardId = this.CardId;
                        axis.AxisId = ToInt32Value(this.GetNodeValue(axisNode, GetText(3280), string.Empty));
                        axis.Name = this.GetNodeValue(axisNode, GetText(2350), string.Empty);
                        string axisNoText = this.GetNodeValue(axisNode, GetText(3296), string.Empty);
                        axis.AxisNo = ToInt32Value(axisNoText);
                        string axisTypeText = this.GetNodeValue(axisNode, GetText(3316), string.Empty);
                        axis.AxisType = ToInt32Value(axisTypeText);
                        string baseInputs = this.GetNodeValue(axisNode, GetText(14164), string.Empty);
                        axis.Unit = baseInputs;
                        string startSpeedText = this.GetNodeValue(axisNode, GetText(3340), string.Empty);
                        float startSpeed;
                        // The TryParse result is ignored, and a failed parse sets the out value to
                        // 0, so a missing or non-numeric attribute silently gives 0. The same
                        // holds for every float read in this loop. Parsing uses the current
                        // culture, so "1,5" and "1.5" can read differently on machines with
                        // different settings.
                        float.TryParse(startSpeedText, out startSpeed);
                        axis.MotionParam.StartSpeed = startSpeed;
                        string speedText = this.GetNodeValue(axisNode, GetText(3356), string.Empty);
                        float speed;
                        float.TryParse(speedText, out speed);
                        axis.MotionParam.Speed = speed;
                        string accText = this.GetNodeValue(axisNode, GetText(3374), string.Empty);
                        float acc;
                        float.TryParse(accText, out acc);
                        axis.MotionParam.Acc = acc;
                        string homeModeText = this.GetNodeValue(axisNode, GetText(3392), string.Empty);
                        axis.HomeParam.HomeMode = ToInt32Value(homeModeText);
                        string homeSpeedText = this.GetNodeValue(axisNode, GetText(3412), string.Empty);
                        float homeSpeed;
                        float.TryParse(homeSpeedText, out homeSpeed);
                        axis.HomeParam.HomeSpeed = homeSpeed;

                        // This attribute and the next fall back to GetText(1926) rather than
                        // string.Empty. The value is parsed as a float and stored in
                        // HomeCreepSpeed.
                        string strIsUseAxisHardLimit = this.GetNodeValue(axisNode, GetText(14190), GetText(1926));
                        float useHardLimit;
                        float.TryParse(strIsUseAxisHardLimit, out useHardLimit);
                        axis.HomeParam.HomeCreepSpeed = useHardLimit;
                        string strIsUseAxisHomeSensor = this.GetNodeValue(axisNode, GetText(14208), GetText(1926));
                        float useHomeSensor;
                        float.TryParse(strIsUseAxisHomeSensor, out useHomeSensor);
                        axis.HomeParam.HomeAcc = useHomeSensor;
                        string homeOffsetText = this.GetNodeValue(axisNode, GetText(14226), string.Empty);
                        float homeOffset;
                        float.TryParse(homeOffsetText, out homeOffset);
                        axis.HomeParam.HomeOffset = homeOffset;
                        // A missing timeout takes the GetText(14276) text, which then goes through
                        // the same float parse.
                        string homeTimeoutText = this.GetNodeValue(axisNode, GetText(14250), GetText(14276));
                        float homeTimeout;
                        float.TryParse(homeTimeoutText, out homeTimeout);
                        axis.HomeParam.HomeTimeout = homeTimeout;

                        string pulseEquivalentText = this.GetNodeValue(axisNode, GetText(3434), string.Empty);
                        float pulseEquivalent;
                        float.TryParse(pulseEquivalentText, out pulseEquivalent);
                        axis.PulseEquivalent = pulseEquivalent;
                        string positiveSoftLimitText = this.GetNodeValue(axisNode, GetText(3452), string.Empty);
                        float positiveSoftLimit;
                        float.TryParse(positiveSoftLimitText, out positiveSoftLimit);
                        axis.PositiveSoftLimit = positiveSoftLimit;
                        string negativeSoftLimitText = this.GetNodeValue(axisNode, GetText(3470), string.Empty);
                        float negativeSoftLimit;
                        float.TryParse(negativeSoftLimitText, out negativeSoftLimit);
                        axis.NegativeSoftLimit = negativeSoftLimit;
                        string inPositionRangeText = this.GetNodeValue(axisNode, GetText(3488), string.Empty);
                        float inPositionRange;
                        float.TryParse(inPositionRangeText, out inPositionRange);
                        axis.InPositionRange = inPositionRange;
                        string decText = this.GetNodeValue(axisNode, GetText(3526), string.Empty);
                        float dec;
                        float.TryParse(decText, out dec);
                        axis.MotionParam.Dec = dec;

                        string brakeOutput = this.GetNodeValue(axisNode, GetText(14284), GetText(14302));
                        // The axis is marked as braked only when its value differs from the default;
                        // the raw text is kept in the map either way.
                        if (brakeOutput != GetText(14302))
                        {
                            axis.UseBrake = true;
                        }
                        this.brakeOutputs.Add(axis, brakeOutput);
                        // The servo-on output follows the brake rule. UseServoOn is set only when
                        // the text differs from the GetText(14302) default, and the text is stored
                        // under the axis either way.
                        string servoOnOutput = this.GetNodeValue(axisNode, GetText(14314), GetText(14302));
                        if (servoOnOutput != GetText(14302))
                        {
                            axis.UseServoOn = true;
                        }
                        this.servoOnOutputs.Add(axis, servoOnOutput);
                        string reverseDirectionText = this.GetNodeValue(axisNode, GetText(3540), string.Empty);
                        // string.Equals here is ordinal and case-sensitive, so ReverseDirection is
                        // true only on an exact match with the GetText(110) text after
                        // GetNodeValue's trim.
                        axis.ReverseDirection = string.Equals(reverseDirectionText, GetText(110));

                        string strAxisType = this.GetNodeValue(axisNode, GetText(14332), string.Empty);
                        float axisType;
                        float.TryParse(strAxisType, out axisType);
                        axis.MotionParam.Jerk = axisType;

                        string strIsCloseAxisWhenMcStop = this.GetNodeValue(axisNode, GetText(14356), string.Empty);
                        float closeAxisWhenMcStop;
                        float.TryParse(strIsCloseAxisWhenMcStop, out closeAxisWhenMcStop);
                        axis.MotionParam.ManualSpeed = closeAxisWhenMcStop;

                        string strIsLatchHomeSensorPhaseZ = this.GetNodeValue(axisNode, GetText(14380), string.Empty);
                        float latchHomeSensorPhaseZ;
                        float.TryParse(strIsLatchHomeSensorPhaseZ, out latchHomeSensorPhaseZ);
                        axis.MotionParam.ManualAcc = latchHomeSensorPhaseZ;

                        // The value falls back to GetText(14438) when missing, is parsed like the
                        // others, and ends up in MoveTimeout.
                        string strIsUseLatchFunction = this.GetNodeValue(axisNode, GetText(14400), GetText(14438));
                        float useLatchFunction;
                        float.TryParse(strIsUseLatchFunction, out useLatchFunction);
                        axis.MoveTimeout = useLatchFunction;

                        // A missing attribute falls back to the same text it is compared with, so
                        // an axis counts as enabled unless its attribute holds some other text.
                        string enabledText = this.GetNodeValue(axisNode, GetText(14448), GetText(110));
                        axis.Enabled = string.Equals(enabledText, GetText(110));

                        // The axis joins AxisCollect before its limit, home, alarm, servo-ready
                        // and alarm-clear texts are stored. Each of those falls back to
                        // GetText(14302) when missing. If one of these Add calls throws, the axis
                        // stays in AxisCollect without its remaining entries.
                        base.AxisCollect.Add(axis);
                        this.fwdLimitInputs.Add(axis, this.GetNodeValue(axisNode, GetText(14490), GetText(14302)));
                        this.revLimitInputs.Add(axis, this.GetNodeValue(axisNode, GetText(14510), GetText(14302)));
                        this.homeInputs.Add(axis, this.GetNodeValue(axisNode, GetText(14524), GetText(14302)));
                        this.alarmInputs.Add(axis, this.GetNodeValue(axisNode, GetText(14538), GetText(14302)));
                        this.servoReadyInputs.Add(axis, this.GetNodeValue(axisNode, GetText(14556), GetText(14302)));
                        this.alarmClearOutputs.Add(axis, this.GetNodeValue(axisNode, GetText(14576), GetText(14302)));
                    }
                }

                #endregion

                #region 数字输入配置
                // The section variable is reused for the inputs. The two offset strings are read
                // from the section element itself and take their defaults when the section is
                // absent, because GetNodeValue accepts a null node.
                AxisRoot = (XmlNode)SelectNode(this.configDocument, GetText(11718));
                this.AminCoffsets = this.GetNodeValue(AxisRoot, GetText(14604), GetText(14648));
                this.AmaxCoffsets = this.GetNodeValue(AxisRoot, GetText(14674), GetText(14714));
                if (AxisRoot != null)
                {
                    foreach (XmlNode axisNode in AxisRoot)
                    {
                        if (axisNode.NodeType != XmlNodeType.Element)
                        {
                            continue;
                        }
                        global::DriverLibrary.HXDI di = new global::DriverLibrary.HXDI();
                        di.CardId = this.CardId;
                        string axisState = this.GetNodeValue(axisNode, GetText(11728), string.Empty);
                        float num;
                        // On a failed parse num is set to 0, so an input with no usable index
                        // attribute gets SignalIndex 0.
                        if (!float.TryParse(axisState, out num))
                        {
                            num = 0f;
                        }
                        di.SignalIndex = num;
                        di.Name = this.GetNodeValue(axisNode, GetText(11754), string.Empty);
                        // The invert flag is true only on an exact match with the GetText(110)
                        // text.
                        di.IsInvertSign = string.Equals(this.GetNodeValue(axisNode, GetText(11778), string.Empty), GetText(110));
                        base.DIsCollect.Add(di);
                    }
                }
                #endregion

                #region 数字输出配置
                // Outputs are read with the same index, name and invert attribute texts as the
                // inputs, plus a default state and a hold time.
                AxisRoot = (XmlNode)SelectNode(this.configDocument, GetText(11806));
                if (AxisRoot != null)
                {
                    foreach (XmlNode axisNode in AxisRoot)
                    {
                        if (axisNode.NodeType != XmlNodeType.Element)
                        {
                            continue;
                        }
                        global::DriverLibrary.HXDO dout = new global::DriverLibrary.HXDO();
                        dout.CardId = this.CardId;
                        string initState = this.GetNodeValue(axisNode, GetText(11728), string.Empty);
                        float initValue;
                        float.TryParse(initState, out initValue);
                        dout.SignalIndex = initValue;
                        dout.Name = this.GetNodeValue(axisNode, GetText(11754), string.Empty);
                        dout.IsInvertSign = string.Equals(this.GetNodeValue(axisNode, GetText(11778), string.Empty), GetText(110));
                        int num;
                        // num is shared by both reads. int.TryParse overwrites it with 0 on
                        // failure, so a bad hold time gives 0 rather than the default-state value.
                        // Text such as "1.5" fails int parsing and also gives 0. Both attributes
                        // fall back to GetText(1926).
                        int.TryParse(this.GetNodeValue(axisNode, GetText(14736), GetText(1926)), out num);
                        dout.DefaultState = num;
                        int.TryParse(this.GetNodeValue(axisNode, GetText(14758), GetText(1926)), out num);
                        dout.HoldTime = num;
                        base.DOsCollect.Add(dout);
                    }
                }
                #endregion

                #region 限位区域配置
                AxisRoot = (XmlNode)SelectNode(this.configDocument, GetText(14790));
                if (AxisRoot != null)
                {
                    foreach (XmlNode axisNode in AxisRoot)
                    {
                        if (axisNode.NodeType != XmlNodeType.Element)
                        {
                            continue;
                        }
                        global::DriverLibrary.HXNoFlyZone area = new global::DriverLibrary.HXNoFlyZone();
                        // int.Parse throws on empty or non-numeric text. A zone without a valid id
                        // therefore ends ReadConfig through the catch, and zones after it are not
                        // read.
                        area.Id = int.Parse(this.GetNodeValue(axisNode, GetText(14814), string.Empty));
                        // Empty entries are dropped, so "1,,3" gives [1, 3] and an empty attribute
                        // gives an empty list. A non-integer entry throws, just as the id does
                        // above.
                        area.ActionTypes = this.GetNodeValue(axisNode, GetText(14828), string.Empty).Split(new char[]
                        {
                        ','
                        }, StringSplitOptions.RemoveEmptyEntries).Select(s => int.Parse(s)).ToList();
                        area.Name = this.GetNodeValue(axisNode, GetText(2350), string.Empty);
                        // Axis names keep empty entries. An empty attribute gives a one-element
                        // array holding an empty string, and "X,,Y" gives three names.
                        area.AxisNames = this.GetNodeValue(axisNode, GetText(14854), string.Empty).Split(new char[]
                        {
                        ','
                        });
                        string[] set4 = this.GetNodeValue(axisNode, GetText(14882), string.Empty).Split(new char[]
                        {
                        ';'
                        }, StringSplitOptions.RemoveEmptyEntries);
                        // A zone with fewer than two point segments is skipped and never added.
                        // For example, "0,0,0;100,50,0" gives two segments and passes. A trailing
                        // ';' adds no segment because empty entries are removed.
                        bool tooFewPoints = set4.Length < 2;
                        if (tooFewPoints)
                        {
                            continue;
                        }
                        // The array is sized by segment count, not by valid points. A segment that
                        // is not exactly three parseable numbers leaves its slot at the Point3D
                        // default. With "1,2;3,4,5" both segments count, but only index 1 is
                        // filled.
                        area.Points = new global::DriverLibrary.Point3D[set4.Length];
                        for (int n = 0; n < set4.Length; n++)
                        {
                            string[] valueSet = set4[n].Split(new char[]
                            {
                            ','
                            });
                            float x;
                            float y;
                            float z;
                            if (valueSet.Length == 3 && float.TryParse(valueSet[0], out x) && float.TryParse(valueSet[1], out y) && float.TryParse(valueSet[2], out z))
                            {
                                global::DriverLibrary.Point3D point3D = new global::DriverLibrary.Point3D();
                                point3D.X = x;
                                point3D.Y = y;
                                point3D.Z = z;
                                area.Points[n] = point3D;
                            }
                        }
                        string[] set5 = this.GetNodeValue(axisNode, GetText(14908), string.Empty).Split(new char[]
                        {
                        ';'
                        }, StringSplitOptions.RemoveEmptyEntries);
                        // A zone with no safe-point segments is also skipped, even if its points
                        // parsed. The points read above are then discarded with it.
                        if (set5.Length == 0)
                        {
                            continue;
                        }
                        // As with the points, a malformed safe-point segment leaves its slot at
                        // the default value.
                        area.SafePoints = new global::DriverLibrary.Point3D[set5.Length];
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
                                point3D.X = x;
                                point3D.Y = y;
                                point3D.Z = z;
                                area.SafePoints[m] = point3D;
                            }
                        }
                        // Both flags are true only when their attribute text exactly equals the
                        // GetText(110) text.
                        area.IsEnabled = string.Equals(this.GetNodeValue(axisNode, GetText(14944), string.Empty), GetText(110));
                        area.StopOnEnter = string.Equals(this.GetNodeValue(axisNode, GetText(3092), string.Empty), GetText(110));
                        // Only zones that passed both segment checks reach the collection.
                        base.NoFlyZonesCollect.Add(area);
                    }
                }
                #endregion
            }
            catch(Exception err)
            {
                // The exception is logged and not rethrown, so ReadConfig returns normally after a
                // partial read. configDocument and any entries already added remain.
                this.LogError(GetText(3568), err);
            }
        }

        /// <summary>
        /// The trimmed value of the node's attribute name, or defaultValue when the node or the
        /// attribute is missing.
        /// </summary>
        private string GetNodeValue(XmlNode node, string name, string defaultValue)
        {
            // Because of the null check on node, callers can pass SelectNode's result straight in,
            // as the section readers above do for absent sections.
            object attribute = node == null ? null : GetAttribute(GetAttributes(node), name);
            // Only a found attribute's value passes through TrimText; the default is returned
            // exactly as given.
            return attribute == null ? defaultValue : (string)TrimText(GetNodeValue(attribute));
        }
    }
}
