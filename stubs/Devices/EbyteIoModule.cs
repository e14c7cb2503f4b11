// Stand-in for the Ebyte Modbus TCP IO module of the support unit (EbyteDAQDriverBus): coils for
// the lamps and the FFU, discrete inputs for the alarm, input registers from 100 for the
// anemograph (in thousandths), and the holding register of the FFU speed.
namespace Devices
{
    /// <summary>
    /// The IO module: a written coil reads back, except the one that does not latch.
    /// </summary>
    public class EbyteIoModule : ModbusTcpSlave
    {
        public EbyteIoModule(string ip = "127.0.0.41") : base(ip)
        {
        }

        /// <summary>
        /// A coil whose relay does not pull in: it reads back off whatever is written (-1: none).
        /// </summary>
        public int NotLatchingCoil { get; set; } = -1;

        protected override void OnWrite(byte unit, int address, ushort value, bool coil)
        {
            if (coil && address == NotLatchingCoil)
                SetCoil(unit, address, false);
        }
    }
}
