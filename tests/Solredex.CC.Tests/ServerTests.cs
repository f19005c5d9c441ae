/*
 * Integration tests that start an in-process Server loaded from accounts.json and drive it over
 * UDP and HTTP the way a client does. xUnit builds a fresh instance for each test, so every test
 * gets its own server on a free loopback port and stops it in Dispose. The nested Client sends
 * requests through a UdpService, numbers them by sequence, fills in session fields and waits for
 * the reply with the matching sequence. Login fetches a token and then logs in, keeping the
 * session key for later session requests. Groups and Friends decode fixed-size records and check
 * them against the reply's count.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using CCServer;
using Software.Net.Sockets;
using Solredex.CC.AppStaticHelper.WebServices;
using Solredex.CC.Protocols;
using Xunit;

namespace Solredex.CC.Tests
{
    /// <summary>
    /// 客户端的包对服务端替身，按 App.Reve 的登录顺序
    /// </summary>
    public class ServerTests : IDisposable
    {
        private readonly Server m_Server = new Server(Path.Combine(AppContext.BaseDirectory, "accounts.json"));
        private readonly string m_Http;

        public ServerTests()
        {
            // Binding to port 0 makes the OS pick a free port, which is read and released so the
            // Server can listen on it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            // The second argument is the port that m_Http points at; UDP requests go to
            // m_Server.UdpEndPoint instead.
            m_Server.Start(0, port);
            m_Http = "http://127.0.0.1:" + port + "/AccountService";
        }

        public void Dispose()
        {
            m_Server.Stop();
        }

        private class Client
        {
            /// <summary>
            /// Each Client listens on its own OS-chosen loopback port, so two clients with the same
            /// identity still get separate replies.
            /// </summary>
            private readonly UdpService m_Udp = new UdpService(IPAddress.Loopback, 0);
            /// <summary>
            /// The receive callback queues raw datagrams here, and Ask takes them out on the test
            /// thread.
            /// </summary>
            private readonly BlockingCollection<byte[]> m_Replies = new BlockingCollection<byte[]>();
            private readonly IPEndPoint m_Server;
            private uint m_Sequence;
            public string Identity;
            public string Token;
            public uint SessionKey;
            public byte[] Address;

            public Client(IPEndPoint server, string identity)
            {
                m_Server = server;
                Identity = identity;
                // The address is fake bytes made from the identity, for example "lisi" becomes
                // "lisi-address", so tests can compare it with the SocketAddress the server
                // reports back.
                Address = Encoding.ASCII.GetBytes(identity + "-address");
                m_Udp.ReceiveEventHendler += (message, ep) => m_Replies.Add(message);
                m_Udp.Start();
            }

            public T Ask<T>(Head request) where T : Head, new()
            {
                // A sequence of 0 means unnumbered and gets the next counter value, while a
                // nonzero one is kept. A request object sent twice therefore reuses its first
                // sequence, which is how the retransmit test works.
                request.Sequence = request.Sequence == 0 ? ++m_Sequence : request.Sequence;
                if (request is SessionRequest session)
                {
                    // An explicit SessionKey is kept, so a test can send a key before logging in.
                    // Otherwise the key stored by Login is used, and the identity is always
                    // overwritten with this client's.
                    session.SessionKey = session.SessionKey == 0 ? SessionKey : session.SessionKey;
                    session.UserIdentity = Encoding.ASCII.GetBytes(Identity);
                }
                // Serialize writes into the 2048-byte buffer and returns the length that Send
                // transmits.
                byte[] buffer = new byte[2048];
                m_Udp.Send(buffer, request.Serialize(buffer, 0), m_Server);
                // Each wait lasts up to 5000 ms. A reply whose sequence does not match is
                // discarded and the wait starts again, so the timeout is only thrown after 5 s
                // with no datagram at all.
                while (m_Replies.TryTake(out byte[] message, 5000))
                {
                    T reply = new T();
                    reply.Deserialize(message, 0);
                    if (reply.Sequence == request.Sequence)
                    {
                        return reply;
                    }
                }
                throw new TimeoutException();
            }

            public LoginReply Login(string password)
            {
                LoginTokenReply token = Ask<LoginTokenReply>(new LoginTokenRequest(Protocols.Version.V_0001, 0, 10) { UserIdentity = Encoding.ASCII.GetBytes(Identity), SocketAddress = Address });
                // The token is kept as text because the HTTP AccountService calls take it as a
                // string.
                Token = Encoding.ASCII.GetString(token.LoginToken);
                LoginReply reply = Ask<LoginReply>(new LoginRequest(Protocols.Version.V_0001, 0, 10)
                {
                    UserIdentity = Encoding.ASCII.GetBytes(Identity),
                    Password = Encoding.ASCII.GetBytes(password),
                    LoginToken = token.LoginToken,
                    SocketAddress = Address,
                    ActiveState = ActiveStates.OnLine
                });
                // The key is stored whatever the MessageCode is, so a failed login overwrites any
                // earlier key with the reply's value.
                SessionKey = reply.SessionKey;
                return reply;
            }

            public ActiveStateReply State(uint targetID, byte state)
            {
                return Ask<ActiveStateReply>(new ActiveStateRequest(Protocols.Version.V_0001, 0, 170) { TargetID = targetID, SocketAddress = Address, ActiveState = state });
            }

            /// <summary>
            /// App.Reve 读取 24 字节分组记录的方式
            /// </summary>
            public List<KeyValuePair<long, string>> Groups(ushort flag, byte[] data = null)
            {
                GroupDataReply reply = Ask<GroupDataReply>(new GroupDataRequest(Protocols.Version.V_0001, 0, flag) { GroupData = data });
                List<KeyValuePair<long, string>> groups = new List<KeyValuePair<long, string>>();
                // Each 24-byte record holds an 8-byte group ID and a 16-byte UTF-16 name of at
                // most 8 characters, zero-padded. For example, "同事" fills 4 bytes followed by 12
                // zero bytes, and Trim removes the padding.
                for (int i = 0; reply.GroupData != null && i < reply.GroupData.Length; i += 24)
                {
                    groups.Add(new KeyValuePair<long, string>(BitConverter.ToInt64(reply.GroupData, i), Encoding.Unicode.GetString(reply.GroupData, i + 8, 16).Trim('\0')));
                }
                Assert.Equal(reply.GroupCount, groups.Count);
                return groups;
            }

            /// <summary>
            /// App.Reve 读取 32 字节好友记录的方式：账号、分组（0 为我的关系）、账号名
            /// </summary>
            public List<Tuple<long, long?, string>> Friends()
            {
                FriendDataReply reply = Ask<FriendDataReply>(new FriendDataRequest(Protocols.Version.V_0001, 0, Flags.DataDownload));
                List<Tuple<long, long?, string>> friends = new List<Tuple<long, long?, string>>();
                for (int i = 0; reply.FriendData != null && i < reply.FriendData.Length; i += 32)
                {
                    // In a 32-byte friend record, bytes 0–7 hold the account, bytes 8–15 the group
                    // and bytes 16–31 the ASCII name. Group 0 becomes null.
                    long groupID = BitConverter.ToInt64(reply.FriendData, i + 8);
                    friends.Add(Tuple.Create(BitConverter.ToInt64(reply.FriendData, i), groupID != 0 ? groupID : (long?)null, Encoding.ASCII.GetString(reply.FriendData, i + 16, 16).Trim('\0')));
                }
                Assert.Equal(reply.FriendCount, friends.Count);
                return friends;
            }
        }

        /// <summary>
        /// Builds a record in the layout Groups decodes. A name longer than 8 UTF-16 characters
        /// does not fit in the 16 bytes after offset 8, so CopyTo throws.
        /// </summary>
        private static byte[] GroupRecord(long groupID, string name)
        {
            byte[] record = new byte[24];
            BitConverter.GetBytes(groupID).CopyTo(record, 0);
            Encoding.Unicode.GetBytes(name).CopyTo(record, 8);
            return record;
        }

        [Fact]
        public void LoginThenGroupsFriendsAndAFriendsState()
        {
            Client zhangsan = new Client(m_Server.UdpEndPoint, "zhangsan");
            // Before any login, a session request carrying a key of 10001 is rejected with
            // NotLogin.
            Assert.Equal(MessageCode.NotLogin, zhangsan.Ask<GroupDataReply>(new GroupDataRequest(Protocols.Version.V_0001, 0, Flags.DataDownload) { SessionKey = 10001 }).MessageCode);
            Assert.Equal(MessageCode.LoginErrer, zhangsan.Login("wrong").MessageCode);

            // RepSend 重发的请求得到同一个应答
            LoginTokenRequest tokenRequest = new LoginTokenRequest(Protocols.Version.V_0001, 0, 10) { UserIdentity = Encoding.ASCII.GetBytes("zhangsan") };
            // This request has no SocketAddress. The first Ask assigns its sequence, and the
            // second sends the same sequence, which must yield the same token.
            byte[] token = zhangsan.Ask<LoginTokenReply>(tokenRequest).LoginToken;
            Assert.Equal(token, zhangsan.Ask<LoginTokenReply>(tokenRequest).LoginToken);

            LoginReply login = zhangsan.Login("123456");
            Assert.Equal(MessageCode.OK, login.MessageCode);
            Assert.Equal(10001u, login.SessionKey);
            Assert.Equal(new[] { new KeyValuePair<long, string>(1, "同事"), new KeyValuePair<long, string>(2, "客户") }, zhangsan.Groups(Flags.DataDownload));
            Assert.Equal(new[] { Tuple.Create(10002L, (long?)1, "lisi"), Tuple.Create(10003L, (long?)null, "wangwu") }, zhangsan.Friends());

            // Account 10002 (lisi) has not logged in yet, so it reports as offline with no
            // address.
            ActiveStateReply before = zhangsan.State(10002, ActiveStates.OffLine);
            Assert.Equal(ActiveStates.OffLine, before.ActiveState);
            Assert.Null(before.SocketAddress);

            Client lisi = new Client(m_Server.UdpEndPoint, "lisi");
            Assert.Equal(MessageCode.OK, lisi.Login("654321").MessageCode);
            // The same query after lisi logs in returns lisi's identity, online state and the
            // address lisi sent.
            ActiveStateReply after = zhangsan.State(10002, ActiveStates.OffLine);
            Assert.Equal("lisi", Encoding.ASCII.GetString(after.TargetUserIdentity));
            Assert.Equal(ActiveStates.OnLine, after.ActiveState);
            Assert.Equal(lisi.Address, after.SocketAddress);

            // 隐身的好友显示为离线
            lisi.State(10002, ActiveStates.Hidden);
            // After lisi sets Hidden, zhangsan's query returns no address.
            Assert.Null(zhangsan.State(10002, ActiveStates.OnLine).SocketAddress);
        }

        [Fact]
        public void ANewLoginReplacesTheOldSession()
        {
            Client first = new Client(m_Server.UdpEndPoint, "lisi");
            first.Login("654321");
            Assert.NotNull(first.State(10002, ActiveStates.OnLine).SocketAddress);

            // A second login for lisi from a different UDP port, while the first client's session
            // key is still held.
            Client second = new Client(m_Server.UdpEndPoint, "lisi");
            second.Login("654321");

            // The old session still gets OK, but the reply names the caller itself as target and
            // carries no address. Only the new client's address is reported.
            ActiveStateReply old = first.State(10002, ActiveStates.OnLine);
            Assert.Equal(MessageCode.OK, old.MessageCode);
            Assert.Equal(old.UserIdentity, old.TargetUserIdentity);
            Assert.Null(old.SocketAddress);
            Assert.Equal(second.Address, second.State(10002, ActiveStates.OnLine).SocketAddress);
        }

        [Fact]
        public void GroupsAreAddedRenamedAndDeleted()
        {
            Client zhangsan = new Client(m_Server.UdpEndPoint, "zhangsan");
            zhangsan.Login("123456");

            // Uploading a record with ID 0 adds a group, and the server returns its new ID, which
            // is greater than 3. A nonzero ID renames the existing group instead.
            long added = Assert.Single(zhangsan.Groups(Flags.DataUpload, GroupRecord(0, "新分组"))).Key;
            Assert.True(added > 3);
            Assert.Equal("老同事", Assert.Single(zhangsan.Groups(Flags.DataUpload, GroupRecord(1, "老同事"))).Value);
            // DataDelete returns the deleted record.
            Assert.Equal(1, Assert.Single(zhangsan.Groups(Flags.DataDelete, GroupRecord(1, "老同事"))).Key);

            Assert.Equal(new[] { new KeyValuePair<long, string>(2, "客户"), new KeyValuePair<long, string>(added, "新分组") }, zhangsan.Groups(Flags.DataDownload));
            // The first friend, lisi, was in the deleted group 1 and is now listed with no group.
            Assert.Null(zhangsan.Friends()[0].Item2);
        }

        [Fact]
        public void AccountServiceFindsAndAddsCards()
        {
            Client lisi = new Client(m_Server.UdpEndPoint, "lisi");
            lisi.Login("654321");
            AccountService service = new AccountService { Url = m_Http };

            // Calls pass the caller's account ID (10002) and the token from the UDP login. An
            // unknown identity returns null, and a bad token makes the call throw
            // HttpRequestException.
            AccountInfoModel wangwu = service.GetAccountInfoByIdetity(10002, lisi.Token, "wangwu");
            Assert.Equal(10003, wangwu.AccountID);
            Assert.Equal("王五", wangwu.RealName);
            Assert.Null(service.GetAccountInfoByIdetity(10002, lisi.Token, "nobody"));
            Assert.ThrowsAny<HttpRequestException>(() => service.GetAccountInfoByID(10002, "bad-token", 10003));

            // Adding wangwu to group 3 returns 0, and adding wangwu again to group 1 returns 1.
            // The friend list then shows wangwu in group 3.
            Assert.Equal(0, service.AddFriendCard(10002, lisi.Token, 3, wangwu.AccountID));
            Assert.Equal(1, service.AddFriendCard(10002, lisi.Token, 1, wangwu.AccountID));
            Assert.Contains(Tuple.Create(10003L, (long?)3, "wangwu"), lisi.Friends());
            // lisi reports as online over HTTP because of the UDP login above.
            Assert.Equal(ActiveStates.OnLine, service.GetAccountInfoByID(10002, lisi.Token, 10002).ActiveState);
        }
    }
}
