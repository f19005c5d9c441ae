using System.Net;

namespace Software.Net
{
    /// <summary>
    /// 网络服务状态
    /// </summary>
    public enum NetworkState
    {
        Started,
        Stopped
    }

    /// <summary>
    /// 网络状态改变事件
    /// </summary>
    public delegate void NetworkServiceEvent(NetworkState state);

    /// <summary>
    /// 接收数据事件
    /// </summary>
    public delegate void ReceiveEvent(byte[] message, IPEndPoint ep);
}
