/*
 * Adapts an Ebyte DAQ driver bus, plus an optional separate FFU driver, to the SupportBase device
 * interface for floodlights, sterilizing lamps, FFU switching and speed, anemograph readings and
 * alarm inputs. The constructor builds a per-device settings path, loads that device's settings
 * node, and reads the DAQ name and ConnectInfo attributes from it. Initial must then run before
 * Open or any device call, because it looks up the drivers by those names in the shared
 * DeviceManager dictionary and the device calls use the DAQ driver it stores. Switch and status
 * calls find a digital output or input by a name made of a prefix plus the id, where id 1 adds no
 * suffix.
 */
using DriverLibrary;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Linq;

namespace DriverManager.HXSupport_EbyteDAQ
{
 public  class EbyteDAQSupport : SupportBase
    {
        /// <summary>
        /// Holds the support id, name and FFU name read from ConnectInfo; FFUName also decides
        /// whether FFU speed goes to a DAQ register or to the separate FFU driver.
        /// </summary>
        private HXSupport _hXSupport = new HXSupport();
        private EbyteDAQDriverBus _ebyteDAQControl;
        /// <summary>
        /// Stays null unless ConnectInfo names an FFU device; Open and Close skip it while null.
        /// </summary>
        private FFUBase _ffuControl = null;
        /// <summary>
        /// Static, so all instances share one path and each constructor overwrites it;
        /// LoadSettingNode reads whatever value it holds at that moment.
        /// </summary>
        public static string configFile = AppDomain.CurrentDomain.BaseDirectory + "\\Config\\SoftwareInfo\\SoftwareInfo.xml";
        /// <summary>
        /// The Root node of this device's settings section, or null when the file or section is
        /// missing.
        /// </summary>
        private XmlNode _Setting;
        /// <summary>
        /// Set by the first Dispose so Close runs only once.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Used in Initial as the key into DeviceManager's DeviceDic; a daqName element in the
        /// settings replaces this default.
        /// </summary>
        public string DAQName { get; set; } = "EbyteDAQ";
        /// <summary>
        /// Private, so every instance comes through the constructor that takes a device name.
        /// </summary>
        private EbyteDAQSupport()
        {
        }
        public EbyteDAQSupport(string deviceName)
        {
            DeviceName = deviceName;
            DataRWDalDrive.Model.SoftwareInformation software = DBAccessor.GetAvailableSoftwareInformation();
            // The path is SoftwareInfo with the device number, an optional "_" plus serial number,
            // and ".xml", e.g. device "A1" and serial "7" give "...SoftwareInfoA1_7.xml". This
            // replaces the static default for every instance.
            configFile = AppDomain.CurrentDomain.BaseDirectory + "\\Config\\SoftwareInfo\\SoftwareInfo" + software.software_device_number
                     + (string.IsNullOrEmpty(software.serial_number) ? string.Empty : "_" + software.serial_number) + ".xml";
            // The order matters: configFile must be set before LoadSettingNode reads it, and
            // _Setting must be loaded before ConfigInformation and InitHxSupport read from it.
            _Setting = LoadSettingNode(deviceName);
            ConfigInformation();
            InitHxSupport(configFile);
        }
        private XmlNode LoadSettingNode(string deviceName)
        {
            XmlNode settingRoot = null;
            if (File.Exists(configFile))
            {
                string xmlText = ReadXmlValue(configFile);
                XmlDocument xmlDocument = new XmlDocument();
                // Malformed XML throws here, and nothing in this class catches it, so the
                // constructor fails.
                xmlDocument.LoadXml(xmlText);
                // The // path matches the element anywhere in the document, e.g. device "Main"
                // looks for the first DAQMainSetting element.
                XmlNode root = xmlDocument.SelectSingleNode("//DAQ" + deviceName + "Setting");
                if (root != null)
                {
                    // The Root element below the matched node, or null if there is none.
                    settingRoot = root.SelectSingleNode("Root");
                }
            }             
            
            return settingRoot;
        }
        private string ReadXmlValue(string XmlFilePath)
        {
            // FileShare.ReadWrite lets the file be read while another process holds it open for
            // writing.
            using (FileStream fileStream = new FileStream(XmlFilePath, FileMode.Open,
                          FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader streamReader = new StreamReader(fileStream, Encoding.UTF8))
            {
                return streamReader.ReadToEnd();
            }
        }
        /// <summary>
        /// Returns the trimmed attribute value, or defaultValue when the node or the attribute is
        /// absent.
        /// </summary>
        private string ReadXmlValue(XmlNode parentNode, string attributeName, string defaultValue)
        {
            string result;
            if (parentNode == null)
            {
                result = defaultValue;
            }
            else if (parentNode.Attributes[attributeName] == null)
            {
                result = defaultValue;
            }
            else
            {
                result = parentNode.Attributes[attributeName].Value.Trim();
            }
            return result;
        }
        /// <summary>
        /// 解析配置文件.
        /// </summary>
        private void ConfigInformation()
        {
            if (_Setting != null)
            {
                XmlNode daqNode = _Setting.SelectSingleNode("daqName");
                if (daqNode != null)
                {
                    // InnerXml keeps any child markup as text, not just the text content.
                    DAQName = daqNode.InnerXml.Trim();
                }
            }
        }
        private void InitHxSupport(string file)
        {
            try
            {
                // A null _Setting throws here and the exception is logged, so SupportId, Name and
                // FFUName keep their existing values.
                XmlNode configFileNode = _Setting.SelectSingleNode(".//ConnectInfo");
                bool isok = configFileNode != null;

                if (isok)
                {
                    // A non-numeric soId throws here; the catch below logs it and Name and FFUName
                    // are then not read.
                    _hXSupport.SupportId = Convert.ToInt32(ReadXmlValue(configFileNode, "soId", "-1"));
                    _hXSupport.Name = ReadXmlValue(configFileNode, "Name", string.Empty);
                    _hXSupport.FFUName = ReadXmlValue(configFileNode, "FFUName", string.Empty);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("解析配置异常", ex);
            }
        }

        /// <summary>
        /// The alarm inputs of the DAQ.
        /// </summary>
        public override List<HXDI> GetAlarmSign()
        {
            // ToList gives the caller a new list, so adding or removing items does not change the
            // driver's collection.
            return _ebyteDAQControl.DIsCollect.ToList();
        }

        public override bool Connected
        {
            get
            {
                // Recomputed from the driver on every read, so a value stored through the setter
                // lasts only until the next get.
                _connected = _ebyteDAQControl != null && _ebyteDAQControl.Connected;
                return _connected;
            }
            set
            {
                _connected = value;
            }
        }
        public override int Initial()
        {
            int result = 0;
            // If the entry is not an EbyteDAQDriverBus, the as cast yields null and the Initial
            // call on the next line throws.
            _ebyteDAQControl = Singleton<DriverManager.DriverLibrary.DeviceManager>.Instance.DeviceDic[DAQName] as EbyteDAQDriverBus;
            result = _ebyteDAQControl.Initial();
            if (!string.IsNullOrEmpty(_hXSupport.FFUName))
            {
                // The FFU driver is looked up only when ConnectInfo gave an FFUName.
                _ffuControl = Singleton<DriverManager.DriverLibrary.DeviceManager>.Instance.DeviceDic[_hXSupport.FFUName] as global::DriverLibrary.FFUBase;
            }
            IsRunning = false;
            IsStop = false;
            return result;
        }
        /// <summary>
        /// Drivers already connected are not reopened; the two return codes are added, so DAQ -1
        /// and FFU -1 give -2 and the sum does not say which device failed.
        /// </summary>
        public override int Open()
        {
            int result = 0;
            if (!_ebyteDAQControl.Connected)
            {
                result = _ebyteDAQControl.Open();
            }
            if (_ffuControl != null && !_ffuControl.Connected)
            {
                result += _ffuControl.Open();
            }
            IsRunning = false;
            IsStop = false;
            return result;
        }
        /// <summary>
        /// Driver results are ignored and the method returns 0 in every case.
        /// </summary>
        public override int Close()
        {
            if (_ebyteDAQControl != null)
            {
                _ebyteDAQControl.Close();
            }
            if (_ffuControl != null)
            {
                _ffuControl.Close();
            }
            IsRunning = false;
            IsStop = false;
            int result = 0;
            return result;
        }
        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Calls Close only on the first call; later calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                Close();
                _disposed = true;
            }
        }


