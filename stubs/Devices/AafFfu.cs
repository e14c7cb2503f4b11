// Stand-in for the AAF fan filter unit (AAFFFU) on TCP port 8802: frames of a header byte (top
// three bits: payload length), two command bytes, the payload and a checksum (0xFF XOR every
// byte before it). A write (command 0x41) sets the speed (0..250); a read answers it.
using System.Collections.Generic;

namespace Devices
{
    /// <summary>
    /// The FFU: the speed it is set to is the speed it reports.
    /// </summary>
    public class AafFfu : TcpDevice
    {
        public AafFfu(string ip = "127.0.0.43", int port = 8802) : base(ip, port)
        {
        }

        /// <summary>
        /// Fan speed on the unit's 0..250 scale.
        /// </summary>
        public byte Speed { get; set; }

        private static byte CheckSum(byte[] frame, int length)
        {
            byte sum = 0xFF;
            for (int i = 0; i < length; i++)
                sum ^= frame[i];
            return sum;
        }

        protected override byte[] Handle(List<byte> buffer)
        {
            if (buffer.Count == 0)
                return null;
            int length = (buffer[0] >> 5) + 4;
            if (buffer.Count < length)
                return null;
            var frame = buffer.GetRange(0, length).ToArray();
            buffer.RemoveRange(0, length);
            if (CheckSum(frame, length - 1) != frame[length - 1])
                return new byte[0];
            var payload = new byte[0];
            if (frame[1] == 0x41)
                Speed = frame[3];
            else
                payload = new[] { Speed };
            var reply = new byte[payload.Length + 4];
            reply[0] = (byte)((payload.Length << 5) | (frame[0] & 0x1F));
            reply[1] = frame[1];
            reply[2] = frame[2];
            payload.CopyTo(reply, 3);
            reply[reply.Length - 1] = CheckSum(reply, reply.Length - 1);
            return reply;
        }
    }
}
