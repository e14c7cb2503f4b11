// Stands in for the SOCON pipette SDK (SOCON.API): the members the SOCON tip drivers call, over an
// in-process simulated pipette head per connection. A command answers "" when done, and
// "<channel>:<code>,<reason>" when the head refuses it.
using System;
using System.Collections.Generic;
using System.Globalization;
using SOCON.API.Utility;

namespace SOCON.API
{
    /// <summary>
    /// A pipette head reached through one connection (serial port or network address).
    /// </summary>
    public class SCDevice
    {
        /// <summary>
        /// The head this object is connected to; null when closed.
        /// </summary>
        protected SimHead head;

        /// <summary>
        /// How the next open reaches the head.
        /// </summary>
        public e_ConnectType ConnectType { get; set; }

        public void SetConnectType(e_ConnectType connectType)
        {
            ConnectType = connectType;
        }

        /// <summary>
        /// Opens the head on serial port COM<paramref name="port"/>.
        /// </summary>
        public bool scapi_CommOpenCom(int port, int baud)
        {
            head = SimHead.Get("COM" + port);
            return true;
        }

        /// <summary>
        /// Starts the board's SPI bus; 0 done, -1 when not open.
        /// </summary>
        public int scapi_CommInitSPI(uint baudRate)
        {
            return head == null ? -1 : 0;
        }

        /// <summary>
        /// Opens the head at a network address.
        /// </summary>
        public bool scapi_CommOpenNet(string ip, int port)
        {
            head = SimHead.Get(ip);
            return true;
        }

        public void scapi_Disconnect()
        {
            head = null;
        }

        public void scapi_CommCloseCom()
        {
            head = null;
        }

        /// <summary>
        /// Keeps the channel parameters on the head (the simulated head holds them already).
        /// </summary>
        public void CommSavePara()
        {
        }

        public void CommClose()
        {
            head = null;
        }

        public void scapi_CommClose()
        {
            head = null;
        }

        /// <summary>
        /// Firmware version of a channel; "" when not connected or the channel is unknown.
        /// </summary>
        public string SOPAGetVersion(int tipId)
        {
            return Channel(tipId, out _) == null ? "" : head.Version;
        }

        /// <summary>
        /// Sends the plunger of a channel home and on to <paramref name="position"/>: it holds that volume.
        /// </summary>
        public string SOPAReset(int tipId, float speed, float startSpeed, float acc, float position, bool check, float p6, float p7, float p8, int mode)
        {
            SimChannel ch = Channel(tipId, out string err);
            if (ch == null)
                return err;
            ch.Volume = position;
            return "";
        }

        /// <summary>
        /// Waits for the channel's action; simulated actions end at once.
        /// </summary>
        public string WaitActionDone(int tipId, int timeout)
        {
            Channel(tipId, out string err);
            return err;
        }

        public string Aspirate(int tipId, float volume, int maxSpeed, int startSpeed, int acc)
        {
            return Aspirate(tipId, volume, maxSpeed, startSpeed, acc, false);
        }

        /// <summary>
        /// Draws <paramref name="volume"/> into the channel; refused past its capacity.
        /// </summary>
        public string Aspirate(int tipId, float volume, int maxSpeed, int startSpeed, int acc, bool check)
        {
            SimChannel ch = Channel(tipId, out string err);
            if (ch == null)
                return err;
            if (volume < 0 || ch.Volume + volume > ch.Capacity)
                return Refuse(tipId, "A1:1001", "aspirate past capacity");
            ch.Volume += volume;
            return "";
        }

        /// <summary>
        /// Pushes out <paramref name="volume"/> and then draws back <paramref name="suckback"/>;
        /// refused when the channel holds less.
        /// </summary>
        public string Dispense(int tipId, float volume, int maxSpeed, int startSpeed, int acc, float suckback, float p6, float p7, int p8, bool p9, float p10, int p11, int p12, float p13)
        {
            SimChannel ch = Channel(tipId, out string err);
            if (ch == null)
                return err;
            if (volume < 0 || volume > ch.Volume + 0.001f)
                return Refuse(tipId, "D1:1002", "dispense more than held");
            ch.Volume = Math.Max(0, ch.Volume - volume) + suckback;
            return "";
        }

        /// <summary>
        /// Ejects the tip and what it holds; refused with no tip.
        /// </summary>
        public string DropDiti(int tipId)
        {
            SimChannel ch = Channel(tipId, out string err);
            if (ch == null)
                return err;
            if (!ch.TipMounted)
                return Refuse(tipId, "T1:1003", "no tip to drop");
            ch.TipMounted = false;
            ch.Volume = 0;
            return "";
        }

