using System;

namespace taurus.client
{
/// <summary>
/// Each setter takes a single Action, so combine delegates to notify several handlers of one event
/// kind.
/// </summary>
public interface ISocketLayer
{

	/// <summary>
	/// 连接服务器
	/// </summary>
	void connect(String ip, String game);

	/// <summary>
	/// 断开连接
	/// </summary>
	void disconnect();

	/// <summary>
	/// 循环监听处理网络事件（供外部调用）
	/// </summary>
	void processEvent();

	/// <summary>
	/// 发送数据
	/// </summary>
	void write(Message msg);

	/// <summary>
	/// 通讯协议
	/// </summary>
	ConnectionProtocol getProtocol();

	/// <summary>
	/// 当连接成功时，通知
	/// </summary>
	void setOnConnect(Action<SocketCode> onConnect);

	/// <summary>
	/// 收到消息时，活动消息通知
	/// </summary>
	void setOnEvent(Action<Message> onEvent);

	/// <summary>
	/// 心跳包的平均时间
	/// </summary>
	int getAveragePingTime();

	string getSession();

	void setSession(string session);
}
}
