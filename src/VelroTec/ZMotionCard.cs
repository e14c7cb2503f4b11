/*
 * Builds a motion-card driver object from an XML axis-map file. The public constructor first sets
 * the static axisFile path from the configuration directory, the platform, the optional project
 * name and ComMat.ComDeivice. It then finds the ControllerExternal element of the Controller whose
 * id matches the device name, and reads the card id, IP and communication mode from that element's
 * children. Finally it passes the same path to LoadConfig. The steps must run in this order:
 * LoadControllerNode reads the static path, and LoadCardSettings reads the node that
 * LoadControllerNode returns.
 */
namespace DriverManager.VelroTec
{
    using DataRWDalDrive;
    using DataRWDalDrive.Model;
    using global::DriverLibrary;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Runtime.CompilerServices;
    using System.Text;
    using System.Threading;
    using System.Xml;

    public partial class ZMotionCard : CardBase
    {
        /// <summary>
        /// Holds the ControllerExternal child of the matching Controller element. It is null when
        /// the file is missing, no Controller matches, or the match has no such child.
        /// </summary>
        private XmlNode controllerNode;
        private string platform;
        /// <summary>
        /// Static, so every instance shares one path, and each public construction overwrites it
        /// with the path it computed.
        /// </summary>
        public static string axisFile;
        public IntPtr g_handle;
        public int CardId;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string ip;

