/*
 * Concrete packets of the protocol. Each is a Head subclass that fixes its command number in its
 * constructor and lays out its body fields after the header. The parameterless constructors leave
 * version, sequence and flag at 0 for a packet about to be filled by Deserialize, which then
 * overwrites them. Packets sent inside a session derive from SessionRequest, whose body starts
 * with SessionKey and UserIdentity; subclasses call the base methods first so their own fields
 * follow. Text fields travel as byte arrays, and only IMRequest converts its sender identity to
 * and from UTF-8.
 */
using System;
using System.IO;
using System.Text;

namespace Solredex.CC.Protocols
{
    /// <summary>
    /// 获取登录令牌请求
    /// </summary>
    public class LoginTokenRequest : Head
    {
        /// <summary>
        /// Example size: a 6-byte SocketAddress and a 5-byte UserIdentity serialize to 10 + (4 + 6)
        /// + (4 + 5) = 29 bytes.
        /// </summary>
        public byte[] SocketAddress { get; set; }
        public byte[] UserIdentity { get; set; }

        /// <summary>
        /// For the receiving side: Deserialize replaces the zero version, sequence and flag with
        /// those read from the buffer.
        /// </summary>
        public LoginTokenRequest() : this(0, 0, 0) { }
        public LoginTokenRequest(ushort version, uint sequence, ushort flag) : base(Commands.LoginTokenRequest, version, sequence, flag) { }

        protected override void WriteBody(BinaryWriter writer)
        {
            WriteBytes(writer, SocketAddress);
            WriteBytes(writer, UserIdentity);
        }

        protected override void ReadBody(BinaryReader reader)
        {
            SocketAddress = ReadBytes(reader);
            UserIdentity = ReadBytes(reader);
        }
    }

    /// <summary>
    /// 获取登录令牌应答
    /// </summary>
    public class LoginTokenReply : Head
    {
        /// <summary>
        /// Written as one byte ahead of the length-prefixed token.
        /// </summary>
        public byte MessageCode { get; set; }
        public byte[] LoginToken { get; set; }

        public LoginTokenReply() : this(0, 0, 0) { }
        public LoginTokenReply(ushort version, uint sequence, ushort flag) : base(Commands.LoginTokenReply, version, sequence, flag) { }

        protected override void WriteBody(BinaryWriter writer)
        {
            writer.Write(MessageCode);
            WriteBytes(writer, LoginToken);
        }

        protected override void ReadBody(BinaryReader reader)
        {
            // The code byte is read first, then the token; a zero-length token reads as null.
            MessageCode = reader.ReadByte();
            LoginToken = ReadBytes(reader);
        }
    }

    /// <summary>
    /// 登录请求
    /// </summary>
    public class LoginRequest : Head
    {
        public byte[] UserIdentity { get; set; }
        public byte[] Password { get; set; }
        public byte[] LoginToken { get; set; }
        public byte[] SocketAddress { get; set; }
        /// <summary>
        /// Written last, as a single byte.
        /// </summary>
        public byte ActiveState { get; set; }

        public LoginRequest() : this(0, 0, 0) { }
        public LoginRequest(ushort version, uint sequence, ushort flag) : base(Commands.LoginRequest, version, sequence, flag) { }

        protected override void WriteBody(BinaryWriter writer)
        {
            // The field order here defines the byte layout and must match ReadBody exactly;
            // reordering either side misreads every later field.
            WriteBytes(writer, UserIdentity);
            WriteBytes(writer, Password);
            WriteBytes(writer, LoginToken);
            WriteBytes(writer, SocketAddress);
            writer.Write(ActiveState);
        }

        protected override void ReadBody(BinaryReader reader)
        {
            UserIdentity = ReadBytes(reader);
            Password = ReadBytes(reader);
            LoginToken = ReadBytes(reader);
            SocketAddress = ReadBytes(reader);
            // ActiveState is read as the final byte, so any bytes after it are left in the stream.
            ActiveState = reader.ReadByte();
        }
    }

