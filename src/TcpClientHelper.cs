/*
 * Keeps one TCP client connection to a configured IPv4 server and raises events for connect,
 * incoming data and disconnect. Connect checks reachability with a 300 ms ping, opens a blocking
 * connection and starts a background thread that runs ReceiveBuffer. That thread and Close share
 * _socket and _isOnlineFlag: clearing the flag ends the loop, and a receive failure raises
 * OnDisconnected and calls Close itself. The Send overloads write on the caller's thread and
 * report failure as false instead of throwing.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DriverManager
{
	/// <summary>
	/// Socket连接辅助类
	/// </summary>
	public partial class TcpClientHelper
	{
		/// <summary>
		/// Runs ReceiveBuffer; each successful Connect creates and starts a new one.
		/// </summary>
		private Thread _recTask;

		private Socket _socket;

		/// <summary>
		/// Loop condition for ReceiveBuffer; Connect sets it true and Close sets it false.
		/// </summary>
		private bool _isOnlineFlag = true;

		/// <summary>
		/// 客户端连接服务端对象时发生
		/// </summary>
		public event ConnectedHandler OnConnected;

		/// <summary>
		/// 当网络连接被关闭时发生
		/// </summary>
		public event DisconnectedHandler OnDisconnected;

		/// <summary>
		/// 接收到服务端数据时发生
		/// </summary>
		public event DataReceivedHandler OnDataReceived;

		/// <summary>
		/// 客户端Socket对象
		/// </summary>
		public Socket ClientSocket => _socket;

		/// <summary>
		/// 服务端ip地址
		/// </summary>
		public string ServerIP { get; set; } = "127.0.0.1";

		/// <summary>
		/// 服务端端口
		/// </summary>
		public int ServerPort { get; set; } = 6001;

		/// <summary>
		/// 获取连接状态
		/// </summary>
		public bool Connected => _socket != null && _socket.Connected;

		/// <summary>
		/// 字符编码
		/// </summary>
		public Encoding Encode { get; set; } = Encoding.ASCII;

		/// <summary>
		/// 缓冲区大小
		/// </summary>
		public int BufferSize { get; set; } = 1024;

		/// <summary>
		/// Socket连接辅助类构造函数
		/// </summary>
		/// <param name="ip">服务端IP地址</param>
		/// <param name="port">端口号</param>
		public TcpClientHelper(string ip, int port)
		{
			ServerIP = ip;
			ServerPort = port;
		}

		/// <summary>
		/// 连接服务器
		/// </summary>
		public bool Connect()
		{
			try
			{
				// A live connection is reused, so repeated calls open no second socket or thread.
				if (_socket != null && _socket.Connected)
				{
					return true;
				}
				// Unreachable hosts fail fast here, before the blocking connect; a host that drops
				// ICMP also fails even if its port is open.
				if (!Ping(ServerIP))
				{
					return false;
				}
				IPEndPoint endPoint;
				if (string.IsNullOrEmpty(ServerIP))
				{
					endPoint = new IPEndPoint(IPAddress.Any, ServerPort);
				}
				else
				{
					endPoint = new IPEndPoint(IPAddress.Parse(ServerIP), ServerPort);
				}
				// Buffer sizes are taken from BufferSize only when the socket is created.
				_socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
				{
					SendBufferSize = BufferSize
				};
				_socket.ReceiveBufferSize = BufferSize;
				_socket.Connect(endPoint);//会产生阻塞
				// Must be set before the thread starts, or after an earlier Close the loop would
				// exit at once.
				_isOnlineFlag = true;
				_recTask = new Thread(ReceiveBuffer);
				_recTask.Start();
				if (OnConnected != null)
				{
					OnConnected(this, new EventArgs());
				}
				return true;
			}
			catch (Exception)
			{
				// Parse errors, refused connections and similar failures all surface only as
				// false.
				return false;
			}
		}

		/// <summary>
		/// 服务器是否可以连接
		/// </summary>
		/// <param name="ipAddress"></param>
		/// <returns></returns>
		private bool Ping(string ipAddress)
		{
			try
			{
				Ping ping = new Ping(); //创建Ping对象
				PingOptions pingOptions = new PingOptions(); //创建Ping选项设置对象
				pingOptions.DontFragment = true;
				string data = "abcdefghijklmnopqrstuvwabcdefgh";
				byte[] buffer = Encoding.ASCII.GetBytes(data); //将字符串转换为字节数组
				int timeout = 300; //超时时间，单位为毫秒
				PingReply pr = ping.Send(ipAddress, timeout, buffer, pingOptions);
				return pr.Status == IPStatus.Success;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// 监听服务端发送的数据
		/// </summary>
		private void ReceiveBuffer()
		{
			byte[] data = null;
			while (_isOnlineFlag)
			{
				int length = 0;
				try
				{
					// Polls Available rather than blocking in Receive, so the loop can notice
					// _isOnlineFlag going false; idle polls wait 10 ms.
					length = _socket.Available;
					if (length == 0)
					{
						Thread.Sleep(10);
						continue;
					}
					// A new array per read, sized to the waiting bytes: 37 bytes available gives a
					// 37-byte array for the handlers.
					data = new byte[length];
					_socket.Receive(data, 0, length, SocketFlags.None);//会产生阻塞
				}
				catch (Exception ex)
				{
					// The exception message, ASCII-encoded, becomes the event data; Close then
					// stops the loop and releases the socket.
					OnDisconnected?.BeginInvoke(this, new SocketArgs(_socket, Encoding.ASCII.GetBytes(ex.Message)), null, null);
					Close();
					return;
				}
				OnDataReceived?.BeginInvoke(this, new SocketArgs(_socket, data), null, null);
			}
		}

		/// <summary>
		/// 向服务器发送字符
		/// </summary>
		/// <param name="msg">消息内容</param>
		/// <returns></returns>
		public bool Send(string msg)
		{
			try
			{
				if (_socket == null || !_socket.Connected)
				{
					return false;
				}
				byte[] datagram = Encode.GetBytes(msg);
				// True only when the socket accepted every byte of the encoded message.
				int len = _socket.Send(datagram, datagram.Length, SocketFlags.None);
				return len == datagram.Length;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// 向服务器发送字节数组
		/// </summary>
		/// <param name="msg">字节数组</param>
		/// <returns></returns>
		public bool Send(byte[] msg)
		{
			try
			{
				if (_socket == null || !_socket.Connected)
				{
					return false;
				}
				// A null msg throws inside the try and yields false.
				return _socket.Send(msg, msg.Length, SocketFlags.None) == msg.Length;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// 关闭连接
		/// </summary>
		public void Close()
		{
			// A second call finds _socket null and does nothing.
			if (_socket != null)
			{
				_isOnlineFlag = false;
				_socket.Close();
				_socket = null;
			}
		}
	}
}
