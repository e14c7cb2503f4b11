// Stand-in for the CALLAVIO tip rack pump (CALLAVIOTips) on TCP: requests "/<code>R\r", replies
// "/0<status><data>\x03\r\n" with status 0x60 | error (0 done). A code that is a channel's
// address homes it (plunger to 0), the address and a step count aspirates, A+T:<id>:D:<steps>
// dispenses (error 3 for more than is held), CMD_SUCKBACK:<id>:<steps> draws back;
// CMD_TIP_STATE:<id> answers 32 (ready) | the last error; CMD_CHECK_TIP:<id> answers 1 with a tip;
// CMD_SET_VELOCITY:<id>:<level> sets the speed level; CMD_DROP_TIP:<id> drops the tip (error 1 with
// none); CMD_AIR_PRESSURE:<id> answers the pressure. Anything else answers error 2. Per channel it
// keeps the tip, the volume held (StepsPerUl steps a ul) and the speed level.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Devices
{
    /// <summary>
    /// The CALLAVIO pump: eight channels, id and address 0..7.
    /// </summary>
    public class CallavioPump : TcpDevice
    {
        /// <summary>
        /// One channel of the pump.
        /// </summary>
        public class Channel
        {
            public bool Tip;
            public float Volume;
            public int Error;
            /// <summary>Air pressure in the tip (the outside world).</summary>
            public float Pressure;
            /// <summary>Speed level last set (CMD_SET_VELOCITY).</summary>
            public int Level;
        }

        /// <summary>Plunger steps per ul of the syringes.</summary>
        public float StepsPerUl = 10;

        public readonly Dictionary<string, Channel> Channels = Enumerable.Range(0, 8).ToDictionary(i => i.ToString(), i => new Channel());

        /// <summary>Every request code received, in order.</summary>
        public readonly List<string> Requests = new List<string>();

        public CallavioPump(string ip = "127.0.0.25", int port = 8802) : base(ip, port)
        {
        }

        protected override byte[] Handle(List<byte> buffer)
        {
            int start = buffer.IndexOf((byte)'/');
            int end = buffer.IndexOf((byte)'\r');
            if (start < 0 || end < start)
            {
                if (start < 0)
                    buffer.Clear();
                return null;
            }
            string code = Encoding.ASCII.GetString(buffer.GetRange(start + 1, end - start - 1).ToArray()).TrimEnd('R');
            buffer.RemoveRange(0, end + 1);
            lock (Sync)
            {
                Requests.Add(code);
                int error = 0;
                string data = "";
                var parts = code.Split(':');
                if (parts.Length == 1 && Channels.TryGetValue(code, out var homed))
                {
                    homed.Volume = 0;
                    homed.Error = 0;
                }
                else if (parts.Length == 1 && code.Length > 1 && Channels.TryGetValue(code.Substring(0, 1), out var channel)
                    && int.TryParse(code.Substring(1), out int steps))
                {
                    channel.Volume += steps / StepsPerUl;
                    channel.Error = 0;
                }
                else if (parts.Length > 1 && Channels.TryGetValue(parts[1], out channel) && parts[0] == "CMD_TIP_STATE")
                {
                    data = (32 | channel.Error).ToString();
                }
                else if (parts.Length > 1 && Channels.TryGetValue(parts[1], out channel) && parts[0] == "CMD_CHECK_TIP")
                {
                    data = channel.Tip ? "1" : "0";
                }
                else if (parts.Length == 3 && Channels.TryGetValue(parts[1], out channel) && parts[0] == "CMD_SET_VELOCITY"
                    && int.TryParse(parts[2], out channel.Level))
                {
                    channel.Error = 0;
                }
                else if (parts.Length == 3 && Channels.TryGetValue(parts[1], out channel) && parts[0] == "CMD_SUCKBACK"
                    && int.TryParse(parts[2], out steps))
                {
                    channel.Volume += steps / StepsPerUl;
                    channel.Error = 0;
                }
                else if (parts.Length == 4 && Channels.TryGetValue(parts[1], out channel) && parts[0] == "A+T" && parts[2] == "D"
                    && int.TryParse(parts[3], out steps))
                {
                    error = channel.Error = steps / StepsPerUl > channel.Volume ? 3 : 0;
                    if (error == 0)
                        channel.Volume -= steps / StepsPerUl;
                }
                else if (parts.Length > 1 && Channels.TryGetValue(parts[1], out channel) && parts[0] == "CMD_DROP_TIP")
                {
                    error = channel.Error = channel.Tip ? 0 : 1;
                    channel.Tip = false;
                    channel.Volume = 0;
                }
                else if (parts.Length > 1 && Channels.TryGetValue(parts[1], out channel) && parts[0] == "CMD_AIR_PRESSURE")
                {
                    data = channel.Pressure.ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    error = 2;
                }
                return Encoding.ASCII.GetBytes("/0" + (char)(0x60 | error) + data + "\x03\r\n");
            }
        }
    }
}
