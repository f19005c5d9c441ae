/*
 * Opens the mini page with the current account ID and the escaped token in the query string. After
 * the window closes, it raises delegateCloseMini if the event has subscribers.
 */
using System;
using System.Configuration;
using System.Windows;
using Solredex.CC.AppStaticHelper;

namespace Solredex.CC.Mini
{
    /// <summary>
    /// 资讯网迷你版
    /// </summary>
    public partial class MiniWindow : Window
    {
        public delegate void CloseMini();

        public event CloseMini delegateCloseMini;

        public MiniWindow()
        {
            InitializeComponent();
            wb_Mini.Navigate(ConfigurationManager.AppSettings["MiniUrl"] + "?AccountID=" + AppStaticData.CurrentUserInfo.AccountID + "&Token=" + Uri.EscapeDataString(AppStaticData.CurrentUserInfo.Token));
            Closed += (sender, e) => delegateCloseMini?.Invoke();
        }
    }
}
