// Base of the network device stand-ins: a TCP listener on one loopback address and port, one
// thread per connection, each received chunk handed to the device, which answers it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Devices
{
    /// <summary>
    /// A TCP device on ip:port. Subclasses turn the bytes they receive into replies.
    /// </summary>
    public abstract class TcpDevice : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private volatile bool _running;

        /// <summary>
        /// When set, requests are read and not answered (a device that went silent).
        /// </summary>
        public bool Silent { get; set; }

        protected readonly object Sync = new object();

        protected TcpDevice(string ip, int port)
        {
            _listener = new TcpListener(IPAddress.Parse(ip), port);
            _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        }

        /// <summary>
        /// Starts listening; returns this device.
        /// </summary>
        public TcpDevice Start()
        {
            _listener.Start();
            _running = true;
            new Thread(Accept) { IsBackground = true }.Start();
            return this;
        }

        private void Accept()
        {
            while (_running)
            {
                try
                {
                    var client = _listener.AcceptTcpClient();
                    lock (_clients)
                        _clients.Add(client);
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
                catch (Exception)
                {
                    return;
                }
            }
        }

        private void Serve(TcpClient client)
        {
            var buffer = new List<byte>();
            var chunk = new byte[4096];
            try
            {
                var stream = client.GetStream();
                int n;
                while (_running && (n = stream.Read(chunk, 0, chunk.Length)) > 0)
                {
                    for (int i = 0; i < n; i++)
                        buffer.Add(chunk[i]);
                    byte[] reply;
                    while ((reply = Handle(buffer)) != null)
                    {
                        if (!Silent && reply.Length > 0)
                            stream.Write(reply, 0, reply.Length);
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            finally
            {
                client.Close();
            }
        }

        /// <summary>
        /// Takes one whole request from the front of buffer (removing it) and returns the reply
        /// (empty for none); returns null while no whole request is there.
        /// </summary>
        protected abstract byte[] Handle(List<byte> buffer);

        /// <summary>
        /// Drops every open connection (a lost link); the device keeps listening.
        /// </summary>
        public void DropConnections()
        {
            lock (_clients)
            {
                foreach (var client in _clients)
                    client.Close();
                _clients.Clear();
            }
        }

        public virtual void Dispose()
        {
            _running = false;
            _listener.Stop();
            DropConnections();
        }
    }
}
