/*
 * Defines a disposable contract for opening and closing a Modbus link and exposing its master.
 */
using Modbus.Device;
using System;
using System.IO.Ports;
using System.Net.Sockets;

namespace DriverManager
{
    public interface IModbus:IDisposable
    {
        bool Connected { get; set; }

        IModbusMaster modbusMaster { get; set; }

        bool Connect();
        void Close();
    }
}