    /// <summary>
    /// 登录应答
    /// </summary>
    public class LoginReply : Head
    {
        public byte MessageCode { get; set; }
        /// <summary>
        /// Written as a 4-byte unsigned value between the code byte and the identity.
        /// </summary>
        public uint SessionKey { get; set; }
        public byte[] UserIdentity { get; set; }

        public LoginReply() : this(0, 0, 0) { }
        public LoginReply(ushort version, uint sequence, ushort flag) : base(Commands.LoginReply, version, sequence, flag) { }

        protected override void WriteBody(BinaryWriter writer)
        {
            writer.Write(MessageCode);
            writer.Write(SessionKey);
            WriteBytes(writer, UserIdentity);
        }

        /// <summary>
        /// Read order mirrors WriteBody: code byte, 4-byte key, then identity.
        /// </summary>
        protected override void ReadBody(BinaryReader reader)
        {
            MessageCode = reader.ReadByte();
            SessionKey = reader.ReadUInt32();
            UserIdentity = ReadBytes(reader);
        }
    }

    /// <summary>
    /// 会话请求：会话号与账号
    /// </summary>
    public abstract class SessionRequest : Head
    {
        /// <summary>
        /// Every session packet starts its body with these two fields: 4 bytes for the key, then a
        /// length-prefixed identity.
        /// </summary>
        public uint SessionKey { get; set; }
        public byte[] UserIdentity { get; set; }

        /// <summary>
        /// Takes the command as an argument so each subclass supplies its own command number.
        /// </summary>
        protected SessionRequest(ushort command, ushort version, uint sequence, ushort flag) : base(command, version, sequence, flag) { }

        protected override void WriteBody(BinaryWriter writer)
        {
            writer.Write(SessionKey);
            WriteBytes(writer, UserIdentity);
        }

        protected override void ReadBody(BinaryReader reader)
        {
            SessionKey = reader.ReadUInt32();
            UserIdentity = ReadBytes(reader);
        }
    }

    /// <summary>
    /// 客户端环境信息
    /// </summary>
    public class LoginRecordRequest : SessionRequest
    {
        /// <summary>
        /// Four client description fields sent as raw bytes; whoever fills them chooses the
        /// encoding.
        /// </summary>
        public byte[] Platform { get; set; }
        public byte[] UserAgent { get; set; }
        public byte[] Client { get; set; }
        public byte[] ClientVersion { get; set; }

        public LoginRecordRequest() : this(0, 0, 0) { }
        public LoginRecordRequest(ushort version, uint sequence, ushort flag) : base(Commands.LoginRecordRequest, version, sequence, flag) { }

        protected override void WriteBody(BinaryWriter writer)
        {
            // Base first, so the layout is header, SessionKey, UserIdentity, then the four client
            // fields; ReadBody mirrors this.
            base.WriteBody(writer);
            WriteBytes(writer, Platform);
            WriteBytes(writer, UserAgent);
            WriteBytes(writer, Client);
            WriteBytes(writer, ClientVersion);
        }

        protected override void ReadBody(BinaryReader reader)
        {
            base.ReadBody(reader);
            Platform = ReadBytes(reader);
            UserAgent = ReadBytes(reader);
            Client = ReadBytes(reader);
            ClientVersion = ReadBytes(reader);
        }
    }

    /// <summary>
    /// 注销请求
    /// </summary>
    public class LogoutRequest : SessionRequest
    {
        public LogoutRequest() : this(0, 0, 0) { }
        /// <summary>
        /// Adds no fields; the body is just the session key and identity.
        /// </summary>
        public LogoutRequest(ushort version, uint sequence, ushort flag) : base(Commands.LogoutRequest, version, sequence, flag) { }
    }

    /// <summary>
    /// 好友数据请求
    /// </summary>
    public class FriendDataRequest : SessionRequest
    {
        public FriendDataRequest() : this(0, 0, 0) { }
        /// <summary>
        /// The body is only the session key and identity.
        /// </summary>
        public FriendDataRequest(ushort version, uint sequence, ushort flag) : base(Commands.FriendDataRequest, version, sequence, flag) { }
    }

