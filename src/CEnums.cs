namespace taurus.client
{
/// <summary>
/// 
/// 连接使用的协议
/// 
/// </summary>
public enum ConnectionProtocol
{
	/// <summary>
	/// tcp socket 长连接
	/// </summary>
	Tcp,
	/// <summary>
	/// websocket 网页长连接
	/// </summary>
	Web
}

/// <summary>
///日志等级
/// </summary>
public enum LoggerLevel
{
    /// <summary>
    /// No explicit values, so TRACE sorts highest: a numeric level comparison places it above
    /// ERROR.
    /// </summary>
    DEBUG,
    INFO,
    WARN,
    ERROR,
    TRACE
}

public static class NetClientEvent
{
    public const string Connect = "connect";
    public const string OnEvent = "onevent";
}

public enum PackMode
{
	Write,
	Read
}

public enum PacketReadState
{
	WAIT_NEW_PACKET,
	WAIT_DATA_SIZE,
	WAIT_DATA_SIZE_FRAGMENT,
	WAIT_DATA,
	INVALID_DATA
}

/// <summary>
/// Values are positional, so inserting or reordering members changes every later number.
/// </summary>
public enum SocketCode
{
    /// <summary>
    /// 连接成功
    /// </summary>
	Connect,
    /// <summary>
    /// 连接已经关闭
    /// </summary>
	Disconnect,
    /// <summary>
    /// 连接出现异常
    /// </summary>
	Exception,
    /// <summary>
    /// 连接异常（建立连接前就错误）
    /// </summary>
	ExceptionOnConnect,
    /// <summary>
    /// 发送消息失败
    /// </summary>
	SendError,
    /// <summary>
    /// 接收消息异常
    /// </summary>
	ExceptionOnReceive,
    /// <summary>
    /// 超时关闭
    /// </summary>
	TimeoutDisconnect,
    /// <summary>
    /// 被服务端关闭
    /// </summary>
	DisconnectByServer,
    /// <summary>
    /// 网络异常（如：拔掉网线，或断网等）
    /// </summary>
	NetworkException,
    /// <summary>
    /// 连接异常：安全问题
    /// </summary>
	SecurityExceptionOnConnect
}

/// <summary>
/// Disconnected is 0, so an unassigned SocketState field reads as Disconnected.
/// </summary>
public enum SocketState
{
    /// <summary>
    /// 未连接
    /// </summary>
	Disconnected,
    /// <summary>
    /// 正在连接
    /// </summary>
    Connecting,
    /// <summary>
    /// 已连接
    /// </summary>
    Connected,
    /// <summary>
    /// 正在断开连接
    /// </summary>
	Disconnecting
}
}
