/*
 * Sets each group node's header to the group name plus its online and total counts, finding the
 * nodes through the group ID in their Tag.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Solredex.CC.AppStaticHelper;
using Solredex.CC.MainModel;
using Solredex.CC.Protocols;

namespace Solredex.CC.ContactsManagerControl
{
    /// <summary>
    /// 人脉树的显示
    /// </summary>
    public static class TreeViewInfoHelper
    {
        /// <summary>
        /// 分组节点显示“名称 (在线/全部)”；可在任何线程调用
        /// </summary>
        public static void RefreshShowGroupName(CarteGroup group)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                foreach (TreeViewItem item in AppStaticData.TreeViewItemList.Where(m => (long?)m.Tag == group.GroupID))
                {
                    // Any state other than offline counts as online, hidden included: 2 online, 1
                    // hidden and 2 offline give "Name (3/5)". The counts are taken when the queued
                    // call runs.
                    item.Header = string.Format("{0} ({1}/{2})", group.GroupName, group.FriedList.Count(m => m.ActiveState != ActiveStates.OffLine), group.FriedList.Count);
                }
            }));
        }
    }
}
