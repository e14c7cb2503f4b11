// Stand-in for the Modbus TCP devices (servo drives, grippers, IO and analog modules): a
// register bank per unit id answering function codes 01-06 and 16 with MBAP framing.
// Device behaviour comes from subclasses through OnWrite and Tick.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Devices
{
    /// <summary>
    /// A Modbus TCP slave: coils, discrete inputs, holding and input registers per unit id.
    /// </summary>
    public class ModbusTcpSlave : TcpDevice
    {
        private readonly Dictionary<int, ushort> _holding = new Dictionary<int, ushort>();
        private readonly Dictionary<int, ushort> _input = new Dictionary<int, ushort>();
        private readonly Dictionary<int, bool> _coils = new Dictionary<int, bool>();
        private readonly Dictionary<int, bool> _discrete = new Dictionary<int, bool>();
        private readonly Timer _timer;

        /// <summary>
        /// When nonzero, every request is answered with this exception code.
        /// </summary>
        public byte ExceptionCode { get; set; }

        public ModbusTcpSlave(string ip, int port = 502) : base(ip, port)
        {
            _timer = new Timer(_ => { lock (Sync) Tick(); }, null, 20, 20);
        }

        private static int Key(byte unit, int address) => (unit << 16) | (address & 0xFFFF);

        public ushort GetHolding(byte unit, int address) { lock (Sync) return _holding.TryGetValue(Key(unit, address), out var v) ? v : (ushort)0; }

        public void SetHolding(byte unit, int address, ushort value) { lock (Sync) _holding[Key(unit, address)] = value; }

        public ushort GetInput(byte unit, int address) { lock (Sync) return _input.TryGetValue(Key(unit, address), out var v) ? v : (ushort)0; }

        public void SetInput(byte unit, int address, ushort value) { lock (Sync) _input[Key(unit, address)] = value; }

        public bool GetCoil(byte unit, int address) { lock (Sync) return _coils.TryGetValue(Key(unit, address), out var v) && v; }

        public void SetCoil(byte unit, int address, bool value) { lock (Sync) _coils[Key(unit, address)] = value; }

        public bool GetDiscrete(byte unit, int address) { lock (Sync) return _discrete.TryGetValue(Key(unit, address), out var v) && v; }

        public void SetDiscrete(byte unit, int address, bool value) { lock (Sync) _discrete[Key(unit, address)] = value; }

        /// <summary>
        /// Called (under the lock) after a coil or holding register was written by the master.
        /// </summary>
        protected virtual void OnWrite(byte unit, int address, ushort value, bool coil)
        {
        }

        /// <summary>
        /// Called (under the lock) every 20 ms: moves positions towards targets and the like.
        /// </summary>
        protected virtual void Tick()
        {
        }

        protected override byte[] Handle(List<byte> buffer)
        {
            if (buffer.Count < 7)
                return null;
            int length = (buffer[4] << 8) | buffer[5];
            if (buffer.Count < 6 + length)
                return null;
            var frame = buffer.GetRange(0, 6 + length).ToArray();
            buffer.RemoveRange(0, 6 + length);
            byte unit = frame[6];
            var pdu = new byte[length - 1];
            Array.Copy(frame, 7, pdu, 0, pdu.Length);
            byte[] reply;
            lock (Sync)
                reply = ExceptionCode != 0 ? new[] { (byte)(pdu[0] | 0x80), ExceptionCode } : Process(unit, pdu);
            var answer = new byte[7 + reply.Length];
            Array.Copy(frame, 0, answer, 0, 4);
            answer[4] = (byte)((reply.Length + 1) >> 8);
            answer[5] = (byte)(reply.Length + 1);
            answer[6] = unit;
            Array.Copy(reply, 0, answer, 7, reply.Length);
            return answer;
        }

        /// <summary>
        /// Reads of an address never written give zero here, and counts and addresses are not
        /// range-checked, whereas the Modbus specification has a slave answer exception 02 for an
        /// address it does not have and 03 for a quantity outside 1 to 125 registers or 1 to 2000
        /// bits.
        /// </summary>
        private byte[] Process(byte unit, byte[] pdu)
        {
            int function = pdu[0], address = (pdu[1] << 8) | pdu[2], count = (pdu[3] << 8) | pdu[4];
            switch (function)
            {
                case 1:
                case 2:
                    {
                        var bits = function == 1 ? _coils : _discrete;
                        var reply = new byte[2 + (count + 7) / 8];
                        reply[0] = (byte)function;
                        reply[1] = (byte)((count + 7) / 8);
                        for (int i = 0; i < count; i++)
                            if (bits.TryGetValue(Key(unit, address + i), out var on) && on)
                                reply[2 + i / 8] |= (byte)(1 << (i % 8));
                        return reply;
                    }
                case 3:
                case 4:
                    {
                        var registers = function == 3 ? _holding : _input;
                        var reply = new byte[2 + count * 2];
                        reply[0] = (byte)function;
                        reply[1] = (byte)(count * 2);
                        for (int i = 0; i < count; i++)
                        {
                            registers.TryGetValue(Key(unit, address + i), out var value);
                            reply[2 + 2 * i] = (byte)(value >> 8);
                            reply[3 + 2 * i] = (byte)value;
                        }
                        return reply;
                    }
                case 5:
                    // Any value other than 0xFF00 clears the coil in this stub, while the Modbus
                    // specification accepts only 0xFF00 or 0x0000 and answers exception 03 for
                    // anything else.
                    _coils[Key(unit, address)] = count == 0xFF00;
                    OnWrite(unit, address, (ushort)(count == 0xFF00 ? 1 : 0), true);
                    return pdu;
                case 6:
                    _holding[Key(unit, address)] = (ushort)count;
                    OnWrite(unit, address, (ushort)count, false);
                    return pdu;
                case 16:
                    for (int i = 0; i < count; i++)
                        _holding[Key(unit, address + i)] = (ushort)((pdu[6 + 2 * i] << 8) | pdu[7 + 2 * i]);
                    for (int i = 0; i < count; i++)
                        OnWrite(unit, address + i, _holding[Key(unit, address + i)], false);
                    return new[] { pdu[0], pdu[1], pdu[2], pdu[3], pdu[4] };
                default:
                    return new[] { (byte)(function | 0x80), (byte)1 };
            }
        }

        public override void Dispose()
        {
            _timer.Dispose();
            base.Dispose();
        }
    }
}
