/*
 * Connects to a SOCON liquid-handling device and publishes a tip parameter table on the shared
 * device object, then resets and releases the device on shutdown. Init checks the software list,
 * loads an XML config, reads values out of the PrireNix element by position, connects by IP, sets
 * the CAN baud rate and initialises SOPA on the configured COM port. It then replaces the
 * DataTable in base.HXDev.DeviceParams that is named by the config with one holding 17 rows. The
 * ret_socon field is shared with Dispose(bool), which resets the motor and releases the device
 * only when Connect succeeded, so Init must run first for Close to reach the hardware.
 */
using DataRWDalDrive.Model;
using DriverLibrary;
using DriverManager.VelroTec;
using Newtonsoft.Json;
using SOCON.API;
using SOCON.API.Utility;
using SOCON.Utility;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Xml;

namespace DriverManager.HXTip_SOCON_ST1000
{
    public class SOCONTips : TipsBase
    {
        /// <summary>
        /// Holds -1 until Connect succeeds and 0 afterwards; Dispose(bool) tests this value to
        /// decide whether to reset the motor and dispose the device.
        /// </summary>
        int ret_socon = -1;
        SCDevice socon = new SCDevice();

        /// <summary>
        /// Number of extra tip rows built in Init; with 16, the TipIds run from 65 through 80.
        /// </summary>
        int maxSlots = 16;
        private string path = AppDomain.CurrentDomain.BaseDirectory + @"ConfigFile";

        public SOCONTips()
            : base()
        {

        }