        #region FloodLight
        /// <summary>
        /// Shared by the floodlight, sterilizing lamp and FFU switches; returns -1 when the DAQ is
        /// disconnected or no output has that name, otherwise WriteDO's code.
        /// </summary>
        private int ActiveFloodLight(int id, string name, bool value)
        {
            int result;
            if (!_ebyteDAQControl.Connected)
            {
                result = -1;
            }
            else
            {
                int ret = 0;
                HXDO dO = _ebyteDAQControl.DOsCollect.FirstOrDefault((HXDO light) => light.Name == name);
                if (dO != null)
                {
                    ret = _ebyteDAQControl.WriteDO(dO, value);
                    if (ret == 0)
                    {
                        // The output's Value changes only after a write returns 0, so the status
                        // getters report the last successful write.
                        dO.Value = value;
                    }
                    result = ret;
                }
                else
                {
                    result = -1;
                }
            }
            return result;
        }
        public override int OpenFloodlight(int id)
        {
            // Id 1 names the output "FloodLight", id 2 "FloodLight2"; any other id is appended as
            // is.
            return ActiveFloodLight(id, "FloodLight" + ((id == 1) ? "" : id.ToString()), true);
        }
        public override int CloseFloodlight(int id)
        {
            return ActiveFloodLight(id, "FloodLight" + ((id == 1) ? "" : id.ToString()), false);
        }
        #endregion
        #region SterilizingLamp
        public override int OpenSterilizingLamp(int id)
        {
            return ActiveFloodLight(id, "SterilizingLamp" + ((id == 1) ? "" : id.ToString()), true);
        }
        public override int CloseSterilizingLamp(int id)
        {
            return ActiveFloodLight(id, "SterilizingLamp" + ((id == 1) ? "" : id.ToString()), false);
        }
        #endregion

