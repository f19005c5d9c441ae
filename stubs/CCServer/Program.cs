// CCServer: a stand-in for the IM server and its account web site, which can't be had.
// It holds the accounts of a JSON file in memory and does the real work on them:
// UDP on 127.0.0.1 (login token, login, groups, friends, keep-alive, online states, logout)
// and HTTP on 127.0.0.1 (the AccountService methods, /files/, /mini, /createcarte).
// Start: dotnet run --project stubs/CCServer [udpPort=8800] [httpPort=8801] [accounts.json]
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Web;
using System.Xml.Serialization;
using Software.Net.Sockets;
using Solredex.CC.AppStaticHelper.WebServices;
using Solredex.CC.DigitalHelper;
using Solredex.CC.Protocols;

namespace CCServer
{
    public class Group
    {
        public long GroupID { get; set; }
        public string GroupName { get; set; }
    }

    public class Friend
    {
        public long AccountID { get; set; }
        /// <summary>0 = 我的关系, -1 = 陌生人</summary>
        public long GroupID { get; set; }
    }

    public class Account : AccountInfoModel
    {
        public string Password { get; set; }
        public List<Group> Groups { get; set; } = new List<Group>();
        public List<Friend> Friends { get; set; } = new List<Friend>();
    }

    public class Session
    {
        public IPEndPoint EndPoint;
        public byte[] SocketAddress;
        public byte State;
        public string LoginToken;
    }

    public class Server
    {
        private readonly List<Account> m_Accounts;
        private readonly Dictionary<string, string> m_Tokens = new Dictionary<string, string>();
        private readonly Dictionary<long, Session> m_Sessions = new Dictionary<long, Session>();
        private readonly Dictionary<string, Head> m_Replies = new Dictionary<string, Head>();
        private readonly Queue<string> m_ReplyKeys = new Queue<string>();
        private readonly string m_FilesPath;
        private UdpService m_Udp;
        private HttpListener m_Http;

        public Server(string dataFile)
        {
            m_Accounts = JsonSerializer.Deserialize<List<Account>>(File.ReadAllText(dataFile));
            m_FilesPath = Path.Combine(AppContext.BaseDirectory, "files");
        }

        public IPEndPoint UdpEndPoint => m_Udp.ListenEndPoint;