        /// <summary>
        /// Returns 0 on success, -1 for a missing software list, -2 for an empty serial number, -3
        /// when Connect fails and -4 when setting the baud rate fails; any exception also gives -4,
        /// so those two causes share a code.
        /// </summary>
        public override int Init(string path = "")
        {
            int state = 0;

            try
            {
                if (base.HXDev == null || base.HXDev.SoftwareList.Count <= 0)
                {
                    MessageService.StartLog();

                    LogHelper.Error("SOCONTips未定义软件列表");

                    return -1;
                }

                // If no entry has device number "EIC02", softInfo is null and the next line
                // throws, which the catch turns into -4.
                SoftwareInformation softInfo = base.HXDev.SoftwareList.FirstOrDefault(s => s.software_device_number == "EIC02");

                if (string.IsNullOrEmpty(softInfo.serial_number))
                {
                    MessageService.StartLog();

                    LogHelper.Error("SOCONTips的serial_number为空");

                    return -2;
                }

                socon.ConnectType = e_ConnectType.eM0;

                // A missing file, including the empty default argument, falls back to the bundled
                // default config under the application's ConfigFile folder.
                if (!File.Exists(path))
                {
                    path = AppDomain.CurrentDomain.BaseDirectory + @"ConfigFile\HXTip\SOCON_ST1000\HXDevice_SOCON_ST1000_0.xml";
                }

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(File.ReadAllText(path));

                // If the HXDeviceRoot/HXDevice node or its ip or name attribute is absent, the
                // following lines throw and Init returns -4.
                XmlNode node = doc.SelectSingleNode(@"HXDeviceRoot/HXDevice");

                XmlAttributeCollection configParams = node.Attributes;
                string ip = configParams["ip"].Value.Trim();
                string name = configParams["name"].Value.Trim();

                XmlNode cardNode = node.SelectSingleNode("PrireNix");

                string innerXml = cardNode.InnerXml;

                // Values are taken by fixed position in the raw inner XML, so the child elements
                // must keep their exact order: for "<A>1</A><B>2</B>" the pieces are "", "A>1",
                // "/A>", "B>2", "/B>", and temps[3].Split('>')[1] yields "2".
                string[] temps = innerXml.Split('<');
                // Expected in a form such as "COM3"; stripping "COM" later gives the port number
                // 3, and any other form makes the Convert.ToInt32 call throw.
                string tip_com = temps[3].Split('>')[1];

                // Each Convert call throws on text it cannot parse, and the catch maps that to -4
                // before any connection is made.
                int tip_bard = Convert.ToInt32(temps[9].Split('>')[1]);
                int liq_detect_sens = Convert.ToInt32(temps[10].Split('>')[1]);
                float pipette_move_speed = Convert.ToSingle(temps[11].Split('>')[1]);
                float increment_sampling_vol_speed = Convert.ToSingle(temps[12].Split('>')[1]);
                float initial_suck_vol = Convert.ToSingle(temps[13].Split('>')[1]);
                float initial_spit_vol = Convert.ToSingle(temps[14].Split('>')[1]);
                float initial_height = Convert.ToSingle(temps[15].Split('>')[1]);
                float down_height = Convert.ToSingle(temps[16].Split('>')[1]);
                int big_small_tip_default = Convert.ToInt32(temps[17].Split('>')[1]);
                float x_axis_home_speed = Convert.ToSingle(temps[18].Split('>')[1]);
                float x_axis_safe_pos = Convert.ToSingle(temps[19].Split('>')[1]);
                float y_axis_home_speed = Convert.ToSingle(temps[20].Split('>')[1]);
                float x_axis_pos_speed = Convert.ToSingle(temps[21].Split('>')[1]);
                bool x_axis_pos_speed_enable = Convert.ToBoolean(temps[22].Split('>')[1]);
                float y_axis_pos_speed = Convert.ToSingle(temps[23].Split('>')[1]);
                bool y_axis_pos_speed_enable = Convert.ToBoolean(temps[24].Split('>')[1]);
                float y_axis_safe_pos = Convert.ToSingle(temps[25].Split('>')[1]);
                int detect_mode = Convert.ToInt32(temps[26].Split('>')[1]);
                bool soba_hw_detect_enable = Convert.ToBoolean(temps[27].Split('>')[1]);
                float soba_hw_gain = Convert.ToSingle(temps[28].Split('>')[1]);
                float soba_hw_threshold = Convert.ToSingle(temps[29].Split('>')[1]);
                float valid_dispense_threshold = Convert.ToSingle(temps[30].Split('>')[1]);
                float empty_dispense_threshold = Convert.ToSingle(temps[31].Split('>')[1]);
                float max_aspirate = Convert.ToSingle(temps[32].Split('>')[1]);
                float fixed_y = Convert.ToSingle(temps[33].Split('>')[1]);
                float small_tip_max_vol = Convert.ToSingle(temps[34].Split('>')[1]);
                float big_tip_max_vol = Convert.ToSingle(temps[35].Split('>')[1]);

                // The bool result is stored as 0 or -1 in the field so that Dispose(bool) knows
                // whether there is a live connection to reset.
                ret_socon = socon.Connect(ip, 30000) ? 0 : -1;

                if (ret_socon != 0)
                {
                    // The device is released here directly; ret_socon stays -1, so a later
                    // Dispose(bool) will not touch it again.
                    socon.Dispose();

                    return -3;
                }

                // Any nonzero return from SetCANBaudrate is treated as failure.
                if (socon.SetCANBaudrate(1000000) != 0)
                {
                    socon.Dispose();

                    return -4;
                }

                socon.InitSOPA(Convert.ToInt32(tip_com.Replace("COM", "")), 1f);

                HXTip tip = new HXTip();

                HXDevice dev = base.HXDev;

                // DataTableCollection.Add throws DuplicateNameException if a table with this name
                // already exists, so a second Init on the same device ends in the catch with -4.
                DataTable dt = dev.DeviceParams.Tables.Add(name);
                dt.Columns.Add("TipId", typeof(int));
                dt.Columns.Add("name", typeof(string));
                dt.Columns.Add("LiqDecType", typeof(int));
                dt.Columns.Add("LiqDecMode", typeof(int));
                dt.Columns.Add("Description", typeof(string));

                DataRow dr = dt.NewRow();
                int tipComNum = Convert.ToInt32(tip_com.Replace("COM", ""));

                tip.TipId = 1;
                tip.Name = "SOCON-LiquidDriver";
                tip.LiqDecType = 0;
                tip.LiqDecMode = 0;
                tip.Description = "火箭-SOCON驱动器";
                tip.AspirateParam.MaxSpeed = pipette_move_speed;
                tip.AspirateParam.Acc = 500f;
                tip.AspirateParam.StopSpeed = 0.5f;
                tip.AspirateParam.StartSpeed = 0.5f;
                tip.DispenseParam.MaxSpeed = pipette_move_speed;
                tip.DispenseParam.Acc = 500f;
                tip.DispenseParam.StopSpeed = 0.5f;
                tip.EmptyThreshhold = empty_dispense_threshold;
                tip.BlockThreshhold = soba_hw_threshold;
                tip.FoamThreshhold = 0.1f;
                tip.DispenseEmptyThreshhold = empty_dispense_threshold;
                tip.DispenseBlockThreshhold = soba_hw_threshold;
                tip.CalRatio = 1f;
                tip.CalOffset = 0f;
                tip.MaxVolume = big_tip_max_vol;
                tip.LiqDecSens = 0;
                tip.LiqDetSpeed = 1;
                tip.InitialPos = initial_height;
                tip.DropDitiPos = 800f;
                tip.IsCheckTip = false;
                tip.IsCheckAspirate = false;
                tip.IsCheckDispense = false;
                tip.Enable = false;
                tip.LiqDetEnable = false;
                tip.ChannelPosOffsetX = 0f;
                tip.ChannelPosOffsetY = 0f;
                tip.ChannelPosOffsetZ = 0f;

                // The column was created as "name"; DataRow lookup falls back to a
                // case-insensitive match, so this writes to it, while TipId in this row is left
                // unset.
                dr["Name"] = "SOCON-LiquidDriver";
                dr["LiqDecType"] = 0;
                dr["LiqDecMode"] = 0;
                dr["Description"] = "火箭-SOCON驱动器";

                dt.Rows.Add(dr);

                // Copy duplicates the schema, the single row and the TableName, so dt2 carries the
                // same name as dt.
                DataTable dt2 = dt.Copy();

                List<HXTip> tlist = new List<HXTip>();

                for (int i = 0; i < maxSlots; i++)
                {
                    HXTip t = new HXTip();

                    // Offsets the slot ids past 64: i = 0 gives 65 and i = 15 gives 80.
                    t.TipId = 64 + i + 1;
                    t.Name = "SOCON-LiquidDriver";
                    t.LiqDecType = 0;
                    t.LiqDecMode = 0;
                    t.Description = "火箭-SOCON驱动器";
                    t.AspirateParam.MaxSpeed = pipette_move_speed;
                    t.AspirateParam.Acc = 500f;
                    t.AspirateParam.StopSpeed = 0.5f;
                    t.AspirateParam.StartSpeed = 0.5f;
                    t.DispenseParam.MaxSpeed = pipette_move_speed;
                    t.DispenseParam.Acc = 500f;
                    t.DispenseParam.StopSpeed = 0.5f;
                    t.EmptyThreshhold = empty_dispense_threshold;
                    t.BlockThreshhold = soba_hw_threshold;
                    t.FoamThreshhold = 0.1f;
                    t.DispenseEmptyThreshhold = empty_dispense_threshold;
                    t.DispenseBlockThreshhold = soba_hw_threshold;
                    t.CalRatio = 1f;
                    t.CalOffset = 0f;
                    t.MaxVolume = big_tip_max_vol;
                    t.LiqDecSens = 0;
                    t.LiqDetSpeed = 1;
                    t.InitialPos = initial_height;
                    t.DropDitiPos = 900f;
                    t.IsCheckTip = false;
                    t.IsCheckAspirate = false;
                    t.IsCheckDispense = false;
                    t.Enable = false;
                    t.LiqDetEnable = true;
                    t.ChannelPosOffsetX = 0f;
                    t.ChannelPosOffsetY = 0f;
                    t.ChannelPosOffsetZ = 0f;

                    tlist.Add(t);
                }

                foreach (var item in tlist)
                {
                    object[] objArray = new object[]
                    {
                        item.TipId,
                        item.Name,
                        item.LiqDecType,
                        item.LiqDecMode,
                        item.Description,
                    };

                    // The table has no primary key, so LoadDataRow appends a new row on every
                    // call, and passing true marks it Unchanged; dt2 ends with the copied row plus
                    // 16, giving 17.
                    dt2.LoadDataRow(objArray, true);
                }

                if (dt2.Rows.Count > 0)
                {
                    // dt must be removed before dt2 is added, because both share the same
                    // TableName and the collection rejects duplicate names.
                    dev.DeviceParams.Tables.Remove(name);

                    dev.DeviceParams.Tables.Add(dt2);
                }

                // These flags are set only when every step above has succeeded.
                IsRunning = true;

                IsStop = false;
            }
            catch (Exception ex)
            {
                LogHelper.Error("初始化异常：", ex);

                state = -4;

                IsRunning = false;

                IsStop = false;
            }

            return state;
        }

