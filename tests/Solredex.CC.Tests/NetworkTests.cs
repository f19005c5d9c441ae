/*
 * Covers two runtime pieces: a UDP service on loopback, and Binary serialization. The UDP test
 * binds two services to OS-chosen ports and hands received datagrams to the test thread through a
 * blocking queue. It checks partial-buffer sends, that a throwing handler does not end the receive
 * loop, that nothing arrives after Stop, and which state events fire. The Binary test checks that
 * shared references and boxed types survive a round trip.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using Software.Net;
using Software.Net.Sockets;
using Software.Runtime.Serialization;
using Xunit;

namespace Solredex.CC.Tests
{
    public class NetworkTests
    {
        [Fact]
        public void UdpServicesExchangeDatagramsAndStop()
        {
            // Port 0 lets the OS pick a free port. ListenEndPoint then reports the real endpoint,
            // which is used as the send target.
            UdpService receiver = new UdpService(IPAddress.Loopback, 0);
            UdpService sender = new UdpService(IPAddress.Loopback, 0);
            // Datagrams arrive on the receiver's own thread. The queue lets the test wait for them
            // with a timeout.
            BlockingCollection<KeyValuePair<byte[], IPEndPoint>> received = new BlockingCollection<KeyValuePair<byte[], IPEndPoint>>();
            List<NetworkState> states = new List<NetworkState>();
            receiver.NetworkEventHendler += states.Add;
            receiver.ReceiveEventHendler += (message, ep) =>
            {
                received.Add(new KeyValuePair<byte[], IPEndPoint>(message, ep));
                // Only the first datagram starts with 1, so its handler call throws and the second
                // send checks that receiving continues.
                if (message[0] == 1)
                {
                    throw new InvalidOperationException("handler fault");
                }
            };
            receiver.Start();

            // 只发送缓冲区的前 size 个字节；处理函数的异常不结束接收循环
            sender.Send(new byte[] { 1, 2, 3, 4 }, 3, receiver.ListenEndPoint);
            Assert.True(received.TryTake(out KeyValuePair<byte[], IPEndPoint> first, 5000));
            Assert.Equal(new byte[] { 1, 2, 3 }, first.Key);
            // The reported source port matches the sender's listening port, so sends go out from
            // the sender's bound socket.
            Assert.Equal(sender.ListenEndPoint.Port, first.Value.Port);

            sender.Send(new byte[] { 9 }, 1, receiver.ListenEndPoint);
            Assert.True(received.TryTake(out KeyValuePair<byte[], IPEndPoint> second, 5000));
            Assert.Equal(new byte[] { 9 }, second.Key);

            IPEndPoint target = receiver.ListenEndPoint;
            receiver.Stop();
            sender.Send(new byte[] { 7 }, 1, target);
            // After Stop, a datagram sent to the old endpoint must not reach the handler within
            // 500 ms.
            Assert.False(received.TryTake(out _, 500));
            // Only Started and Stopped are raised. The handler's exception produces no extra state
            // event.
            Assert.Equal(new[] { NetworkState.Started, NetworkState.Stopped }, states);
            sender.Stop();
        }

        [Fact]
        public void BinaryKeepsObjectGraph()
        {
            List<string> shared = new List<string> { "我的关系" };
            // The same list is referenced twice, and 5L checks that a boxed long keeps its type.
            List<object> graph = new List<object> { shared, shared, 5L };

            List<object> read = (List<object>)Binary.Deserialize(Binary.Serialize(graph));

            // Assert.Same checks reference identity, so the shared list must come back as one
            // object rather than two copies.
            Assert.Same(read[0], read[1]);
            Assert.Equal("我的关系", ((List<string>)read[0])[0]);
            Assert.Equal(5L, read[2]);
        }
    }
}
