// Stand-in for the HC servo drives on one Modbus TCP link (HCMotorDriverBus): one unit id per
// axis, the registers the driver reads and writes, moves and homing over simulated time.
using System;
using System.Collections.Generic;

namespace Devices
{
    /// <summary>
    /// One simulated axis: it moves toward its target at its speed; an object in its path stops it there.
    /// </summary>
    public class SimAxis
    {
        private int _side;

        public double Pos { get; set; }

        public double Target { get; private set; }

        public double Speed { get; private set; }

        public bool Moving { get; private set; }

        /// <summary>
        /// Where an object sits in the axis' path (null: none).
        /// </summary>
        public double? Object { get; set; }

        /// <summary>
        /// Stopped against the object, short of the target.
        /// </summary>
        public bool Held => !Moving && Object == Pos && Target != Pos;

        public void MoveTo(double target, double speed)
        {
            Target = target;
            Speed = speed;
            Moving = true;
        }

        public void Stop()
        {
            Moving = false;
        }

        /// <summary>
        /// Advances the axis by dt seconds.
        /// </summary>
        public void Step(double dt)
        {
            if (Object is double o && Pos != o)
                _side = Math.Sign(Pos - o);
            if (!Moving || Speed <= 0)
                return;
            double end = Object is double b && _side != 0 && Math.Sign(Target - b) == -_side ? b : Target;
            double step = Speed * dt;
            Pos = Math.Abs(end - Pos) <= step ? end : Pos + Math.Sign(end - Pos) * step;
            Moving = Pos != end;
        }
    }

    /// <summary>
    /// HC servo drives: pulses, rpm*10 speeds, 17343 starts a move, 17551 a homing (17552 = done),
    /// 18013 = 0 while moving, 18030 alarm bits (a set alarm stops the drive), 17107 current in 0.01 A.
    /// </summary>
    public class HCServoDrives : ModbusTcpSlave
    {
        private readonly Dictionary<byte, SimAxis> _axes = new Dictionary<byte, SimAxis>();
        private readonly HashSet<byte> _homing = new HashSet<byte>();

        public HCServoDrives(string ip = "127.0.0.31", int port = 502) : base(ip, port)
        {
        }

        /// <summary>
        /// The axis of a unit id (created on first use).
        /// </summary>
        public SimAxis Axis(byte unit)
        {
            lock (Sync)
            {
                if (!_axes.TryGetValue(unit, out var axis))
                    _axes[unit] = axis = new SimAxis();
                return axis;
            }
        }

        private int Int32(byte unit, int low) => GetHolding(unit, low) | (GetHolding(unit, low + 1) << 16);

        private static double PulsesPerSecond(double rpmTimes10) => rpmTimes10 / 10 * 65535 / 60;

        protected override void OnWrite(byte unit, int address, ushort value, bool coil)
        {
            var axis = Axis(unit);
            if (address == 17343 && value == 2 && (GetHolding(unit, 18001) & 1) != 0)
                axis.MoveTo(Int32(unit, 17350), PulsesPerSecond(Int32(unit, 17360)));
            else if (address == 17551 && value == 1)
            {
                SetHolding(unit, 17552, 0);
                axis.MoveTo(0, PulsesPerSecond(GetHolding(unit, 17554)));
                _homing.Add(unit);
            }
            else if (address == 18001 && (value & 1) == 0)
            {
                axis.Stop();
                _homing.Remove(unit);
            }
        }

        protected override void Tick()
        {
            foreach (var pair in _axes)
            {
                byte unit = pair.Key;
                var axis = pair.Value;
                if (GetHolding(unit, 18030) != 0)
                    axis.Stop();
                axis.Step(0.02);
                if (_homing.Contains(unit) && !axis.Moving)
                {
                    _homing.Remove(unit);
                    SetHolding(unit, 17552, (ushort)(axis.Pos == 0 ? 1 : 2));
                }
                int pulses = (int)Math.Round(axis.Pos);
                SetHolding(unit, 17149, (ushort)pulses);
                SetHolding(unit, 17150, (ushort)(pulses >> 16));
                SetHolding(unit, 18013, (ushort)(axis.Moving ? 0 : 1));
                SetHolding(unit, 17107, (ushort)(axis.Held ? 250 : axis.Moving ? 80 : 10));
            }
        }
    }
}
