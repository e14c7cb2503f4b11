namespace DriverLibrary
{
    /// <summary>
    /// One gripper of a gripper device: its axes (MotionCaption), sizes, teach positions and checks.
    /// </summary>
    public class HXGripper
    {
        public int GripperId { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// The axis names of the gripper, "gripAxis,rotateAxis".
        /// </summary>
        public string MotionCaption { get; set; }

        public float BaseWidth { get; set; }

        public float BaseWidth2 { get; set; }

        public float ReferencePanelWidth { get; set; }

        public float ReferencePanelLength { get; set; }

        public float Force { get; set; }

        /// <summary>
        /// Force above which an object counts as held.
        /// </summary>
        public float ForceThreshold { get; set; }

        public float YieldStartAxisxPos { get; set; }

        public float YieldStartAxisyPos { get; set; }

        public float YieldEndAxisxPos { get; set; }

        public float YieldEndAxisyPos { get; set; }

        public float InvalidRotateStartAxisyPos { get; set; }

        public float YieldAxisYMovetoPos { get; set; }

        public float YieldTipStartGrabRotatePos { get; set; }

        public float YieldTipCenterGrabFBPos { get; set; }

        public float YieldAxisGrabRotatetoPos { get; set; }

        /// <summary>
        /// Motor current above which an object counts as held.
        /// </summary>
        public float CurrentValueObjectInHand { get; set; }

        public float ReferenceTipOffsetY { get; set; }

        public float OffsetX { get; set; }

        public float OffsetY { get; set; }

        public bool IsRotateInHoming { get; set; }

        public bool IsCheckObjectInHand { get; set; }

        public bool RotateEnable { get; set; }

        public int InstallDirection { get; set; }
    }
}
