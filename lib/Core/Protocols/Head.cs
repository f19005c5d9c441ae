/*
 * Defines the binary protocol's constants and its base packet. Head writes a 10-byte header of
 * version, command, sequence and flag, then calls WriteBody so a subclass can append its own
 * fields. Deserialize reads the same header and then calls ReadBody. Serialize and Deserialize
 * must visit fields in the same order. Subclasses use WriteBytes and ReadBytes for length-prefixed
 * byte arrays.
 */
using System.IO;

namespace Solredex.CC.Protocols
{
    /// <summary>
    /// 协议版本
    /// </summary>
    public static class Version
    {
        public const ushort V_0001 = 1;
    }

    /// <summary>
    /// 命令字
    /// </summary>
    public static class Commands
    {
        public const ushort LoginTokenRequest = 1;
        public const ushort LoginTokenReply = 2;
        public const ushort LoginRequest = 3;
        public const ushort LoginReply = 4;
        public const ushort LoginRecordRequest = 5;
        public const ushort LogoutRequest = 6;
        public const ushort GroupDataRequest = 7;
        public const ushort GroupDataReply = 8;
        public const ushort FriendDataRequest = 9;
        public const ushort FriendDataReply = 10;
        public const ushort KeepAlive = 11;
        public const ushort ActiveStateRequest = 12;
        public const ushort ActiveStateReply = 13;
        public const ushort MessageRequest = 14;
    }

    /// <summary>
    /// 应答代码
    /// </summary>
    public static class MessageCode
    {
        public const byte OK = 0;
        public const byte Errer = 1;
        public const byte AddressRedirect = 2;
        public const byte LoginErrer = 3;
        public const byte NotLogin = 4;
    }

    /// <summary>
    /// 标志位
    /// </summary>
    public static class Flags
    {
        /// <summary>
        /// Bit values that can be combined; for example, DataDownload | ACK is 0x2100.
        /// </summary>
        public const ushort DataDownload = 0x0100;
        public const ushort DataUpload = 0x0200;
        public const ushort DataDelete = 0x0400;
        public const ushort SYN = 0x1000;
        public const ushort ACK = 0x2000;
    }

    /// <summary>
    /// 用户在线状态
    /// </summary>
    public static class ActiveStates
    {
        public const byte OffLine = 0;
        public const byte OnLine = 1;
        public const byte Hidden = 2;
    }

    /// <summary>
    /// 包头：版本、命令、序号、标志，小端序；byte[] 字段前带长度，长度 0 读回 null
    /// </summary>
    public class Head
    {
        public ushort Version { get; set; }
        public ushort Command { get; set; }
        public uint Sequence { get; set; }
        public ushort Flag { get; set; }

        public Head()
        {
        }

        /// <summary>
        /// Protected so that only packet subclasses, which know their command, set it.
        /// </summary>
        protected Head(ushort command, ushort version, uint sequence, ushort flag)
        {
            Command = command;
            Version = version;
            Sequence = sequence;
            Flag = flag;
        }

        public int Serialize(byte[] buffer, int offset)
        {
            // The stream wraps the caller's buffer from offset to its end and cannot grow, so a
            // packet larger than that space fails with NotSupportedException.
            MemoryStream stream = new MemoryStream(buffer, offset, buffer.Length - offset);
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(Version);
            writer.Write(Command);
            writer.Write(Sequence);
            writer.Write(Flag);
            WriteBody(writer);
            // Returns the bytes written from offset; for example, 10 for a header with an empty
            // body.
            return (int)stream.Position;
        }

        public void Deserialize(byte[] buffer, int offset)
        {
            // The stream covers the whole buffer; the stream overload applies the offset.
            Deserialize(new MemoryStream(buffer), offset);
        }

        public void Deserialize(Stream stream, int offset)
        {
            stream.Position = offset;
            BinaryReader reader = new BinaryReader(stream);
            Version = reader.ReadUInt16();
            Command = reader.ReadUInt16();
            Sequence = reader.ReadUInt32();
            Flag = reader.ReadUInt16();
            ReadBody(reader);
        }

        protected virtual void WriteBody(BinaryWriter writer)
        {
        }

        protected virtual void ReadBody(BinaryReader reader)
        {
        }

        protected static void WriteBytes(BinaryWriter writer, byte[] value)
        {
            // Null and an empty array both write a length of 0, so both read back as null. {1,2,3}
            // becomes a 4-byte length of 3 followed by the 3 bytes, 7 bytes in all.
            writer.Write(value == null ? 0 : value.Length);
            if (value != null)
            {
                writer.Write(value);
            }
        }

        protected static byte[] ReadBytes(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            // A negative length makes ReadBytes throw; a buffer that ends early yields fewer bytes
            // than length.
            return length == 0 ? null : reader.ReadBytes(length);
        }
    }
}
