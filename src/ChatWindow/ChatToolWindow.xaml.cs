/*
 * Chat window for one contact, taken from DataContext, that sends text and window shakes and
 * transfers files peer to peer through SendTransfer. Each file being sent or received has a
 * FileTransferManager and a FileItem row in sp_File, both keyed by a GUID string. The sender
 * offers a file, the receiver accepts by creating the target file, and after SetIsSendStatus a 20
 * ms DispatcherTimer calls SendPieces on every manager marked for sending. CloseFileList ends a
 * transfer by closing its stream, removing its manager and optionally telling the peer.
 * SetProgressBar updates a row from outside.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using Solredex.CC.AppStaticHelper;
using Solredex.CC.ChatExpressionWindow;
using Solredex.CC.MainModel;
using Solredex.CC.PromptAppWindow;
using Solredex.CC.Protocol;
using Solredex.CC.Protocols;
using Solredex.CC.TransferHelper;

namespace Solredex.CC.ChatWindow
{
    /// <summary>
    /// 与一个人脉（DataContext）的聊天窗口：消息、窗口抖动、点对点文件传输
    /// </summary>
    public partial class ChatToolWindow : Window
    {
        /// <summary>聊天消息的 FragmentID（56 至 69 以外的都是聊天消息）</summary>
        private const int MessageFragmentID = 0;

        /// <summary>
        /// 文件列表中的一项
        /// </summary>
        private class FileItem
        {
            public FileTransferModel Model;
            public ProgressBar Progress;
            public TextBlock Status;
            public StackPanel Buttons;
            /// <summary>
            /// Set once the transfer ends, so late clicks and repeated CloseFileList calls do
            /// nothing.
            /// </summary>
            public bool Closed;
        }

        /// <summary>
        /// Holds only open transfers; CloseFileList removes them, while m_FileItems keeps finished
        /// rows so their final status stays visible.
        /// </summary>
        public Dictionary<string, FileTransferManager> m_FileTransferManager = new Dictionary<string, FileTransferManager>();
        private readonly Dictionary<string, FileItem> m_FileItems = new Dictionary<string, FileItem>();
        /// <summary>
        /// Ticks on the UI thread, so pieces are sent between UI events, once per tick for each
        /// sending transfer.
        /// </summary>
        private readonly DispatcherTimer m_SendTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(20) };

        public ChatToolWindow()
        {
            InitializeComponent();
            m_SendTimer.Tick += m_SendTimer_Tick;
        }

        private AccountInfoModel Friend
        {
            // The members below dereference this, so DataContext must be the contact's
            // AccountInfoModel before they run.
            get { return DataContext as AccountInfoModel; }
        }

        /// <summary>
        /// 在消息列表中显示一条消息
        /// </summary>
        public IMRequest ShowMessage
        {
            set
            {
                // A null message is shown as empty text; bytes are decoded as UTF-8, the same
                // encoding bnt_Send_Click uses.
                lbox_Message.Items.Add(string.Format("{0}  {1:yyyy-MM-dd HH:mm:ss}\n{2}", value.SendUserIdentity, value.SendDateTime, Encoding.UTF8.GetString(value.Message ?? new byte[0])));
                lbox_Message.ScrollIntoView(lbox_Message.Items[lbox_Message.Items.Count - 1]);
            }
        }

        /// <summary>
        /// 对方不在线（没有地址）时提示，返回 false
        /// </summary>
        private bool CheckAddress()
        {
            if (Friend.IpAddress != null)
            {
                return true;
            }
            WarningWindow warningWindow = new WarningWindow();
            warningWindow.Owner = this;
            warningWindow.SetWarningText("对方不在线，无法发送！");
            warningWindow.ShowDialog();
            return false;
        }

        private IMRequest OwnRequest(byte[] message)
        {
            // Used only for the local display, with the signed-in user as sender and the local
            // time as send time.
            return new IMRequest(0, 0, 0) { SendUserIdentity = AppStaticData.CurrentUserInfo.UserIdentity, SendDateTime = DateTime.Now, Message = message };
        }

        private void bnt_Send_Click(object sender, RoutedEventArgs e)
        {
            // Whitespace-only text is ignored, but text that passes the check is sent untrimmed.
            if (txt_Message.Text.Trim().Length == 0 || !CheckAddress())
            {
                return;
            }
            byte[] message = Encoding.UTF8.GetBytes(txt_Message.Text);
            SendTransfer.SendiMRequestInfo(MessageFragmentID, Friend.IpAddress, message);
            // The local echo is shown right away and does not wait for any reply.
            ShowMessage = OwnRequest(message);
            txt_Message.Clear();
        }

        private void bnt_Expression_Click(object sender, RoutedEventArgs e)
        {
            // One picker window is shared by all chats; Target is repointed on each open so the
            // chosen code lands in this window's box.
            ChatExpression expression = AppStaticData.m_ChatExpression;
            expression.Target = txt_Message;
            expression.Left = Left + 10;
            // Puts the picker's bottom edge 110 px above this window's bottom, e.g. Top 100,
            // ActualHeight 500, picker Height 200 gives 100 + 500 - 200 - 110 = 290.
            expression.Top = Top + ActualHeight - expression.Height - 110;
            expression.Show();
            expression.Activate();
        }

        #region 窗口抖动
        private void bnt_Shake_Click(object sender, RoutedEventArgs e)
        {
            if (CheckAddress())
            {
                // Fragment 56 carries no payload; the local shake runs at the same time.
                SendTransfer.SendiMRequestInfo(56, Friend.IpAddress, null);
                WindowShake(OwnRequest(null));
            }
        }

        public void WindowShake(IMRequest request)
        {
            // Restored first so that the shake can be seen.
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            Activate();
            lbox_Message.Items.Add(string.Format("{0}  {1:yyyy-MM-dd HH:mm:ss}\n发送了一个窗口抖动。", request.SendUserIdentity, request.SendDateTime));
            // The starting position is captured once, so the window returns exactly there.
            double left = Left;
            int count = 0;
            DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
            timer.Tick += (sender, e) =>
            {
                // Ticks 1 to 11 alternate between 6 px left (odd) and 6 px right (even); tick 12
                // restores the start and stops, so about 12 × 40 ms ≈ 0.5 s in all.
                Left = ++count < 12 ? left + (count % 2 == 0 ? 6 : -6) : left;
                if (count == 12)
                {
                    timer.Stop();
                }
            };
            timer.Start();
        }
        #endregion

        #region 文件传输
        private void bnt_SendFile_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            if (!CheckAddress() || dialog.ShowDialog(this) != true)
            {
                return;
            }
            // The stream stays open for the whole transfer and is closed in CloseFileList.
            FileTransferManager manager = new FileTransferManager { m_FileStream = File.OpenRead(dialog.FileName) };
            long length = manager.m_FileStream.Length;
            manager.m_FileTransferModel = new FileTransferModel
            {
                ID = Guid.NewGuid().ToString("N"),
                FileName = Path.GetFileName(dialog.FileName),
                FileLength = length,
                FileSumLengh = (int)Math.Max(1, (length + manager.file_SubcontractSize - 1) / manager.file_SubcontractSize),
                CurrentReceiver = 1
            };
            m_FileTransferManager[manager.m_FileTransferModel.ID] = manager;
            // The row is added before the offer goes out, because SetIsSendStatus indexes
            // m_FileItems by this ID when the peer accepts.
            AddFileItem(manager.m_FileTransferModel, "等待对方接收", "取消");
            SendTransfer.SendiMRequestInfo(57, Friend.IpAddress, manager.m_FileTransferModel);
        }

        /// <summary>
        /// 对方发来的文件：接收（选择保存位置）或拒绝
        /// </summary>
        public void ReceiverFileInfo(FileTransferModel model)
        {
            FileItem item = AddFileItem(model, "对方发送文件", "拒绝");
            Button accept = new Button { Content = "接收", Padding = new Thickness(6, 0, 6, 0), Margin = new Thickness(0, 0, 4, 0) };
            accept.Click += (sender, e) =>
            {
                SaveFileDialog dialog = new SaveFileDialog { FileName = model.FileName };
                // item.Closed is checked after the dialog because the transfer may have been
                // closed while the dialog was open.
                if (!CheckAddress() || dialog.ShowDialog(this) != true || item.Closed)
                {
                    return;
                }
                model.CurrentReceiver = 1;
                // File.Create truncates an existing file at the chosen path.
                m_FileTransferManager[model.ID] = new FileTransferManager { m_FileTransferModel = model, m_FileStream = File.Create(dialog.FileName) };
                item.Buttons.Children.Remove(accept);
                ((Button)item.Buttons.Children[0]).Content = "取消";
                item.Status.Text = "正在接收";
                // Fragment 65 tells the sender that this side has accepted.
                SendTransfer.SendiMRequestInfo(65, Friend.IpAddress, model);
            };
            // Placed before the close button.
            item.Buttons.Children.Insert(0, accept);
        }

        /// <summary>
        /// 文件列表中加入一项，带一个结束传输（并通知对方）的按钮
        /// </summary>
        private FileItem AddFileItem(FileTransferModel model, string status, string closeText)
        {
            FileItem item = new FileItem
            {
                Model = model,
                Progress = new ProgressBar { Height = 8, Maximum = model.FileSumLengh },
                Status = new TextBlock { Text = status, FontSize = 11 },
                Buttons = new StackPanel { Orientation = Orientation.Horizontal }
            };
            Button close = new Button { Content = closeText, Padding = new Thickness(6, 0, 6, 0) };
            // close.Content is read at click time, so the message follows the current label: 拒绝
            // gives 已拒绝, and after accepting 取消 gives 已取消.
            close.Click += (sender, e) => CloseFileList(model.ID, "已" + close.Content, true);
            item.Buttons.Children.Add(close);

            StackPanel panel = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            panel.Children.Add(new TextBlock { Text = model.FileName, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = model.FileName });
            panel.Children.Add(item.Progress);
            panel.Children.Add(item.Status);
            panel.Children.Add(item.Buttons);
            sp_File.Children.Add(panel);
            m_FileItems[model.ID] = item;
            return item;
        }

        /// <summary>
        /// 对方同意接收，开始发送分包
        /// </summary>
        public void SetIsSendStatus(string id)
        {
            FileTransferManager manager;
            if (m_FileTransferManager.TryGetValue(id, out manager))
            {
                manager.IsSend = true;
                // Indexed directly because every manager gets its row before a peer reply can
                // arrive.
                m_FileItems[id].Status.Text = "正在发送";
                // Starting a timer that is already running has no further effect.
                m_SendTimer.Start();
            }
        }

        private void m_SendTimer_Tick(object sender, EventArgs e)
        {
            // A snapshot, so the dictionary may change while pieces are sent.
            List<FileTransferManager> sending = m_FileTransferManager.Values.Where(m => m.IsSend).ToList();
            if (sending.Count == 0)
            {
                // The timer stops itself when nothing is sending, and SetIsSendStatus starts it
                // again.
                m_SendTimer.Stop();
                return;
            }
            try
            {
                // An exception skips the remaining transfers for this tick only; the next tick
                // tries again.
                sending.ForEach(m => m.SendPieces(Friend.IpAddress));
            }
            catch (Exception)
            {
            }
        }

        public void SetProgressBar(string id, int fileNumber, string text)
        {
            FileItem item;
            if (m_FileItems.TryGetValue(id, out item))
            {
                item.Progress.Value = fileNumber;
                item.Status.Text = text;
            }
        }

        /// <summary>
        /// 结束一个文件的传输并显示结果；tellPeer 时通知对方已取消（64）
        /// </summary>
        public void CloseFileList(string id, string message, bool tellPeer)
        {
            FileItem item;
            // Unknown IDs and already closed rows are ignored, so a peer cancel followed by
            // closing the window acts only once.
            if (!m_FileItems.TryGetValue(id, out item) || item.Closed)
            {
                return;
            }
            item.Closed = true;
            FileTransferManager manager;
            if (m_FileTransferManager.TryGetValue(id, out manager))
            {
                // Closing flushes a partly received file and releases the file handle.
                manager.m_FileStream.Close();
                m_FileTransferManager.Remove(id);
            }
            // A peer with no address is not told.
            if (tellPeer && Friend.IpAddress != null)
            {
                SendTransfer.SendiMRequestInfo(64, Friend.IpAddress, item.Model);
            }
            item.Status.Text = message;
            // Removing the buttons leaves nothing more to click on a finished row.
            item.Buttons.Children.Clear();
        }
        #endregion

        private void Window_Closed(object sender, EventArgs e)
        {
            m_SendTimer.Stop();
            // Every row goes through CloseFileList; rows already closed return early, so only open
            // transfers notify the peer.
            foreach (string id in m_FileItems.Keys.ToList())
            {
                CloseFileList(id, "已取消", true);
            }
            // Clears the contact's reference to this closed window.
            Friend.ChatWindow = null;
        }
    }
}
