/*
 * Reads a card's XML configuration into axis, digital input, digital output and no-fly-zone
 * objects, plus the I/O names each axis uses. Each section is fetched from xmlConfig with
 * SelectSingleNode, and each element child becomes one object that goes into a base-class
 * collection. Attribute values come from GetAttributeValue with a fallback, then are parsed,
 * either strictly (Convert.ToInt32, int.Parse) or leniently (TryParse, which yields 0 on failure).
 * Per-axis signal names are kept in maps keyed by the axis object. Everything runs inside one try
 * block, so the first strict-parse failure ends loading and leaves only the objects added so far.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml;

using DriverLibrary;

namespace DriverManager.VelroTec
{
    public partial class ZMotionCard : CardBase
    {
        /// <summary>
        /// NoInlining keeps this method as its own frame, so the JIT does not fold it into its
        /// caller.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LoadConfig(string strConfig)
        {
            // A single try covers all four sections: an exception in the axis section also skips
            // the input, output and zone sections, while objects already added stay in their
            // collections.
            try
            {
                // axisNumber is read before the null check on node, so the card-level attribute is
                // requested even when the axis section is absent.
                XmlNode node = xmlConfig.SelectSingleNode(DecryptString(3250));
                // Convert.ToInt32 throws FormatException on an empty or non-numeric string, so an
                // empty fallback here jumps to the catch and aborts all loading.
                axisNumber = Convert.ToInt32(GetAttributeValue(node, DecryptString(3262), string.Empty));
                if (node != null)
                {
                    // Only element children become axes; whitespace, comment and other node types
                    // are skipped by the NodeType test.
                    foreach (XmlNode xmldoc_node in node.ChildNodes)
                    {
                        if (xmldoc_node.NodeType != XmlNodeType.Element)
                        {
                            continue;
                        }
                        HXAxis axis = new HXAxis();
                        axis.CardId = CardId;
                        // The four integer fields use Convert.ToInt32 and are strict: a missing or
                        // non-numeric value throws and stops the whole load, unlike the float
                        // fields below.
                        axis.AxisId = Convert.ToInt32(GetAttributeValue(xmldoc_node, DecryptString(3280), string.Empty));
                        axis.Name = GetAttributeValue(xmldoc_node, DecryptString(2350), string.Empty);
                        axis.AxisNo = Convert.ToInt32(GetAttributeValue(xmldoc_node, DecryptString(3296), string.Empty));
                        axis.AxisType = Convert.ToInt32(GetAttributeValue(xmldoc_node, DecryptString(3316), string.Empty));
                        axis.Unit = GetAttributeValue(xmldoc_node, DecryptString(14164), string.Empty);

                        float startSpeed;
                        // The TryParse result is ignored; on failure the out value is 0, so a
                        // missing or malformed value such as "abc" gives a start speed of 0 rather
                        // than an error.
                        float.TryParse(GetAttributeValue(xmldoc_node, DecryptString(3340), string.Empty), out startSpeed);
                        axis.MotionParam.StartSpeed = startSpeed;
                        float speed;
                        float.TryParse(GetAttributeValue(xmldoc_node, DecryptString(3356), string.Empty), out speed);
                        axis.MotionParam.Speed = speed;
                        float acc;
                        float.TryParse(GetAttributeValue(xmldoc_node, DecryptString(3374), string.Empty), out acc);
                        axis.MotionParam.Acc = acc;

                        axis.HomeParam.HomeMode = Convert.ToInt32(GetAttributeValue(xmldoc_node, DecryptString(3392), string.Empty));
                        float homeSpeed;
                        float.TryParse(GetAttributeValue(xmldoc_node, DecryptString(3412), string.Empty), out homeSpeed);
                        axis.HomeParam.HomeSpeed = homeSpeed;
                        float homeCreepSpeed;
                        // Unlike most float fields, creep speed and homing acceleration fall back
                        // to a configured default string instead of an empty one, so an absent
                        // attribute is parsed from that default.
                        float.TryParse(GetAttributeValue(xmldoc_node, DecryptString(14190), DecryptString(1926)), out homeCreepSpeed);
                        axis.HomeParam.HomeCreepSpeed = homeCreepSpeed;
                        float homeAcc;
                        float.TryParse(GetAttributeValue(xmldoc_node, DecryptString(14208), DecryptString(1926)), out homeAcc);
                        axis.HomeParam.HomeAcc = homeAcc;
                        float homeOffset;
                        float.TryParse(GetAttributeValue(xmldoc_node, DecryptString(14226), string.Empty), out homeOffset);
                        axis.HomeParam.HomeOffset = homeOffset;
                        float homeTimeout;
                        // Homing timeout has its own fallback string, which TryParse converts when
                        // the attribute is absent.
                        float.TryParse(GetAttributeValue(xmldoc_node, DecryptString(14250), DecryptString(14276)), out homeTimeout);
                        axis.HomeParam.HomeTimeout = homeTimeout;

                        float pulseEquivalent;
                        float.TryParse(GetAttributeValue(xmldoc_node, DecryptString(3434), string.Empty), out pulseEquivalent);
                        axis.PulseEquivalent = pulseEquivalent;
                        float positiveSoftLimit;
                        float.TryParse(GetAttributeValue(xmldoc_node, DecryptString(3452), string.Empty), out positiveSoftLimit);
                        axis.PositiveSoftLimit = positiveSoftLimit;
                        float negativeSoftLimit;
                        float.TryParse(GetAttributeValue(xmldoc_node, DecryptString(3470), string.Empty), out negativeSoftLimit);
                        axis.NegativeSoftLimit = negativeSoftLimit;
                        float inPositionRange;
                        float.TryParse(GetAttributeValue(xmldoc_node, DecryptString(3488), string.Empty), out inPositionRange);
                        axis.InPositionRange = inPositionRange;
                        float dec;
                        float.TryParse(GetAttributeValue(xmldoc_node, DecryptString(3526), string.Empty), out dec);
                        axis.MotionParam.Dec = dec;

                        // The brake output is recorded only when the value differs from the
                        // fallback, so an absent attribute leaves UseBrake false and adds no entry
                        // to brakeOutputs.
                        string brakeOutput = GetAttributeValue(xmldoc_node, DecryptString(14284), DecryptString(14302));
                        if (brakeOutput != DecryptString(14302))
                        {
                            axis.UseBrake = true;
                            brakeOutputs.Add(axis, brakeOutput);
                        }
                        // The servo-on output follows the same rule as the brake: only a value
                        // other than the fallback sets UseServoOn and adds a map entry.
                        string servoOnOutput = GetAttributeValue(xmldoc_node, DecryptString(14314), DecryptString(14302));
                        if (servoOnOutput != DecryptString(14302))
                        {
                            axis.UseServoOn = true;
                            servoOnOutputs.Add(axis, servoOnOutput);
                        }
                        // string.Equals is ordinal and case-sensitive, so only an exact match with
                        // the compared string sets ReverseDirection; any other value, including a
                        // different letter case, leaves it false.
                        axis.ReverseDirection = string.Equals(GetAttributeValue(xmldoc_node, DecryptString(3540), string.Empty), DecryptString(110));

                        float jerk;
                        float.TryParse(GetAttributeValue(xmldoc_node, DecryptString(14332), string.Empty), out jerk);
                        axis.MotionParam.Jerk = jerk;
                        float manualSpeed;
                        float.TryParse(GetAttributeValue(xmldoc_node, DecryptString(14356), string.Empty), out manualSpeed);
                        axis.MotionParam.ManualSpeed = manualSpeed;
                        float manualAcc;
                        float.TryParse(GetAttributeValue(xmldoc_node, DecryptString(14380), string.Empty), out manualAcc);
                        axis.MotionParam.ManualAcc = manualAcc;
                        float moveTimeout;
                        // Move timeout has its own fallback string, used when the attribute is
                        // absent.
                        float.TryParse(GetAttributeValue(xmldoc_node, DecryptString(14400), DecryptString(14438)), out moveTimeout);
                        axis.MoveTimeout = moveTimeout;
                        // The fallback equals the string it is compared with, so an axis with no
                        // such attribute is enabled; only a present, non-matching value disables
                        // it.
                        axis.Enabled = string.Equals(GetAttributeValue(xmldoc_node, DecryptString(14448), DecryptString(110)), DecryptString(110));

                        // The axis joins AxisCollect before its six signal maps are filled; each
                        // map gets an entry for every axis, holding the fallback string when the
                        // attribute is missing, unlike the brake and servo-on maps.
                        base.AxisCollect.Add(axis);
                        fwdLimitInputs.Add(axis, GetAttributeValue(xmldoc_node, DecryptString(14490), DecryptString(14302)));
                        revLimitInputs.Add(axis, GetAttributeValue(xmldoc_node, DecryptString(14510), DecryptString(14302)));
                        homeInputs.Add(axis, GetAttributeValue(xmldoc_node, DecryptString(14524), DecryptString(14302)));
                        alarmInputs.Add(axis, GetAttributeValue(xmldoc_node, DecryptString(14538), DecryptString(14302)));
                        servoReadyInputs.Add(axis, GetAttributeValue(xmldoc_node, DecryptString(14556), DecryptString(14302)));
                        alarmClearOutputs.Add(axis, GetAttributeValue(xmldoc_node, DecryptString(14576), DecryptString(14302)));
                    }
                }

                // As with the axis section, the two offset strings are read from node before it is
                // checked for null, and each falls back to its own default.
                node = xmlConfig.SelectSingleNode(DecryptString(11718));
                this.AminCoffsets = GetAttributeValue(node, DecryptString(14604), DecryptString(14648));
                this.AmaxCoffsets = GetAttributeValue(node, DecryptString(14674), DecryptString(14714));
                if (node != null)
                {
                    foreach (XmlNode xmldoc_node in node.ChildNodes)
                    {
                        if (xmldoc_node.NodeType != XmlNodeType.Element)
                        {
                            continue;
                        }
                        HXDI di = new HXDI();
                        di.CardId = CardId;
                        float diId;
                        // The signal index is parsed as a float and stored as such; a bad value
                        // becomes 0.
                        float.TryParse(GetAttributeValue(xmldoc_node, DecryptString(11728), string.Empty), out diId);
                        di.SignalIndex = diId;
                        di.Name = GetAttributeValue(xmldoc_node, DecryptString(11754), string.Empty);
                        // Inversion is set only on an exact match, so a missing attribute means
                        // not inverted.
                        di.IsInvertSign = string.Equals(GetAttributeValue(xmldoc_node, DecryptString(11778), string.Empty), DecryptString(110));
                        base.DIsCollect.Add(di);
                    }
                }

                node = xmlConfig.SelectSingleNode(DecryptString(11806));
                if (node != null)
                {
                    foreach (XmlNode xmldoc_node in node.ChildNodes)
                    {
                        if (xmldoc_node.NodeType != XmlNodeType.Element)
                        {
                            continue;
                        }
                        HXDO dout = new HXDO();
                        dout.CardId = CardId;
                        float doId;
                        // Outputs use the same attribute keys for index, name and inversion as
                        // inputs, so both sections share one element format plus the two extra
                        // integer fields.
                        float.TryParse(GetAttributeValue(xmldoc_node, DecryptString(11728), string.Empty), out doId);
                        dout.SignalIndex = doId;
                        dout.Name = GetAttributeValue(xmldoc_node, DecryptString(11754), string.Empty);
                        dout.IsInvertSign = string.Equals(GetAttributeValue(xmldoc_node, DecryptString(11778), string.Empty), DecryptString(110));
                        int defaultState;
                        // The default state and hold time fall back to the same default string; a
                        // value that is not an integer yields 0.
                        int.TryParse(GetAttributeValue(xmldoc_node, DecryptString(14736), DecryptString(1926)), out defaultState);
                        dout.DefaultState = defaultState;
                        int holdTime;
                        int.TryParse(GetAttributeValue(xmldoc_node, DecryptString(14758), DecryptString(1926)), out holdTime);
                        dout.HoldTime = holdTime;
                        base.DOsCollect.Add(dout);
                    }
                }

                node = xmlConfig.SelectSingleNode(DecryptString(14790));
                if (node != null)
                {
                    foreach (XmlNode xmldoc_node in node.ChildNodes)
                    {
                        if (xmldoc_node.NodeType != XmlNodeType.Element)
                        {
                            continue;
                        }
                        HXNoFlyZone zone = new HXNoFlyZone();
                        // int.Parse is strict, so a zone without a valid Id throws and ends
                        // loading, which skips this zone and every later one.
                        zone.Id = int.Parse(GetAttributeValue(xmldoc_node, DecryptString(14814), string.Empty));
                        // Empty entries are dropped before parsing, so "1,,2" gives [1, 2]; a
                        // token that is not an integer, such as "a", throws and aborts the load.
                        zone.ActionTypes = GetAttributeValue(xmldoc_node, DecryptString(14828), string.Empty)
                            .Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(s => int.Parse(s))
                            .ToList();
                        zone.Name = GetAttributeValue(xmldoc_node, DecryptString(2350), string.Empty);
                        // Empty entries are kept here, so an empty attribute yields one empty name
                        // and "X,Y," yields three entries, the last one empty.
                        zone.AxisNames = GetAttributeValue(xmldoc_node, DecryptString(14854), string.Empty).Split(new char[] { ',' }).ToArray();

                        string[] points = GetAttributeValue(xmldoc_node, DecryptString(14882), string.Empty).Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                        // A zone needs at least two ';'-separated points; with one point, such as
                        // "1,2,3", it is skipped and never added to the collection.
                        if (points.Length < 2)
                        {
                            continue;
                        }
                        zone.Points = new Point3D[points.Length];
                        for (int i = 0; i < points.Length; i++)
                        {
                            string[] coords = points[i].Split(new char[] { ',' });
                            float x, y, z;
                            // A point that does not split into exactly three parsable floats, such
                            // as "1,2", leaves its slot at the array's default value instead of
                            // rejecting the zone.
                            if (coords.Length == 3 && float.TryParse(coords[0], out x) && float.TryParse(coords[1], out y) && float.TryParse(coords[2], out z))
                            {
                                zone.Points[i] = new Point3D { X = x, Y = y, Z = z };
                            }
                        }

                        string[] safePoints = GetAttributeValue(xmldoc_node, DecryptString(14908), string.Empty).Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                        // A zone with no safe points is also skipped, even though its Id, names
                        // and points were already parsed.
                        if (safePoints.Length == 0)
                        {
                            continue;
                        }
                        zone.SafePoints = new Point3D[safePoints.Length];
                        for (int i = 0; i < safePoints.Length; i++)
                        {
                            string[] coords = safePoints[i].Split(new char[] { ',' });
                            float x, y, z;
                            // Malformed safe points are handled like malformed points: their slots
                            // keep the default value.
                            if (coords.Length == 3 && float.TryParse(coords[0], out x) && float.TryParse(coords[1], out y) && float.TryParse(coords[2], out z))
                            {
                                zone.SafePoints[i] = new Point3D { X = x, Y = y, Z = z };
                            }
                        }

                        // IsEnabled and StopOnEnter are set only by an exact match; the zone is
                        // added last, so zones skipped above never reach NoFlyZonesCollect.
                        zone.IsEnabled = string.Equals(GetAttributeValue(xmldoc_node, DecryptString(14944), string.Empty), DecryptString(110));
                        zone.StopOnEnter = string.Equals(GetAttributeValue(xmldoc_node, DecryptString(3092), string.Empty), DecryptString(110));
                        base.NoFlyZonesCollect.Add(zone);
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so callers get no error and go on with
                // whatever was loaded before the failure.
                LogError(DecryptString(3568), ex);
            }
        }
    }
}
