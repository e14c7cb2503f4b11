using System;

namespace DriverLibrary
{
    /// <summary>
    /// Last known state of a tip channel: plunger positions, mount state and refresh time.
    /// </summary>
    public class HXTipState
    {
        /// <summary>Volume position the commands sent so far should have reached.</summary>
        public float VolumePosTheoretical { get; set; }

        /// <summary>Volume position last read from the device.</summary>
        public float VolumePos { get; set; }

        public float CurrentPos { get; set; }

        /// <summary>Non-zero when a tip is mounted.</summary>
        public int MountState { get; set; }

        /// <summary>Run or alarm state last read from the device (0 free, no alarm).</summary>
        public int State { get; set; }

        public bool PositionRefreshed { get; set; }

        public DateTime RefreshTime { get; set; }

        /// <summary>The command the tip last ran.</summary>
        public string CmdID { get; set; } = string.Empty;
    }
}