        #region FFU
        public override int OpenFFU(int id)
        {
            // FFU on and off always go through a DAQ output, even when a separate FFU driver is
            // configured.
            return ActiveFloodLight(id, "FFU" + ((id == 1) ? "" : id.ToString()), true);
        }
        public override int CloseFFU(int id)
        {
            return ActiveFloodLight(id, "FFU" + ((id == 1) ? "" : id.ToString()), false);
        }
        public override int SetFFUSpeed(int id, int speedRate)
        {
            int ret = 0;
            if (string.IsNullOrEmpty(_hXSupport.FFUName))
            {
                // Scales a percentage to the 0 to 4095 range, e.g. 50 gives 50 / 100 * 4095 =
                // 2047.5, which the cast truncates to 2047.
                ushort vals = (ushort)(speedRate / 100f * 4095f);
                ret = this._ebyteDAQControl.WriteSingleRegister(2, 500, vals);
            }
            else
            {
                // The FFU driver is called with 1 whatever id is passed.
                ret = this._ffuControl.SetFFUSpeed(1, speedRate);
            }
            return ret;
        }
        public override int GetFFUSpeed(int id, out int speedRate)
        {
            int ret = 0;
            speedRate = 0;
            // Speed is read back only from the separate FFU driver; without FFUName this returns 0
            // with speedRate 0.
            if (!string.IsNullOrEmpty(_hXSupport.FFUName))
            {
                ret = this._ffuControl.GetFFUSpeed(1, out speedRate);
            }
            return ret;
        }
        #endregion

        #region Anemograph

        public override int GetAnemograph(int id, out float value)
        {
            int result;
            int code = 0;
            value = 0f;
            if (!_ebyteDAQControl.Connected)
            {
                result = -1;
            }
            else
            {
                HXAI hxai = this._ebyteDAQControl.AIsCollect.FirstOrDefault((HXAI light) => light.Name == "Anemograph" + ((id == 1) ? "" : id.ToString()));
                bool isok = hxai != null;
                if (isok)
                {
                    // Maps the input linearly from 4..20 to 250..15000, e.g. 12 gives (8 / 16) *
                    // 14750 + 250 = 7625; inputs under 4 give values below 250.
                    value = (hxai.Value - 4f) / 16f * 14750f + 250f;
                    code = 0;
                }
                else
                {
                    code = -1;
                }
                result = code;
            }
            return result;
        }

        #endregion
        #region Get Status
        /// <summary>
        /// Returns -1 when disconnected or no output has that name; otherwise the output object's
        /// Value, which ActiveFloodLight sets after each successful write.
        /// </summary>
        private int GetLigthAndFFUStatus(int id, string name, out bool value)
        {
            int result;
            int code = 0;
            value = false;
            if (!_ebyteDAQControl.Connected)
            {
                result = -1;
            }
            else
            {
                HXDO dO = this._ebyteDAQControl.DOsCollect.FirstOrDefault((HXDO light) => light.Name == name);
                bool isok = dO != null;
                if (isok)
                {
                    value = dO.Value;
                    code = 0;
                }
                else
                {
                    code = -1;
                }
                result = code;
            }
            return result;
        }

        /// <summary>
        /// Same lookup as the status read, but over the digital inputs rather than the outputs.
        /// </summary>
        private int GetLigthAndFFUAlarmStatus(int id, string name, out bool value)
        {
            int result;
            int code = 0;
            value = false;
            if (!_ebyteDAQControl.Connected)
            {
                result = -1;
            }
            else
            {
                HXDI dO = this._ebyteDAQControl.DIsCollect.FirstOrDefault((HXDI light) => light.Name == name);
                bool isok = dO != null;
                if (isok)
                {
                    value = dO.Value;
                    code = 0;
                }
                else
                {
                    code = -1;
                }
                result = code;
            }
            return result;
        }
        public override int GetFloodlightStatus(int id, out bool value)
        {
            return GetLigthAndFFUStatus(id, "FloodLight" + ((id == 1) ? "" : id.ToString()), out value);
        }
        public override int GetSterilizingLampStatus(int id, out bool value)
        {
            return GetLigthAndFFUStatus(id, "SterilizingLamp" + ((id == 1) ? "" : id.ToString()), out value);
        }
        public override int GetFFUStatus(int id, out bool value)
        {
            return GetLigthAndFFUStatus(id, "FFU" + ((id == 1) ? "" : id.ToString()), out value);
        }
        public override int GetFFUAlarmStatus(int id, out bool value)
        {
            // Alarm inputs are named "AlarmStatus", "AlarmStatus2" and so on, using the same id
            // rule as the outputs.
            return GetLigthAndFFUAlarmStatus(id, "AlarmStatus" + ((id == 1) ? "" : id.ToString()), out value);
        }
        #endregion
    }
}
