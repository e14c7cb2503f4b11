// Stand-in for the DH electric gripper with its rotary unit on Modbus TCP (DHDriverBus), unit id 1:
// the holding registers the driver writes and polls, moves and homing over simulated time.
namespace Devices
{
    /// <summary>
    /// DH gripper: 256 homes both axes (512 = 1 when done); 259/260 grip target and speed %, 261/263
    /// rotary target and speed %, 1282 stops the rotary axis. 513 grip state (0 moving, 1 reached,
    /// 2 object held), 514 grip position, 523 rotary state (0 moving, 1 reached, 2 stalled), 520 rotary angle,
    /// 517 alarm.
    /// </summary>
    public class DHGripperDevice : ModbusTcpSlave
    {
        private bool _homing;

        /// <summary>
        /// The gripping axis, in the driver's raw units; 10 per second at 1 % speed.
        /// </summary>
        public SimAxis Grip { get; } = new SimAxis();

        /// <summary>
        /// The rotary axis, in degrees; 3.6 per second at 1 % speed.
        /// </summary>
        public SimAxis Rotary { get; } = new SimAxis();

        public DHGripperDevice(string ip = "127.0.0.32", int port = 502) : base(ip, port)
        {
        }

        protected override void OnWrite(byte unit, int address, ushort value, bool coil)
        {
            if (address == 256)
            {
                _homing = true;
                SetHolding(1, 512, 0);
                SetHolding(1, 259, 0);
                Grip.MoveTo(0, 1000);
                Rotary.MoveTo(0, 360);
            }
            else if (address == 259)
                Grip.MoveTo((short)value, GetHolding(1, 260) * 10);
            else if (address == 261)
                Rotary.MoveTo((short)value, GetHolding(1, 263) * 3.6);
            else if (address == 1282 && value == 1)
                Rotary.Stop();
        }

        protected override void Tick()
        {
            Grip.Step(0.02);
            Rotary.Step(0.02);
            if (_homing && !Grip.Moving && !Rotary.Moving)
            {
                _homing = false;
                SetHolding(1, 512, 1);
            }
            SetHolding(1, 513, (ushort)(Grip.Moving ? 0 : Grip.Held ? 2 : 1));
            SetHolding(1, 523, (ushort)(Rotary.Moving ? 0 : Rotary.Held ? 2 : 1));
            SetHolding(1, 514, (ushort)(short)System.Math.Round(Grip.Pos));
            SetHolding(1, 520, (ushort)(short)System.Math.Round(Rotary.Pos));
        }
    }
}