        /// <summary>
        /// Returns 0 when Dispose completes and -2 when it throws, with the exception logged.
        /// </summary>
        public override int Close()
        {
            int state = -1;

            try
            {
                Dispose();

                state = 0;
            }
            catch (Exception ex)
            {
                LogHelper.Error("关闭异常：", ex);

                state = -2;
            }

            return state;
        }

        protected override void Dispose(bool disposing)
        {
            // Only a connection that succeeded is reset; this also covers the finalizer path,
            // where disposing is false.
            if (ret_socon == 0)
            {
                //移动步进电机到初始化位置
                socon.SOPAReset(hxTip.TipId, hxTip.InitialPos, hxTip.InitialSuckVol, hxTip.InitialSpitVol, hxTip.DownHeight, hxTip.ReferenceStep, hxTip.ValidDispenseThreshold, hxTip.MaxSpeed, hxTip.EmptyDispenseThreshold, hxTip.IncrementSamplingVolSpeed, (int)hxTip.DetectMode);

                socon.Dispose();
            }

            // The base disposal runs whether or not the device was connected.
            base.Dispose(disposing);
        }

        #region 未使用

        /// <summary>
        /// Runs Dispose(false) during finalization, which still resets and releases the device when
        /// ret_socon is 0.
        /// </summary>
        ~SOCONTips()
        {
            Dispose(false);
        }

        #endregion
    }
}