    /// <summary>
    /// 心跳包
    /// </summary>
    public class KeepAlive : SessionRequest
    {
        public KeepAlive() : this(0, 0, 0) { }
        /// <summary>
        /// Example size: with a 4-byte UserIdentity, 10 header + 4 key + 4 length + 4 identity = 22
        /// bytes.
        /// </summary>
        public KeepAlive(ushort version, uint sequence, ushort flag) : base(Commands.KeepAlive, version, sequence, flag) { }
    }

    /// <summary>
    /// 分组数据请求（下载、上传、删除；分组记录 24 字节）
    /// </summary>
    public class GroupDataRequest : SessionRequest
    {
        /// <summary>
        /// Packed records, so three 24-byte groups take 72 bytes.
        /// </summary>
        public byte[] GroupData { get; set; }

        public GroupDataRequest() : this(0, 0, 0) { }
        public GroupDataRequest(ushort version, uint sequence, ushort flag) : base(Commands.GroupDataRequest, version, sequence, flag) { }

        protected override void WriteBody(BinaryWriter writer)
        {
            base.WriteBody(writer);
            WriteBytes(writer, GroupData);
        }

        protected override void ReadBody(BinaryReader reader)
        {
            base.ReadBody(reader);
            GroupData = ReadBytes(reader);
        }
    }

    /// <summary>
    /// 数据应答：应答代码、记录数、记录
    /// </summary>
    public class GroupDataReply : Head
    {
        public byte MessageCode { get; set; }
        /// <summary>
        /// Written separately from GroupData and not checked against its length; with 24-byte
        /// records, a GroupCount of 3 goes with 72 bytes.
        /// </summary>
        public int GroupCount { get; set; }
        public byte[] GroupData { get; set; }

        public GroupDataReply() : this(0, 0, 0) { }
        public GroupDataReply(ushort version, uint sequence, ushort flag) : base(Commands.GroupDataReply, version, sequence, flag) { }

        protected override void WriteBody(BinaryWriter writer)
        {
            writer.Write(MessageCode);
            writer.Write(GroupCount);
            WriteBytes(writer, GroupData);
        }

        protected override void ReadBody(BinaryReader reader)
        {
            MessageCode = reader.ReadByte();
            GroupCount = reader.ReadInt32();
            GroupData = ReadBytes(reader);
        }
    }

    /// <summary>
    /// 好友数据应答（好友记录 32 字节）
    /// </summary>
    public class FriendDataReply : Head
    {
        public byte MessageCode { get; set; }
        /// <summary>
        /// With 32-byte records, a FriendCount of 2 goes with 64 bytes of FriendData; nothing here
        /// checks that the two agree.
        /// </summary>
        public int FriendCount { get; set; }
        public byte[] FriendData { get; set; }

        public FriendDataReply() : this(0, 0, 0) { }
        public FriendDataReply(ushort version, uint sequence, ushort flag) : base(Commands.FriendDataReply, version, sequence, flag) { }

        protected override void WriteBody(BinaryWriter writer)
        {
            writer.Write(MessageCode);
            writer.Write(FriendCount);
            WriteBytes(writer, FriendData);
        }

        protected override void ReadBody(BinaryReader reader)
        {
            MessageCode = reader.ReadByte();
            FriendCount = reader.ReadInt32();
            FriendData = ReadBytes(reader);
        }
    }

    /// <summary>
    /// 在线状态请求
    /// </summary>
    public class ActiveStateRequest : SessionRequest
    {
        /// <summary>
        /// A fixed 4-byte target number written before the length-prefixed target identity.
        /// </summary>
        public uint TargetID { get; set; }
        public byte[] TargetUserIdentity { get; set; }
        public byte[] SocketAddress { get; set; }
        public byte ActiveState { get; set; }

        public ActiveStateRequest() : this(0, 0, 0) { }
        public ActiveStateRequest(ushort version, uint sequence, ushort flag) : base(Commands.ActiveStateRequest, version, sequence, flag) { }

