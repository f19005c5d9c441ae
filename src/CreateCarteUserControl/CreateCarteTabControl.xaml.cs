/*
 * Shows the create-card web page in a browser, passing the current account ID and the escaped
 * login token in the query string once, when the tab is built.
 */
using System;
using System.Configuration;
using System.Windows.Controls;
using Solredex.CC.AppStaticHelper;

namespace Solredex.CC.CreateCarteUserControl
{
    /// <summary>
    /// 创建名片：网站的创建名片页面
    /// </summary>
    public partial class CreateCarteTabControl : UserControl
    {
        public CreateCarteTabControl()
        {
            InitializeComponent();
            wb_CreateCarte.Navigate(ConfigurationManager.AppSettings["CreateCarteUrl"] + "?AccountID=" + AppStaticData.CurrentUserInfo.AccountID + "&Token=" + Uri.EscapeDataString(AppStaticData.CurrentUserInfo.Token));
        }
    }
}
