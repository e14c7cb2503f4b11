// Stand-in for the Modbus master library the drivers were built against (no such package is
// served here): namespaces Modbus, Modbus.Device and Modbus.IO with the members the code calls.
// Real Modbus TCP (MBAP header) and Modbus RTU (CRC-16) framing, function codes 01-06 and 16.
using System;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using Modbus.IO;

namespace Modbus
{
    /// <summary>
    /// An exception reply from the slave (function code with the high bit set).
    /// </summary>
    public class SlaveException : Exception
    {
        public byte FunctionCode { get; }

        public byte SlaveExceptionCode { get; }

        public SlaveException(byte functionCode, byte exceptionCode)
            : base($"Function code {functionCode:X2}: slave exception {exceptionCode}")
        {
            FunctionCode = functionCode;
            SlaveExceptionCode = exceptionCode;
        }
    }
}

namespace Modbus.IO
{
    /// <summary>
    /// Carries one request PDU to a slave and returns the reply PDU.
    /// </summary>
    public abstract class ModbusTransport : IDisposable
    {
        public int ReadTimeout { get; set; } = -1;

        public int WriteTimeout { get; set; } = -1;

        /// <summary>
        /// Each call makes a single attempt and lets any timeout or IOException through to the
        /// caller, whereas NModbus retries a failed transaction up to Transport.Retries times, 3 by
        /// default.
        /// </summary>
        public abstract byte[] Transact(byte slaveAddress, byte[] pdu);

        public abstract void Dispose();

        /// <summary>
        /// Reads exactly count bytes or throws.
        /// </summary>
        protected static byte[] ReadExactly(Stream stream, int count)
        {
            var data = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                int n = stream.Read(data, offset, count - offset);
                if (n <= 0)
                    throw new IOException("Connection closed by the slave.");
                offset += n;
            }
            return data;
        }

        /// <summary>
        /// Raises a SlaveException for an exception reply, and checks the echoed function code.
        /// </summary>
        protected static byte[] CheckReply(byte[] request, byte[] reply)
        {
            if ((reply[0] & 0x80) != 0)
                throw new SlaveException(request[0], reply[1]);
            if (reply[0] != request[0])
                throw new IOException($"Reply function code {reply[0]} does not match request {request[0]}.");
            return reply;
        }
    }

    /// <summary>
    /// Modbus TCP: MBAP header (transaction id, protocol 0, length, unit id) before the PDU.
    /// </summary>
    public class ModbusIpTransport : ModbusTransport
    {
        private readonly TcpClient _client;
        private ushort _transactionId;

        public ModbusIpTransport(TcpClient client)
        {
            _client = client;
        }

        public override byte[] Transact(byte slaveAddress, byte[] pdu)
        {
            _client.ReceiveTimeout = ReadTimeout;
            _client.SendTimeout = WriteTimeout;
            var stream = _client.GetStream();
            ushort id = ++_transactionId;
            var frame = new byte[7 + pdu.Length];
            frame[0] = (byte)(id >> 8);
            frame[1] = (byte)id;
            frame[4] = (byte)((pdu.Length + 1) >> 8);
            frame[5] = (byte)(pdu.Length + 1);
            frame[6] = slaveAddress;
            Array.Copy(pdu, 0, frame, 7, pdu.Length);
            stream.Write(frame, 0, frame.Length);
            while (true)
            {
                var header = ReadExactly(stream, 7);
                int length = (header[4] << 8) | header[5];
                var reply = ReadExactly(stream, length - 1);
                // A reply to an earlier, timed-out request is skipped.
                if (((header[0] << 8) | header[1]) == id)
                    return CheckReply(pdu, reply);
            }
        }

        public override void Dispose()
        {
            _client.Close();
        }
    }

    /// <summary>
    /// Modbus RTU: slave address, PDU and CRC-16 (low byte first) on a serial port.
    /// </summary>
    public class ModbusRtuTransport : ModbusTransport
    {
        private readonly SerialPort _port;

        public ModbusRtuTransport(SerialPort port)
        {
            _port = port;
        }

        public static ushort Crc16(byte[] data, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (int j = 0; j < 8; j++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }

        public override byte[] Transact(byte slaveAddress, byte[] pdu)
        {
            _port.ReadTimeout = ReadTimeout;
            _port.WriteTimeout = WriteTimeout;
            var frame = new byte[pdu.Length + 3];
            frame[0] = slaveAddress;
            Array.Copy(pdu, 0, frame, 1, pdu.Length);
            ushort crc = Crc16(frame, frame.Length - 2);
            frame[frame.Length - 2] = (byte)crc;
            frame[frame.Length - 1] = (byte)(crc >> 8);
            _port.DiscardInBuffer();
            _port.Write(frame, 0, frame.Length);

            var stream = _port.BaseStream;
            var head = ReadExactly(stream, 3);
            int rest;
            if ((head[1] & 0x80) != 0)
                rest = 2;
            else if (head[1] <= 4)
                rest = head[2] + 2;
            else
                rest = 5;
            var tail = ReadExactly(stream, rest);
            var reply = new byte[3 + rest];
            Array.Copy(head, reply, 3);
            Array.Copy(tail, 0, reply, 3, rest);
            crc = Crc16(reply, reply.Length - 2);
            if (reply[reply.Length - 2] != (byte)crc || reply[reply.Length - 1] != (byte)(crc >> 8))
                throw new IOException("CRC check failed.");
            var replyPdu = new byte[reply.Length - 3];
            Array.Copy(reply, 1, replyPdu, 0, replyPdu.Length);
            return CheckReply(pdu, replyPdu);
        }

        public override void Dispose()
        {
            _port.Close();
        }
    }
}

