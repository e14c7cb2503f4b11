/*
 * Event data for one socket receive. It keeps its own copy of the received bytes and can show them
 * as ASCII text with the remote endpoint.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DriverManager
{
    public class SocketArgs : EventArgs
    {
        public readonly Socket ClientSocket;
        /// <summary>
        /// ASCII decoding yields one char per byte, so this Substring returns the whole decoded
        /// string.
        /// </summary>
        public string ReceivedMsg => Encoding.ASCII.GetString(ReceivedByte).Substring(0, ReceivedByte.Length);

        public byte[] ReceivedByte { get; private set; }

        public SocketArgs(Socket clientSocket, byte[] receivedByte)
        {
            // Copying here means later reuse of the caller's receive buffer does not change this
            // event's data.
            ReceivedByte = new byte[receivedByte.Length];
            Array.Copy(receivedByte, ReceivedByte, receivedByte.Length);
            ClientSocket = clientSocket;
        }
        /// <summary>
        /// 打印接受消息
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // The cast assumes an IP socket, and the remote endpoint is read at call time from the
            // live socket.
            var endPoint = (IPEndPoint)ClientSocket.RemoteEndPoint;
            return ReceivedMsg + " "+endPoint.Address +":"+ endPoint.Port;
        }
    }
}
