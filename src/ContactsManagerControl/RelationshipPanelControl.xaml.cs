/*
 * Builds the contact tree from AppStaticData.GroupFriendList, one node per group with the group's
 * FriedList as its children, and rebuilds it whenever that list changes while the control is
 * loaded. Group nodes are also kept in AppStaticData.TreeViewItemList, where TreeViewInfoHelper
 * finds them to update headers. Group add, rename and delete go out as GroupDataRequest packets
 * through the send list. Double-clicking a contact opens its chat window and drains its unread
 * messages, and hovering shows the shared card window.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Solredex.CC.AppStaticHelper;
using Solredex.CC.ChatWindow;
using Solredex.CC.MainModel;
using Solredex.CC.Protocols;

namespace Solredex.CC.ContactsManagerControl
{
    /// <summary>
    /// 人脉关系面板：AppStaticData.GroupFriendList 的分组和人脉
    /// </summary>
    public partial class RelationshipPanelControl : UserControl
    {
        public RelationshipPanelControl()
        {
            InitializeComponent();
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Subscribed here and removed on Unloaded, so a control taken out of the visual tree
            // stops rebuilding; the first build runs right away.
            AppStaticData.GroupFriendList.CollectionChanged += GroupFriendList_CollectionChanged;
            BindGroups();
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            AppStaticData.GroupFriendList.CollectionChanged -= GroupFriendList_CollectionChanged;
        }

        private void GroupFriendList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Posted to the dispatcher so the rebuild runs on the UI thread after the change
            // completes; each change queues its own full rebuild.
            Dispatcher.BeginInvoke(new Action(BindGroups));
        }

        /// <summary>
        /// 每个分组一个树节点，Tag 为分组 ID，子节点为分组的人脉
        /// </summary>
        private void BindGroups()
        {
            tv_Relationship.Items.Clear();
            AppStaticData.TreeViewItemList.Clear();
            foreach (CarteGroup group in AppStaticData.GroupFriendList.ToList())
            {
                // Tag holds the group ID that TreeViewInfoHelper matches against; the children
                // come from the group's own FriedList through the template_Friend resource.
                TreeViewItem item = new TreeViewItem
                {
                    Tag = group.GroupID,
                    ItemsSource = group.FriedList,
                    ItemTemplate = (DataTemplate)FindResource("template_Friend"),
                    ContextMenu = GroupMenu(group)
                };
                tv_Relationship.Items.Add(item);
                AppStaticData.TreeViewItemList.Add(item);
                TreeViewInfoHelper.RefreshShowGroupName(group);
            }
        }

        #region 分组管理
        /// <summary>
        /// Rename and delete are enabled only when GroupID is above 0, so a group with a null or
        /// non-positive ID can only add a new group.
        /// </summary>
        private ContextMenu GroupMenu(CarteGroup group)
        {
            bool editable = group.GroupID > 0;
            ContextMenu menu = new ContextMenu();
            // Adding sends ID 0 with the upload flag; a cancelled InputBox returns an empty
            // string, which SendGroupData drops.
            AddMenuItem(menu, "添加分组", true, () => SendGroupData(Flags.DataUpload, 0, Microsoft.VisualBasic.Interaction.InputBox("请输入分组名称：", "添加分组", "")));
            AddMenuItem(menu, "重命名分组", editable, () => SendGroupData(Flags.DataUpload, group.GroupID.Value, Microsoft.VisualBasic.Interaction.InputBox("请输入分组名称：", "重命名分组", group.GroupName)));
            AddMenuItem(menu, "删除分组", editable, () =>
            {
                if (MessageBox.Show("删除分组后，其中的人脉将移到“我的关系”。确定删除“" + group.GroupName + "”吗？", "删除分组", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    SendGroupData(Flags.DataDelete, group.GroupID.Value, group.GroupName);
                }
            });
            return menu;
        }

        private static void AddMenuItem(ContextMenu menu, string header, bool enabled, Action action)
        {
            MenuItem item = new MenuItem { Header = header, IsEnabled = enabled };
            item.Click += (sender, e) => action();
            menu.Items.Add(item);
        }

        /// <summary>
        /// 向服务端上传（GroupID 为 0 时添加）或删除分组，应答由 MainWindow.Reve 交给 GroupEdit / GroupDelete
        /// </summary>
        private static void SendGroupData(ushort flag, long groupID, string groupName)
        {
            // A blank or whitespace name stops here, so a cancelled or empty input sends nothing.
            if (string.IsNullOrWhiteSpace(groupName))
            {
                return;
            }
            // The record is 24 bytes: the 8-byte group ID at offset 0, then the trimmed name as
            // UTF-16 in 16 bytes at offset 8, so it holds at most 8 characters. Longer names are
            // cut and shorter ones are zero-padded; for example, "客户" gives 4 name bytes and 12
            // zeros.
            byte[] record = new byte[24];
            BitConverter.GetBytes(groupID).CopyTo(record, 0);
            byte[] name = Encoding.Unicode.GetBytes(groupName.Trim());
            Array.Copy(name, 0, record, 8, Math.Min(16, name.Length));

            // The sequence is read once and used both in the packet header and as the send-list
            // entry ID, so the two stay equal.
            uint sequence = AppStaticData.Sequence;
            GroupDataRequest request = new GroupDataRequest(Protocols.Version.V_0001, sequence, flag);
            request.SessionKey = (uint)AppStaticData.CurrentUserInfo.AccountID.Value;
            request.UserIdentity = Encoding.ASCII.GetBytes(AppStaticData.CurrentUserInfo.UserIdentity);
            request.GroupData = record;
            byte[] buffer = new byte[2048];
            int size = request.Serialize(buffer, 0);
            AppStaticData.AddSendList(new SendInfoModel() { ID = sequence, Sendbuffer = buffer, Size = size, SendIp = AppStaticData.ServerIp });
        }

        /// <summary>
        /// 重命名分组，没有该分组时添加在陌生人之前
        /// </summary>
        public void GroupEdit(CarteGroup group)
        {
            CarteGroup stored = AppStaticData.GroupFriendList.FirstOrDefault(m => m.GroupID == group.GroupID);
            if (stored == null)
            {
                // Count - 1 places the group just before the current last group; with three
                // groups, for example, it goes to index 2. While the panel is loaded, the insert
                // also triggers a tree rebuild through CollectionChanged.
                AppStaticData.GroupFriendList.Insert(AppStaticData.GroupFriendList.Count - 1, group);
            }
            else
            {
                // A rename changes the stored object in place, which raises no collection change,
                // so the header is refreshed here.
                stored.GroupName = group.GroupName;
                TreeViewInfoHelper.RefreshShowGroupName(stored);
            }
        }

        /// <summary>
        /// 删除分组，其中的人脉移到我的关系
        /// </summary>
        public void GroupDelete(CarteGroup group)
        {
            CarteGroup stored = AppStaticData.GroupFriendList.FirstOrDefault(m => m.GroupID == group.GroupID);
            // Contacts move to the group whose ID is null; if that group or the deleted group is
            // missing, nothing changes locally.
            CarteGroup relation = AppStaticData.GroupFriendList.FirstOrDefault(m => m.GroupID == null);
            if (stored == null || relation == null)
            {
                return;
            }
            foreach (AccountInfoModel friend in stored.FriedList)
            {
                friend.GroupID = null;
                relation.FriedList.Add(friend);
            }
            AppStaticData.GroupFriendList.Remove(stored);
            TreeViewInfoHelper.RefreshShowGroupName(relation);
        }
        #endregion

        /// <summary>
        /// 所有人脉显示为离线
        /// </summary>
        public void SetActiveOffline()
        {
            foreach (CarteGroup group in AppStaticData.GroupFriendList)
            {
                foreach (AccountInfoModel friend in group.FriedList)
                {
                    friend.ActiveState = ActiveStates.OffLine;
                }
                TreeViewInfoHelper.RefreshShowGroupName(group);
            }
        }

        /// <summary>
        /// 双击人脉：打开或激活聊天窗口，并显示其未读消息
        /// </summary>
        private void tv_Relationship_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            AccountInfoModel friend = tv_Relationship.SelectedItem as AccountInfoModel;
            if (friend == null)
            {
                return;
            }
            // The window is cached on the contact, so later double-clicks reuse it instead of
            // opening another one.
            ChatToolWindow chatToolWin = friend.ChatWindow as ChatToolWindow;
            if (chatToolWin == null)
            {
                chatToolWin = new ChatToolWindow() { DataContext = friend };
                friend.ChatWindow = chatToolWin;
                chatToolWin.Show();
            }
            chatToolWin.Activate();

            // The queued messages for this identity are pushed one by one through the ShowMessage
            // setter in list order, then removed from the shared list.
            List<KeyValuePair<string, IMRequest>> msgObjects = AppStaticData.UnreadMessageList.FindAll(m => m.Key == friend.UserIdentity);
            foreach (KeyValuePair<string, IMRequest> item in msgObjects)
            {
                chatToolWin.ShowMessage = item.Value;
            }
            AppStaticData.UnreadMessageList.RemoveAll(m => m.Key == friend.UserIdentity);
            friend.AvatarFlicker = false;
            // Tray flashing stops and the logo returns only when no unread message from anyone is
            // left.
            if (AppStaticData.UnreadMessageList.Count == 0)
            {
                AppStaticData.NotifyIconFlicker_Timer.Stop();
                AppStaticData.NotifyIcon.Icon = App.m_appLogo;
            }
        }

        #region 名片浮层
        private void Friend_MouseEnter(object sender, MouseEventArgs e)
        {
            Window card = Application.Current.Properties["CardLayerWindow"] as Window;
            FrameworkElement element = (FrameworkElement)sender;
            Window owner = Window.GetWindow(this);
            if (card != null && owner != null)
            {
                card.DataContext = element.DataContext;
                // The card is placed left of the main window, with its top level with the hovered
                // row. For example, owner Left 500 and card Width 300 give Left 200, and a row 120
                // pixels down gives owner.Top + 120.
                card.Left = owner.Left - card.Width;
                card.Top = owner.Top + element.TranslatePoint(new Point(0, 0), owner).Y;
                card.Show();
            }
        }

        private void Friend_MouseLeave(object sender, MouseEventArgs e)
        {
            Window card = Application.Current.Properties["CardLayerWindow"] as Window;
            if (card != null)
            {
                card.Hide();
            }
        }
        #endregion
    }
}
