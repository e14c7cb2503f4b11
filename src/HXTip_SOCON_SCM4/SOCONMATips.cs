/*
 * Builds the tip and axis lists from the XML already held in xmlNode_Info. The first Info element
 * supplies header counts and one HXTip per child element. The first Para element supplies one
 * HXAxis per child element. Each object is appended to the base TipsCollect or AxisCollect in
 * document order. Identifiers and counts are parsed strictly with Convert, while most numeric
 * settings use TryParse and fall back to 0. The whole load sits in one try block, so the first
 * exception is logged and ends loading, and whatever was already added is kept.
 */
using DriverLibrary;
using System;
using System.Xml;

namespace DriverManager.HXTip_SOCON_SCM4
{
    public partial class SOCONMATips : TipsBase
    {

        /// <summary>
        /// Every value comes from xmlNode_Info, so it must be loaded first. The collections are
        /// only added to here and never cleared, so a second call appends a second full set of tips
        /// and axes.
        /// </summary>
        private void InitTipsAxes(string fileName)
        {
            float ztransH, ztransportH, zsafetransH, scanlen, zScanLen;
            float maxZSpeed, maxacce, maxv;
            float ySeperateDistance, startYDistance, setYOffset, yOffset;
            float zoffSetMin, zoffSetMax, maxOffset, pressDownLenth;
            int zAxisID, plAxisID, tAxisID;
            float chgScrwA, chgScrwB, burstAddH, zHomeOffSet, theoSpeed;
            float velocity, acceler, desceler, stopDesceler, travelRes;
            float travelLength, axisHomeOffSet, softLimitMin, softLimitMax, homeVelocity;
            try
            {
                // XmlNodeList.Item returns null when there is no Info element; the null check
                // below then skips the whole tip loop.
                XmlNode configInfoNode = this.xmlNode_Info.SelectNodes("Info").Item(0);
                // TipsCount is parsed strictly, and Convert.ToInt32 throws FormatException on an
                // empty or non-numeric string.
                this.tipsCount = Convert.ToInt32(this.PickXmlNodeValue(configInfoNode, "TipsCount", string.Empty));
                // The array is one shorter than the tip count: TipsCount 8 gives 7 entries.
                // TipsCount 0 asks for length -1, which throws OverflowException and ends the load
                // in the catch before any tip is read.
                SeparationDistance = new float[tipsCount - 1];
                // These four header integers pass a numeric string as the third argument, unlike
                // TipsCount, but they are still parsed with Convert and throw on text that isn't
                // an integer.
                this.mTCUzhPomo = Convert.ToInt32(this.PickXmlNodeValue(configInfoNode, "ChgTipsXbr", "16"));
                this.reFreshTipInterval = Convert.ToInt32(this.PickXmlNodeValue(configInfoNode, "ChgTipsYbr", "16"));
                this.ab8oym35pM = Convert.ToInt32(this.PickXmlNodeValue(configInfoNode, "AxisCount", "5"));
                this.sleepTimes = Convert.ToInt32(this.PickXmlNodeValue(configInfoNode, "AsCfg", "5"));
                if (configInfoNode != null)
                {
                    XmlNodeList tipNodeList = configInfoNode.ChildNodes;
                    // Only element children become tips, so comments and whitespace nodes are
                    // skipped. The number of tips added is never compared with TipsCount here.
                    foreach (XmlNode oneHxTipNode in tipNodeList)
                    {
                        if (oneHxTipNode.NodeType != XmlNodeType.Element)
                        {
                            continue;
                        }
                        HXTip oneHxTip = new HXTip();

                        // These integer fields use Convert, so a missing or bad value here throws.
                        // That drops this tip and every node after it, including all axes. The
                        // tip's number is its channel: TipId, TipIndex and Multid are what the jobs read.
                        oneHxTip.TipId = oneHxTip.TipIndex = oneHxTip.Multid = oneHxTip.OrderingHXtip = Convert.ToInt32(this.PickXmlNodeValue(oneHxTipNode, "OrderingHXtip", string.Empty));
                        // Name is copied into both Name and Description (see also the Description
                        // line below).
                        oneHxTip.Name = this.PickXmlNodeValue(oneHxTipNode, "Name", string.Empty);
                        oneHxTip.CardID = Convert.ToInt32(this.PickXmlNodeValue(oneHxTipNode, "TipsCardID", string.Empty));
                        oneHxTip.NodeID = Convert.ToInt32(this.PickXmlNodeValue(oneHxTipNode, "TipsNodeID", string.Empty));
                        oneHxTip.Description = this.PickXmlNodeValue(oneHxTipNode, "Name", string.Empty);

                        ztransH = 0;
                        // float.TryParse without a culture uses the current culture, so a value
                        // written with the other decimal separator fails and silently yields 0
                        // instead of throwing.
                        float.TryParse(this.PickXmlNodeValue(oneHxTipNode, "ZTransferHeight", string.Empty), out ztransH);
                        oneHxTip.ZPara.ZTransferHeight = ztransH;
                        ztransportH = 0;
                        float.TryParse(this.PickXmlNodeValue(oneHxTipNode, "ZTransportHeight", string.Empty), out ztransportH);
                        oneHxTip.ZPara.ZTransportHeight = ztransportH;
                        zsafetransH = 0;
                        float.TryParse(this.PickXmlNodeValue(oneHxTipNode, "ZSafeTransferHeight", string.Empty), out zsafetransH);
                        oneHxTip.ZPara.ZSafeTransferHeight = zsafetransH;
                        scanlen = 0;
                        float.TryParse(this.PickXmlNodeValue(oneHxTipNode, "ScanLength", string.Empty), out scanlen);
                        oneHxTip.ZPara.ScanLength = scanlen;

                        maxZSpeed = 0;
                        float.TryParse(this.PickXmlNodeValue(oneHxTipNode, "MaxZSpeed", string.Empty), out maxZSpeed);
                        // The MaxZSpeed setting lands in SpeedPara.MaxSpeed, not in a field named
                        // after Z.
                        oneHxTip.SpeedPara.MaxSpeed = maxZSpeed;
                        maxacce = 0;
                        float.TryParse(this.PickXmlNodeValue(oneHxTipNode, "MaxAcceleration", string.Empty), out maxacce);
                        oneHxTip.SpeedPara.MaxAcceleration = maxacce;
                        maxv = 0;
                        float.TryParse(this.PickXmlNodeValue(oneHxTipNode, "MaxVelocity", string.Empty), out maxv);
                        oneHxTip.SpeedPara.MaxVelocity = maxv;

                        zScanLen = 0;
                        float.TryParse(this.PickXmlNodeValue(oneHxTipNode, "ZScanLength", string.Empty), out zScanLen);
                        oneHxTip.ZPara.ZScanLength = zScanLen;

                        ///根据配置文件设定Y向距离值以及吸头Y偏移值
                        ySeperateDistance = 0;
                        float.TryParse(this.PickXmlNodeValue(oneHxTipNode, "TipsYDistance", string.Empty), out ySeperateDistance);
                        oneHxTip.TransferYseparationDistance = ySeperateDistance;
                        // This class-level copy, like the ones for the start distance, set offset,
                        // Y offset and ZoffSetMin below, is overwritten on every loop pass. After
                        // the loop it holds the last tip element's value.
                        this.r6QoIoPIZp = ySeperateDistance;

                        startYDistance = 0;
                        float.TryParse(this.PickXmlNodeValue(oneHxTipNode, "TipsStartYDistance", string.Empty), out startYDistance);
                        oneHxTip.StartYDistance = startYDistance;
                        this.jB8o2Quu1F = startYDistance;

                        setYOffset = 0;
                        float.TryParse(this.PickXmlNodeValue(oneHxTipNode, "YSetOffset", string.Empty), out setYOffset);
                        oneHxTip.YSetOffset = setYOffset;
                        this.cANoQGHadl = setYOffset;

                        yOffset = 0;
                        float.TryParse(this.PickXmlNodeValue(oneHxTipNode, "TipsYOffset", string.Empty), out yOffset);
                        oneHxTip.YOffset = yOffset;
                        this.U08ovFNEjA = yOffset;

                        zoffSetMin = 0;
                        float.TryParse(this.PickXmlNodeValue(oneHxTipNode, "ZoffSetMin", string.Empty), out zoffSetMin);
                        oneHxTip.ZoffSetMin = zoffSetMin;
                        this.qugoqTOAJn = zoffSetMin;

                        zoffSetMax = 0;
                        float.TryParse(this.PickXmlNodeValue(oneHxTipNode, "ZoffSetMax", string.Empty), out zoffSetMax);
                        // ZoffSetMax, MaxOffset and PressDownLenth are kept only on the tip and
                        // get no class-level copy.
                        oneHxTip.ZoffSetMax = zoffSetMax;

                        maxOffset = 0;
                        float.TryParse(this.PickXmlNodeValue(oneHxTipNode, "MaxOffset", string.Empty), out maxOffset);
                        oneHxTip.MaxOffset = maxOffset;

                        pressDownLenth = 0;
                        float.TryParse(this.PickXmlNodeValue(oneHxTipNode, "PressDownLenth", string.Empty), out pressDownLenth);
                        oneHxTip.PressDownLenth = pressDownLenth;

                        zAxisID = 0;
                        // Axis IDs on the tip are parsed leniently. A missing or bad ZAxisID,
                        // PLAxisID or TAxisID becomes 0 without an error, unlike the
                        // Convert-parsed IDs above.
                        int.TryParse(this.PickXmlNodeValue(oneHxTipNode, "ZAxisID", string.Empty), out zAxisID);
                        oneHxTip.ZAxisID = zAxisID;

                        plAxisID = 0;
                        int.TryParse(this.PickXmlNodeValue(oneHxTipNode, "PLAxisID", string.Empty), out plAxisID);
                        oneHxTip.PLAxisID = plAxisID;

                        chgScrwA = 0;
                        float.TryParse(this.PickXmlNodeValue(oneHxTipNode, "ChgScrewPraA", string.Empty), out chgScrwA);
                        oneHxTip.ChgScrewPraA = chgScrwA;

                        chgScrwB = 0;
                        float.TryParse(this.PickXmlNodeValue(oneHxTipNode, "ChgScrewPraB", string.Empty), out chgScrwB);
                        oneHxTip.ChgScrewPraB = chgScrwB;

                        // Flags are true only when the text is exactly "1"; values such as "true",
                        // "01" or " 1" read as false.
                        oneHxTip.ExternControlEnable = this.PickXmlNodeValue(oneHxTipNode, "ExternControlEnable", string.Empty).Equals("1");
                        // The single LiquidDetectEnable setting fills two properties, so both
                        // always hold the same value after loading.
                        oneHxTip.LiqDetEnable = oneHxTip.LiquidDetectEnable = this.PickXmlNodeValue(oneHxTipNode, "LiquidDetectEnable", string.Empty).Equals("1");
                        oneHxTip.PressureDetectEnable = this.PickXmlNodeValue(oneHxTipNode, "PressureDetectEnable", string.Empty).Equals("1");

                        tAxisID = 0;
                        int.TryParse(this.PickXmlNodeValue(oneHxTipNode, "TAxisID", string.Empty), out tAxisID);
                        oneHxTip.TAxisID = tAxisID;

                        // These two flags pass "1" as the third PickXmlNodeValue argument, where
                        // the other flags pass an empty string.
                        oneHxTip.BubbleDetectEnable = this.PickXmlNodeValue(oneHxTipNode, "BubbleDetectEnable", "1").Equals("1");
                        oneHxTip.ClotDetectEnable = this.PickXmlNodeValue(oneHxTipNode, "ClotDetectEnable", "1").Equals("1");

                        burstAddH = 0;
                        float.TryParse(this.PickXmlNodeValue(oneHxTipNode, "BurstAddHeigth", "0"), out burstAddH);
                        oneHxTip.BurstAddHeigth = burstAddH;

                        zHomeOffSet = 0;
                        float.TryParse(this.PickXmlNodeValue(oneHxTipNode, "ZHomeOffSet", "0"), out zHomeOffSet);
                        // The tip's ZHomeOffSet is stored as HomeOffSet. Axes read their own
                        // HomeOffSet separately in the Para section.
                        oneHxTip.HomeOffSet = zHomeOffSet;

                        theoSpeed = 0;
                        float.TryParse(this.PickXmlNodeValue(oneHxTipNode, "TheoreticalTravelSpeed", "0"), out theoSpeed);
                        oneHxTip.TheoreticalTravelSpeed = theoSpeed;

                        // The tip is appended only after every field above has been read. If an
                        // exception is thrown partway through an element, that tip is not added.
                        base.TipsCollect.Add(oneHxTip);
                    }
                }

                // The Para section is looked up the same way; if it is absent, Item(0) is null and
                // no axes are read.
                configInfoNode = this.xmlNode_Info.SelectNodes("Para").Item(0);
                // ParaCount is parsed strictly into checkConnectSleepTimes. If it throws, every
                // tip loaded so far stays in TipsCollect but no axis is added.
                this.checkConnectSleepTimes = Convert.ToInt32(this.PickXmlNodeValue(configInfoNode, "ParaCount", string.Empty));
                if (configInfoNode != null)
                {
                    XmlNodeList paraNodeList = configInfoNode.ChildNodes;
                    foreach (XmlNode paraNode in paraNodeList)
                    {
                        if (paraNode.NodeType != XmlNodeType.Element)
                        {
                            continue;
                        }
                        HXAxis oneAxis = new HXAxis();
                        // Axes get ExternControlEnable 0 in every case; unlike tips, no
                        // configuration value is read for it.
                        oneAxis.ExternControlEnable = 0;
                        // AxisID, TipsID and Direction use Convert, so any of them being
                        // non-numeric ends the load at this axis.
                        oneAxis.AxisId = Convert.ToInt32(this.PickXmlNodeValue(paraNode, "AxisID", string.Empty));
                        oneAxis.Name = this.PickXmlNodeValue(paraNode, "Name", string.Empty);
                        oneAxis.TipID = Convert.ToInt32(this.PickXmlNodeValue(paraNode, "TipsID", string.Empty));
                        oneAxis.Direction = Convert.ToInt32(this.PickXmlNodeValue(paraNode, "Direction", string.Empty));
                        // Direction is clamped to 0 or 1: a configured 2 becomes 1, a configured
                        // -3 becomes 0, and 0 or 1 are kept.
                        if (oneAxis.Direction > 1)
                        {
                            oneAxis.Direction = 1;
                        }
                        else if (oneAxis.Direction < 0)
                        {
                            oneAxis.Direction = 0;
                        }
                        oneAxis.Description = this.PickXmlNodeValue(paraNode, "Name", string.Empty);

                        velocity = 0;
                        float.TryParse(this.PickXmlNodeValue(paraNode, "Velocity", string.Empty), out velocity);
                        oneAxis.MotionPara.Velocity = velocity;
                        acceler = 0;
                        float.TryParse(this.PickXmlNodeValue(paraNode, "Acceleration", string.Empty), out acceler);
                        oneAxis.MotionPara.Acceleration = acceler;
                        desceler = 0;
                        float.TryParse(this.PickXmlNodeValue(paraNode, "Descelaration", string.Empty), out desceler);
                        oneAxis.MotionPara.Descelaration = desceler;

                        // PulsePerRound is parsed strictly, unlike the lenient float fields around
                        // it, so a bad value here aborts the remaining axes.
                        oneAxis.ScrewPara.PulsePerRound = Convert.ToInt32(this.PickXmlNodeValue(paraNode, "PulsePerRound", string.Empty));
                        travelRes = 0;
                        float.TryParse(this.PickXmlNodeValue(paraNode, "TravelResolution", string.Empty), out travelRes);
                        oneAxis.ScrewPara.TravelResolution = travelRes;

                        travelLength = 0;
                        float.TryParse(this.PickXmlNodeValue(paraNode, "TravelLength", string.Empty), out travelLength);
                        oneAxis.TravelLength = travelLength;
                        axisHomeOffSet = 0;
                        float.TryParse(this.PickXmlNodeValue(paraNode, "HomeOffSet", string.Empty), out axisHomeOffSet);
                        oneAxis.HomeOffset = axisHomeOffSet;
                        softLimitMin = 0;
                        float.TryParse(this.PickXmlNodeValue(paraNode, "SoftLimitMin", string.Empty), out softLimitMin);
                        oneAxis.SoftLimitMin = softLimitMin;
                        softLimitMax = 0;
                        float.TryParse(this.PickXmlNodeValue(paraNode, "SoftLimitMax", string.Empty), out softLimitMax);
                        oneAxis.SoftLimitMax = softLimitMax;
                        homeVelocity = 0;
                        float.TryParse(this.PickXmlNodeValue(paraNode, "HomeVelocity", string.Empty), out homeVelocity);
                        oneAxis.HomeVelocity = homeVelocity;

                        stopDesceler = 0;
                        float.TryParse(this.PickXmlNodeValue(paraNode, "StopDescelaration", string.Empty), out stopDesceler);
                        oneAxis.MotionPara.StopDescelaration = stopDesceler;

                        // Enable follows the same exact-"1" rule as the tip flags.
                        oneAxis.Enable = this.PickXmlNodeValue(paraNode, "Enable", string.Empty).Equals("1");

                        // Axes are appended in document order with no check for a duplicate
                        // AxisId.
                        base.AxisCollect.Add(oneAxis);
                    }
                }
            }
            catch (Exception e)
            {
                // The exception is logged and not rethrown, so the caller is not told that loading
                // stopped. The collections and header fields keep whatever was set before the
                // failure.
                LogHelper.Error("HXTipInitTipsAxes_SCM4读配置文件出错", e);
            }
        }
    }
}
