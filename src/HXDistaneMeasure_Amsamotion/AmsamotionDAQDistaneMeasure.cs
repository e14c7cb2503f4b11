/*
 * Loads one device's distance-sensor channel settings from an XML file and turns analog samples
 * from an acquisition bus into distances. The constructor builds the config path from software
 * information and picks the Template whose NameSpace equals the device name. It then reads the
 * driver name and adds one HXDistaneMeasure per Modbus child element to DistaneMeasureCollect.
 * Initial must run before Open or any read, because it fetches Bus from DeviceManager by that
 * driver name. GetDistance takes several samples through ReadAI, drops outliers, averages the
 * rest, and GetRealValue scales the averaged fraction into the channel's MinValue..MaxValue span.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using DriverLibrary;
using DriverManager.DriverLibrary;
using System.IO;
using DataRWDalDrive.Model;
using Newtonsoft.Json;

namespace DriverManager.HXDistaneMeasure_Amsamotion
{
    /// <summary>
    /// 安速的多功能采集卡（测距模块）
    /// </summary>
    public class AmsamotionDAQDistaneMeasure : DistaneMeasureBase
    {
        /// <summary>
        /// 安速的多功能采集卡总线
        /// </summary>
        private AmsamotionDAQDriverBus Bus = null;

        /// <summary>
        /// Static, so it is shared by all instances; each constructor call overwrites it with a
        /// path that has a device-specific prefix, and the last constructed instance decides the
        /// value.
        /// </summary>
        public static string configFile = AppDomain.CurrentDomain.BaseDirectory + @"\Config\DaqConfig.xml";

        /// <summary>
        /// 节点数据
        /// </summary>
        private XmlNode nodeData;

        /// <summary>
        /// 资源是否已释放
        /// </summary>
        private bool disposed = false;

        /// <summary>
        /// Modbus起始地址
        /// </summary>
        private int RowModbusStartAddress = 0;

        /// <summary>
        /// Filled from the inner text of the Data node's name element; Initial uses it as the key
        /// into DeviceManager.DeviceDic, so it must match the key of the bus registered there.
        /// </summary>
        public string DriverName { get; set; }
        /// <summary>
        /// 无参数构造（工程上禁止）
        /// </summary>
        private AmsamotionDAQDistaneMeasure() : base() { }


        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="deviceName">设备名称</param>
        public AmsamotionDAQDistaneMeasure(string deviceName) : base()
        {
            this.DeviceName = deviceName;
            // The file name is built from the software device number, plus "_" and the serial
            // number when that is not empty. For example, number D1 and serial S2 give
            // Config\D1_S2DaqConfig.xml, and an empty serial gives Config\D1DaqConfig.xml.
            SoftwareInformation soft = DBAccessor.GetAvailableSoftwareInformation();
            configFile = AppDomain.CurrentDomain.BaseDirectory + @"\Config\" + soft.software_device_number + (string.IsNullOrEmpty(soft.serial_number) ? string.Empty : "_" + soft.serial_number) + @"DaqConfig.xml";
            // The order matters: configFile must be set before LoadConfig reads it, and nodeData
            // must be set before LoadDriverName and LoadProp query it.
            nodeData = LoadConfig(deviceName);
            LoadDriverName();
            LoadProp(configFile);
        }

        /// <summary>
        /// 加载配置
        /// </summary>
        /// <param name="deviceName"></param>
        private XmlNode LoadConfig(string deviceName)
        {
            bool isHaveRootNode = false;
            string fileContent = string.Empty;
            XmlDocument document = new XmlDocument();
            // If the file does not exist, the document stays empty, so the XPath below finds
            // nothing and the method returns null.
            isHaveRootNode = File.Exists(configFile);
            if (isHaveRootNode)
            {
                fileContent = ReadFileContent(configFile);
                document.LoadXml(fileContent);
            }
            // Only the first Template whose NameSpace attribute equals deviceName is used; its
            // Data child holds the name and Modbus settings.
            XmlNode rootNode = document.SelectSingleNode("ChildItems/Template[@NameSpace='" + deviceName + "']");
            XmlNode node = null;
            if (rootNode != null)
            {
                node = rootNode.SelectSingleNode("Data");
            }
            return node;
        }

        private string ReadFileContent(string fileName)
        {
            // FileShare.ReadWrite lets the file be read while another process still has it open
            // for writing.
            using (FileStream fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (StreamReader sr = new StreamReader(fileStream, System.Text.Encoding.UTF8))
                {
                    return sr.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// 从节点读取参数
        /// </summary>
        /// <param name="node"></param>
        /// <param name="name"></param>
        /// <param name="defaultVal"></param>
        /// <returns></returns>
        private string GetValueFromNode(XmlNode node, string name, string defaultVal)
        {
            string retVal;
            // A missing node or a missing attribute both give defaultVal; a present but empty
            // attribute gives an empty string, not the default.
            if (node != null && node.Attributes[name] != null)
                retVal = node.Attributes[name].Value.Trim();
            else
                retVal = defaultVal;
            return retVal;
        }

        /// <summary>
        /// 读取驱动名称
        /// </summary>
        private void LoadDriverName()
        {
            XmlNode nameNode = nodeData.SelectSingleNode("name");
            if (nameNode != null)
            {
                this.DriverName = nameNode.InnerXml.Trim();
            }
        }

        /// <summary>
        /// 加载测距配置
        /// </summary>
        /// <returns></returns>
        private void LoadProp(string fileName)
        {
            try
            {
                // The float and int settings below use TryParse, so text that does not parse
                // becomes 0. id and startAddress use Convert.ToInt32, which throws on non-numeric
                // text; the catch then logs the error, and the channels added before the bad one
                // stay in DistaneMeasureCollect.
                XmlNode parentNode = nodeData.SelectSingleNode("Modbus");
                // A Modbus node without startAddress, or no Modbus node, gives a start
                // address of 0.
                RowModbusStartAddress = Convert.ToInt32( GetValueFromNode(parentNode, "startAddress", "0"));
                if (parentNode != null)
                {
                    XmlNodeList nodeList = parentNode.ChildNodes;
                    foreach (XmlNode node in nodeList)
                    {
                        // Skips comments, text and whitespace nodes, so only elements become
                        // channels.
                        if (node.NodeType != XmlNodeType.Element)
                        {
                            continue;
                        }
                        HXDistaneMeasure item = new HXDistaneMeasure();
                        item.MeasureId = Convert.ToInt32(GetValueFromNode(node, "id", "0"));
                        item.Name = GetValueFromNode(node, "name", string.Empty);
                        float.TryParse(GetValueFromNode(node, "minvalue", "0"), out float minValue);
                        item.MinValue = minValue;
                        float.TryParse(GetValueFromNode(node, "maxvalue", "0"), out float maxValue);
                        item.MaxValue = maxValue;
                        float.TryParse(GetValueFromNode(node, "maxDistanceInPlate", "0"), out float maxDistanceInPlate);
                        item.MaxDistanceInPlate = maxDistanceInPlate;
                        float.TryParse(GetValueFromNode(node, "maxDistanceInVision", "0"), out float maxDistanceInVision);
                        item.MaxDistanceInVision = maxDistanceInVision;
                        float.TryParse(GetValueFromNode(node, "heightTolerance", "0"), out float heightTolerance);
                        item.HeightTolerance = heightTolerance;
                        float.TryParse(GetValueFromNode(node, "channelPosOffsetX", "0"), out float channelPosOffsetX);
                        item.ChannelPosOffsetX = channelPosOffsetX;
                        float.TryParse(GetValueFromNode(node, "channelPosOffsetY", "0"), out float channelPosOffsetY);
                        item.ChannelPosOffsetY = channelPosOffsetY;
                        float.TryParse(GetValueFromNode(node, "channelPosOffsetZ", "0"), out float channelPosOffsetZ);
                        item.ChannelPosOffsetZ = channelPosOffsetZ;

                        int.TryParse(GetValueFromNode(node, "rowsOfMeasurePoint", "0"), out int rowsOfMeasurePoint);
                        item.RowsOfMeasurePoint = rowsOfMeasurePoint;
                        int.TryParse(GetValueFromNode(node, "columnsOfMeasurePoint", "0"), out int columnsOfMeasurePoint);
                        item.ColumnsOfMeasurePoint = columnsOfMeasurePoint;

                        float.TryParse(GetValueFromNode(node, "marginLROfMeasureRegion", "0"), out float marginLROfMeasureRegion);
                        item.MarginLROfMeasureRegion = marginLROfMeasureRegion;
                        float.TryParse(GetValueFromNode(node, "marginTBOfMeasureRegion", "0"), out float marginTBOfMeasureRegion);
                        item.MarginTBOfMeasureRegion = marginTBOfMeasureRegion;
                        int.TryParse(GetValueFromNode(node, "delayTimeToMeasureAfterMove", "0"), out int delayTimeToMeasureAfterMove);
                        item.DelayTimeToMeasureAfterMove = delayTimeToMeasureAfterMove;

                        // Each element child of Modbus becomes one channel, in document order,
                        // including nodes of any element name.
                        DistaneMeasureCollect.Add(item);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("HXDistaneMeasure_Amsamotion - 解析测距配置信息出错： ", ex);
            }
        }

        public override bool Connected
        {
            get
            {
                // Refreshed from the bus on every read, so a value stored through the setter lasts
                // only until the next get.
                _connected = Bus != null && Bus.Connected;
                return _connected;
            }
            set { _connected = value; }
        }

        /// <summary>
        /// 采集卡初始化
        /// </summary>
        /// <returns></returns>
        public override int Initial()
        {
            int retRes = 0;

            // The cast with as yields null if the registered device is not an
            // AmsamotionDAQDriverBus.
            Bus = Singleton<DeviceManager>.Instance.DeviceDic[this.DriverName] as AmsamotionDAQDriverBus;

            retRes = Bus.Initial();

            this.IsRunning = false;

            this.IsStop = false;

            int result = retRes;

            return result;
        }

        /// <summary>
        /// 连接
        /// </summary>
        /// <returns></returns>
        public override int Open()
        {
            int retRes;
            bool readyToOpen;

            retRes = 0;

            // When the bus is already connected, Open skips it and returns 0.
            readyToOpen = !Bus.Connected;

            if (readyToOpen)
            {
                retRes = Bus.Open();
            }

            this.IsRunning = false;
            this.IsStop = false;

            return retRes;
        }

        /// <summary>
        /// 关闭
        /// </summary>
        /// <returns></returns>
        public override int Close()
        {
            bool closeable= Bus != null;
            int retres = 0;

            if (closeable)
            {
                // Closes the bus itself; the return value is 0 whether or not a bus existed.
                Bus.Close();
            }
            this.IsRunning = false;
            this.IsStop = false;

            return retres;
        }

        public override void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The disposed flag makes a second Dispose call do nothing, so Close runs at most once
            // through this path.
            if (!this.disposed)
            {
                Close();
                this.disposed = true;
            }
        }

        /// <summary>
        /// 读取AI值
        /// </summary>
        /// <param name="aiName">AI名称</param>
        /// <param name="value">返回</param>
        /// <returns></returns>
        private int ReadAI(string aiName, out float value, int samplingCount = 5)
        {
            int retRes = 0;
            value = 0;
            // samplingCount must be at least 1, because Min and Max below throw on an empty array.
            float[] allvalues = new float[samplingCount];
            if (!Bus.Connected)
            {
                retRes = -1;
            }
            else
            {
                HXAI item = Bus.AIsCollect.FirstOrDefault(q => q.Name == aiName);
                if (item == null)
                {
                    retRes = -1;
                }
                else
                {
                    int times = 0;
                    int returnValue = 0;
                    //读取新值
                    while (times < samplingCount)
                    {
                        // Every sample is read, but the result code kept is the one from the final
                        // read only.
                        returnValue = Bus.ReadAI(item, out allvalues[times]);
                        times++;
                    }
                    retRes = returnValue;
                    if (returnValue == 0)
                    {
                        LogHelper.Debug("测距传感器采样值：" + JsonConvert.SerializeObject(allvalues));
                        float min = allvalues.Min();
                        float max = allvalues.Max();
                        // Out-of-range samples are filtered first, then one copy each of the whole
                        // array's min and max is removed. For example, [0.2, 0.3, 0.25, 0.9, 0.22]
                        // loses 0.2 and 0.9 and averages to about 0.257. For [-0.1, 0.3, 0.31,
                        // 0.32, 1.2], the min and max are already filtered out, so nothing more is
                        // removed and the average is 0.31.
                        List<float> valueList = allvalues.ToList();
                        // The bus gives each sample as a fraction of the channel's MinValue..MaxValue
                        // span, so a sample outside that range lies below 0 or above 1.
                        valueList.RemoveAll(q => q < 0f || q > 1f);
                        valueList.Remove(min);
                        valueList.Remove(max);
                        // With one sample, or two samples, every value is removed, so value stays
                        // 0 while the result is still success; at least three in-range samples are
                        // needed for a non-zero average.
                        if (valueList.Count > 0)
                        {
                            value = valueList.Average();
                        }
                        // Stores the trimmed average on the bus's AI item, so other readers of
                        // AIsCollect see the latest fraction.
                        item.Value = value;
                        LogHelper.Debug(string.Format("测距传感器： 读取值 = {0}", value));
                    }
                }
            }

            return retRes;

        }

        /// <summary>
        /// 获取测距传感器测距值
        /// </summary>
        /// <param name="hxDistaneMeasure"></param>
        /// <param name="value"></param>
        /// <param name="samplingCount"></param>
        /// <returns></returns>
        public override int GetDistance(HXDistaneMeasure hxDistaneMeasure, out float value, int samplingCount = 5)
        {
            int retRes = 0;
            value = 0;
            if (!Bus.Connected)
            {
                retRes = -1;
            }
            else
            {
                // The channel is matched to a bus AI by name, so HXDistaneMeasure.Name must equal
                // the HXAI.Name on the bus.
                retRes = ReadAI(hxDistaneMeasure.Name, out value, samplingCount);
                if (retRes == 0)
                {
                    value = GetRealValue(hxDistaneMeasure, value);
                    LogHelper.Debug(string.Format("测距传感器： 测距值 = {0}", value));
                }
            }
            return retRes;
        }

        /// <summary>
        /// 获取真实值，按最小值与最大值线性换算
        /// </summary>
        /// <param name="hxDistaneMeasure"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        private float GetRealValue(HXDistaneMeasure hxDistaneMeasure, float value)
        {
            // Linear scaling from a 0..1 fraction. For example, MinValue 10, MaxValue 50 and value
            // 0.25 give 0.25 * 40 + 10 = 20. A reading left at 0 maps to MinValue.
            float realValue = value * (hxDistaneMeasure.MaxValue - hxDistaneMeasure.MinValue) + hxDistaneMeasure.MinValue;
            return realValue;
        }

    }
}
