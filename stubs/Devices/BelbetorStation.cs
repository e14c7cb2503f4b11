// Stand-in for the Belbetor tip station (BelbetorTips) on TCP: requests AA cmd lenHi lenLo text
// crcHi crcLo (CRC-16/MODBUS over the rest), replies 55 cmd status lenHi lenLo text and two CRC
// bytes. 0x51 takes a plain text; 0x45 takes a job (aspirate xh[..], DIAN_YE, DIAN_YEII, DISPA,
// DROPM, z. home/pos/rel), acknowledged with status 1 and finished by a 0x3F frame, status 4 done
// or 2 refused; 0x63 reads "FUNC_G,<ids>,<CP>,<SN>" as "id,value" per channel joined by '|'; 0x65
// writes "FUNC_P,<id>,<CP>,<SN>,<value>". Per channel it keeps the tip, the volume held and Z (um).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Devices
{
    /// <summary>
    /// The Belbetor station: eight channels answering from what they were sent.
    /// </summary>
    public class BelbetorStation : TcpDevice
    {
        /// <summary>
        /// One channel of the station.
        /// </summary>
        public class Channel
        {
            public bool Tip;
            public float Volume;
            public int Z;
            /// <summary>Air pressure in the tip (the outside world).</summary>
            public float Pressure;
            public readonly Dictionary<string, float> Registers = new Dictionary<string, float>();
        }

        public readonly Dictionary<int, Channel> Channels = Enumerable.Range(1, 8).ToDictionary(i => i, i => new Channel());

        /// <summary>Every request text received, with its command byte, in order.</summary>
        public readonly List<KeyValuePair<byte, string>> Requests = new List<KeyValuePair<byte, string>>();

        public BelbetorStation(string ip = "127.0.0.24", int port = 8802) : base(ip, port)
        {
        }

        private static byte[] Crc(byte[] frame, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= frame[i];
                for (int j = 0; j < 8; j++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return new[] { (byte)(crc >> 8), (byte)crc };
        }

        private static byte[] Frame(byte cmd, byte status, string text)
        {
            var data = Encoding.ASCII.GetBytes(text);
            var frame = new byte[data.Length + 7];
            frame[0] = 0x55;
            frame[1] = cmd;
            frame[2] = status;
            frame[3] = (byte)(data.Length >> 8);
            frame[4] = (byte)data.Length;
            data.CopyTo(frame, 5);
            Crc(frame, data.Length + 5).CopyTo(frame, data.Length + 5);
            return frame;
        }

        protected override byte[] Handle(List<byte> buffer)
        {
            int start = buffer.IndexOf(0xAA);
            if (start < 0)
            {
                buffer.Clear();
                return null;
            }
            buffer.RemoveRange(0, start);
            if (buffer.Count < 4 || buffer.Count < buffer[2] * 256 + buffer[3] + 6)
                return null;
            var frame = buffer.GetRange(0, buffer[2] * 256 + buffer[3] + 6).ToArray();
            buffer.RemoveRange(0, frame.Length);
            if (!Crc(frame, frame.Length - 2).SequenceEqual(frame.Skip(frame.Length - 2)))
                return new byte[0];
            string text = Encoding.Default.GetString(frame, 4, frame.Length - 6);
            lock (Sync)
            {
                Requests.Add(new KeyValuePair<byte, string>(frame[1], text));
                switch (frame[1])
                {
                    case 0x45:
                        return Frame(0x45, 1, "").Concat(Frame(0x3F, (byte)(Job(text) ? 4 : 2), "")).ToArray();
                    case 0x63:
                        string values = Read(text);
                        return Frame(0x63, (byte)(values == null ? 2 : 1), values ?? "");
                    case 0x65:
                        return Frame(0x65, (byte)(Write(text) ? 1 : 2), "");
                    default:
                        // A plain text: the station takes a number (its link number), nothing else.
                        return Frame(frame[1], (byte)(int.TryParse(text, out _) ? 1 : 2), "");
                }
            }
        }

        /// <summary>
        /// Channels of "3", "1-4", "1_4" (first to last), "[1-4]", "1,3" or "[1,3]"; null when one is unknown.
        /// </summary>
        private List<Channel> Parse(string ids)
        {
            var list = new List<int>();
            foreach (var part in ids.Trim('[', ']').Split(','))
            {
                var range = part.Split('-', '_').Select(p => int.TryParse(p.Trim(), out var id) ? id : 0).ToArray();
                for (int id = range[0]; id <= range[range.Length - 1] || id == range[0]; id++)
                    list.Add(id);
            }
            return list.All(Channels.ContainsKey) ? list.Select(i => Channels[i]).ToList() : null;
        }

        private static float Number(string text) => float.Parse(text.Trim(), CultureInfo.InvariantCulture);

        /// <summary>
        /// Runs one job text; false when it is not understood or refused (no tip, not enough liquid).
        /// </summary>
        private bool Job(string text)
        {
            try
            {
                Match m;
                if ((m = Regex.Match(text, @"^z\.(\[[\d-]+\]|\d+)$")).Success)
                {
                    var homed = Parse(m.Groups[1].Value);
                    homed?.ForEach(c => c.Z = 0);
                    return homed != null;
                }
                if (text.StartsWith("xh["))
                {
                    var moves = Regex.Matches(text, @"xh\[([^\]]*)\]\.x\(pm,pp(\d+),").Cast<Match>()
                        .Select(x => new { Channels = Parse(x.Groups[1].Value), Volume = Number(x.Groups[2].Value) / 100 }).ToList();
                    if (moves.Count == 0 || moves.Any(x => x.Channels == null || x.Channels.Any(c => !c.Tip)))
                        return false;
                    moves.ForEach(x => x.Channels.ForEach(c => c.Volume += x.Volume));
                    return true;
                }
                var segments = Regex.Replace(text, "#GATHER[^#]*#", "").Split('|');
                var jobs = new List<Action>();
                foreach (var segment in segments)
                {
                    var fields = segment.Split(new[] { segment.StartsWith("DIAN_YE") ? ',' : ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (fields.Length == 0)
                        return false;
                    List<Channel> channels;
                    float dispense;
                    if (fields[0] == "DIAN_YE" && fields.Length >= 6)
                    {
                        channels = Parse(string.Join(",", fields.Skip(1).Take(fields.Length - 5)));
                        dispense = Number(fields[fields.Length - 4]) / 100 - Number(fields[fields.Length - 3]) / 100;
                    }
                    else if ((fields[0] == "DIAN_YEII" || fields[0] == "DISPA") && fields.Length >= 3)
                    {
                        channels = Parse(fields[1]);
                        dispense = Number(fields[2]) / 100;
                    }
                    else if (fields[0] == "DROPM" && fields.Length == 3)
                    {
                        channels = Parse(fields[1]);
                        if (channels == null || channels.Any(c => !c.Tip))
                            return false;
                        jobs.Add(() => channels.ForEach(c => { c.Tip = false; c.Volume = 0; }));
                        continue;
                    }
                    else if ((m = Regex.Match(segment, @"^(?:z\.)?(\[[\d,-]+\]|\d+)(?:>>|,)(pos|rel),(?:keep)?,?(up,|down,)?(\d+),\d+$")).Success)
                    {
                        channels = Parse(m.Groups[1].Value);
                        if (channels == null)
                            return false;
                        int um = int.Parse(m.Groups[4].Value) * (m.Groups[3].Value == "down," ? -1 : 1);
                        bool relative = m.Groups[2].Value == "rel";
                        jobs.Add(() => channels.ForEach(c => c.Z = relative ? c.Z + um : um));
                        continue;
                    }
                    else if (segment.StartsWith("Z>>seq,"))
                    {
                        continue;
                    }
                    else
                    {
                        return false;
                    }
                    if (channels == null || channels.Any(c => !c.Tip || c.Volume < dispense))
                        return false;
                    jobs.Add(() => channels.ForEach(c => c.Volume -= dispense));
                }
                jobs.ForEach(j => j());
                return jobs.Count > 0;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// "FUNC_G,<ids>,<CP>,<SN>": SN 1 run state (0, idle), 4 air pressure, 101 Z in um (ids
        /// of 41 and above name the Z axis of channel id - 40), the tip sensor for GET_XYM_SENSOR,
        /// else what FUNC_P stored. Null when not understood.
        /// </summary>
        private string Read(string text)
        {
            var fields = text.Split(',');
            if (fields.Length < 4 || fields[0] != "FUNC_G")
                return null;
            string ids = string.Join(",", fields.Skip(1).Take(fields.Length - 3));
            string sn = fields[fields.Length - 1];
            bool sensor = ids.StartsWith("GET_XYM_SENSOR,");
            ids = Regex.Replace(ids, @"^(GET_XYM_SENSOR,|\$INSQ |z\.|e|l)", "");
            ids = Regex.Replace(ids, @" .*$", "");
            var numbers = Regex.Replace(ids, @"\b(4[1-8])\b", x => (int.Parse(x.Value) - 40).ToString());
            var channels = Parse(sn == "101" ? numbers : ids);
            if (channels == null)
                return null;
            return string.Join("|", channels.Select(c =>
            {
                float value = sensor ? (c.Tip ? 1 : 0) : sn == "1" ? 0 : sn == "4" ? c.Pressure : sn == "101" ? c.Z
                    : c.Registers.TryGetValue(fields[fields.Length - 2] + "," + sn, out var v) ? v : 0;
                return Channels.First(p => p.Value == c).Key + "," + value.ToString(CultureInfo.InvariantCulture);
            }));
        }

        private bool Write(string text)
        {
            var fields = text.Split(',');
            if (fields.Length != 5 || fields[0] != "FUNC_P" || !float.TryParse(fields[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                return false;
            var channels = Parse(fields[1]);
            channels?.ForEach(c => c.Registers[fields[2] + "," + fields[3]] = value);
            return channels != null;
        }
    }
}
