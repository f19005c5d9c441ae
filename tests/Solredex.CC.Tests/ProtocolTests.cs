/*
 * Checks that protocol packets written into a byte buffer read back with the same fields. The
 * Write helper serializes from offset 0 and trims the buffer to the returned length. The tests
 * cover byte fields including null, a reply's code, count and data, an IM packet carrying a 16 KB
 * file piece read from a stream, and the base Head reading the common header of different packet
 * types.
 */
using System;
using System.IO;
using System.Text;
using Solredex.CC.DigitalHelper;
using Solredex.CC.Protocol;
using Solredex.CC.Protocols;
using Xunit;

namespace Solredex.CC.Tests
{
    public class ProtocolTests
    {
        /// <summary>
        /// The default of 2048 bytes must hold the whole packet, so the IM test passes a full
        /// datagram size instead.
        /// </summary>
        private static byte[] Write(Head packet, int bufferSize = 2048)
        {
            byte[] buffer = new byte[bufferSize];
            // Serialize returns the number of bytes written from the given offset, and the buffer
            // is cut to exactly that length.
            int size = packet.Serialize(buffer, 0);
            Array.Resize(ref buffer, size);
            return buffer;
        }

        [Fact]
        public void RequestBytesRoundTripAndEmptyReadsBackNull()
        {
            LoginRequest request = new LoginRequest(Protocols.Version.V_0001, 7, 10)
            {
                UserIdentity = Encoding.ASCII.GetBytes("zhangsan"),
                Password = Encoding.ASCII.GetBytes("123456"),
                LoginToken = null,
                SocketAddress = new byte[] { 2, 0, 1, 2 },
                ActiveState = ActiveStates.Hidden
            };
            LoginRequest read = new LoginRequest();
            read.Deserialize(Write(request), 0);

            Assert.Equal("zhangsan", Encoding.ASCII.GetString(read.UserIdentity));
            Assert.Equal("123456", Encoding.ASCII.GetString(read.Password));
            // A null byte field reads back as null, not as an empty array.
            Assert.Null(read.LoginToken);
            Assert.Equal(new byte[] { 2, 0, 1, 2 }, read.SocketAddress);
            Assert.Equal(ActiveStates.Hidden, read.ActiveState);
            // The flag passed to the constructor comes back as a ushort in the header.
            Assert.Equal((ushort)10, read.Flag);
        }

        [Fact]
        public void ReplyCarriesCodeCountAndData()
        {
            GroupDataReply reply = new GroupDataReply(Protocols.Version.V_0001, 9, Flags.DataUpload)
            {
                MessageCode = MessageCode.NotLogin,
                GroupCount = 2,
                GroupData = new byte[48]
            };
            GroupDataReply read = new GroupDataReply();
            read.Deserialize(Write(reply), 0);

            Assert.Equal(MessageCode.NotLogin, read.MessageCode);
            Assert.Equal(2, read.GroupCount);
            Assert.Equal(48, read.GroupData.Length);
            Assert.Equal(Flags.DataUpload, read.Flag);
        }

        [Fact]
        public void IMRequestWithAFilePieceFitsADatagramAndReadsFromStream()
        {
            // SendTransfer 的缓冲区是一个数据报（65507 字节），分包 16 KB
            DateTime now = new DateTime(2026, 12, 13, 10, 30, 0, DateTimeKind.Local);
            // 16384 bytes is one 16 KB piece. Setting its last byte to 7 means a truncated copy
            // would fail the comparison.
            byte[] piece = new byte[16384];
            piece[16383] = 7;
            IMRequest request = new IMRequest(0, 0, 0)
            {
                SendUserIdentity = "张三",
                SendDateTime = now,
                FragmentID = 66,
                Message = P2PHelper.GetBinaryFormatData(new TransferModel { Id = "f1", FileNumber = 3, FileByte = piece })
            };
            IMRequest read = new IMRequest(0, 0, 0);
            // 65507 bytes is the largest UDP payload over IPv4, so serializing into this buffer
            // shows the packet fits one datagram. Reading then goes through the stream overload.
            read.Deserialize(new MemoryStream(Write(request, 65507)), 0);

            // The IM packet sets its own command to MessageRequest even though its constructor was
            // given zeros.
            Assert.Equal(Commands.MessageRequest, read.Command);
            Assert.Equal("张三", read.SendUserIdentity);
            Assert.Equal(now, read.SendDateTime);
            Assert.Equal(66, read.FragmentID);
            // RetrieveObject reverses GetBinaryFormatData and gives back the TransferModel with
            // its full piece.
            TransferModel transfer = (TransferModel)P2PHelper.RetrieveObject(read.Message);
            Assert.Equal(3, transfer.FileNumber);
            Assert.Equal(piece, transfer.FileByte);
        }

        [Fact]
        public void HeadReadsCommandAndSequenceOfAnyPacket()
        {
            // The three packets have different types and bodies, but they share the header layout.
            Head[] packets =
            {
                new ActiveStateRequest(Protocols.Version.V_0001, 11, 170) { TargetID = 5, ActiveState = ActiveStates.OnLine },
                new KeepAlive(Protocols.Version.V_0001, 12, Flags.SYN) { SessionKey = 3 },
                new FriendDataReply(Protocols.Version.V_0001, 13, Flags.DataDownload) { FriendCount = 0 }
            };
            foreach (Head packet in packets)
            {
                // A bare Head reads only the header fields from the longer buffer, so the command
                // can be known before the body is parsed.
                Head head = new Head();
                head.Deserialize(Write(packet), 0);
                Assert.Equal(packet.Command, head.Command);
                Assert.Equal(packet.Sequence, head.Sequence);
                Assert.Equal(packet.Flag, head.Flag);
            }
        }
    }
}
