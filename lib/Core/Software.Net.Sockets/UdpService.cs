/*
 * Wraps one IPv4 UDP socket, bound in the constructor, that sends datagrams synchronously and
 * receives on a background thread created by Start. ReceiveLoop copies each datagram into its own
 * array and raises ReceiveEventHendler on that receive thread, not on a UI thread. Stop clears the
 * running flag and closes the socket, which makes the blocked ReceiveFrom throw and ends the loop.
 * A closed socket cannot be reopened, so a Start after Stop has its loop exit on the first
 * receive.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Software.Net.Sockets
{
    /// <summary>
    /// UDP 收发服务：一个绑定在本地端点上的套接字，后台线程接收数据报
    /// </summary>
    public class UdpService
    {
        private readonly Socket m_Socket;
        /// <summary>
        /// Written by Start and Stop on the caller's thread and read by the receive thread on each
        /// pass; volatile so the loop sees the change.
        /// </summary>
        private volatile bool m_Running;

        public event NetworkServiceEvent NetworkEventHendler;
        public event ReceiveEvent ReceiveEventHendler;

        public UdpService(IPAddress address, int port)
        {
            m_Socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            m_Socket.Bind(new IPEndPoint(address, port));
        }

        /// <summary>
        /// 绑定的本地端点（每次返回新的对象）
        /// </summary>
        public IPEndPoint ListenEndPoint
        {
            get
            {
                // LocalEndPoint is set because the constructor binds; with port 0 it reports the
                // port the system picked.
                IPEndPoint ep = (IPEndPoint)m_Socket.LocalEndPoint;
                return new IPEndPoint(ep.Address, ep.Port);
            }
        }

        public void Start()
        {
            m_Running = true;
            Thread thread = new Thread(ReceiveLoop) { Name = "UdpService", IsBackground = true };
            // 接收事件中会打开 WPF 窗口
            thread.TrySetApartmentState(ApartmentState.STA);
            thread.Start();
            NetworkEventHendler?.Invoke(NetworkState.Started);
        }

        public void Stop()
        {
            if (!m_Running)
            {
                return;
            }
            m_Running = false;
            // Closing unblocks the pending ReceiveFrom; the guard above makes a second Stop do
            // nothing, so Stopped is raised only once.
            m_Socket.Close();
            NetworkEventHendler?.Invoke(NetworkState.Stopped);
        }

        public void Send(byte[] buffer, int size, IPEndPoint ep)
        {
            m_Socket.SendTo(buffer, 0, size, SocketFlags.None, ep);
        }

        private void ReceiveLoop()
        {
            // 65536 bytes holds any UDP payload, so no datagram is cut short.
            byte[] buffer = new byte[65536];
            while (m_Running)
            {
                // ReceiveFrom replaces this with the sender's endpoint.
                EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                int size;
                try
                {
                    size = m_Socket.ReceiveFrom(buffer, ref remote);
                }
                catch (SocketException)
                {
                    // Windows 以 ConnectionReset 报告先前发送的端口不可达；关闭后循环结束
                    continue;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                // Copied because buffer is reused for the next datagram while handlers may keep
                // the array they were given.
                byte[] message = new byte[size];
                Buffer.BlockCopy(buffer, 0, message, 0, size);
                try
                {
                    // Handler exceptions are swallowed so that one bad message does not end the
                    // receive loop.
                    ReceiveEventHendler?.Invoke(message, (IPEndPoint)remote);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
