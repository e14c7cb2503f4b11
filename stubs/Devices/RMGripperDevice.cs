// Stand-in for the RM electric gripper on Modbus TCP (RMDriverBus), unit id 1: coils, the command
// table and the status the driver polls, moves, pushes and homing over simulated time.
using System;
using System.Collections.Generic;

namespace Devices
{
    /// <summary>
    /// RM gripper. Coils (acting on true): 1401 home, 1402 clear alarm, 1404 servo (off stops),
    /// 1405 stop, 1408+n run command slot n. Slot n = holding 5000+20n, int32 fields high word first:
    /// +0 type (3 move, 4 push), +2 position, +4 velocity, +12 push force, +14 push distance (all
    /// x1000), +18 next slot. Status coils: 1501 homed, 1502 alarm, 1505 motion done, 1506+n slot n
    /// done (cleared when a chain holding it starts, set when its step ends or the chain stops). Input 0-1 position x1000, 6-7 fault code; holding 4-5 force as -10 x N.
    /// </summary>
    public class RMGripperDevice : ModbusTcpSlave
    {
        private readonly List<int> _chain = new List<int>();
        private int _step = -1;
        private bool _homing;
        private double _pushForce;

        /// <summary>
        /// The jaw axis, in mm; a push closes toward larger positions.
        /// </summary>
        public SimAxis Jaw { get; } = new SimAxis();

        /// <summary>
        /// Force (N) the jaws press with when a plain move is stopped by an object.
        /// </summary>
        public double BlockedForce { get; set; } = 10;

        public RMGripperDevice(string ip = "127.0.0.33", int port = 502) : base(ip, port)
        {
        }

        private int Field(int slot, int offset) => (GetHolding(1, 5000 + 20 * slot + offset) << 16) | GetHolding(1, 5001 + 20 * slot + offset);

        private void SetInt32(int address, int value, bool input)
        {
            if (input)
            {
                SetInput(1, address, (ushort)(value >> 16));
                SetInput(1, address + 1, (ushort)value);
            }
            else
            {
                SetHolding(1, address, (ushort)(value >> 16));
                SetHolding(1, address + 1, (ushort)value);
            }
        }

        private void EndChain()
        {
            _chain.ForEach(slot => SetCoil(1, 1506 + slot, true));
            _chain.Clear();
            _step = -1;
        }

        private void RunStep(int index)
        {
            _step = index;
            int slot = _chain[index];
            double velocity = Field(slot, 4) / 1000.0;
            _pushForce = Field(slot, 0) == 4 ? Field(slot, 12) / 1000.0 : 0;
            Jaw.MoveTo(_pushForce > 0 ? Jaw.Pos + Field(slot, 14) / 1000.0 : Field(slot, 2) / 1000.0, velocity);
        }

        protected override void OnWrite(byte unit, int address, ushort value, bool coil)
        {
            if (!coil || value == 0 && address != 1404)
                return;
            if (address == 1401)
            {
                EndChain();
                _homing = true;
                SetCoil(1, 1501, false);
                Jaw.MoveTo(0, 50);
            }
            else if (address == 1402)
            {
                SetCoil(1, 1502, false);
                SetInt32(6, 0, true);
            }
            else if (address == 1405 || address == 1404 && value == 0)
            {
                Jaw.Stop();
                EndChain();
            }
            else if (address >= 1408 && address < 1424)
            {
                EndChain();
                for (int slot = address - 1408; slot >= 0 && slot < 16 && !_chain.Contains(slot); slot = Field(slot, 18))
                    _chain.Add(slot);
                _chain.ForEach(slot => SetCoil(1, 1506 + slot, false));
                RunStep(0);
            }
        }

        protected override void Tick()
        {
            Jaw.Step(0.02);
            if (!Jaw.Moving && _step >= 0)
            {
                SetCoil(1, 1506 + _chain[_step], true);
                if (_step + 1 < _chain.Count)
                    RunStep(_step + 1);
                else
                    EndChain();
            }
            if (_homing && !Jaw.Moving)
            {
                _homing = false;
                SetCoil(1, 1501, Jaw.Pos == 0);
            }
            SetCoil(1, 1505, !Jaw.Moving);
            SetInt32(0, (int)Math.Round(Jaw.Pos * 1000), true);
            SetInt32(4, (int)Math.Round(-10 * (Jaw.Held ? (_pushForce > 0 ? _pushForce : BlockedForce) : 0)), false);
        }
    }
}
