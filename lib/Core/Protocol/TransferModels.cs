/*
 * Serializable descriptions of a file sent in pieces: FileTransferModel announces the file and
 * tracks the next piece the receiver expects, while TransferModel carries one piece's bytes and
 * its number.
 */
using System;

namespace Solredex.CC.Protocol
{
    /// <summary>
    /// 文件传输信息：FileSumLengh 为分包数，CurrentReceiver 为接收方等待的包号（从 1 开始）
    /// </summary>
    [Serializable]
    public class FileTransferModel
    {
        public string ID { get; set; }
        public string FileName { get; set; }
        public long FileLength { get; set; }
        public int FileSumLengh { get; set; }
        public int CurrentReceiver { get; set; }
    }

    /// <summary>
    /// 文件分包
    /// </summary>
    [Serializable]
    public class TransferModel
    {
        public string Id { get; set; }
        public int FileNumber { get; set; }
        public byte[] FileByte { get; set; }
    }
}
