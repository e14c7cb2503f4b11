/*
 * Reads per-tip settings from an XML configuration file and turns aspirate, dispense, tip mount
 * and tip drop requests into axis moves and digital output writes on a motion card. The
 * constructor builds the configuration path, finds the device's Config node, reads the card name
 * from it and fills TipsCollect with one HXTip per element child of SOPAs. Initial must then run
 * to look the card up by that name, because every motion method uses it. Each motion method finds
 * the tip's axis by the tip's Name, starts an asynchronous move and blocks in IsMoveStop.
 * IsMoveStop polls the card's axis states until every axis stops or a disconnect, alarm, stop
 * request or timeout cancels the wait. Results are 0 on success, the card's code when a card call
 * fails, and -1 on cancellation or when a named input or output is not found.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using DriverLibrary;
using DriverManager.DriverLibrary;
using System.Linq;
using log4net;
using SOCON.API;
using System.Threading;
using System.Xml;
using System.IO;
using System.Text;

namespace DriverManager.HXTip_Motion
{
    /// <summary>
    /// motion control driver
    /// </summary>
    public class MotionTips : TipsBase
    {
        #region Field

        /// <summary>
        /// Motion card found by MotionName in Initial; it stays null until then, so Initial must
        /// run before any motion method, and Connected reports false meanwhile.
        /// </summary>
        private CardBase card = null;
        /// <summary>
        /// Shared by every instance: each instance constructor overwrites it, so it holds the path
        /// built by the most recently constructed instance.
        /// </summary>
        public static string tipFile;
        /// <summary>
        /// The device's Config element, or null when the file or the device entry is missing;
        /// LoadMotionName and LoadTips both read from it.
        /// </summary>
        private XmlNode xmlNode = null;
        public int SOCANID = 0;
        /// <summary>
        /// Motion Name
        /// </summary>
        public string MotionName { get; set; } = string.Empty;
        public uint BoundRate = 0;
        private bool disposed = false;
        /// <summary>
        /// Receives the SOPANums attribute of the SOPAs node in LoadTips.
        /// </summary>
        private int ErrCode = 0;
        /// <summary>
        /// Serializes IsMoveStop, so only one wait on this instance polls at a time.
        /// </summary>
        private object lockObj = new object();

        static MotionTips()
        {
            // Default path under the application's Configuration folder; every instance
            // constructor replaces it before anything is loaded.
            tipFile = AppDomain.CurrentDomain.BaseDirectory + @"Configuration" + @"\Driver_HXTips.xml";
        }

        #endregion

        #region Constructors

        private MotionTips()
        {
        }

        /// <summary>Initializes a new instance of the <see cref="MotionTips" /> class.</summary>
        /// <param name="deviceName">Name of the device.</param>
        public MotionTips(string deviceName)
        {
            this.DeviceName = deviceName;

            var software = DBAccessor.GetAvailableSoftwareInformation();

            // Example: device number D1 and serial S9 give BaseDirectory +
            // "Configuration\D1\S9/Driver_HXTips.xml"; an empty or null serial drops that folder,
            // giving "Configuration\D1/Driver_HXTips.xml".
            tipFile = AppDomain.CurrentDomain.BaseDirectory + $@"Configuration" + $@"\{software.software_device_number + (string.IsNullOrEmpty(software.serial_number) ? string.Empty : $@"\{software.serial_number}")}" + '/' + $"Driver_HXTips.xml";

            // Order matters: LoadMotionName and LoadTips both read xmlNode, so it must be set
            // first.
            this.xmlNode = LoadXmlConfig(deviceName);

            LoadMotionName();

            LoadTips(tipFile);
        }

        /// <summary>
        /// load xml config file
        /// </summary>
        /// <param name="deviceName">device name</param>
        private XmlNode LoadXmlConfig(string deviceName)
        {
            string xmlStr;

            XmlDocument xmlDoc;

            XmlNode slaveItems;

            // A missing file leaves xmlNode null, so MotionName stays empty, no tips are added and
            // LoadTips logs an error.
            if (!File.Exists(tipFile))
            {
                return null;
            }

            xmlStr = ReadFile(tipFile);

            xmlDoc = new XmlDocument();
            // With no resolver, external DTDs or entities referenced by the file are not fetched
            // while loading.
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(xmlStr);

            // deviceName goes into the XPath unchanged, so it must be a valid element name; the
            // first matching child of any IODevDrive element is used.
            slaveItems = xmlDoc.SelectSingleNode("//IODevDrive/" + deviceName);

            if (slaveItems == null)
            {
                return null;
            }

            // Null when the device element has no Config child.
            return slaveItems.SelectSingleNode("Config");
        }

        /// <summary>
        /// load motion name
        /// </summary>
        private void LoadMotionName()
        {
            if (this.xmlNode == null)
            {
                return;
            }

            var nameNode = this.xmlNode.SelectSingleNode("MotionName");

            if (nameNode != null)
            {
                // InnerXml keeps any markup nested in the element; only surrounding whitespace is
                // trimmed.
                MotionName = nameNode.InnerXml.Trim();
            }
        }

        /// <summary>
        /// load tips config
        /// </summary>
        /// <param name="path">device config file</param>
        private void LoadTips(string path)
        {
            try
            {
                var sopasNode = this.xmlNode.SelectSingleNode("SOPAs");
                // Convert.ToInt32 throws for the empty string GetAttr returns when SOPANums is
                // missing, or for non-numeric text; the catch then ends loading before any tip is
                // read.
                ErrCode = Convert.ToInt32(GetAttr(sopasNode, "SOPANums", string.Empty));

                if (sopasNode != null)
                {
                    foreach (XmlNode itemNode in sopasNode.ChildNodes)
                    {
                        // Comments, whitespace and other non-element children are skipped.
                        if (itemNode.NodeType != XmlNodeType.Element)
                        {
                            continue;
                        }
                        // Id and LiqDecType go through Convert.ToInt32, so a missing or
                        // non-numeric value throws and ends loading at this element, while each
                        // ParseFloat or ParseInt field falls back to 0. Aspirate settings use
                        // plain attribute names; dispense settings use the same names with a 1
                        // suffix.
                        HXTip newTip = new HXTip()
                        {
                            TipId = Convert.ToInt32(GetAttr(itemNode, "Id", string.Empty)),
                            Name = GetAttr(itemNode, "Name", string.Empty),
                            LiqDecType = Convert.ToInt32(GetAttr(itemNode, "LiqDecType", string.Empty)),
                            TipCheckSign = GetAttr(itemNode, "TipCheckSign", string.Empty),
                            DropDitiSign = GetAttr(itemNode, "DropDitiSign", string.Empty),
                            AspirateParam =
                            {
                                MaxSpeed = ParseFloat(GetAttr(itemNode, "MaxSpeed", string.Empty)),
                                Acc = ParseFloat(GetAttr(itemNode, "Acc", string.Empty)),
                                StopSpeed = ParseFloat(GetAttr(itemNode, "StopSpeed", string.Empty)),
                                StartSpeed = ParseFloat(GetAttr(itemNode, "StartSpeed", string.Empty)),
                            },
                            DispenseParam =
                            {
                                MaxSpeed = ParseFloat(GetAttr(itemNode, "MaxSpeed1", string.Empty)),
                                Acc = ParseFloat(GetAttr(itemNode, "Acc1", string.Empty)),
                                StopSpeed = ParseFloat(GetAttr(itemNode, "StopSpeed1", string.Empty)),
                            },
                        };

                        newTip.DispenseParam.StartSpeed = ParseFloat(GetAttr(itemNode, "StartSpeed1", string.Empty));
                        newTip.CalRatio = ParseFloat(GetAttr(itemNode, "CalRatio", string.Empty));
                        newTip.CalOffset = ParseFloat(GetAttr(itemNode, "CalOffset", string.Empty));
                        newTip.InitialPos = ParseFloat(GetAttr(itemNode, "InitialPos", string.Empty));
                        newTip.DropDitiPos = ParseFloat(GetAttr(itemNode, "DropDitiPos", string.Empty));
                        newTip.DropDitiSpeed = ParseFloat(GetAttr(itemNode, "DropDitiSpeed", string.Empty));
                        // Only the exact lowercase text "true" sets a flag; a missing IsCheckTip
                        // or IsCheckAspirate means false, while Enable and LiqDetEnable default to
                        // true when absent.
                        newTip.IsCheckTip = GetAttr(itemNode, "IsCheckTip", string.Empty) == "true";
                        newTip.Enable = GetAttr(itemNode, "Enable", "true") == "true";
                        newTip.ChannelPosOffsetX = ParseFloat(GetAttr(itemNode, "ChannelPosOffsetX", string.Empty));
                        newTip.ChannelPosOffsetY = ParseFloat(GetAttr(itemNode, "ChannelPosOffsetY", string.Empty));
                        newTip.ChannelPosOffsetZ = ParseFloat(GetAttr(itemNode, "ChannelPosOffsetZ", string.Empty));
                        newTip.MaxVolume = ParseFloat(GetAttr(itemNode, "MaxVolume", string.Empty));
                        newTip.LiqDecSens = ParseInt(GetAttr(itemNode, "LiqDecSens", string.Empty));
                        newTip.LiqDetSpeed = ParseInt(GetAttr(itemNode, "LiqDetSpeed", string.Empty));
                        newTip.IsCheckAspirate = GetAttr(itemNode, "IsCheckAspirate", string.Empty) == "true";
                        newTip.AspirateCheckMode = ParseInt(GetAttr(itemNode, "AspirateCheckMode", string.Empty));
                        newTip.LiqDetEnable = GetAttr(itemNode, "LiqDetEnable", "true") == "true";

                        // Tips are appended in document order; nothing checks for duplicate Ids or
                        // names.
                        base.TipsCollect.Add(newTip);
                    }
                }
            }
            catch (Exception ex)
            {
                // Tips added before the failure remain in TipsCollect.
                LogHelper.Error("LoadXmlConfig XML 读取错误err:", ex);
            }
        }

        /// <summary>
        /// Returns 0 when the text is empty or cannot be parsed as a float under the current
        /// culture.
        /// </summary>
        private float ParseFloat(string text)
        {
            float value;
            float.TryParse(text, out value);
            return value;
        }

        /// <summary>
        /// Returns 0 when the text is empty or not an integer.
        /// </summary>
        private int ParseInt(string text)
        {
            int value;
            int.TryParse(text, out value);
            return value;
        }

        private string ReadFile(string path)
        {
            // FileShare.ReadWrite lets the file be read even while another process holds it open
            // for writing.
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (StreamReader sr = new StreamReader(fs, Encoding.UTF8))
                {
                    return sr.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Returns errString when the node is null or lacks the attribute; otherwise it returns the
        /// attribute value with surrounding whitespace trimmed.
        /// </summary>
        private string GetAttr(XmlNode xn, string attrName, string errString)
        {
            if (xn == null)
            {
                return errString;
            }
            else
            {
                var value = xn.Attributes[attrName] == null ? errString : xn.Attributes[attrName].Value.Trim();

                return value;
            }
        }

        #endregion


        #region Properties

        /// <summary>
        /// Connected
        /// </summary>
        public override bool Connected
        {
            get
            {
                // Reads the card's state on every get, so a value stored through the setter is
                // replaced on the next read; with no card the result is false.
                this._connected = (this.card == null) ? false : this.card.Connected;
                return _connected;
            }
            set
            {
                this._connected = value;
            }
        }

        #endregion

        #region Method

        /// <summary>
        /// Initial
        /// </summary>
        public override int Initial()
        {
            // The dictionary indexer throws KeyNotFoundException when MotionName is not a key; an
            // entry that is not a CardBase leaves card null.
            this.card = Singleton<DeviceManager>.Instance.DeviceDic[MotionName] as CardBase;

            this.IsRunning = false;
            this.IsStop = false;

            return 0;
        }

        /// <summary>
        /// Open
        /// </summary>
        public override int Open()
        {
            this.IsRunning = false;
            this.IsStop = false;

            return 0;
        }

        /// <summary>
        /// Close
        /// </summary>
        public override int Close()
        {
            this.IsRunning = false;
            this.IsStop = false;

            // Logged on every Close, including the one run by Dispose.
            LogHelper.Info("MotionTip Close() Err");

            return 0;
        }

        /// <summary>
        /// Dispose
        /// </summary>
        public override void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// close
        /// </summary>
        /// <param name="disposing">Is it Dispose ?</param>
        protected virtual void Dispose(bool disposing)
        {
            // The disposed flag makes repeated Dispose calls close only once; the disposing
            // argument is not consulted.
            if (!this.disposed)
            {
                this.Close();
                this.disposed = true;
            }
        }


        #region Method

        /// <summary>
        ///  吸液
        /// </summary>
        /// <param name="hXTip"></param>
        /// <param name="volume"></param>
        /// <param name="alarmCode"></param>
        /// <returns>0: 成功      －1：失败      大于0：返回错误码</returns>
        public override int Aspirate(out AlarmCodeType alarmCode, HXTip hXTip, float volume, bool isAir = false, bool aspirateChk = false)
        {
            int nRet = 0;
            alarmCode = default(AlarmCodeType);
            // The axis is matched by the tip's Name; alarmCode is left at its default value in
            // this method.
            var axis = this.GetAxis(hXTip.Name);

            // Aspiration is a relative move of the axis in the positive direction by volume;
            // Dispense moves the same axis in the negative direction.
            nRet = card.MoveRelativeAsync(axis, volume, 0);

            if (0 != nRet)
            {
                return nRet;
            }

            this.IsRunning = true;
            this.IsStop = false;

            var isCancel = false;

            // Waits up to 60 seconds, including a 500 ms delay before polling; a cancelled move is
            // reported through isCancel.
            if (!IsMoveStop(new HXAxis[] { axis }, out isCancel, 60, 500))
            {
                return -1;
            }

            if (isCancel)
            {
                return -1;
            }

            return nRet;
        }

        /// <summary>
        ///  吸液
        /// </summary>
        /// <param name="hXTip"></param>
        /// <param name="volume"></param>
        /// <param name="alarmCode"></param>
        /// <returns>0: 成功      －1：失败      大于0：返回错误码</returns>
        public override int Aspirate(out AlarmCodeType alarmCode, HXTip hXTip, float volume, float speed, float accel, float decel, bool isAir = false, bool aspirateChk = false)
        {
            int nRet = 0;
            alarmCode = default(AlarmCodeType);
            var axis = this.GetAxis(hXTip.Name);

            // Same flow as the other overload, except that this move's speed, acceleration and
            // deceleration are passed to the card.
            nRet = card.MoveRelativeAsync(axis, volume, speed, accel, decel);

            if (0 != nRet)
            {
                return nRet;
            }

            this.IsRunning = true;
            this.IsStop = false;

            var isCancel = false;

            if (!IsMoveStop(new HXAxis[] { axis }, out isCancel, 60, 500))
            {
                return -1;
            }

            if (isCancel)
            {
                return -1;
            }

            return nRet;
        }

        public override int SetVelocity(HXTip hXTip, float speed, float accel, float decel)
        {
            var axis = this.GetAxis(hXTip.Name);
            // GlobalSpeed is scaled by 0.01 and each value is divided by the result; for example,
            // GlobalSpeed 50 gives 0.5, so a speed of 10 is sent as 20.
            var globalSpeed = DeviceBase.GlobalSpeed*0.01f;
            return card.SetVelocity(axis, speed/globalSpeed , accel/globalSpeed, decel/globalSpeed);
        }

        /// <summary>
        /// Check TIP is mounted
        /// </summary>
        /// <param name="hXTip">HXTip info</param>
        /// <param name="check"></param>
        /// <returns>0: 成功      －1：失败      大于0：返回错误码</returns>
        public override int CheckTipIsMounted(HXTip hXTip, out bool check)
        {
            int rec;
            HXDI tipCheckDI;

            // A tip with checking turned off, or a disabled tip, counts as mounted and returns
            // success.
            if (!hXTip.IsCheckTip || !hXTip.Enable)
            {
                check = true;

                return 0;
            }

            check = false;

            if (hXTip.TipCheckSign == null)
            {
                return -1;
            }

            tipCheckDI = this.GetDI(hXTip.TipCheckSign);

            if (null == tipCheckDI)
            {
                return -1;
            }

            // rec is the card's result for the read; check is then taken from the DI object's
            // Value.
            rec = card.ReadDI(tipCheckDI.CardId, tipCheckDI.SignalIndex);
            check = tipCheckDI.Value;

            return rec;
        }

        /// <summary>
        /// Check Tip is calling
        /// </summary>
        /// <param name="hXTips">HXTip info</param>
        /// <param name="check"></param>
        /// <returns></returns>
        public override int CheckTipIsMounted(List<HXTip> hXTips, out bool[] check)
        {
            var rec = 0;

            check = new bool[hXTips.Count];

            // Return codes are summed, so one tip returning -1 while the rest return 0 gives -1;
            // check[i] lines up with hXTips[i].
            for (int i = 0; i < hXTips.Count; i++) rec += this.CheckTipIsMounted(hXTips[i], out check[i]);

            return rec;
        }

 
        public override int Dispense(out AlarmCodeType alarmCode, HXTip hXTip, float volume, float suckbackVolume = 0.0f, bool isSOPAReset=false)
        {
            int nRet;
            alarmCode = default(AlarmCodeType);
            var axis = this.GetAxis(hXTip.Name);

            // Negative relative move, the reverse of Aspirate.
            nRet = card.MoveRelativeAsync(axis, -1f * volume, 0);

            if (0 != nRet)
            {
                return nRet;
            }

            this.IsRunning = true;
            this.IsStop = false;

            var isCancel = false;

            if (!this.IsMoveStop(new HXAxis[]{ axis }, out isCancel, 60, 500)) return -1;
            if (isCancel) return -1;

            if (suckbackVolume > 0)
            {
                // The suck-back move's return code is not checked before the wait; it becomes the
                // method's result.
                nRet = card.MoveRelativeAsync(axis, suckbackVolume, 0);
                this.IsRunning = true;
                this.IsStop = false;

                isCancel = false;

                if (!this.IsMoveStop(new HXAxis[] { axis }, out isCancel, 60, 500)) return -1;
                if (isCancel) return -1;
            }

            return nRet;
        }

        /// <summary>
        /// 排液
        /// </summary>
        /// <param name="alarmCode"></param>
        /// <param name="hXTips"></param>
        /// <param name="volumes"></param>
        /// <param name="suckbackVolumes"></param>
        /// <returns></returns>
        public override int Dispense(out AlarmCodeType[] alarmCode, List<HXTip> hXTips, float[] volumes, float[] suckbackVolumes = null, bool isSOPAReset=false)
        {
            // The alarmCode entries stay at their default value.
            alarmCode = hXTips == null ? new AlarmCodeType[0] : new AlarmCodeType[hXTips.Count];
            int rec = 0;


            // 移动容器轴
            var axes = hXTips.Select(t => GetAxis(t.Name)).ToArray();

            for (var i = 0; i < axes.Length; i++)
            {
                // volumes must hold at least one entry per tip; all moves are issued before any
                // code is checked, so a failure on one axis still leaves the others moving.
                rec += card.MoveRelativeAsync(axes[i], -1f * volumes[i], 0);
            }

            if (0 != rec) return rec;

            // 等待
            this.IsRunning = true;
            this.IsStop = false;

            var isCancel = false;

            // One wait covers all axes together.
            if (!this.IsMoveStop(axes, out isCancel, 60, 500)) return -1;
            if (isCancel) return -1;

            // Suck-back, as in the single-tip overload: each axis with a positive volume moves
            // back in the aspiration direction, then all are waited for together.
            if (suckbackVolumes != null && suckbackVolumes.Any(v => v > 0))
            {
                // suckbackVolumes is indexed alongside axes, so it needs one entry per tip.
                for (var i = 0; i < axes.Length; i++)
                {
                    if (suckbackVolumes[i] > 0) rec += card.MoveRelativeAsync(axes[i], suckbackVolumes[i], 0);
                }

                // rec is 0 on entry to this block, so any nonzero value here comes from the
                // suck-back moves.
                if (0 != rec) return rec;

                this.IsRunning = true;
                this.IsStop = false;

                if (!this.IsMoveStop(axes, out isCancel, 60, 500)) return -1;
                if (isCancel) return -1;
            }

            return rec;
        }

        /// <summary>
        /// 装吸头
        /// </summary>
        /// <param name="hXTip"></param>
        public override int MountDiti(HXTip hXTip)
        {
            var res = 0;
            // 找到控制轴
            var ditiAxis = GetAxis(hXTip.Name);

            // 判断当前轴位置，不在初始位置时先回到初始位置
            if (Math.Abs(ditiAxis.CurPos - hXTip.InitialPos) > 0.1f)
            {
                // The axis moves to InitialPos at speed 100 only when it is more than 0.1 away;
                // for example, CurPos 5.05 with InitialPos 5.0 skips the move.
                res = card.MoveAbsAsync(ditiAxis, hXTip.InitialPos, 100);
                if (0 != res)
                {
                    return res;
                }

                this.IsRunning = true;
                this.IsStop = false;

                var isCancel = false;

                if (!IsMoveStop(new HXAxis[] { ditiAxis }, out isCancel, 60, 500)) return -1;
                if (isCancel) return -1;
            }

            // With no output configured, the method ends after positioning and returns 0 or the
            // move result.
            if (string.IsNullOrEmpty(hXTip.DropDitiSign))
            {
                return res;
            }

            // Names are split on commas without trimming, so "A, B" looks for " B". One name means
            // a single output, two mean a left/right pair, and any other count returns -1.
            var valves = hXTip.DropDitiSign.Split(',');

            if (valves.Length == 1)
            {
                var valveDo = card.DOsCollect.ToList().Find(x => x.Name == hXTip.DropDitiSign);

                if (valveDo == null)
                {
                    return -1;
                }

                if (valveDo.Value)
                {
                    // The single output is switched off only if it is on; a DelayTimeAfter of 0 or
                    // less is replaced by 1000.
                    res += card.WriteDO(valveDo.CardId, valveDo.SignalIndex, false, valveDo.DelayTime, valveDo.DelayTimeAfter > 0 ? valveDo.DelayTimeAfter : 1000);
                }

                return res;
            }

            if (valves.Length != 2)
            {
                return -1;
            }

            var leftDo = card.DOsCollect.ToList().Find(x => x.Name == valves[0]);
            var rightDo = card.DOsCollect.ToList().Find(x => x.Name == valves[1]);

            if (leftDo == null || rightDo == null)
            {
                return -1;
            }

            // The mounted state of the pair is left on and right off; both outputs are written
            // when either one differs from that state.
            if (!leftDo.Value || rightDo.Value)
            {
                res += card.WriteDO(leftDo.CardId, leftDo.SignalIndex, true, 0, 0);
                res += card.WriteDO(rightDo.CardId, rightDo.SignalIndex, false, rightDo.DelayTime, rightDo.DelayTimeAfter > 0 ? rightDo.DelayTimeAfter : 1000);
            }

            return res;
        }

        /// <summary>
        /// 退吸头
        /// </summary>
        /// <param name="hXTip"></param>
        public override int DropDiti(HXTip hXTip)
        {
            var res = 0;
            var ditiAxis = GetAxis(hXTip.Name);
            var isCancel = false;

            // 无退吸头信号，移动针头轴退吸头
            if (string.IsNullOrEmpty(hXTip.DropDitiSign))
            {
                // DropDitiSpeed is truncated to an int, so 12.9 becomes 12.
                res = card.MoveAbsAsync(ditiAxis, hXTip.DropDitiPos, (int)hXTip.DropDitiSpeed);
                if (0 != res)
                {
                    return res;
                }

                this.IsRunning = true;
                this.IsStop = false;

                if (!IsMoveStop(new HXAxis[] { ditiAxis }, out isCancel, 60, 500)) return -1;
                if (isCancel) return -1;

                // After the drop move, the axis returns to InitialPos at speed 100.
                res = card.MoveAbsAsync(ditiAxis, hXTip.InitialPos, 100);
                if (0 != res)
                {
                    return res;
                }

                if (!IsMoveStop(new HXAxis[] { ditiAxis }, out isCancel, 60, 500)) return -1;
                if (isCancel) return -1;

                return res;
            }

            // 判断当前轴位置，不在初始位置时先回到初始位置
            if (Math.Abs(ditiAxis.CurPos - hXTip.InitialPos) > 0.1f)
            {
                res = card.MoveAbsAsync(ditiAxis, hXTip.InitialPos, 100);
                if (0 != res)
                {
                    return res;
                }

                this.IsRunning = true;
                this.IsStop = false;

                isCancel = false;

                if (!IsMoveStop(new HXAxis[] { ditiAxis }, out isCancel, 60, 500)) return -1;
                if (isCancel) return -1;
            }

            var valves = hXTip.DropDitiSign.Split(',');

            if (valves.Length == 1)
            {
                var dos = card.DOsCollect.ToList().Find(x => x.Name == hXTip.DropDitiSign);

                if (dos == null)
                {
                    return -1;
                }

                // Pulses the single output on and then off, each write using the output's own
                // delays.
                res = card.WriteDO(dos.CardId, dos.SignalIndex, true, dos.DelayTime, dos.DelayTimeAfter > 0 ? dos.DelayTimeAfter : 1000);
                res += card.WriteDO(dos.CardId, dos.SignalIndex, false, dos.DelayTime, dos.DelayTimeAfter > 0 ? dos.DelayTimeAfter : 1000);

                return res;
            }

            if (valves.Length != 2)
            {
                return -1;
            }

            var dol = card.DOsCollect.ToList().Find(x => x.Name == valves[0]);
            var dor = card.DOsCollect.ToList().Find(x => x.Name == valves[1]);

            if (dol == null || dor == null)
            {
                return -1;
            }

            // Reverses the mounted state (left off, right on), then restores it (left on, right
            // off), which is the state MountDiti sets.
            res += card.WriteDO(dol.CardId, dol.SignalIndex, false, 0, 0);
            res += card.WriteDO(dor.CardId, dor.SignalIndex, true, dor.DelayTime, dor.DelayTimeAfter > 0 ? dor.DelayTimeAfter : 1000);
            res += card.WriteDO(dol.CardId, dol.SignalIndex, true, 0, 0);
            res += card.WriteDO(dor.CardId, dor.SignalIndex, false, dor.DelayTime, dor.DelayTimeAfter > 0 ? dor.DelayTimeAfter : 1000);

            return res;
        }

        public override int DropDiti(List<HXTip> hXTips)
        {

            int res = 0;
            // 移动中轴针
            var ditiAxiss = hXTips.Select(t => GetAxis(t.Name)).ToArray();
            // 移动针头轴
            for (int i = 0; i < ditiAxiss.Length; i++)
            {
                // hXTips[i] and ditiAxiss[i] stay paired by index; this overload only moves axes
                // and writes no outputs, even for tips that have a DropDitiSign.
                res += card.MoveAbsAsync(ditiAxiss[i], hXTips[i].DropDitiPos, (int)hXTips[i].DropDitiSpeed);
            }
            
            if (0 != res) return res;
            // 等待
            this.IsRunning = true;
            this.IsStop = false;
            var isCancel = false;
            if (!this.IsMoveStop(ditiAxiss, out isCancel, 60, 500)) return -1;
            
            if (isCancel) return -1;

            for (int i = 0; i < ditiAxiss.Length; i++)
            {
                // The return moves start only after every axis has reached its drop position.
                res += card.MoveAbsAsync(ditiAxiss[i], hXTips[i].InitialPos, 100);
            }
            if (0 != res) return res;
            if (!this.IsMoveStop(ditiAxiss, out isCancel, 60, 500)) return -1;
            if (isCancel) return -1;

            return res;

        }

        /// <summary>
        ///  Get Tip Axis
        /// </summary>
        /// <param name="name">Tip Name</param>
        /// <returns>HXAxis</returns>
        private HXAxis GetAxis(string name)
        {
            // Returns the first axis with that name, or null when none has it.
            var found = this.card.AxisCollect.ToList().Find(a => a.Name == name);
            return found;
        }

        /// <summary>
        ///  Get Check Sensor IO
        /// </summary>
        /// <param name="name">Sensor IO Name</param>
        /// <returns>HXDI</returns>
        private HXDI GetDI(string name)
        {
            // Returns the first DI with that name, or null when none has it.
            return this.card.DIsCollect.ToList().Find(d => d.Name == name);
        }

        /// <summary>
        /// IsMoveStop
        /// </summary>
        /// <param name="axisIds">软件轴序号,需要关注的轴</param>
        /// <param name="isCancel"></param>
        /// <param name="timeOut">单位为秒</param>
        /// <returns></returns>
        public bool IsMoveStop (HXAxis[] axisIds,out bool isCancel, int timeOut = 60, int startDelayTime = 500)
        {
            // Returns true on every exit, including disconnect, alarm, stop request and timeout,
            // so callers learn of a cancelled move only through isCancel; IsRunning is cleared
            // before returning.
            lock (lockObj)
            {
                var isAlarm = false;
                var result = false;
                isCancel = false;

                var sw = Stopwatch.StartNew();
                var states = new bool[axisIds.Length];

                // 清除所有轴的状态刷新标志
                for (int i = 0; i < axisIds.Length; i++)
                {
                    // Each axis is looked up again by AxisId in the card's collection, which must
                    // contain it.
                    var axis = this.card.AxisCollect.ToList().Find(a => a.AxisId == axisIds[i].AxisId);
                    axis.AxisState.IsUpdated = false;
                }

                // The stopwatch is already running, so this delay counts toward the timeout; with
                // 500 ms, the first poll comes about 600 ms after entry.
                Thread.Sleep(startDelayTime);

                while (true)
                {
                    if (!this.card.Connected)
                    {
                        result = true;
                        isCancel = true;
                        sw.Stop();
                        LogHelper.Error("[Disconnected][Move Cancel],Axis:" + string.Join(",", axisIds.Select(a => a.ToString())));
                        break;
                    }

                    Thread.Sleep(100);

                    for (int i = 0; i < axisIds.Length; i++)
                    {
                        var axis = this.card.AxisCollect.ToList().Find(a => a.AxisId == axisIds[i].AxisId);

                        if (axis.AxisState.IsAlarm)
                        {
                            isAlarm = true;
                            result = true;
                            isCancel = true;
                            sw.Stop();
                            LogHelper.Error("[Alarm][Move Cancel],Axis:" + string.Join(",", axisIds.Select(a => a.ToString())));
                            break;
                        }

                        // IsUpdated was cleared on entry, so a not-moving state that was set
                        // before this call cannot count as stopped.
                        states[i] = !axis.AxisState.IsMove && axis.AxisState.IsUpdated;
                    }

                    if (isAlarm) break;

                    // 所有轴停止且状态已刷新
                    result = states.All(s => s);
                    if (result)
                    {
                        sw.Stop();
                        break;
                    }

                    // The limit is compared in milliseconds, so a timeOut of 60 ends the wait
                    // 60000 ms after entry; a stop request is consumed here by resetting IsStop.
                    if (this.IsStop || sw.ElapsedMilliseconds > timeOut * 1000)
                    {
                        var stopRequested = this.IsStop;
                        this.IsStop = false;
                        result = true;
                        isCancel = true;
                        sw.Stop();
                        LogHelper.Error("[Move Cancel]" + (stopRequested ? "[Stop]" : "[Move TimeOut]") + ",Axis:" + string.Join(",", axisIds.Select(a => a.ToString())));
                        break;
                    }
                }

                this.IsRunning = false;

                return result;
            }
        }

        #endregion


        #endregion
    }
}