namespace Modbus.Device
{
    /// <summary>
    /// Modbus master: reads and writes coils, inputs and registers of a slave.
    /// </summary>
    public interface IModbusMaster : IDisposable
    {
        /// <summary>
        /// NModbus's master also offers WriteMultipleCoils, ReadWriteMultipleRegisters and async
        /// forms; this stub has only these seven calls.
        /// </summary>
        ModbusTransport Transport { get; }

        bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints);

        bool[] ReadInputs(byte slaveAddress, ushort startAddress, ushort numberOfPoints);

        ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);

        ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);

        void WriteSingleCoil(byte slaveAddress, ushort coilAddress, bool value);

        void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value);

        void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data);
    }

    /// <summary>
    /// Builds the request PDUs and decodes the replies; the transport frames them.
    /// </summary>
    public class ModbusMaster : IModbusMaster
    {
        public ModbusTransport Transport { get; }

        protected ModbusMaster(ModbusTransport transport)
        {
            Transport = transport;
        }

        private static byte[] Request(byte function, ushort address, ushort value)
        {
            return new[] { function, (byte)(address >> 8), (byte)address, (byte)(value >> 8), (byte)value };
        }

        /// <summary>
        /// numberOfPoints is sent as given, while NModbus throws ArgumentException for a count
        /// outside 1 to 2000 bits or 1 to 125 registers; WriteMultipleRegisters likewise skips
        /// NModbus's check that data holds 1 to 123 values.
        /// </summary>
        private bool[] ReadBits(byte function, byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            var reply = Transport.Transact(slaveAddress, Request(function, startAddress, numberOfPoints));
            var bits = new bool[numberOfPoints];
            for (int i = 0; i < numberOfPoints; i++)
                bits[i] = (reply[2 + i / 8] & (1 << (i % 8))) != 0;
            return bits;
        }

        private ushort[] ReadRegisters(byte function, byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            var reply = Transport.Transact(slaveAddress, Request(function, startAddress, numberOfPoints));
            var registers = new ushort[numberOfPoints];
            for (int i = 0; i < numberOfPoints; i++)
                registers[i] = (ushort)((reply[2 + 2 * i] << 8) | reply[3 + 2 * i]);
            return registers;
        }

        public bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            return ReadBits(1, slaveAddress, startAddress, numberOfPoints);
        }

        public bool[] ReadInputs(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            return ReadBits(2, slaveAddress, startAddress, numberOfPoints);
        }

        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            return ReadRegisters(3, slaveAddress, startAddress, numberOfPoints);
        }

        public ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            return ReadRegisters(4, slaveAddress, startAddress, numberOfPoints);
        }

        public void WriteSingleCoil(byte slaveAddress, ushort coilAddress, bool value)
        {
            Transport.Transact(slaveAddress, Request(5, coilAddress, value ? (ushort)0xFF00 : (ushort)0));
        }

        public void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value)
        {
            Transport.Transact(slaveAddress, Request(6, registerAddress, value));
        }

        public void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data)
        {
            var pdu = new byte[6 + data.Length * 2];
            Array.Copy(Request(16, startAddress, (ushort)data.Length), pdu, 5);
            pdu[5] = (byte)(data.Length * 2);
            for (int i = 0; i < data.Length; i++)
            {
                pdu[6 + 2 * i] = (byte)(data[i] >> 8);
                pdu[7 + 2 * i] = (byte)data[i];
            }
            Transport.Transact(slaveAddress, pdu);
        }

        public void Dispose()
        {
            Transport.Dispose();
        }
    }

    /// <summary>
    /// Modbus TCP master.
    /// </summary>
    public class ModbusIpMaster : ModbusMaster
    {
        private ModbusIpMaster(ModbusTransport transport) : base(transport)
        {
        }

        public static ModbusIpMaster CreateIp(TcpClient tcpClient)
        {
            return new ModbusIpMaster(new ModbusIpTransport(tcpClient));
        }
    }

    /// <summary>
    /// Modbus RTU master.
    /// </summary>
    public class ModbusSerialMaster : ModbusMaster
    {
        private ModbusSerialMaster(ModbusTransport transport) : base(transport)
        {
        }

        public static ModbusSerialMaster CreateRtu(SerialPort serialPort)
        {
            return new ModbusSerialMaster(new ModbusRtuTransport(serialPort));
        }
    }
}
