/*
 * Reads the tip configuration in _config and fills the base class collections: each element child
 * of AxisTips becomes an HXTip in TipsCollect, and each element child of AxisEStopTips becomes an
 * HXAxis in AxisCollect. Integer attributes go through Convert.ToInt32, so they must hold integer
 * text, while float attributes go through float.TryParse and fall back to 0. As each tip is read,
 * some of its acceleration, deceleration and stop values are also copied into class fields, so
 * those fields end up holding the last tip's values. Any exception is logged and ends the load,
 * keeping whatever was added before it.
 */
using System;
using DriverLibrary;
using System.Xml;
using System.Runtime.CompilerServices;

namespace DriverManager.HXTip_SOCON_ST1000
{
    public partial class SOCONTips : TipsBase
    {
        /// <summary> 通过配置文件创建提示项列表、初始化轴（名字、角色代码、原点RuleId）和轴急停提示列表
        /// </summary>
        /// <param name="content">配置文件</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CreateTipsFromCfg(string content)
        {
            HXTip tip = null;
            // These locals are shared by every pass of both loops; reuse is harmless because
            // float.TryParse always writes its out value, 0 on failure, before the value is read.
            float tipsProAccel = 0f, tipsProDecel = 0f, tipsProStartSVal = 0f, tipsProAccelValue = 0f, tipsProAccelTime = 0f, tipsProStopSVal = 0f, tipsProDecelValue = 0f, tipsProDecelTime = 0f, tipsProFedRateOrig = 0f, tipsProFedRateUpperLimit = 0f, tipsProFedRateLowerLimit = 0f, tipsProFedRateMinutiae = 0f, tipsProFedRateSVal = 0f, tipsProMachanicalGain = 0f, tipsProStopLower = 0f, tipsProIndex = 0f;
            float tipsProStopFlagError = 0f, tipsProHuGeSVal = 0f, tipsProStartVelocity = 0f, tipsProMaxVelocity = 0f, tipsProStopVelocity = 0f;
            int tipsProHuGeSReg = 0, tipsProHuGeSRegBit = 0;
            float axisProJSFirst = 0f, axisProJSSecond = 0f, axisProAccelTime = 0f, axisProExtruPTMVal = 0f, axisProExtruBaseSpeed = 0f, axisProMotorCurrentLimit = 0f, axisProMotorSpeedLimit = 0f, axisProUserDefinedValue = 0f, axisProUserDefinedTime = 0f, axisProDecelTime = 0f;
            try
            {
                #region 位号偏移值
                XmlNode axisTipsNode = XMLAnalyze.GetXmlElement(_config, "AxisTips");
                // If the offset text is not an integer, Convert.ToInt32 throws FormatException,
                // and the catch below ends the load before any tip or axis is read.
                Lmrqdh5sAS = Convert.ToInt32(GetAttributeValue(axisTipsNode, "offset", string.Empty));

                if (axisTipsNode != null)
                { 
                    foreach (XmlNode tipsNode in axisTipsNode.ChildNodes)
                    {
                        // Comments, whitespace and text nodes are skipped, so only element
                        // children become tips.
                        if (tipsNode.NodeType != XmlNodeType.Element)
                        {
                            continue;
                        }
                        // A new HXTip is made for each element child, so values never carry over
                        // between entries.
                        tip = new HXTip();

                        // Id, AxisId and RoleCode must be integer text; a bad value throws, and
                        // the catch drops this tip, every later tip and the whole AxisEStopTips
                        // section.
                        tip.Id = Convert.ToInt32(GetAttributeValue(tipsNode, "Id", string.Empty));
                        tip.Name = GetAttributeValue(tipsNode, "Name", string.Empty);
                        tip.AxisId = Convert.ToInt32(GetAttributeValue(tipsNode, "AxisId", string.Empty));
                        tip.RoleCode = Convert.ToInt32(GetAttributeValue(tipsNode, "RoleCode", string.Empty));
                        // Caption copies the Name attribute, so both hold the same text.
                        tip.Caption = GetAttributeValue(tipsNode, "Name", string.Empty);

                        //基本性能上下限
                        float.TryParse(GetAttributeValue(tipsNode, "FedRateOrig", string.Empty), out tipsProFedRateOrig);
                        // A missing or non-numeric attribute leaves 0 here; with a culture whose
                        // decimal separator is '.', "12.5" gives 12.5f and "abc" gives 0.
                        tip.FedRate.Orig = tipsProFedRateOrig;

                        float.TryParse(GetAttributeValue(tipsNode, "FedRateUpperLimit", string.Empty), out tipsProFedRateUpperLimit);
                        tip.FedRate.UpperLimit = tipsProFedRateUpperLimit;

                        float.TryParse(GetAttributeValue(tipsNode, "FedRateLowerLimit", string.Empty), out tipsProFedRateLowerLimit);
                        tip.FedRate.LowerLimit = tipsProFedRateLowerLimit;

                        float.TryParse(GetAttributeValue(tipsNode, "FedRateMinutiae", string.Empty), out tipsProFedRateMinutiae);
                        tip.FedRate.Minutiae = tipsProFedRateMinutiae;

                        float.TryParse(GetAttributeValue(tipsNode, "StartSVal", string.Empty), out tipsProStartSVal);
                        tip.StartS.Value = tipsProStartSVal;

                        // tipsProAccel and tipsProDecel carry the StartS upper and lower limits
                        // here, not acceleration values.
                        float.TryParse(GetAttributeValue(tipsNode, "StartSValUpperLimit", string.Empty), out tipsProAccel);
                        tip.StartS.UpperLimit = tipsProAccel;

                        float.TryParse(GetAttributeValue(tipsNode, "StartSValLowerLimit", string.Empty), out tipsProDecel);
                        tip.StartS.LowerLimit = tipsProDecel;

                        float.TryParse(GetAttributeValue(tipsNode, "FedRateSVal", string.Empty), out tipsProFedRateSVal);
                        tip.FedRate.SVal = tipsProFedRateSVal;

                        float.TryParse(GetAttributeValue(tipsNode, "AccelValue", string.Empty), out tipsProAccelValue);
                        tip.AccelValue = tipsProAccelValue;
                        // mldq2e4kPA is overwritten on every pass, so after the loop it holds the
                        // last tip's AccelValue; three tips with 1, 2 and 3 leave 3. XKlqQBUFi8,
                        // GpQqv4gTy1, tbwqqlyrpt and F2MqWOZR8d below follow the same rule.
                        mldq2e4kPA = tipsProAccelValue;

                        float.TryParse(GetAttributeValue(tipsNode, "AccelTime", string.Empty), out tipsProAccelTime);
                        tip.AccelTime = tipsProAccelTime;
                        XKlqQBUFi8 = tipsProAccelTime;

                        float.TryParse(GetAttributeValue(tipsNode, "DecelValue", string.Empty), out tipsProDecelValue);
                        tip.DecelValue = tipsProDecelValue;
                        GpQqv4gTy1 = tipsProDecelValue;

                        float.TryParse(GetAttributeValue(tipsNode, "DecelTime", string.Empty), out tipsProDecelTime);
                        tip.DecelTime = tipsProDecelTime;
                        tbwqqlyrpt = tipsProDecelTime;

                        float.TryParse(GetAttributeValue(tipsNode, "StopFlagError", string.Empty), out tipsProStopFlagError);
                        tip.StopFlagError = tipsProStopFlagError;
                        F2MqWOZR8d = tipsProStopFlagError;

                        float.TryParse(GetAttributeValue(tipsNode, "MachanicalGain", string.Empty), out tipsProMachanicalGain);
                        tip.MachanicalGain = tipsProMachanicalGain;

                        float.TryParse(GetAttributeValue(tipsNode, "StopSVal", string.Empty), out tipsProStopSVal);
                        tip.StopSVal = tipsProStopSVal;

                        float.TryParse(GetAttributeValue(tipsNode, "StopLower", string.Empty), out tipsProStopLower);
                        tip.StopLower = tipsProStopLower;
                        
                        // 核轨报警专属
                        int.TryParse(GetAttributeValue(tipsNode, "HuGeS_Reg", string.Empty), out tipsProHuGeSReg);
                        // The register and bit use int.TryParse, so a missing or non-integer value
                        // becomes 0 instead of throwing as Id does.
                        tip.HuGeS_Reg = tipsProHuGeSReg;

                        int.TryParse(GetAttributeValue(tipsNode, "HuGeS_Reg_Bit", string.Empty), out tipsProHuGeSRegBit);
                        tip.HuGeS_Reg_Bit = tipsProHuGeSRegBit;

                        float.TryParse(GetAttributeValue(tipsNode, "HuGeS_Val", string.Empty), out tipsProHuGeSVal);
                        tip.HuGeS_Val = tipsProHuGeSVal;

                        float.TryParse(GetAttributeValue(tipsNode, "index", string.Empty), out tipsProIndex);
                        tip.index = tipsProIndex;

                        // Each flag is true only when the text is exactly "0"; "1", "true" or an
                        // empty value all give false.
                        tip.Act_X = GetAttributeValue(tipsNode, "Act_X", string.Empty).Equals("0");
                        tip.Nocycle = GetAttributeValue(tipsNode, "Nocycle", string.Empty).Equals("0");
                        tip.NoStop = GetAttributeValue(tipsNode, "NoStop", string.Empty).Equals("0");
                        // Enable and Visible pass "0" as the fallback argument, unlike the three
                        // flags above, which pass an empty string.
                        tip.Enable = GetAttributeValue(tipsNode, "Enable", "0").Equals("0");
                        tip.Visible = GetAttributeValue(tipsNode, "Visible", "0").Equals("0");

                        // The velocity fields also pass "0" as the fallback; float.TryParse still
                        // yields 0 for any text it cannot parse.
                        float.TryParse(GetAttributeValue(tipsNode, "StartVelocity", "0"), out tipsProStartVelocity);
                        tip.StartVelocity = tipsProStartVelocity;

                        float.TryParse(GetAttributeValue(tipsNode, "MaxVelocity", "0"), out tipsProMaxVelocity);
                        tip.MaxVelocity = tipsProMaxVelocity;

                        float.TryParse(GetAttributeValue(tipsNode, "StopVelocity", "0"), out tipsProStopVelocity);
                        tip.StopVelocity = tipsProStopVelocity;

                        // Tips are appended in document order once all fields are set, and no
                        // check is made for a repeated Id.
                        base.TipsCollect.Add(tip);
                    }
                }

                #endregion

                #region 轴紧急停止提示

                // The same node variable is reused for the second section.
                axisTipsNode = XMLAnalyze.GetXmlElement(_config, "AxisEStopTips");

                // checkNum is converted like offset, so non-integer text throws and skips every
                // axis.
                kSfqI53lgr = Convert.ToInt32(GetAttributeValue(axisTipsNode, "checkNum", string.Empty));

                if (axisTipsNode != null)
                {
                    foreach (XmlNode tipsNode in axisTipsNode.ChildNodes)
                    {
                        if (tipsNode.NodeType != XmlNodeType.Element)
                        {
                            continue;
                        }
                        // A fresh HXAxis is made for each element, and its State is set to 0
                        // before any attribute is read.
                        HXAxis hxAxis = new HXAxis();

                        hxAxis.State = 0;

                        // Id, RoleCode and RuleId must be integer text; a bad value throws, and
                        // the catch drops this axis and all later ones, while axes already added
                        // remain.
                        hxAxis.Id = Convert.ToInt32(GetAttributeValue(tipsNode, "Id", string.Empty));
                        hxAxis.Name = GetAttributeValue(tipsNode, "Name", string.Empty);
                        hxAxis.RoleCode = Convert.ToInt32(GetAttributeValue(tipsNode, "RoleCode", string.Empty));
                        hxAxis.RuleId = Convert.ToInt32(GetAttributeValue(tipsNode, "RuleId", string.Empty));
                        hxAxis.Caption = GetAttributeValue(tipsNode, "Name", string.Empty);

                        // Axis float values use their own locals and fall back to 0 in the same
                        // way as the tip values.
                        float.TryParse(GetAttributeValue(tipsNode, "JSFirst", string.Empty), out axisProJSFirst);
                        hxAxis.Motion.JSFirst = axisProJSFirst;

                        float.TryParse(GetAttributeValue(tipsNode, "JSSecond", string.Empty), out axisProJSSecond);
                        hxAxis.Motion.JSSecond = axisProJSSecond;

                        float.TryParse(GetAttributeValue(tipsNode, "AccelTime", string.Empty), out axisProAccelTime);
                        hxAxis.Motion.AccelTime = axisProAccelTime;

                        // ExtruRef goes through Convert.ToInt32, so it must be integer text,
                        // unlike the other Extru value, which falls back to 0.
                        hxAxis.Extru.Ref = Convert.ToInt32(GetAttributeValue(tipsNode, "ExtruRef", string.Empty));

                        float.TryParse(GetAttributeValue(tipsNode, "ExtruPTMVal", string.Empty), out axisProExtruPTMVal);
                        hxAxis.Extru.PTMVal = axisProExtruPTMVal;

                        float.TryParse(GetAttributeValue(tipsNode, "ExtruBaseSpeed", string.Empty), out axisProExtruBaseSpeed);
                        hxAxis.ExtruBaseSpeed = axisProExtruBaseSpeed;

                        float.TryParse(GetAttributeValue(tipsNode, "MotorCurrentLimit", string.Empty), out axisProMotorCurrentLimit);
                        hxAxis.MotorCurrentLimit = axisProMotorCurrentLimit;

                        float.TryParse(GetAttributeValue(tipsNode, "MotorSpeedLimit", string.Empty), out axisProMotorSpeedLimit);
                        hxAxis.MotorSpeedLimit = axisProMotorSpeedLimit;

                        float.TryParse(GetAttributeValue(tipsNode, "UserDefinedValue", string.Empty), out axisProUserDefinedValue);
                        hxAxis.UserDefinedValue = axisProUserDefinedValue;

                        float.TryParse(GetAttributeValue(tipsNode, "UserDefinedTime", string.Empty), out axisProUserDefinedTime);
                        hxAxis.UserDefinedTime = axisProUserDefinedTime;

                        float.TryParse(GetAttributeValue(tipsNode, "DecelTime", string.Empty), out axisProDecelTime);
                        hxAxis.Motion.DecelTime = axisProDecelTime;

                        // Reverse is true only when the text is exactly "0".
                        hxAxis.Reverse = GetAttributeValue(tipsNode, "Reverse", string.Empty).Equals("0");

                        // Axes are appended in document order, and no check is made for a repeated
                        // Id.
                        base.AxisCollect.Add(hxAxis);
                    }
                }

                #endregion
            }
            catch (Exception exp)
            {
                // The exception is logged and not rethrown, so the caller gets a normal return
                // with whatever tips and axes were added before the failure.
                Trace.LogError("HXTips", exp);
            }
        }
    }
}