        private int cardState;
        private Dictionary<HXAxis, string> brakeOutputs;
        private Dictionary<HXAxis, string> servoOnOutputs;
        private Dictionary<HXAxis, string> fwdLimitInputs;
        private Dictionary<HXAxis, string> revLimitInputs;
        private Dictionary<HXAxis, string> homeInputs;
        private Dictionary<HXAxis, string> alarmInputs;
        private Dictionary<HXAxis, string> servoReadyInputs;
        private Dictionary<HXAxis, string> alarmClearOutputs;
        private bool isOpen;
        private IntPtr auxHandle;
        private object syncLock;
        private object ioLock;
        private Thread workerThread;
        private int instanceId;
        /// <summary>
        /// The card's own controller element: LoadConfig reads its axis, input, output and zone
        /// sections beside ControllerExternal.
        /// </summary>
        private XmlNode xmlConfig => controllerNode?.ParentNode;
        private int axisNumber;
        private string AminCoffsets, AmaxCoffsets;
        private int communicationMode;
        private bool disposed;
        private int lastCheckTick;
        private Timer statusTimer;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private ZMotionCard()
        {
            // The private constructor sets the same defaults but assigns no DeviceName, loads no
            // XML and leaves axisFile unchanged.
            this.controllerNode = null;
            this.platform = string.Empty;
            this.g_handle = IntPtr.Zero;
            this.CardId = 0;
            this.brakeOutputs = new Dictionary<HXAxis, string>();
            this.servoOnOutputs = new Dictionary<HXAxis, string>();
            this.fwdLimitInputs = new Dictionary<HXAxis, string>();
            this.revLimitInputs = new Dictionary<HXAxis, string>();
            this.homeInputs = new Dictionary<HXAxis, string>();
            this.alarmInputs = new Dictionary<HXAxis, string>();
            this.servoReadyInputs = new Dictionary<HXAxis, string>();
            this.alarmClearOutputs = new Dictionary<HXAxis, string>();
            this.isOpen = false;
            this.auxHandle = IntPtr.Zero;
            this.syncLock = new object();
            this.ioLock = new object();
            this.workerThread = null;
            // This default text stays in ip unless LoadCardSettings finds an IP element.
            this.ip = "运动控制卡";
            this.cardState = 0;
            this.instanceId = Utils.GetId();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ZMotionCard(string deviceName)
        {
            this.controllerNode = null;
            this.platform = string.Empty;
            this.g_handle = IntPtr.Zero;
            this.CardId = 0;
            this.brakeOutputs = new Dictionary<HXAxis, string>();
            this.servoOnOutputs = new Dictionary<HXAxis, string>();
            this.fwdLimitInputs = new Dictionary<HXAxis, string>();
            this.revLimitInputs = new Dictionary<HXAxis, string>();
            this.homeInputs = new Dictionary<HXAxis, string>();
            this.alarmInputs = new Dictionary<HXAxis, string>();
            this.servoReadyInputs = new Dictionary<HXAxis, string>();
            this.alarmClearOutputs = new Dictionary<HXAxis, string>();
            this.isOpen = false;
            this.auxHandle = IntPtr.Zero;
            this.syncLock = new object();
            this.ioLock = new object();
            this.workerThread = null;
            this.ip = "运动控制卡";
            this.cardState = 0;
            this.instanceId = Utils.GetId();
            this.DeviceName = deviceName;
            SoftwareInformation softwareInformation = ConfigurationManager.GetSoftwareInformation();
            // The project part is added only when ProjectName is non-empty. For example, with
            // platform P, an empty project name and ComDeivice D, the path is the configuration
            // directory + \AxisMap\P\ZMAxis_D.xml.
            ZMotionCard.axisFile = Path.GetDirectoryName(ConfigurationManager.GetConfigurationPath())
                + "\\AxisMap\\" + softwareInformation.PlatformsUsed
                + (string.IsNullOrEmpty(softwareInformation.ProjectName)
                ? string.Empty : BasicDtata.PaNameSplit + softwareInformation.ProjectName)
                + "\\ZMAxis_" + ComMat.ComDeivice + ".xml";
            // axisFile must already be set here, because LoadControllerNode reads the static field
            // rather than taking a parameter.
            this.controllerNode = this.LoadControllerNode(deviceName);
            this.LoadCardSettings();
            this.LoadConfig(ZMotionCard.axisFile);
            // platform is assigned only after LoadConfig runs, so it is still empty while the
            // configuration loads.
            this.platform = softwareInformation.PlatformsUsed;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private XmlNode LoadControllerNode(string deviceName)
        {
            // A missing file yields null without an exception. A file that exists but holds
            // malformed XML makes LoadXml throw.
            if (!File.Exists(axisFile))
                return null;
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(this.ReadAllText(axisFile));
            // Takes the first Controller under Root whose id attribute equals deviceName. Only its
            // ControllerExternal child is returned.
            XmlNode xmlNode = xmlDocument.SelectSingleNode("/Root/Controller[@id=\"" + deviceName + "\"]");
            if (xmlNode != null)
                return xmlNode.SelectSingleNode("ControllerExternal");
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private string ReadAllText(string path)
        {
            // FileShare.ReadWrite allows the read while another handle has the file open for
            // writing. The text is decoded as UTF-8.
            using (FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader streamReader = new StreamReader(fileStream, Encoding.UTF8))
                    return streamReader.ReadToEnd();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private string GetAttributeValue(XmlNode node, string name, string defaultValue)
        {
            string result;
            // A null node or a missing attribute returns the default. Otherwise the attribute
            // value is returned trimmed.
            if (node != null && node.Attributes[name] != null)
                result = node.Attributes[name].Value.Trim();
            else
                result = defaultValue;
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LoadCardSettings()
        {
            // With no node, CardId, IP and communicationMode keep their constructor or field
            // defaults.
            if (this.controllerNode == null)
                return;
            XmlNode xmlNode = this.controllerNode.SelectSingleNode("属性");
            if (xmlNode != null)
            {
                string innerText = xmlNode.InnerText.Trim();
                // Text that does not parse sets CardId to 0.
                int.TryParse(innerText, out this.CardId);
            }
            xmlNode = this.controllerNode.SelectSingleNode("IP地址");
            if (xmlNode != null)
            {
                // Assigned through the IP property, which stores the trimmed text as it is.
                this.IP = xmlNode.InnerText.Trim();
            }
            // If this element is absent, communicationMode keeps its field default of 0.
            xmlNode = this.controllerNode.SelectSingleNode("通信方式");
            if (xmlNode != null)
            {
                // TryParse always assigns its out argument, so text that does not parse leaves mode
                // at 0, not 1.
                int mode = 1;
                string modeText = xmlNode.InnerText.Trim();
                int.TryParse(modeText, out mode);
                this.SetCommunicationMode(mode);
            }
        }

        private void SetCommunicationMode(int mode)
        {
            // Only stores the mode; nothing else reacts to the change here.
            this.communicationMode = mode;
        }

        /// <summary>
        /// Text of the string table (hidden: "Key" + the id).
        /// </summary>
        private string DecryptString(int id)
        {
            // Appends the decimal id to the text Key, so an id of 5 gives Key5.
            return "Key" + id;
        }

        public string IP
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // The getter and setter read and write the field directly, with no validation or
                // locking.
                return this.ip;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.ip = value;
            }
        }
    }
}
