/*
 * Builds the program's hardware driver objects from an XML device list. The constructor takes the
 * file name from the software record returned by the database. ReadDeviceFile loads the file and
 * keeps its equipment_list node. InitDevice walks that node's child elements, creates one driver
 * object per recognised type and stores it in DeviceDic. deviceListNode is the only state passed
 * from reading to building, so the two calls must run in that order, and a missing file or missing
 * equipment_list node leaves DeviceDic empty.
 */
using DataRWDalDrive.Model;
using DriverManager.FFU_AAF;
using DriverManager.VelroTec;
using DriverManager.HXDistaneMeasure_Amsamotion;
using DriverManager.HXGripper_DH;
using DriverManager.HXGripper_HC;
using DriverManager.HXGripper_RM;
using DriverManager.HXSupport_EbyteDAQ;
using DriverManager.HXTip_CALLAVIO_SMTP2;
using DriverManager.HXTip_Belbetor;
using DriverManager.HXTip_Motion;
using DriverManager.HXTip_SOCON_SCM4;
using DriverManager.HXTip_SOCON_ST1000;
using DriverManager.PrivaVia;
using DriverLibrary;
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace DriverManager.DriverLibrary
{
    public class DeviceManager : Singleton<DeviceManager>
    {
        /// <summary>
        /// 驱动设备配置文件名称
        /// </summary>
        public static string deviceFile = AppDomain.CurrentDomain.BaseDirectory + "Data//设备.xml";

        /// <summary>
        /// Stays null until ReadDeviceFile finds an equipment_list element; InitDevice treats null
        /// as "no devices".
        /// </summary>
        private XmlNode deviceListNode = null;

        /// <summary>
        /// Keyed by each driver's DeviceName property; Dictionary.Add throws ArgumentException if
        /// two configured devices produce the same name, which aborts construction.
        /// </summary>
        public Dictionary<string, DeviceBase> DeviceDic = new Dictionary<string, DeviceBase>();

        public DeviceManager(){
            SoftwareInformation softwareInformation = DBAccessor.GetAvailableSoftwareInformation();
            // Example: software_device_number "A01" with serial_number "S9" gives
            // "Data//A01_S9_设备.xml"; a null or empty serial drops the underscore part, giving
            // "Data//A01_设备.xml".
            deviceFile = AppDomain.CurrentDomain.BaseDirectory + "Data//" + 
                softwareInformation.software_device_number +
                (string.IsNullOrEmpty(softwareInformation.serial_number) ? 
                string.Empty : "_" + softwareInformation.serial_number) + 
                "_设备.xml";
            // Must run before InitDevice because it is the step that fills deviceListNode.
            ReadDeviceFile();
            InitDevice();
        }

        private void InitDevice(){
            // Ids start at 1 and count element children in document order, including ones later
            // ignored by the default case; e.g. elements of types 驱动卡, unknown, 驱动轴 get ids 1, 2
            // and 3, and only 1 and 3 are stored.
            int deviceid = 0;
            if (deviceListNode == null)
            {
                return;
            }
            foreach (XmlNode node in deviceListNode)
            {
                // Comments and whitespace nodes under equipment_list are skipped here so they
                // neither consume an id nor reach the attribute lookups.
                if (node.NodeType != XmlNodeType.Element)
                {
                    continue;
                }
                deviceid++;
                // A missing device_name attribute yields an empty string, which is still passed to
                // the driver constructor.
                string name = GetNodeAttribute(node, "device_name", string.Empty);
                // The device type is the second comma-separated field of device_compoun; a value
                // with no comma, or a missing attribute (empty string), gives a one-element array
                // and compoun[1] throws IndexOutOfRangeException.
                string[] compoun = GetNodeAttribute(node, "device_compoun", string.Empty).Split(new char[] { ',' });
                // Example: device_compoun "3, 移液器 " trims to "移液器" and creates a SOCONTips; only
                // an exact match of the trimmed text selects a case.
                switch (compoun[1].Trim())
                {
                    case "驱动卡":
                        // Every case follows the same pattern: construct the driver from the
                        // configured name, stamp the running id, then register it under the
                        // driver's own DeviceName.
                        ZMotionCardBus zMotionCardBus = new ZMotionCardBus(name);
                        zMotionCardBus.DeviceId = deviceid;
                        DeviceDic.Add(zMotionCardBus.DeviceName, zMotionCardBus);
                        break;
                    case "驱动轴":
                        ZMotionCard zMotionCard = new ZMotionCard(name);
                        zMotionCard.DeviceId = deviceid;
                        DeviceDic.Add(zMotionCard.DeviceName, zMotionCard);
                        break;
                    case "移液器":
                        SOCONTips SOCONTips = new SOCONTips(name);
                        SOCONTips.DeviceId = deviceid;
                        DeviceDic.Add(SOCONTips.DeviceName, SOCONTips);
                        break;
                    case "移液器_含精密XYZ":
                        SOCONMATips SOCONMATips = new SOCONMATips(name);
                        SOCONMATips.DeviceId = deviceid;
                        DeviceDic.Add(SOCONMATips.DeviceName, SOCONMATips);
                        break;
                    case "精密XYZ":
                        SOCONXYZTips SOCONXYZTips = new SOCONXYZTips(name);
                        SOCONXYZTips.DeviceId = deviceid;
                        DeviceDic.Add(SOCONXYZTips.DeviceName, SOCONXYZTips);
                        break;
                    case "运动平台":
                        MotionTips MotionTips = new MotionTips(name);
                        MotionTips.DeviceId = deviceid;
                        DeviceDic.Add(MotionTips.DeviceName, MotionTips);
                        break;
                    case "枪头库":
                        BelbetorTips BelbetorTips = new BelbetorTips(name);
                        BelbetorTips.DeviceId = deviceid;
                        DeviceDic.Add(BelbetorTips.DeviceName, BelbetorTips);
                        break;
                    case "枪头架":
                        CALLAVIOTips CALLAVIOTips = new CALLAVIOTips(name);
                        CALLAVIOTips.DeviceId = deviceid;
                        DeviceDic.Add(CALLAVIOTips.DeviceName, CALLAVIOTips);
                        break;
                    case "电机驱动器":
                        HCMotorDriverBus HCMotorDriverBus = new HCMotorDriverBus(name);
                        HCMotorDriverBus.DeviceId = deviceid;
                        DeviceDic.Add(HCMotorDriverBus.DeviceName, HCMotorDriverBus);
                        break;
                    case "夹爪设备":
                        HCGripper HCGripper = new HCGripper(name);
                        HCGripper.DeviceId = deviceid;
                        DeviceDic.Add(HCGripper.DeviceName, HCGripper);
                        break;
                    case "谐动电机驱动器":
                        DHDriverBus DHDriverBus = new DHDriverBus(name);
                        DHDriverBus.DeviceId = deviceid;
                        DeviceDic.Add(DHDriverBus.DeviceName, DHDriverBus);
                        break;
                    case "谐动夹爪设备":
                        DHGripper DHGripper = new DHGripper(name);
                        DHGripper.DeviceId = deviceid;
                        DeviceDic.Add(DHGripper.DeviceName, DHGripper);
                        break;
                    case "电动夹爪驱动器":
                        RMDriverBus RMDriverBus = new RMDriverBus(name);
                        RMDriverBus.DeviceId = deviceid;
                        DeviceDic.Add(RMDriverBus.DeviceName, RMDriverBus);
                        break;
                    case "电动夹爪设备":
                        RMGripper RMGripper = new RMGripper(name);
                        RMGripper.DeviceId = deviceid;
                        DeviceDic.Add(RMGripper.DeviceName, RMGripper);
                        break;
                    case "Camera支撑杆_支持":
                        EbyteDAQDriverBus EbyteDAQDriverBus = new EbyteDAQDriverBus(name);
                        EbyteDAQDriverBus.DeviceId = deviceid;
                        DeviceDic.Add(EbyteDAQDriverBus.DeviceName, EbyteDAQDriverBus);
                        break;
                    case "Camera支撑杆_具体Camera":
                        EbyteDAQSupport EbyteDAQSupport = new EbyteDAQSupport(name);
                        EbyteDAQSupport.DeviceId = deviceid;
                        DeviceDic.Add(EbyteDAQSupport.DeviceName, EbyteDAQSupport);
                        break;
                    case "激光测距仪":
                        AmsamotionDAQDriverBus AmsamotionDAQDriverBus = new AmsamotionDAQDriverBus(name);
                        AmsamotionDAQDriverBus.DeviceId = deviceid;
                        DeviceDic.Add(AmsamotionDAQDriverBus.DeviceName, AmsamotionDAQDriverBus);
                        break;
                    case "激光测距计":
                        AmsamotionDAQDistaneMeasure AmsamotionDAQDistaneMeasure = new AmsamotionDAQDistaneMeasure(name);
                        AmsamotionDAQDistaneMeasure.DeviceId = deviceid;
                        DeviceDic.Add(AmsamotionDAQDistaneMeasure.DeviceName, AmsamotionDAQDistaneMeasure);
                        break;
                    case "FFU驱动器":
                        AAFFFU AAFFFU = new AAFFFU(name);
                        AAFFFU.DeviceId = deviceid;
                        DeviceDic.Add(AAFFFU.DeviceName, AAFFFU);
                        break;
                    // Unrecognised types create nothing, but the id already incremented for them
                    // is not reused.
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// 读取设备列表XML文件
        /// </summary>
        /// <returns></returns>
        private XmlNode ReadDeviceFile(){
            bool isFileExist;
            string xmlText="";
            XmlDocument xmlDocument;
            // Initialised to null and not reassigned; the parsed result is handed on through
            // deviceListNode instead.
            XmlNode BssXmlNode = null;
            // The loop body runs once; break is used to leave early when the file is absent,
            // skipping parsing entirely.
            do
            {
                //检查路径是否合法
                isFileExist = File.Exists(deviceFile);
                if (!isFileExist)
                {
                    break;
                }       
                xmlText = ReadAllText(deviceFile);
                xmlDocument = new XmlDocument();
                // LoadXml throws XmlException on malformed content, which propagates out of the
                // constructor.
                xmlDocument.LoadXml(xmlText);
                // "//" searches the whole document, so the first equipment_list element at any
                // depth is used; none found leaves deviceListNode null.
                deviceListNode = xmlDocument.SelectSingleNode("//equipment_list");
                break;
            } while (true);
            return BssXmlNode;
            
        }

        /// <summary>
        /// 获取文件路径下的文本
        /// </summary>
        /// <param name="path">文件路径</param>
        private string ReadAllText(string path)
        {
            // FileShare.ReadWrite lets the file be read even while another process holds it open
            // for writing.
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader sr = new StreamReader(fs, System.Text.Encoding.UTF8))
            {
                return sr.ReadToEnd();
            }

        }

        /// <summary>
        /// 获取目标节点的属性
        /// </summary>
        /// <param name="node">初始节点</param>
        /// <param name="attribute">属性</param>
        /// <param name="defval">空值状态返回值</param>
        /// <returns></returns>
        private string GetNodeAttribute(XmlNode node, string attribute, string defval)
        {
            // The default is returned when the node is null or lacks the attribute; otherwise the
            // value comes back with surrounding whitespace trimmed.
            string result = defval;
            if (node != null)
            {
                if (node.Attributes[attribute] != null)
                {
                    result = node.Attributes[attribute].Value.Trim();
                }
            }
            return result;
        }




    }
}