        protected override void WriteBody(BinaryWriter writer)
        {
            // Layout: header, session fields, TargetID, TargetUserIdentity, SocketAddress, then
            // one ActiveState byte.
            base.WriteBody(writer);
            writer.Write(TargetID);
            WriteBytes(writer, TargetUserIdentity);
            WriteBytes(writer, SocketAddress);
            writer.Write(ActiveState);
        }

        protected override void ReadBody(BinaryReader reader)
        {
            base.ReadBody(reader);
            TargetID = reader.ReadUInt32();
            TargetUserIdentity = ReadBytes(reader);
            SocketAddress = ReadBytes(reader);
            ActiveState = reader.ReadByte();
        }
    }

    /// <summary>
    /// 在线状态应答，SocketAddress 为 null 表示不在线（请求者本人时表示已在异地登录）
    /// </summary>
    public class ActiveStateReply : Head
    {
        public byte MessageCode { get; set; }
        public byte[] UserIdentity { get; set; }
        public uint TargetID { get; set; }
        public byte[] TargetUserIdentity { get; set; }
        /// <summary>
        /// Because an empty array reads back as null, an empty address arrives the same as no
        /// address.
        /// </summary>
        public byte[] SocketAddress { get; set; }
        public byte ActiveState { get; set; }

        public ActiveStateReply() : this(0, 0, 0) { }
        public ActiveStateReply(ushort version, uint sequence, ushort flag) : base(Commands.ActiveStateReply, version, sequence, flag) { }

        protected override void WriteBody(BinaryWriter writer)
        {
            // This reply does not derive from SessionRequest, so its body starts with MessageCode
            // and carries UserIdentity but no session key.
            writer.Write(MessageCode);
            WriteBytes(writer, UserIdentity);
            writer.Write(TargetID);
            WriteBytes(writer, TargetUserIdentity);
            WriteBytes(writer, SocketAddress);
            writer.Write(ActiveState);
        }

        protected override void ReadBody(BinaryReader reader)
        {
            MessageCode = reader.ReadByte();
            UserIdentity = ReadBytes(reader);
            TargetID = reader.ReadUInt32();
            TargetUserIdentity = ReadBytes(reader);
            SocketAddress = ReadBytes(reader);
            ActiveState = reader.ReadByte();
        }
    }

    /// <summary>
    /// 客户端之间的消息
    /// </summary>
    public class IMRequest : Head
    {
        public string SendUserIdentity { get; set; }
        public DateTime SendDateTime { get; set; }
        public int FragmentID { get; set; }
        public byte[] Message { get; set; }

        /// <summary>
        /// There is no parameterless constructor, so a receiver must pass version, sequence and
        /// flag before calling Deserialize.
        /// </summary>
        public IMRequest(ushort version, uint sequence, ushort flag) : base(Commands.MessageRequest, version, sequence, flag) { }

        protected override void WriteBody(BinaryWriter writer)
        {
            // An empty SendUserIdentity encodes to zero bytes and therefore reads back as null,
            // not as an empty string.
            WriteBytes(writer, SendUserIdentity == null ? null : Encoding.UTF8.GetBytes(SendUserIdentity));
            // ToBinary packs ticks and Kind into 8 bytes, so FromBinary restores the same Kind. A
            // local time is carried as UTC and comes back in the reading machine's local time.
            writer.Write(SendDateTime.ToBinary());
            writer.Write(FragmentID);
            WriteBytes(writer, Message);
        }

        protected override void ReadBody(BinaryReader reader)
        {
            byte[] identity = ReadBytes(reader);
            SendUserIdentity = identity == null ? null : Encoding.UTF8.GetString(identity);
            SendDateTime = DateTime.FromBinary(reader.ReadInt64());
            FragmentID = reader.ReadInt32();
            // Message bytes pass through unchanged; an empty message reads back as null.
            Message = ReadBytes(reader);
        }
    }
}