        public bool CheckTipIsMounted(int tipId)
        {
            SimChannel ch = Channel(tipId, out _);
            return ch != null && ch.TipMounted;
        }

        /// <summary>Aspirate empty threshold.</summary>
        public string SetCPTMO(int tipId, string value) { return SetParam(tipId, "CPTMO", value); }

        /// <summary>Aspirate block threshold.</summary>
        public string SetCHMO(int tipId, string value) { return SetParam(tipId, "CHMO", value); }

        /// <summary>Aspirate foam threshold.</summary>
        public string SetCAMO(int tipId, string value) { return SetParam(tipId, "CAMO", value); }

        /// <summary>Dispense empty threshold.</summary>
        public string SetDPMO(int tipId, string value) { return SetParam(tipId, "DPMO", value); }

        /// <summary>Dispense block threshold.</summary>
        public string SetDPFO(int tipId, string value) { return SetParam(tipId, "DPFO", value); }

        /// <summary>
        /// Names the tip model of a channel.
        /// </summary>
        public string SetTipParam(int tipId, string model)
        {
            SimChannel ch = Channel(tipId, out string err);
            if (ch == null)
                return err;
            ch.Params["TipParam"] = model;
            return "";
        }

        /// <summary>
        /// Sets the usable volume (capacity) of a channel.
        /// </summary>
        public string SetUeVolume(int tipId, float volume)
        {
            SimChannel ch = Channel(tipId, out string err);
            if (ch == null)
                return err;
            if (volume <= 0)
                return Refuse(tipId, "P1:1005", "bad volume");
            ch.Capacity = volume;
            return "";
        }

        /// <summary>
        /// Lowers the channel to its liquid surface; refused with no liquid in reach.
        /// </summary>
        public string SOPALiqDet(int tipId, int sens, int speed, int type, bool p4, bool p5, int p6, int p7)
        {
            SimChannel ch = Channel(tipId, out string err);
            if (ch == null)
                return err;
            if (ch.LiquidSurface < 0 || ch.LiquidSurface > SimChannel.ZMax)
                return Refuse(tipId, "L1:1004", "no liquid found");
            ch.Z = ch.LiquidSurface;
            return "";
        }

        /// <summary>
        /// Plunger position of a channel in steps; 0 when unknown.
        /// </summary>
        public float GetLiquidPos(int tipId)
        {
            SimChannel ch = Channel(tipId, out _);
            return ch == null ? 0f : ch.Volume / SimChannel.VolumePerStep;
        }

        /// <summary>
        /// Id offset of a channel's Z axis (the channel's Y axis is at +10).
        /// </summary>
        public const int FOLLOW_DEVICE_Z_BASE = 20;

        /// <summary>
        /// Waits for the actions of channels and of their Y (id + 10) and Z (id + 20) axes.
        /// </summary>
        public string WaitActionDone(List<int> ids, int timeout)
        {
            string err = "";
            foreach (int id in ids)
                err += WaitActionDone(id >= 10 ? id % 10 : id, timeout);
            return err;
        }

        /// <summary>
        /// Dispenses like Dispense; with follow-up the channel's Z axis rises by the distance.
        /// </summary>
        public string DispenseWithZ(int tipId, float volume, int maxSpeed, int startSpeed, int acc, float suckback, int p6, int p7, int p8, bool p9, int p10, int zId, bool isFollowup, float followupSpeed, float followupDistance)
        {
            string err = Dispense(tipId, volume, maxSpeed, startSpeed, acc, suckback, p6, p7, p8, p9, p10, 0, 5000, 100);
            SimChannel z = Channel(zId % 10, out _);
            if (err == "" && isFollowup && z != null)
                z.Z -= followupDistance;
            return err;
        }

        /// <summary>
        /// Stops the channel's action (simulated actions have ended already).
        /// </summary>
        public string Stop(int tipId)
        {
            Channel(tipId, out string err);
            return err;
        }

        /// <summary>
        /// The channel, or null with the error text when not connected or unknown.
        /// </summary>
        protected SimChannel Channel(int tipId, out string error)
        {
            SimChannel ch = null;
            if (head != null)
                head.Channels.TryGetValue(tipId, out ch);
            error = ch == null ? Refuse(tipId, "E1:1000", head == null ? "not connected" : "unknown channel") : "";
            return ch;
        }

        protected static string Refuse(int tipId, string code, string reason)
        {
            return tipId + ":" + code + "," + reason;
        }

        protected string SetParam(int tipId, string name, string value)
        {
            SimChannel ch = Channel(tipId, out string err);
            if (ch == null)
                return err;
            if (!float.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out _))
                return Refuse(tipId, "P1:1005", "bad value");
            ch.Params[name] = value;
            return "";
        }
    }
}
