/*
 * Looks up an account by identity through the AccountService web service and, if one is found,
 * offers every group except the stranger group. Adding calls AddFriendCard and, on code 0, either
 * moves the existing contact or creates a new one in the chosen group of
 * AppStaticData.GroupFriendList, then refreshes the affected headers. The found account stays in
 * m_Result between the two clicks.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Solredex.CC.AppStaticHelper;
using Solredex.CC.ContactsManagerControl;
using Solredex.CC.DigitalHelper;
using Solredex.CC.MainModel;

namespace Solredex.CC.SearchContact
{
    /// <summary>
    /// 搜索联系人：按账号查找，添加到选择的分组
    /// </summary>
    public partial class SearchControl : UserControl
    {
        /// <summary>
        /// Null after a miss or a failed search; the add step reads it.
        /// </summary>
        private AppStaticHelper.WebServices.AccountInfoModel m_Result;

        public SearchControl()
        {
            InitializeComponent();
        }

        private void bnt_Search_Click(object sender, RoutedEventArgs e)
        {
            // Hidden first, so the add panel shows only after this search finds someone.
            sp_Add.Visibility = Visibility.Collapsed;
            try
            {
                m_Result = new AppStaticHelper.WebServices.AccountService().GetAccountInfoByIdetity(AppStaticData.CurrentUserInfo.AccountID.Value, AppStaticData.CurrentUserInfo.Token, txt_Identity.Text.Trim());
                txt_Result.Text = m_Result == null ? "没有找到该联系人。" : string.Format("{0}({1})\n{2} {3}", m_Result.RealName, m_Result.UserIdentity, m_Result.CompanyName, m_Result.Position);
            }
            catch (Exception)
            {
                m_Result = null;
                txt_Result.Text = "搜索失败，请稍后再试。";
            }
            if (m_Result != null)
            {
                cbox_Group.ItemsSource = AppStaticData.GroupFriendList.Where(m => m.GroupID != AppStaticData.GroupID_Stranger).ToList();
                cbox_Group.SelectedIndex = 0;
                sp_Add.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// 添加成功后人脉进入该分组（已有的人脉从原分组移过来）
        /// </summary>
        private void bnt_Add_Click(object sender, RoutedEventArgs e)
        {
            CarteGroup group = cbox_Group.SelectedItem as CarteGroup;
            int code;
            try
            {
                code = new AppStaticHelper.WebServices.AccountService().AddFriendCard(AppStaticData.CurrentUserInfo.AccountID.Value, AppStaticData.CurrentUserInfo.Token, group.GroupID, m_Result.AccountID);
            }
            catch (Exception)
            {
                // Any exception becomes -1, so every non-zero code is treated as failure.
                code = -1;
            }
            if (code != 0)
            {
                txt_Result.Text = "添加失败，请稍后再试。";
                return;
            }
            // The lock covers lookup, removal and insertion, so all three see one state of the
            // list.
            lock (AppStaticData.GroupFriendList)
            {
                // Found by account ID in any group, including the one just chosen.
                CarteGroup oldGroup = AppStaticData.GroupFriendList.FirstOrDefault(m => m.FriedList.Any(f => f.AccountID == m_Result.AccountID));
                AccountInfoModel friend = oldGroup == null ? null : oldGroup.FriedList.First(f => f.AccountID == m_Result.AccountID);
                if (friend == null)
                {
                    // A new contact copies the result's fields into a local model and gets the
                    // default images.
                    friend = (AccountInfoModel)Generic.copyObject2Vo(m_Result, new AccountInfoModel());
                    friend.AvatorImage = AppStaticData.DefaultAvatorImage;
                    friend.CardImage = AppStaticData.DefaultCardImage;
                    friend.LogoImage = AppStaticData.DefaultLogoImage;
                }
                else
                {
                    // An existing contact moves as the same object; choosing its current group
                    // moves it to the end of that group.
                    oldGroup.FriedList.Remove(friend);
                    TreeViewInfoHelper.RefreshShowGroupName(oldGroup);
                }
                friend.GroupID = group.GroupID;
                group.FriedList.Add(friend);
                TreeViewInfoHelper.RefreshShowGroupName(group);
            }
            sp_Add.Visibility = Visibility.Collapsed;
            txt_Result.Text = "已添加到“" + group.GroupName + "”。";
        }
    }
}
