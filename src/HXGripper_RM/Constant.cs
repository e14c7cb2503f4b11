/*
 * Holds the constant strings for reading the RM gripper settings file: its relative path, pieces
 * of an XPath that selects a device by name, the element and attribute names inside it, and a log
 * message for read failures.
 */
namespace DriverManager.HXGripper_RM
{
    /// <summary>
    /// File, node and attribute names of the RM gripper settings file.
    /// </summary>
    public static class Constant
    {
        /// <summary>
        /// The path is relative and uses a Windows backslash separator.
        /// </summary>
        public const string FileNameHXGripper = "Config\\HXGripper.xml";

        /// <summary>XPath of a gripper device: XmlNodeGrippers + device name + XmlNodeGripper.</summary>
        public const string XmlNodeGrippers = "//device[@name='";
        public const string XmlNodeGripper = "']";
        public const string XmlNodeRMGripper = "RMGripper";
        public const string XmlNodeMotionDll = "MotionName";
        public const string XmlNodeGripperX = "GripperList";
        public const string XmlRgitNodeDefaultForce = "DefaultForce";

        public const string XmlNodeID = "ID";
        public const string XmlNodeName = "Name";
        public const string XmlNodeMotionCaption = "MotionCaption";
        public const string XmlNodeWidth = "Width";
        public const string XmlNodeForce = "Force";
        public const string XmlRgitNodeForceThreshold = "ForceThreshold";
        public const string XmlRgitNodeReferencePanelWidth = "ReferencePanelWidth";
        public const string XmlRgitNodeReferencePanelLength = "ReferencePanelLength";
        public const string XmlRgitNodeYieldStartAxisxPos = "YieldStartAxisxPos";
        public const string XmlRgitNodeYieldStartAxisyPos = "YieldStartAxisyPos";
        public const string XmlRgitNodeInvalidRotateStartAxisyPos = "InvalidRotateStartAxisyPos";
        public const string XmlRgitNodeYieldAxisYMovetoPos = "YieldAxisYMovetoPos";
        public const string XmlRgitNodeYieldTipStartGrabRotatePos = "YieldTipStartGrabRotatePos";
        public const string XmlRgitNodeYieldTipCenterGrabFBPos = "YieldTipCenterGrabFBPos";
        public const string XmlRgitNodeYieldAxisGrabRotatetoPos = "YieldAxisGrabRotatetoPos";
        public const string XmlRgitNodeIsRotateInHoming = "IsRotateInHoming";
        public const string XmlRgitNodeIsCheckObjectInHand = "IsCheckObjectInHand";
        public const string XmlRgitNodeRotateEnable = "RotateEnable";
        /// <summary>
        /// Lowercase text standing for a true setting value.
        /// </summary>
        public const string XmlRgitNodeValueTrue = "true";
        public const string XmlRgitNodeOffsetX = "OffsetX";
        public const string XmlRgitNodeOffsetY = "OffsetY";

        /// <summary>
        /// Chinese log text saying that reading the gripper configuration failed.
        /// </summary>
        public const string LogGripperExtractFromConfigError = "读取夹爪配置异常";
    }
}
