using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DriverManager;
using Modbus;
using Modbus.Device;
using Xunit;

namespace DriverManager.Tests
{
    /// <summary>
    /// Logging, INI access, the Modbus master and the TCP client helper.
    /// </summary>
    public class HelperTests
    {
        private static bool WaitFor(Func<bool> condition, int timeoutMs = 5000)
        {
            var end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }

        [Fact]
        public void LogConfigureWritesLogsAndRemovesOldFiles()
        {
            Directory.CreateDirectory("Logs");
            var old = Path.Combine("Logs", "old.log");
            File.WriteAllText(old, "old");
            File.SetCreationTime(old, DateTime.Now.AddDays(-10));
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-10));
            var config = Path.Combine(Path.GetTempPath(), "dm-log4net.config");
            File.WriteAllText(config, "<log4net><appender name=\"f\" type=\"log4net.Appender.FileAppender\"><file value=\"Logs/test.log\" />"
                + "<layout type=\"log4net.Layout.PatternLayout\"><conversionPattern value=\"%level %message%newline\" /></layout></appender>"
                + "<root><level value=\"ALL\" /><appender-ref ref=\"f\" /></root></log4net>");

            LogHelper.Configure(config, 7);
            LogHelper.Error("open failed", new Exception("A", new Exception("B")));
            log4net.LogManager.Shutdown();

            Assert.False(File.Exists(old));
            Assert.Contains("ERROR open failed-LastException:A-Exception:B", File.ReadAllText(Path.Combine("Logs", "test.log")));
        }

        [Fact]
        public void IniWriteThenRead()
        {
            var file = Path.Combine(Path.GetTempPath(), "dm-" + Guid.NewGuid().ToString("N") + ".ini");
            IniHelp.WriteString("Pump", "Speed", "120", file);
            IniHelp.WriteString("Pump", "名称", "泵一", file);
            IniHelp.WriteString("Pump", "Speed", "80", file);
            Assert.Equal("80", IniHelp.GetString("Pump", "Speed", "x", file));
            Assert.Equal("泵一", IniHelp.GetString("Pump", "名称", "x", file));
            Assert.Equal("x", IniHelp.GetString("Valve", "Speed", "x", file));
        }

        /// <summary>
        /// A one-connection Modbus TCP slave: registers 0..9 of unit 1; any other unit gets exception 2.
        /// </summary>
        private static void ServeModbus(TcpListener listener, ushort[] registers)
        {
            using (var client = listener.AcceptTcpClient())
            {
                var stream = client.GetStream();
                var header = new byte[7];
                while (stream.Read(header, 0, 7) == 7)
                {
                    var pdu = new byte[((header[4] << 8) | header[5]) - 1];
                    stream.Read(pdu, 0, pdu.Length);
                    int address = (pdu[1] << 8) | pdu[2], value = (pdu[3] << 8) | pdu[4];
                    byte[] reply;
                    if (header[6] != 1)
                        reply = new byte[] { (byte)(pdu[0] | 0x80), 2 };
                    else if (pdu[0] == 3)
                    {
                        reply = new byte[2 + value * 2];
                        reply[0] = 3;
                        reply[1] = (byte)(value * 2);
                        for (int i = 0; i < value; i++)
                        {
                            reply[2 + 2 * i] = (byte)(registers[address + i] >> 8);
                            reply[3 + 2 * i] = (byte)registers[address + i];
                        }
                    }
                    else
                    {
                        registers[address] = (ushort)value;
                        reply = pdu;
                    }
                    var frame = header.Take(4).Concat(new[] { (byte)0, (byte)(reply.Length + 1), header[6] }).Concat(reply).ToArray();
                    stream.Write(frame, 0, frame.Length);
                }
            }
        }

        [Fact]
        public void ModbusMasterReadsWritesAndRaisesSlaveExceptions()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var registers = new ushort[10];
            registers[2] = 0x1234;
            var slave = new Thread(() => ServeModbus(listener, registers)) { IsBackground = true };
            slave.Start();

            var helper = new ModbusTcpHelper("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            Assert.True(helper.Connect());
            Assert.Equal(new ushort[] { 0, 0x1234 }, helper.modbusMaster.ReadHoldingRegisters(1, 1, 2));
            helper.modbusMaster.WriteSingleRegister(1, 5, 777);
            Assert.Equal(777, registers[5]);
            var ex = Assert.Throws<SlaveException>(() => helper.modbusMaster.ReadHoldingRegisters(9, 0, 1));
            Assert.Equal(2, ex.SlaveExceptionCode);
            helper.Close();
            listener.Stop();
        }

        [Fact]
        public void TcpClientHelperConnectsSendsReceivesAndClosesQuietly()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var client = new TcpClientHelper("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            string received = null;
            bool connected = false, disconnected = false;
            client.OnConnected += (s, e) => connected = true;
            client.AddDataReceivedHandler((s, e) => received = e.ReceivedMsg);
            client.AddDisconnectedHandler((s, e) => disconnected = true);

            Assert.True(client.Connect());
            Assert.True(connected);
            using (var server = listener.AcceptSocket())
            {
                Assert.True(client.Send("ping"));
                var buffer = new byte[4];
                Assert.Equal(4, server.Receive(buffer));
                Assert.Equal("ping", Encoding.ASCII.GetString(buffer));
                server.Send(Encoding.ASCII.GetBytes("pong"));
                Assert.True(WaitFor(() => received == "pong"));
                client.Close();
            }
            listener.Stop();
            Assert.False(client.Connected);
            Assert.False(disconnected);
        }
    }
}
