using System.Collections.ObjectModel;
using System.Linq;

namespace DriverLibrary
{
    /// <summary>
    /// Base of the gripper devices. The virtuals are the simulator: they succeed without hardware and
    /// leave a moved axis standing at its target.
    /// </summary>
    public class GripperBase : DeviceBase
    {
        /// <summary>
        /// The grippers of this device.
        /// </summary>
        public ObservableCollection<HXGripper> GrippersCollect { get; } = new ObservableCollection<HXGripper>();

        /// <summary>
        /// The axes the grippers move.
        /// </summary>
        public ObservableCollection<HXAxis> AxisCollect { get; set; } = new ObservableCollection<HXAxis>();

        public virtual int HomeMove(HXGripper hXGripper, int timeOut = 60)
        {
            SimulateMove(hXGripper, 0, 0);
            SimulateMove(hXGripper, 1, 0);
            return 0;
        }

        public virtual int HomeMove(HXAxis axis, int timeOut = 60)
        {
            if (axis != null)
                axis.CurPos = 0;
            return 0;
        }

        public virtual int StopMove(HXGripper hXGripper)
        {
            return 0;
        }

        public virtual int StopMove(HXAxis axis)
        {
            return 0;
        }

        public virtual int StopMoveAll()
        {
            return 0;
        }

        public virtual int Grip(HXGripper hXGripper, float position, int speedRatio = 100, float force = 0, int timeOut = 60)
        {
            SimulateMove(hXGripper, 0, position);
            return 0;
        }

        /// <summary>
        /// Push grip: the grip axis goes to position, then pushes up to distance further.
        /// </summary>
        public virtual int Grip(HXGripper hXGripper, float position, float distance, int speedRatio = 100, int speedRatio2 = 50, float force = 0, int timeOut = 60)
        {
            SimulateMove(hXGripper, 0, position);
            return 0;
        }

        public virtual int Rotate(HXGripper hXGripper, float angle, int speedRatio = 100, float force = 0, int timeOut = 60)
        {
            SimulateMove(hXGripper, 1, angle);
            return 0;
        }

        /// <summary>
        /// Whether the gripper holds an object; the simulator holds nothing.
        /// </summary>
        public virtual int CheckObjectInHand(HXGripper hXGripper, out bool check, bool renew = false)
        {
            check = false;
            return 0;
        }

        public virtual int SetVelocity(HXGripper hXGripper, float speed, float accel, float decel)
        {
            return 0;
        }

        public virtual int ClearAlarm(HXGripper hXGripper)
        {
            return 0;
        }

        public virtual int ServoOperation(HXGripper hXGripper, bool servoOn)
        {
            return 0;
        }

        /// <summary>
        /// Sets the position of the gripper's axis number index in MotionCaption (0 grip, 1 rotate).
        /// </summary>
        private void SimulateMove(HXGripper hXGripper, int index, float pos)
        {
            string[] names = hXGripper?.MotionCaption?.Split(',') ?? new string[0];
            HXAxis axis = names.Length > index ? AxisCollect.FirstOrDefault(a => a.Name == names[index].Trim()) : null;
            if (axis != null)
                axis.CurPos = pos;
        }
    }
}
