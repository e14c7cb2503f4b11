/*
 * Builds the set of device components held by a singleton and keyed by component name. The
 * constructor asks DBAccessor for the available software information, derives a per-device config
 * path under Resources, and loads that file's root node into nodeDeviceFile. If no usable root is
 * found, a built-in component list is chosen by device number. Otherwise each element under root
 * is turned into a component from its attributes. The private helpers are called only from the
 * constructor, and the static deviceFile path is overwritten on each construction.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using System.Text;
using DriverLibrary;
using System.Threading;
using DataRWDalDrive.Model;

namespace DriverManager.DriverLibrary
{
    /// <summary>
    /// Components are created only in the constructor. ComponentDic is public and mutable, so
    /// callers can still add or remove entries afterwards.
    /// </summary>
    public class ComponentsManager : Singleton<ComponentsManager>
    {
        /// <summary>
        /// The constructor replaces this value before any read, so this default is seen only if the
        /// field is read before the first construction.
        /// </summary>
        public static string deviceFile = AppDomain.CurrentDomain.BaseDirectory + "Config.xml";
        /// <summary>
        /// Xml格式的文件
        /// </summary>
        private XmlNode nodeDeviceFile = null;

        /// <summary>
        /// 组件集合
        /// </summary>
        public Dictionary<string, ComponentBase> ComponentDic = new Dictionary<string, ComponentBase>();

        public ComponentsManager()
        {
            SoftwareInformation softwareInformation = DBAccessor.GetAvailableSoftwareInformation();
            // For example, device number D03 with serial S7 gives BaseDirectory plus
            // "Resources\D03_S7_Config.xml", while a null or empty serial gives
            // "Resources\D03_Config.xml".
            deviceFile = AppDomain.CurrentDomain.BaseDirectory + "Resources" + "\\" + softwareInformation.software_device_number + (string.IsNullOrEmpty(softwareInformation.serial_number) ? string.Empty : ("_" + softwareInformation.serial_number)) + "_Config.xml";
            // The method returns null in every case, so its result reaches this constructor only
            // through nodeDeviceFile.
            GetLoginsFileSource();
            if (nodeDeviceFile == null)
            {
                string sDeviceNumber = softwareInformation.software_device_number;
                // D01 gets axes and tips, and D02 adds a gripper built with "Grippers". D04 and
                // D05 use "Gripper" and add a distance measurer. D03 and D06 also add a support,
                // with D06 passing "Tips2" to TipsComp. Any other device number leaves
                // ComponentDic empty.
                if (sDeviceNumber == "D01")
                {
                    AxesComp axesComp = new AxesComp("Axes");
                    axesComp.Name = "Axes_1";
                    // Every layout pauses 500 ms between component constructions: D01 waits 0.5 s,
                    // D02 waits 1 s, and D03 through D06 each wait 2 s.
                    Thread.Sleep(500);
                    TipsComp tipsComp = new TipsComp("Tips");
                    tipsComp.Name = "Tips_1";
                    ComponentDic.Add(axesComp.Name, axesComp);
                    ComponentDic.Add(tipsComp.Name, tipsComp);
                }
                else if (sDeviceNumber == "D02")
                {
                    AxesComp axesComp = new AxesComp("Axes");
                    axesComp.Name = "Axes_1";
                    Thread.Sleep(500);
                    TipsComp tipsComp = new TipsComp("Tips");
                    tipsComp.Name = "Tips_1";
                    Thread.Sleep(500);
                    GrippersComp gripperComp = new GrippersComp("Grippers");
                    gripperComp.Name = "Gripper_1";
                    ComponentDic.Add(axesComp.Name, axesComp);
                    ComponentDic.Add(tipsComp.Name, tipsComp);
                    ComponentDic.Add(gripperComp.Name, gripperComp);
                }
                else if (sDeviceNumber == "D03")
                {
                    AxesComp axesComp = new AxesComp("Axes");
                    axesComp.Name = "Axes_1";
                    Thread.Sleep(500);
                    TipsComp tipsComp = new TipsComp("Tips");
                    tipsComp.Name = "Tips_1";
                    Thread.Sleep(500);
                    GrippersComp gripperComp = new GrippersComp("Gripper");
                    gripperComp.Name = "Gripper_1";
                    Thread.Sleep(500);
                    DistaneMeasuresComp distanceMeasureComp = new DistaneMeasuresComp("DistanceMeasurer");
                    distanceMeasureComp.Name = "DistanceMeasurer_1";
                    Thread.Sleep(500);
                    SupportsComp supportsComp = new SupportsComp("Support");
                    supportsComp.Name = "Support_1";
                    ComponentDic.Add(axesComp.Name, axesComp);
                    ComponentDic.Add(tipsComp.Name, tipsComp);
                    ComponentDic.Add(gripperComp.Name, gripperComp);
                    ComponentDic.Add(distanceMeasureComp.Name, distanceMeasureComp);
                    ComponentDic.Add(supportsComp.Name, supportsComp);
                }
                else if (sDeviceNumber == "D04" || sDeviceNumber == "D05")
                {
                    AxesComp axesComp = new AxesComp("Axes");
                    axesComp.Name = "Axes_1";
                    Thread.Sleep(500);
                    TipsComp tipsComp = new TipsComp("Tips");
                    tipsComp.Name = "Tips_1";
                    Thread.Sleep(500);
                    GrippersComp gripperComp = new GrippersComp("Gripper");
                    gripperComp.Name = "Gripper_1";
                    Thread.Sleep(500);
                    DistaneMeasuresComp distanceMeasureComp = new DistaneMeasuresComp("DistanceMeasurer");
                    distanceMeasureComp.Name = "DistanceMeasurer_1";
                    Thread.Sleep(500);
                    ComponentDic.Add(axesComp.Name, axesComp);
                    ComponentDic.Add(tipsComp.Name, tipsComp);
                    ComponentDic.Add(gripperComp.Name, gripperComp);
                    ComponentDic.Add(distanceMeasureComp.Name, distanceMeasureComp);
                }
                else if (sDeviceNumber == "D06")
                {
                    AxesComp axesComp = new AxesComp("Axes");
                    axesComp.Name = "Axes_1";
                    Thread.Sleep(500);
                    TipsComp tipsComp = new TipsComp("Tips2");
                    tipsComp.Name = "Tips_1";
                    Thread.Sleep(500);
                    GrippersComp gripperComp = new GrippersComp("Gripper");
                    gripperComp.Name = "Gripper_1";
                    Thread.Sleep(500);
                    DistaneMeasuresComp distanceMeasureComp = new DistaneMeasuresComp("DistanceMeasurer");
                    distanceMeasureComp.Name = "DistanceMeasurer_1";
                    Thread.Sleep(500);
                    SupportsComp supportsComp = new SupportsComp("Support");
                    supportsComp.Name = "Support_1";
                    ComponentDic.Add(axesComp.Name, axesComp);
                    ComponentDic.Add(tipsComp.Name, tipsComp);
                    ComponentDic.Add(gripperComp.Name, gripperComp);
                    ComponentDic.Add(distanceMeasureComp.Name, distanceMeasureComp);
                    ComponentDic.Add(supportsComp.Name, supportsComp);
                }
                // Returning here keeps the loop below from enumerating a null root node.
                return;
            }
            // Every element child of root is read as one component. It needs name, type and comp_name
            // attributes, and a missing attribute becomes an empty string.
            foreach (var item in nodeDeviceFile)
            {
                XmlNode node = (XmlNode)item;
                if (node.NodeType != XmlNodeType.Element)
                    continue;
                string sName = GetResourcesXmlAttributes(node, "name", string.Empty);
                string sTypeName = GetResourcesXmlAttributes(node, "type", string.Empty);
                // The type attribute must hold at least one comma, and the trimmed second
                // comma-separated field picks the component class. For example, "X, Gripper"
                // yields "Gripper". With no comma, such as a missing attribute read as an empty
                // string, Split returns one element and indexing [1] throws
                // IndexOutOfRangeException.
                string sKey = sTypeName.Split(',')[1];
                string sCompName = GetResourcesXmlAttributes(node, "comp_name", string.Empty);
                sKey = sKey.Trim();

                // Matching is exact and case-sensitive, and a key other than these five is skipped
                // without error.
                if (sKey == "Axes")
                {
                    // comp_name goes to the component constructor, while name becomes both the
                    // Name property and the dictionary key.
                    AxesComp axesComp = new AxesComp(sCompName);
                    axesComp.Name = sName;
                    ComponentDic.Add(axesComp.Name, axesComp);
                }
                else if (sKey == "Tips")
                {
                    TipsComp tipsComp = new TipsComp(sCompName);
                    tipsComp.Name = sName;
                    ComponentDic.Add(tipsComp.Name, tipsComp);
                }
                else if (sKey == "Gripper")
                {
                    GrippersComp gripperComp = new GrippersComp(sCompName);
                    gripperComp.Name = sName;
                    ComponentDic.Add(gripperComp.Name, gripperComp);
                }
                else if (sKey == "DistaneMeasure")
                {
                    DistaneMeasuresComp distanceMeasureComp = new DistaneMeasuresComp(sCompName);
                    distanceMeasureComp.Name = sName;
                    ComponentDic.Add(distanceMeasureComp.Name, distanceMeasureComp);
                }
                else if (sKey == "Support")
                {
                    SupportsComp supportsComp = new SupportsComp(sCompName);
                    supportsComp.Name = sName;
                    ComponentDic.Add(supportsComp.Name, supportsComp);
                }
            } // end for
        }

        /// <summary>
        /// 读取文件
        /// </summary>
        private string ReadFile(string fileName)
        {
            string sString = string.Empty;
            // FileShare.ReadWrite lets the file be opened even while another process has it open
            // for writing.
            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // Reading uses UTF-8 unless the StreamReader detects a byte order mark for another
                // encoding.
                using (StreamReader sr = new StreamReader(fs, Encoding.UTF8))
                {
                    sString = sr.ReadToEnd();
                }
            }
            return sString;
        }

        /// <summary>
        /// 读取设备配置文件的根节点
        /// </summary>
        /// <returns></returns>
        private XmlNode GetLoginsFileSource()
        {
            // A missing file leaves nodeDeviceFile unchanged, which is null on a fresh instance.
            if (!File.Exists(deviceFile))
            {
                return null;
            }
            var loginNodeString = ReadFile(deviceFile);
            XmlDocument LoginXml = new XmlDocument();
            // LoadXml throws XmlException on malformed content, and that exception propagates out
            // of the constructor.
            LoginXml.LoadXml(loginNodeString);
            // SelectSingleNode returns null when the document element is not named root, so the
            // constructor falls back to the built-in layout.
            nodeDeviceFile = LoginXml.SelectSingleNode("root");
            return null;
        }

        /// <summary>
        /// 获取文件上的属性
        /// </summary>
        /// <param name="node"></param>
        /// <param name="sKey"></param>
        /// <returns></returns>
        private string GetResourcesXmlAttributes(XmlNode node, string sKey, string sReturnDefault = null)
        {
            if (node == null)
                return sReturnDefault;
            // Attributes is null for non-element nodes. The constructor passes only elements here,
            // so this lookup is reached only with a non-null collection.
            if (node.Attributes[sKey] == null)
            {
                return sReturnDefault;
            }
            // Present values are trimmed, while the default is returned unchanged.
            return node.Attributes[sKey].Value.Trim();
        }
    }
}
