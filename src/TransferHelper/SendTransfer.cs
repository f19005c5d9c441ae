/*
 * Builds one IMRequest from the current user and sends it once through the shared network server,
 * with no retry.
 */
using System;
using System.Net;
using Solredex.CC.AppStaticHelper;
using Solredex.CC.DigitalHelper;
using Solredex.CC.Protocols;

namespace Solredex.CC.TransferHelper
{
    /// <summary>
    /// 发送客户端之间的消息（只发送一次）
    /// </summary>
    public static class SendTransfer
    {
        /// <summary>
        /// 以当前用户发送 IMRequest：byte[] 原样作为消息内容，其他对象以 P2PHelper 序列化
        /// </summary>
        public static void SendiMRequestInfo(int fragmentID, IPEndPoint ep, object obj)
        {
            // A byte array goes in as the message unchanged, null stays null, and anything else is
            // serialized by P2PHelper.
            IMRequest request = new IMRequest(0, 0, 0)
            {
                SendUserIdentity = AppStaticData.CurrentUserInfo.UserIdentity,
                SendDateTime = DateTime.Now,
                FragmentID = fragmentID,
                Message = obj == null ? null : obj as byte[] ?? P2PHelper.GetBinaryFormatData(obj)
            };
            // 65507 is the largest IPv4 UDP payload; only the serialized length is sent.
            byte[] buffer = new byte[65507];
            AppStaticData.NetWorkServer.Send(buffer, request.Serialize(buffer, 0), ep);
        }
    }
}
