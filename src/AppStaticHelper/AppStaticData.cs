/*
 * Holds the client's process-wide state in static fields: the UDP service, the signed-in account,
 * server and file settings read from the application configuration, contact groups, unread
 * messages and shared UI objects. It also runs the outgoing queue. AddSendList puts a packet in
 * SendList and wakes the RepSend loop, which sends new entries at once and resends every pending
 * entry on each resend pass. Sequence hands out increasing packet numbers from any thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Controls;
using Software.Net.Sockets;
using Solredex.CC.ChatExpressionWindow;
using Solredex.CC.LoginModel;
using Solredex.CC.MainModel;
using Solredex.CC.Protocols;

namespace Solredex.CC.AppStaticHelper
{
    /// <summary>
    /// 程序的全局数据
    /// </summary>
    public static class AppStaticData
    {
        public static UdpService NetWorkServer;
        public static AccountInfoModel CurrentUserInfo;
        /// <summary>
        /// Null when the ServerAddress setting is missing or does not parse as an address and port.
        /// </summary>
        public static IPEndPoint ServerIp = IPEndPoint.TryParse(ConfigurationManager.AppSettings["ServerAddress"] ?? "", out IPEndPoint server) ? server : null;
        public static string commonfile = ConfigurationManager.AppSettings["CommonFile"];
        public static List<SendInfoModel> SendList = new List<SendInfoModel>();
        public static ObservableCollection<CarteGroup> GroupFriendList = new ObservableCollection<CarteGroup>();
        public const long GroupID_Stranger = -1;
        public static List<AccountInfoModel> LocalAccountInfoModelList = new List<AccountInfoModel>();
        /// <summary>
        /// Read once when the class initialises; the logo and card defaults below share this same
        /// array, so changing its bytes changes all three.
        /// </summary>
        public static byte[] DefaultAvatorImage = BlankImage();
        public static byte[] DefaultLogoImage = DefaultAvatorImage;
        public static byte[] DefaultCardImage = DefaultAvatorImage;
        public static string MessageImage_Path;
        public static System.Windows.Forms.NotifyIcon NotifyIcon;
        public static System.Windows.Forms.Timer NotifyIconFlicker_Timer;
        /// <summary>离线放在最后</summary>
        public static List<LoginStatus> LoginStatusList = new List<LoginStatus>
        {
            new LoginStatus { Loginstatus = ActiveStates.OnLine, Name = "在线" },
            new LoginStatus { Loginstatus = ActiveStates.Hidden, Name = "隐身" },
            new LoginStatus { Loginstatus = ActiveStates.OffLine, Name = "离线" }
        };
        public static UserControl m_ContactsManagerTabControl;
        public static ChatExpression m_ChatExpression;
        public static List<KeyValuePair<string, IMRequest>> UnreadMessageList = new List<KeyValuePair<string, IMRequest>>();
        public static List<TreeViewItem> TreeViewItemList = new List<TreeViewItem>();

        /// <summary>
        /// Starts at 0, so the first read of Sequence returns 1; after uint.MaxValue the increment
        /// wraps to 0.
        /// </summary>
        private static uint m_Sequence;
        /// <summary>
        /// Auto-reset: one Set releases one WaitOne, and several Sets made while nothing waits
        /// count as a single wake-up.
        /// </summary>
        private static readonly AutoResetEvent m_SendSignal = new AutoResetEvent(false);

        /// <summary>
        /// 每次读取得到下一个序号
        /// </summary>
        public static uint Sequence
        {
            get { return Interlocked.Increment(ref m_Sequence); }
        }

        public static void AddSendList(SendInfoModel model)
        {
            lock (SendList)
            {
                SendList.Add(model);
            }
            // Signalled after the packet is in the list, so the woken loop finds it and sends it
            // without waiting out the one-second timeout.
            m_SendSignal.Set();
        }

        /// <summary>
        /// 发送线程：新加入的包立即发送，未收到应答的约每 3 秒重发一次（App.Reve 处理每个应答要 1 秒），发送 5 次后放弃
        /// </summary>
        public static void RepSend()
        {
            DateTime resendTime = DateTime.MinValue;
            while (true)
            {
                // Returns on a signal or after one second, so the resend check runs at least about
                // once a second even with no new packets.
                m_SendSignal.WaitOne(1000);
                // resendTime starts at MinValue, so the first pass is a resend pass.
                bool resend = DateTime.Now >= resendTime;
                lock (SendList)
                {
                    if (resend)
                    {
                        // Entries are dropped only on resend passes. An entry is sent when added,
                        // then once per resend pass; after its fifth send it is removed on the
                        // next resend pass.
                        SendList.RemoveAll(m => m.SendCount >= 5);
                        resendTime = DateTime.Now.AddSeconds(3);
                    }
                    // On a plain wake-up only entries never sent (SendCount 0) go out; on a resend
                    // pass every remaining entry does.
                    foreach (SendInfoModel item in SendList.Where(m => resend || m.SendCount == 0))
                    {
                        try
                        {
                            NetWorkServer.Send(item.Sendbuffer, item.Size, item.SendIp);
                        }
                        catch (Exception)
                        {
                        }
                        // Counted even when Send threw, so a packet that keeps failing still
                        // reaches the limit and is dropped.
                        item.SendCount++;
                    }
                }
            }
        }

        private static byte[] BlankImage()
        {
            MemoryStream stream = new MemoryStream();
            AppResource.Properties.Resources.Load("blank.png").CopyTo(stream);
            return stream.ToArray();
        }
    }
}
