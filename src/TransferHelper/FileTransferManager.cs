/*
 * Sends a file as numbered pieces, with at most 4 awaiting acknowledgement. Each SendPieces call
 * tops the window up from the stream, then sends every piece not sent in the last second, which
 * covers both new pieces and resends. A slot frees only when an entry leaves m_TransferInfoList.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Solredex.CC.Protocol;

namespace Solredex.CC.TransferHelper
{
    /// <summary>
    /// 已发送、等待接收方确认（67）的分包
    /// </summary>
    public class TransferInfo
    {
        public TransferModel Transfer;
        /// <summary>
        /// Starts at DateTime.MinValue, so a new piece is due at once.
        /// </summary>
        public DateTime SendTime;
    }

    /// <summary>
    /// 一个文件的传输：发送方读出分包并重发未确认的分包，接收方写入等待的分包（MainWindow.Reve）
    /// </summary>
    public class FileTransferManager
    {
        /// <summary>同时等待确认的分包数</summary>
        private const int SendWindow = 4;

        public FileTransferModel m_FileTransferModel;
        public FileStream m_FileStream;
        /// <summary>分包大小，与 IMRequest 一起放得进一个数据报</summary>
        public int file_SubcontractSize = 16384;
        public List<TransferInfo> m_TransferInfoList = new List<TransferInfo>();
        /// <summary>对方已同意接收，正在发送</summary>
        public bool IsSend;
        private int m_NextNumber = 1;

        /// <summary>
        /// 发送方：待确认的分包不足时读出下一包；超过 1 秒未确认的分包（新的分包）发送出去
        /// </summary>
        public void SendPieces(IPEndPoint ep)
        {
            // Piece numbers run from 1 to FileSumLengh, so that field serves as the piece count.
            while (m_TransferInfoList.Count < SendWindow && m_NextNumber <= m_FileTransferModel.FileSumLengh)
            {
                byte[] piece = new byte[file_SubcontractSize];
                // The last piece is trimmed to the bytes read: a 40000-byte file gives pieces of
                // 16384, 16384 and 7232 bytes.
                int size = m_FileStream.Read(piece, 0, piece.Length);
                Array.Resize(ref piece, size);
                m_TransferInfoList.Add(new TransferInfo { Transfer = new TransferModel { Id = m_FileTransferModel.ID, FileNumber = m_NextNumber++, FileByte = piece } });
            }
            foreach (TransferInfo info in m_TransferInfoList.Where(m => DateTime.Now - m.SendTime > TimeSpan.FromSeconds(1)))
            {
                SendTransfer.SendiMRequestInfo(66, ep, info.Transfer);
                info.SendTime = DateTime.Now;
            }
        }

        public string FormatBytes(double bytes, bool withUnit)
        {
            string[] units = { "B", "KB", "MB", "GB" };
            int i = 0;
            // For example, 1536000 gives 1500 KB, then 1.46 MB; GB is the top unit.
            while (bytes >= 1024 && i < units.Length - 1)
            {
                bytes /= 1024;
                i++;
            }
            return bytes.ToString("0.##") + (withUnit ? " " + units[i] : "");
        }
    }
}
