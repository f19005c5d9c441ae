/*
 * Selects a contact by identity in the contact tree, searching the group nodes that the
 * relationship panel keeps in AppStaticData.TreeViewItemList.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Threading;
using Solredex.CC.AppStaticHelper;
using Solredex.CC.MainModel;

namespace Solredex.CC.ContactsManagerControl
{
    /// <summary>
    /// 人脉管理：人脉关系面板所在的选项卡
    /// </summary>
    public partial class ContactsManagerTabControl : UserControl
    {
        public ContactsManagerTabControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 选中并显示该账号的人脉（在人脉管理显示出来之后）
        /// </summary>
        public void CitiesSelectCarte(string userIdentity)
        {
            // Queued at Loaded priority so that a panel just shown has built its group nodes
            // before the search runs.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                foreach (TreeViewItem groupItem in AppStaticData.TreeViewItemList)
                {
                    AccountInfoModel friend = groupItem.Items.OfType<AccountInfoModel>().FirstOrDefault(m => m.UserIdentity == userIdentity);
                    if (friend != null)
                    {
                        // Expanding the group and laying it out makes WPF generate its child
                        // containers; for a collapsed group ContainerFromItem would give null.
                        groupItem.IsExpanded = true;
                        groupItem.UpdateLayout();
                        TreeViewItem item = groupItem.ItemContainerGenerator.ContainerFromItem(friend) as TreeViewItem;
                        if (item != null)
                        {
                            item.IsSelected = true;
                            item.BringIntoView();
                        }
                        // Stops at the first group that holds the identity, whether or not its
                        // container was found.
                        return;
                    }
                }
            }), DispatcherPriority.Loaded);
        }
    }
}
