/*
 * Loads tip and axis settings from the XML held in _xn into the base class's TipsCollect and
 * AxisCollect. ReadTips first reads counts and a template file name from BaseParameters. It then
 * builds one HXTip from each element child of BaseParameters, then one HXAxis from each element
 * child of AxisTips. _xn must already hold the settings root before ReadTips runs. Any exception
 * stops the read and is only logged, so entries added before it stay in the collections.
 */
using System;
using System.Xml;
using DriverLibrary;

namespace DriverManager.HXTip_Belbetor
{
    public partial class BelbetorTips : TipsBase
    {
        /// <summary>
        /// Holds the template file name taken from 配置模板文件 during ReadTips.
        /// </summary>
        private string _boardTemplateFile;

        /// <summary>
        /// Only stores the name; no file is opened or read here.
        /// </summary>
        private void OpenBoardTemplateFile(string fileName) => _boardTemplateFile = fileName;

        /// <summary>
        /// Integer fields read with Convert.ToInt32 throw on empty or non-numeric text and end the
        /// whole read. Fields read with TryParse fall back to zero instead.
        /// </summary>
        private void ReadTips(string path)
        {
            try
            {
                // The values below are read before gs is null-checked; the null check guards only
                // the tip loop.
                XmlNode gs = _xn.SelectSingleNode("BaseParameters");
                // The default here is an empty string, and Convert.ToInt32("") throws
                // FormatException, which jumps straight to the catch block and skips every tip and
                // axis.
                _mainCommNumber = Convert.ToInt32(XMLHelper.GetValue(gs, "主通讯", string.Empty));
                // Falls back to Kc.AppServer.CurProductName when no 配置模板文件 value is given.
                OpenBoardTemplateFile(XMLHelper.GetValue(gs, "配置模板文件", Kc.AppServer.CurProductName));
                // These counts default to "0", so an absent entry gives 0 rather than throwing.
                e9w56amhPh = Convert.ToInt32(XMLHelper.GetValue(gs, "支持点胶火poit数量", "0"));
                _heightMeasureCount = Convert.ToInt32(XMLHelper.GetValue(gs, "测高数量", "0"));
                _pointCount = Convert.ToInt32(XMLHelper.GetValue(gs, "Point总体数量", "0"));
                _glueValveOutletCount = Convert.ToInt32(XMLHelper.GetValue(gs, "胶阀总出口数量", "0"));

                if (gs != null)
                {
                    // Every element child of BaseParameters is read as a tip, so non-tip elements
                    // there are also parsed as tips.
                    foreach (XmlNode xNode in gs.ChildNodes)
                    {
                        if (xNode.NodeType != XmlNodeType.Element)
                        {
                            continue;
                        }
                        HXTip HXT = new HXTip();
                        // An empty or non-numeric 点胶针嘴号 throws here, so the read stops and this
                        // tip and all later ones are skipped.
                        HXT.TipId = Convert.ToInt32(XMLHelper.GetValue(xNode, "点胶针嘴号", string.Empty));
                        // Each nozzle moves alone, so it is locked to its own id.
                        HXT.LockedAxisId = HXT.TipId;
                        HXT.Name = XMLHelper.GetValue(xNode, "名称", string.Empty);
                        // The Z axis the nozzle moves on (an axis 名称 of AxisTips below).
                        HXT.AxisName = XMLHelper.GetValue(xNode, "AxisName", string.Empty);
                        // Uses the same throwing conversion, so 复制次数 must be present and numeric
                        // for every tip.
                        HXT.SetMSubTime(Convert.ToInt32(XMLHelper.GetValue(xNode, "复制次数", string.Empty)));
                        HXT.Caption = XMLHelper.GetValue(xNode, "名称", string.Empty);
                        // chl is reused for every float field. On failure TryParse sets it to 0,
                        // so "abc" yields 0 rather than the previous field's value.
                        float chl = 0;

                        // Parsing follows the current culture's number format.
                        float.TryParse(XMLHelper.GetValue(xNode, "1支升切割距离", string.Empty), out chl);
                        HXT.LiftParam.SetQiGe(chl);
                        float.TryParse(XMLHelper.GetValue(xNode, "2支升点胶最高不碰治具", string.Empty), out chl);
                        HXT.LiftParam.SetBHuYH(chl);
                        float.TryParse(XMLHelper.GetValue(xNode, "3支升最高不碰点胶", string.Empty), out chl);
                        HXT.LiftParam.SetDXuGaoSD(chl);
                        float.TryParse(XMLHelper.GetValue(xNode, "4支升点胶不碰点胶", string.Empty), out chl);
                        HXT.LiftParam.SetGlueGaoDu(chl);
                        float.TryParse(XMLHelper.GetValue(xNode, "升点胶最高不碰治具", string.Empty), out chl);
                        // The safe height goes to CutParam, while the similar-looking 2支升 entry
                        // above goes to LiftParam.
                        HXT.CutParam.SetSafeHeight(chl);
                        float.TryParse(XMLHelper.GetValue(xNode, "切割距离1", string.Empty), out chl);
                        HXT.CutParam.SetCutLine(chl);
                        float.TryParse(XMLHelper.GetValue(xNode, "升下针嘴保护高度1", string.Empty), out chl);
                        HXT.CutParam.SetRuleHeight2(chl);
                        float.TryParse(XMLHelper.GetValue(xNode, "升降测高卡尺板厚", string.Empty), out chl);
                        HXT.LiftParam.SetCaliperThickness(chl);
                        float.TryParse(XMLHelper.GetValue(xNode, "MountOffsetX", string.Empty), out chl);
                        HXT.ChannelPosOffsetX = chl;
                        // Each tip also writes its offsets and glue size into these instance
                        // fields. After the loop they hold the values of the last element only.
                        PXQ51HXLEv = chl;
                        float.TryParse(XMLHelper.GetValue(xNode, "MountOffsetY", string.Empty), out chl);
                        HXT.ChannelPosOffsetY = chl;
                        O1g5mT2KIO = chl;
                        float.TryParse(XMLHelper.GetValue(xNode, "GlueOffsetX", string.Empty), out chl);
                        HXT.SetGlueOffsetX(chl);
                        WXv5axRC6T = chl;
                        float.TryParse(XMLHelper.GetValue(xNode, "GlueOffsetY", string.Empty), out chl);
                        HXT.SetGlueOffsetY(chl);
                        gA55euyb65 = chl;
                        float.TryParse(XMLHelper.GetValue(xNode, "GlueSize", string.Empty), out chl);
                        HXT.SetGlueSize(chl);
                        PSf5jCWjIe = chl;
                        float.TryParse(XMLHelper.GetValue(xNode, "不吐阈值", string.Empty), out chl);
                        HXT.SetgluePrecision0(chl);
                        float.TryParse(XMLHelper.GetValue(xNode, "妙刀等待", string.Empty), out chl);
                        HXT.SetMiaoDaoWait(chl);
                        float.TryParse(XMLHelper.GetValue(xNode, "吐胶延时", string.Empty), out chl);
                        HXT.SettngLengFromGetGlue1(chl);
                        // num is reused like chl, and a failed int.TryParse also leaves it at 0.
                        int num = 0;
                        int.TryParse(XMLHelper.GetValue(xNode, "点胶阀", string.Empty), out num);
                        HXT.SetGlueAxis(num);
                        int.TryParse(XMLHelper.GetValue(xNode, "带吊", string.Empty), out num);
                        HXT.SetDianDiao(num);
                        float.TryParse(XMLHelper.GetValue(xNode, "上吐前回吸", string.Empty), out chl);
                        HXT.SetShangTuHuiXi(chl);
                        float.TryParse(XMLHelper.GetValue(xNode, "Param1", string.Empty), out chl);
                        HXT.SetParam1(chl);
                        // Param2 defaults to "0" and Param1 to an empty string, but both give 0
                        // when absent, because an empty string fails TryParse.
                        float.TryParse(XMLHelper.GetValue(xNode, "Param2", "0"), out chl);
                        HXT.SetParam2(chl);
                        // A flag is true only for the exact text "1"; "true", "yes" or " 1" all
                        // give false.
                        HXT.SetFasongWaiBu(XMLHelper.GetValue(xNode, "发送外部", string.Empty) == "1");
                        HXT.SetGlueSwitch(XMLHelper.GetValue(xNode, "无胶清洗OutGlue", string.Empty) == "1");
                        HXT.SetShowMsg(XMLHelper.GetValue(xNode, "消息", string.Empty) == "1");
                        int.TryParse(XMLHelper.GetValue(xNode, "FZHNZ", string.Empty), out num);
                        HXT.SetFzofDipensePointMover(num);
                        // Switch1 and Switch2 default to "1", so they are on when absent, unlike
                        // the flags above, which are off.
                        HXT.SetSwitch1(XMLHelper.GetValue(xNode, "Switch1", "1") == "1");
                        HXT.SetSwitch2(XMLHelper.GetValue(xNode, "Switch2", "1") == "1");
                        float.TryParse(XMLHelper.GetValue(xNode, "Param3", "0"), out chl);
                        HXT.SetParam3(chl);
                        float.TryParse(XMLHelper.GetValue(xNode, "Param4", "0"), out chl);
                        HXT.SetParam4(chl);
                        float.TryParse(XMLHelper.GetValue(xNode, "Param5", "0"), out chl);
                        HXT.SetParam5(chl);
                        // Tips are appended in document order. Nothing here clears TipsCollect
                        // first, so reading twice adds a second set.
                        base.TipsCollect.Add(HXT);
                    }
                }

                //轴设置 
                gs = _xn.SelectSingleNode("AxisTips");
                // 总轴数 is stored as given and is not checked against how many AxisTips children
                // follow. An empty value throws, as on the earlier integer reads.
                _axisCount = Convert.ToInt32(XMLHelper.GetValue(gs, "总轴数", string.Empty));
                // If AxisTips is absent, no axes are added, but the tips read above stay.
                if (gs != null)
                {
                    foreach (XmlNode xNode in gs.ChildNodes)
                    {
                        if (xNode.NodeType != XmlNodeType.Element)
                        {
                            continue;
                        }
                        HXAxis HXAxis = new HXAxis();
                        // Every axis starts with State 0, whatever the XML holds.
                        HXAxis.State = 0;
                        // AxisNo, CardNo, Direction and HomeMode all use Convert.ToInt32, so each
                        // must be numeric or the read stops partway through the axes.
                        HXAxis.AxisNo = Convert.ToInt32(XMLHelper.GetValue(xNode, "AxisNo", string.Empty));
                        HXAxis.Name = XMLHelper.GetValue(xNode, "名称", string.Empty);
                        HXAxis.CardId = Convert.ToInt32(XMLHelper.GetValue(xNode, "CardNo", string.Empty));
                        HXAxis.InvertStep = Convert.ToInt32(XMLHelper.GetValue(xNode, "Direction", string.Empty));
                        HXAxis.Caption = XMLHelper.GetValue(xNode, "名称", string.Empty);
                        // Threadvalue is reused like chl, and a failed parse sets it to 0. For
                        // example, a missing Ratio gives a PulseEquivalent of 0.
                        float Threadvalue = 0;
                        float.TryParse(XMLHelper.GetValue(xNode, "首点速度", string.Empty), out Threadvalue);
                        HXAxis.MotionParam.StartSpeed = Threadvalue;
                        float.TryParse(XMLHelper.GetValue(xNode, "最大速度", string.Empty), out Threadvalue);
                        HXAxis.MotionParam.Speed = Threadvalue;
                        float.TryParse(XMLHelper.GetValue(xNode, "机械最大速度", string.Empty), out Threadvalue);
                        HXAxis.MotorSpeedLimit = Threadvalue;
                        HXAxis.HomeParam.HomeMode = Convert.ToInt32(XMLHelper.GetValue(xNode, "HomeMode", string.Empty));
                        float.TryParse(XMLHelper.GetValue(xNode, "回机械原点紧走路程", string.Empty), out Threadvalue);
                        HXAxis.HomeParam.HomeCreepSpeed = Threadvalue;
                        float.TryParse(XMLHelper.GetValue(xNode, "回机械零QuickStep", string.Empty), out Threadvalue); 
                        HXAxis.HmRuleQuickStep = Threadvalue;
                        float.TryParse(XMLHelper.GetValue(xNode, "回机械零ReverseStep", string.Empty), out Threadvalue); 
                        HXAxis.HmRuleReverseStep = Threadvalue;
                        // 当前MM is loaded into CurPos, so the stored position becomes the axis
                        // position at load.
                        float.TryParse(XMLHelper.GetValue(xNode, "当前MM", string.Empty), out Threadvalue); 
                        HXAxis.CurPos = Threadvalue;
                        float.TryParse(XMLHelper.GetValue(xNode, "Ratio", string.Empty), out Threadvalue);
                        HXAxis.PulseEquivalent = Threadvalue;
                        float.TryParse(XMLHelper.GetValue(xNode, "MaxMM", string.Empty), out Threadvalue);
                        HXAxis.PositiveSoftLimit = Threadvalue;
                        float.TryParse(XMLHelper.GetValue(xNode, "减速度", string.Empty), out Threadvalue);
                        HXAxis.MotionParam.DecelTime = Threadvalue;
                        // Like the tip flags, this is true only when the text is exactly "1".
                        HXAxis.IsReCoor = XMLHelper.GetValue(xNode, "是否直接回原点", string.Empty) == "1";
                        // Axes are appended in document order, and AxisCollect is not cleared
                        // here.
                        base.AxisCollect.Add(HXAxis);
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so callers get no signal that the read
                // failed or was cut short.
                LogHelper.Error("读取错误", ex);
            }
        }
    }
}
