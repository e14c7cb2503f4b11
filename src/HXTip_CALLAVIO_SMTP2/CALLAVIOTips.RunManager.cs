/*
 * Loads one device's tip and axis settings from its XML Field node into shared collections, and
 * starts tip initialisation. RunManager reads the Define element's attributes into scalar fields.
 * It turns each element child of Define into an HXTip in base.TipsCollect and each element child
 * of AxisGroup into an HXAxis in AxisCollect, then assigns the static HXAxis.ASP_TIP. Initial
 * clears isInitData and calls ForceInit, which runs InitTips and sets the flag from its result. An
 * exception in either method is logged under "run" and skips the rest of that method, leaving
 * whatever was already added in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataRWDalDrive;
using DriverLibrary;
using System.Timers;
using System.Xml;
using System.Runtime.CompilerServices;
namespace DriverManager.HXTip_CALLAVIO_SMTP2
{
    public partial class CALLAVIOTips : TipsBase
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void RunManager(string S)
        {
            // value and number are reused by every TryParse call, which always overwrites them
            // (with 0 on failure), so nothing carries over from the previous attribute. Nothing
            // here clears TipsCollect or AxisCollect, so a second call appends a full new set
            // after the first.
            HXTip tipCollect;
            HXAxis tipAxis;
            float value;
            int number;

            try
            {
                // The settings of device S are its Field of TipConfig.xml.
                this.fieldNode = getFieldNode(S);
                // If fieldNode is null, SelectSingleNode throws NullReferenceException, which the
                // catch below logs, and nothing at all is loaded.
                var node = this.fieldNode.SelectSingleNode("Define");

                // Convert.ToInt32 throws FormatException on an empty or non-numeric string, so a
                // bad sRx2 ends the whole load here, before any tip or axis is read.
                hXJMAOHoZb = Convert.ToInt32(getAttribute(node, "sRx2", string.Empty));
                this.AddressConfig = SetAddressConfig(getAttribute(node, "AddressConfig", "ST"));
                minTemperature = Convert.ToInt32(getAttribute(node, "MinTemperature", "15"));
                maxTemperature = Convert.ToInt32(getAttribute(node, "MaxTemperature", "15"));
                minHumidity = Convert.ToInt32(getAttribute(node, "MinHumidity", "5"));
                maxHumidity = Convert.ToInt32(getAttribute(node, "MaxHumidity", "5"));

                if (node != null)
                {
                    // Each element child of Define becomes one HXTip, in document order. Nothing
                    // here removes duplicates, so a repeated entry is added twice.
                    System.Collections.IEnumerator enumerator = node.ChildNodes.GetEnumerator();
                    try
                    {
                        while (enumerator.MoveNext())
                        {
                            XmlNode xmlNode2 = (XmlNode)enumerator.Current;
                            if (xmlNode2.NodeType != XmlNodeType.Element)
                            {
                                continue;
                            }

                            tipCollect = new HXTip();
                            // BCID and BCState go through Convert.ToInt32, so empty or non-numeric
                            // text throws and aborts the remaining tips and every axis; tips added
                            // in earlier iterations stay in the collection.
                            tipCollect.BCID = Convert.ToInt32(getAttribute(xmlNode2, "BCID", string.Empty));
                            // Name here and Caption two lines below both read the same Xx
                            // attribute, so they always hold the same text.
                            tipCollect.Name = getAttribute(xmlNode2, "Xx", string.Empty);
                            tipCollect.BCState = Convert.ToInt32(getAttribute(xmlNode2, "BCState", string.Empty));
                            tipCollect.Caption = getAttribute(xmlNode2, "Xx", string.Empty);

                            // float.TryParse follows the current culture's decimal separator and
                            // yields 0 on failure, so a missing or malformed attribute becomes 0
                            // rather than an error.
                            float.TryParse(getAttribute(xmlNode2, "HTemperature", string.Empty), out value);
                            tipCollect.Temperature.High = value;
                            float.TryParse(getAttribute(xmlNode2, "Key2442", string.Empty), out value);
                            tipCollect.Temperature.HighWarning = value;
                            float.TryParse(getAttribute(xmlNode2, "Key2468", string.Empty), out value);
                            tipCollect.Temperature.LowWarning = value;
                            float.TryParse(getAttribute(xmlNode2, "LTemperature", string.Empty), out value);
                            tipCollect.Temperature.Low = value;

                            float.TryParse(getAttribute(xmlNode2, "TXZKMin", string.Empty), out value);
                            tipCollect.Height.Min = value;
                            float.TryParse(getAttribute(xmlNode2, "TCHeight", string.Empty), out value);
                            tipCollect.Height.Value = value;
                            float.TryParse(getAttribute(xmlNode2, "TXZKMax", string.Empty), out value);
                            tipCollect.Height.Max = value;
                            float.TryParse(getAttribute(xmlNode2, "Key2606", string.Empty), out value);
                            tipCollect.Temperature.Value = value;

                            float.TryParse(getAttribute(xmlNode2, "YZ", string.Empty), out value);
                            tipCollect.YZ = value;
                            float.TryParse(getAttribute(xmlNode2, "CF", string.Empty), out value);
                            tipCollect.CF = value;
                            float.TryParse(getAttribute(xmlNode2, "MinP", string.Empty), out value);
                            tipCollect.MinP = value;
                            float.TryParse(getAttribute(xmlNode2, "MinM", string.Empty), out value);
                            tipCollect.MinM = value;
                            float.TryParse(getAttribute(xmlNode2, "Key2856", string.Empty), out value);
                            tipCollect.Param1 = value;
                            float.TryParse(getAttribute(xmlNode2, "Key2878", string.Empty), out value);
                            tipCollect.Param2 = value;
                            int.TryParse(getAttribute(xmlNode2, "Key2900", string.Empty), out number);
                            tipCollect.Param3 = number;
                            int.TryParse(getAttribute(xmlNode2, "Key2924", string.Empty), out number);
                            tipCollect.Param4 = number;
                            float.TryParse(getAttribute(xmlNode2, "MinNd", string.Empty), out value);
                            tipCollect.MinNd = value;
                            float.TryParse(getAttribute(xmlNode2, "Key2974", string.Empty), out value);
                            tipCollect.Param5 = value;
                            float.TryParse(getAttribute(xmlNode2, "Key4498", "Default5574"), out value);
                            tipCollect.Param6 = value;

                            // The address is sent as read; the params below get a space appended.
                            tipCollect.Address = getAttribute(xmlNode2, "Address", string.Empty);
                            // Example: Key3024 given as "A1" gives Param7 "A1 ". For Param8 and
                            // Param9 the fallback is already one space, so when getAttribute
                            // returns the fallback the stored value is two spaces.
                            tipCollect.Param7 = string.Concat(getAttribute(xmlNode2, "Key3024", string.Empty), " ");
                            tipCollect.Param8 = string.Concat(getAttribute(xmlNode2, "Key3092", " "), " ");
                            tipCollect.Param9 = string.Concat(getAttribute(xmlNode2, "Key3108", " "), " ");

                            // These fall back to "1000", which parses to 1000 when getAttribute
                            // returns the fallback. The Min values above fall back to empty text
                            // and so to 0.
                            float.TryParse(getAttribute(xmlNode2, "MaxP", "1000"), out value);
                            tipCollect.MaxP = value;
                            float.TryParse(getAttribute(xmlNode2, "MaxM", "1000"), out value);
                            tipCollect.MaxM = value;
                            float.TryParse(getAttribute(xmlNode2, "MaxNd", "1000"), out value);
                            tipCollect.MaxNd = value;

                            // The tip is added only after all its attributes are read, so an
                            // exception in this iteration drops this tip but keeps the earlier
                            // ones.
                            base.TipsCollect.Add(tipCollect);
                        }
                    }
                    finally
                    {
                        // This disposes the enumerator the same way a foreach would, and only if
                        // it implements IDisposable.
                        IDisposable disposable = enumerator as IDisposable;
                        if (disposable != null)
                        {
                            disposable.Dispose();
                        }
                    }
                }

                // Count is converted before the null check below, and empty Count text makes
                // Convert.ToInt32 throw, so no axis is loaded and ASP_TIP keeps whatever value it
                // had before.
                XmlNode xmlNode = this.fieldNode.SelectSingleNode("AxisGroup");
                // The Count value is stored as given. The loop below adds one axis per child
                // element whatever Count says.
                this.axisCount = Convert.ToInt32(getAttribute(xmlNode, "Count", string.Empty));

                if (xmlNode != null)
                {
                    System.Collections.IEnumerator enumerator2 = xmlNode.ChildNodes.GetEnumerator();
                    try
                    {
                        while (enumerator2.MoveNext())
                        {
                            XmlNode xmlNode3 = (XmlNode)enumerator2.Current;
                            if (xmlNode3.NodeType != XmlNodeType.Element)
                            {
                                continue;
                            }
                            tipAxis = new HXAxis();
                            // PowerDirection is always 0 for a newly loaded axis; no attribute
                            // sets it.
                            tipAxis.PowerDirection = 0;
                            tipAxis.AxisId = Convert.ToInt32(getAttribute(xmlNode3, "ID", string.Empty));
                            // Description and Name both read Xx, as Name and Caption do for tips.
                            tipAxis.Description = getAttribute(xmlNode3, "Xx", string.Empty);
                            // AxisId, AxisState.State, AxisType and Down.Mode use Convert.ToInt32
                            // and throw on empty or non-numeric text, unlike the float fields of
                            // the axis, which become 0.
                            tipAxis.AxisState.State = Convert.ToInt32(getAttribute(xmlNode3, "Key3296", string.Empty));
                            tipAxis.AxisType = Convert.ToInt32(getAttribute(xmlNode3, "Key3316", string.Empty));
                            tipAxis.Name = getAttribute(xmlNode3, "Xx", string.Empty);

                            float.TryParse(getAttribute(xmlNode3, "R", string.Empty), out value);
                            tipAxis.Limit.R = value;
                            float.TryParse(getAttribute(xmlNode3, "U", string.Empty), out value);
                            tipAxis.Limit.U = value;
                            float.TryParse(getAttribute(xmlNode3, "Left", string.Empty), out value);
                            tipAxis.Limit.L = value;

                            tipAxis.Down.Mode = Convert.ToInt32(getAttribute(xmlNode3, "Key3392", string.Empty));
                            float.TryParse(getAttribute(xmlNode3, "D", string.Empty), out value);
                            tipAxis.Down.Value = value;

                            float.TryParse(getAttribute(xmlNode3, "Z", string.Empty), out value);
                            tipAxis.MaxZ = value;
                            float.TryParse(getAttribute(xmlNode3, "ZC", string.Empty), out value);
                            tipAxis.MaxZZ = value;
                            float.TryParse(getAttribute(xmlNode3, "Zk", string.Empty), out value);
                            tipAxis.ZkWarning = value;
                            float.TryParse(getAttribute(xmlNode3, "Key3488", string.Empty), out value);
                            tipAxis.K035 = value;
                            // Steps per ul of the pump (GetUmPerUl), under the id ZMotionCard reads
                            // its PulseEquivalent with.
                            float.TryParse(getAttribute(xmlNode3, "Key3434", string.Empty), out value);
                            tipAxis.PulseEquivalent = value;
                            float.TryParse(getAttribute(xmlNode3, "Zd", string.Empty), out value);
                            tipAxis.Zd = value;
                            float.TryParse(getAttribute(xmlNode3, "symbol", string.Empty), out value);
                            tipAxis.Limit.Symbol = value;

                            // Unlike a tip's Address, the axis address gets a trailing space; for
                            // example "X1" becomes "X1 ".
                            tipAxis.Address = string.Concat(getAttribute(xmlNode3, "Key3540", string.Empty), " ");

                            this.AxisCollect.Add(tipAxis);
                        }
                    }
                    finally
                    {
                        IDisposable disposable2 = enumerator2 as IDisposable;
                        if (disposable2 != null)
                        {
                            disposable2.Dispose();
                        }
                    }
                }
                // The aspirating tips move on the group's first axis (TypeAxis).
                HXAxis.ASP_TIP = this.AxisCollect.FirstOrDefault();
            }
            catch (Exception ex)
            {
                // Errors are only logged, so the caller gets no sign that loading stopped partway.
                // ASP_TIP is reassigned only when both loops finish without throwing.
                LogHelper.Error("run", ex);
            }
        }

        /// <summary>
        /// Returns config unchanged, so AddressConfig holds the raw attribute text, with "ST" as
        /// its fallback.
        /// </summary>
        private string SetAddressConfig(string config) => config;

        /// <summary>
        /// InitTips is the left operand of ||, so it always runs, even when force is true. The flag
        /// is true when InitTips returns 0 or force is true. Example: InitTips returns 2 with force
        /// false gives false; the same result with force true gives true.
        /// </summary>
        private void ForceInit(bool force) => isInitData = InitTips() == 0 || force;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override int Initial()
        {
            int result;
            try
            {
                // This clears the initialised flag before ForceInit, which homes every tip and
                // sets the flag again when that succeeds.
                isInitData = false;
                ForceInit(false);
                // The result is 0 whatever InitTips returned; only a thrown exception gives -1.
                // isInitData, not this return value, records whether InitTips succeeded.
                result = 0;
            }
            catch (Exception ex)
            {
                LogHelper.Error("run", ex);
                result = -1;
            }
            return result;
        }
    }
}
