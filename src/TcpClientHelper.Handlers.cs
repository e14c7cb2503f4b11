using System;

namespace DriverManager
{
	/// <summary>
	/// Socket连接辅助类：事件委托与订阅方法
	/// </summary>
	public partial class TcpClientHelper
	{
		/// <summary>
		/// 连接成功事件处理
		/// </summary>
		public delegate void ConnectedHandler(object sender, EventArgs e);

		/// <summary>
		/// 连接断开事件处理
		/// </summary>
		public delegate void DisconnectedHandler(object sender, SocketArgs e);

		/// <summary>
		/// 数据接收事件处理
		/// </summary>
		public delegate void DataReceivedHandler(object sender, SocketArgs e);

		/// <summary>
		/// 订阅连接断开事件
		/// </summary>
		public void AddDisconnectedHandler(DisconnectedHandler handler)
		{
			OnDisconnected += handler;
		}

		/// <summary>
		/// 订阅数据接收事件
		/// </summary>
		public void AddDataReceivedHandler(DataReceivedHandler handler)
		{
			OnDataReceived += handler;
		}
	}
}