        public void Start(int udpPort, int httpPort)
        {
            m_Udp = new UdpService(IPAddress.Loopback, udpPort);
            m_Udp.ReceiveEventHendler += Receive;
            m_Udp.Start();
            m_Http = new HttpListener();
            m_Http.Prefixes.Add("http://127.0.0.1:" + httpPort + "/");
            m_Http.Start();
            new Thread(() =>
            {
                while (m_Http.IsListening)
                {
                    try
                    {
                        Serve(m_Http.GetContext());
                    }
                    catch (Exception)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            m_Udp.Stop();
            m_Http.Close();
        }

        private static string Ascii(byte[] bytes) => bytes == null ? "" : Encoding.ASCII.GetString(bytes);

        private Account Find(string identity) => m_Accounts.Find(a => a.UserIdentity == identity);

        private Account Find(long accountID) => m_Accounts.Find(a => a.AccountID == accountID);

        /// <summary>
        /// 会话号所属的已登录账号
        /// </summary>
        private Account LoggedIn(uint sessionKey) => m_Sessions.ContainsKey(sessionKey) ? Find(sessionKey) : null;

        /// <summary>
        /// 写入 16 字节的定长字段（多余截去，不足补 0）
        /// </summary>
        private static void WriteFixed(MemoryStream stream, byte[] text)
        {
            byte[] field = new byte[16];
            Array.Copy(text, field, Math.Min(16, text.Length));
            stream.Write(field);
        }

        private static T Read<T>(byte[] message) where T : Head, new()
        {
            T packet = new T();
            packet.Deserialize(message, 0);
            return packet;
        }

        #region UDP
        private void Receive(byte[] message, IPEndPoint ep)
        {
            Head reply;
            lock (this)
            {
                // 客户端重发的请求不再执行，回送原来的应答
                string key = ep + "/" + Read<Head>(message).Sequence;
                if (!m_Replies.TryGetValue(key, out reply))
                {
                    reply = Handle(message, ep);
                    m_Replies[key] = reply;
                    m_ReplyKeys.Enqueue(key);
                    if (m_ReplyKeys.Count > 1000)
                    {
                        m_Replies.Remove(m_ReplyKeys.Dequeue());
                    }
                }
            }
            if (reply != null)
            {
                byte[] buffer = new byte[65507];
                m_Udp.Send(buffer, reply.Serialize(buffer, 0), ep);
            }
        }

        private Head Handle(byte[] message, IPEndPoint ep)
        {
            Head head = Read<Head>(message);
            switch (head.Command)
            {
                case Commands.LoginTokenRequest:
                    {
                        string token = Guid.NewGuid().ToString("N");
                        m_Tokens[Ascii(Read<LoginTokenRequest>(message).UserIdentity)] = token;
                        return new LoginTokenReply(head.Version, head.Sequence, head.Flag) { MessageCode = MessageCode.OK, LoginToken = Encoding.ASCII.GetBytes(token) };
                    }
                case Commands.LoginRequest:
                    {
                        LoginRequest request = Read<LoginRequest>(message);
                        LoginReply reply = new LoginReply(head.Version, head.Sequence, head.Flag) { UserIdentity = request.UserIdentity, MessageCode = MessageCode.LoginErrer };
                        Account account = Find(Ascii(request.UserIdentity));
                        string loginToken = Ascii(request.LoginToken);
                        // 密码与最近的令牌相符；或不带密码，带着当前会话登录时的令牌（离线后重新上线）
                        if (account != null && (account.Password == Ascii(request.Password) && m_Tokens.TryGetValue(account.UserIdentity, out string token) && token == loginToken
                            || Ascii(request.Password) == "" && m_Sessions.TryGetValue(account.AccountID, out Session current) && current.LoginToken == loginToken))
                        {
                            // 新的登录替换原来的会话
                            m_Sessions[account.AccountID] = new Session { EndPoint = ep, SocketAddress = request.SocketAddress, State = request.ActiveState, LoginToken = loginToken };
                            reply.MessageCode = MessageCode.OK;
                            reply.SessionKey = (uint)account.AccountID;
                        }
                        return reply;
                    }
                case Commands.LoginRecordRequest:
                    {
                        LoginRecordRequest ack = Read<LoginRecordRequest>(message);
                        ack.Flag = Flags.ACK;
                        return ack;
                    }
                case Commands.KeepAlive:
                    {
                        KeepAlive keepAlive = Read<KeepAlive>(message);
                        if (!m_Sessions.ContainsKey(keepAlive.SessionKey) || (keepAlive.Flag & Flags.SYN) != Flags.SYN)
                        {
                            return null;
                        }
                        keepAlive.Flag = Flags.ACK;
                        return keepAlive;
                    }
                case Commands.LogoutRequest:
                    {
                        LogoutRequest request = Read<LogoutRequest>(message);
                        if (m_Sessions.TryGetValue(request.SessionKey, out Session session) && session.EndPoint.Equals(ep))
                        {
                            m_Sessions.Remove(request.SessionKey);
                        }
                        return null;
                    }
                case Commands.GroupDataRequest:
                    return GroupData(Read<GroupDataRequest>(message));
                case Commands.FriendDataRequest:
                    return FriendData(Read<FriendDataRequest>(message));
                case Commands.ActiveStateRequest:
                    return ActiveState(Read<ActiveStateRequest>(message), ep);
            }
            return null;
        }

        private GroupDataReply GroupData(GroupDataRequest request)
        {
            GroupDataReply reply = new GroupDataReply(request.Version, request.Sequence, request.Flag);
            Account account = LoggedIn(request.SessionKey);
            if (account == null)
            {
                reply.MessageCode = MessageCode.NotLogin;
                return reply;
            }
            List<Group> groups = account.Groups;
            if (request.Flag != Flags.DataDownload)
            {
                groups = new List<Group>();
                byte[] data = request.GroupData ?? new byte[0];
                for (int i = 0; i + 24 <= data.Length; i += 24)
                {
                    Group group = new Group { GroupID = BitConverter.ToInt64(data, i), GroupName = Encoding.Unicode.GetString(data, i + 8, 16).Trim('\0') };
                    Group stored = account.Groups.Find(g => g.GroupID == group.GroupID);
                    if (request.Flag == Flags.DataUpload && stored == null)
                    {
                        group.GroupID = m_Accounts.SelectMany(a => a.Groups).Select(g => g.GroupID).DefaultIfEmpty(0).Max() + 1;
                        account.Groups.Add(group);
                    }
                    else if (request.Flag == Flags.DataUpload)
                    {
                        stored.GroupName = group.GroupName;
                    }
                    else if (request.Flag == Flags.DataDelete && stored != null)
                    {
                        account.Groups.Remove(stored);
                        account.Friends.Where(f => f.GroupID == stored.GroupID).ToList().ForEach(f => f.GroupID = 0);
                    }
                    groups.Add(group);
                }
            }
            MemoryStream stream = new MemoryStream();
            foreach (Group group in groups)
            {
                stream.Write(BitConverter.GetBytes(group.GroupID));
                WriteFixed(stream, Encoding.Unicode.GetBytes(group.GroupName ?? ""));
            }
            reply.GroupCount = groups.Count;
            reply.GroupData = stream.ToArray();
            return reply;
        }

        private FriendDataReply FriendData(FriendDataRequest request)
        {
            FriendDataReply reply = new FriendDataReply(request.Version, request.Sequence, request.Flag);
            Account account = LoggedIn(request.SessionKey);
            if (account == null)
            {
                reply.MessageCode = MessageCode.NotLogin;
                return reply;
            }
            MemoryStream stream = new MemoryStream();
            foreach (Friend friend in account.Friends)
            {
                stream.Write(BitConverter.GetBytes(friend.AccountID));
                stream.Write(BitConverter.GetBytes(friend.GroupID));
                WriteFixed(stream, Encoding.ASCII.GetBytes(Find(friend.AccountID).UserIdentity));
            }
            reply.FriendCount = account.Friends.Count;
            reply.FriendData = stream.ToArray();
            return reply;
        }

        private ActiveStateReply ActiveState(ActiveStateRequest request, IPEndPoint ep)
        {
            ActiveStateReply reply = new ActiveStateReply(request.Version, request.Sequence, request.Flag) { UserIdentity = request.UserIdentity, TargetID = request.TargetID };
            Account requester = Find(Ascii(request.UserIdentity));
            Account target = Find(request.TargetID);
            if (!m_Sessions.ContainsKey(request.SessionKey) || requester == null || target == null)
            {
                reply.MessageCode = MessageCode.NotLogin;
                return reply;
            }
            reply.TargetUserIdentity = Encoding.ASCII.GetBytes(target.UserIdentity);
            m_Sessions.TryGetValue(target.AccountID, out Session session);
            if (target == requester)
            {
                // 会话已被新的登录替换时 SocketAddress 为 null
                if (session != null && session.EndPoint.Equals(ep))
                {
                    session.State = request.ActiveState;
                    reply.ActiveState = session.State;
                    reply.SocketAddress = session.SocketAddress;
                }
            }
            else if (session != null && session.State == ActiveStates.OnLine)
            {
                reply.ActiveState = ActiveStates.OnLine;
                reply.SocketAddress = session.SocketAddress;
            }
            return reply;
        }
        #endregion

        #region HTTP
        private void Serve(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            // POST 的字段只取正文（表单提交回带查询串的同一地址）
            NameValueCollection form = HttpUtility.ParseQueryString(request.HttpMethod == "POST" ? new StreamReader(request.InputStream).ReadToEnd() : request.Url.Query);
            string path = request.Url.AbsolutePath;
            string method = path.Substring(path.LastIndexOf('/') + 1);
            int status = 200;
            string type = "text/html; charset=utf-8";
            byte[] body;
            lock (this)
            {
                Account caller = Caller(form);
                if (path.StartsWith("/files/") && File.Exists(Path.Combine(m_FilesPath, Path.GetFileName(path))))
                {
                    type = "image/png";
                    body = File.ReadAllBytes(Path.Combine(m_FilesPath, Path.GetFileName(path)));
                }
                else if (path.StartsWith("/AccountService/") && caller != null)
                {
                    type = "text/xml; charset=utf-8";
                    body = method == "AddFriendCard" ? Xml(AddFriendCard(caller, form)) : Xml(AccountInfo(method == "GetAccountInfoByID" ? Find(long.Parse(form["targetID"])) : Find(form["identity"]), caller));
                }
                else if (path == "/mini")
                {
                    body = Html("迷你版", "<p>资讯网迷你版</p><p>" + HttpUtility.HtmlEncode(caller?.RealName) + "，欢迎使用。</p>");
                }
                else if (path == "/createcarte" && caller != null)
                {
                    body = request.HttpMethod == "POST" ? Html("创建名片", CreateCarte(caller, form)) : Html("创建名片",
                        "<form method='post'><input type='hidden' name='AccountID' value='" + caller.AccountID + "'/><input type='hidden' name='Token' value='" + HttpUtility.HtmlAttributeEncode(form["Token"]) + "'/>"
                        + string.Concat(new[] { "UserIdentity", "RealName", "Position", "CompanyName", "Mobile", "CompanyEmail", "CompanyAddress" }.Select(f => "<p>" + f + " <input name='" + f + "'/></p>"))
                        + "<input type='submit' value='创建'/></form>");
                }
                else
                {
                    status = caller == null && !path.StartsWith("/files/") ? 403 : 404;
                    body = Encoding.UTF8.GetBytes(status.ToString());
                }
            }
            context.Response.StatusCode = status;
            context.Response.ContentType = type;
            context.Response.OutputStream.Write(body);
            context.Response.Close();
        }

        /// <summary>
        /// 调用者：accountID（或 AccountID）与其最近一次登录令牌相符的账号
        /// </summary>
        private Account Caller(NameValueCollection form)
        {
            long.TryParse(form["accountID"] ?? form["AccountID"], out long accountID);
            Account account = Find(accountID);
            return account != null && m_Tokens.TryGetValue(account.UserIdentity, out string token) && token == (form["token"] ?? form["Token"]) ? account : null;
        }

        /// <summary>
        /// 账号资料；隐身的账号对别人是离线，对自己是它的真实状态
        /// </summary>
        private AccountInfoModel AccountInfo(Account account, Account caller)
        {
            if (account == null)
            {
                return null;
            }
            AccountInfoModel info = (AccountInfoModel)Generic.copyObject2Vo(account, new AccountInfoModel());
            info.ActiveState = m_Sessions.TryGetValue(account.AccountID, out Session session) && (session.State == ActiveStates.OnLine || account == caller) ? session.State : ActiveStates.OffLine;
            return info;
        }

        private int AddFriendCard(Account caller, NameValueCollection form)
        {
            Account target = Find(long.Parse(form["targetID"]));
            long groupID = string.IsNullOrEmpty(form["groupID"]) ? 0 : long.Parse(form["groupID"]);
            if (target == null || target == caller || (groupID > 0 && !caller.Groups.Any(g => g.GroupID == groupID)))
            {
                return 1;
            }
            caller.Friends.RemoveAll(f => f.AccountID == target.AccountID);
            caller.Friends.Add(new Friend { AccountID = target.AccountID, GroupID = groupID });
            return 0;
        }

        private string CreateCarte(Account caller, NameValueCollection form)
        {
            string identity = form["UserIdentity"] ?? "";
            if (identity.Length == 0 || identity.Length > 16 || identity.Any(c => c > 127) || Find(identity) != null)
            {
                return "<p>账号为空、过长或已存在。</p>";
            }
            Account account = new Account { AccountID = m_Accounts.Max(a => a.AccountID) + 1, UserIdentity = identity, Creator = caller.AccountID };
            foreach (string field in new[] { "RealName", "Position", "CompanyName", "Mobile", "CompanyEmail", "CompanyAddress" })
            {
                typeof(Account).GetProperty(field).SetValue(account, form[field]);
            }
            m_Accounts.Add(account);
            caller.Friends.Add(new Friend { AccountID = account.AccountID, GroupID = 0 });
            return "<p>名片已创建：" + HttpUtility.HtmlEncode(identity) + "</p>";
        }

        private static byte[] Xml<T>(T value)
        {
            MemoryStream stream = new MemoryStream();
            new XmlSerializer(typeof(T), AccountService.Namespace).Serialize(stream, value);
            return stream.ToArray();
        }

        private static byte[] Html(string title, string content)
        {
            return Encoding.UTF8.GetBytes("<!DOCTYPE html><html><head><meta charset='utf-8'><title>" + title + "</title></head><body><h3>" + title + "</h3>" + content + "</body></html>");
        }
        #endregion
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            int udpPort = args.Length > 0 ? int.Parse(args[0]) : 8800;
            int httpPort = args.Length > 1 ? int.Parse(args[1]) : 8801;
            string dataFile = args.Length > 2 ? args[2] : Path.Combine(AppContext.BaseDirectory, "accounts.json");
            Server server = new Server(dataFile);
            server.Start(udpPort, httpPort);
            Console.WriteLine("CCServer stand-in: UDP 127.0.0.1:{0}, HTTP http://127.0.0.1:{1}/, data {2}", udpPort, httpPort, dataFile);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
