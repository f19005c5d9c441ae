/*
 * Shows remembered accounts from UserRecord.db, creating its folder and table on first use, and
 * copies a chosen record's remember and hidden settings into the form. Login is refused with a
 * warning when a field is empty or the account is already marked in the registry. Otherwise the
 * entered data goes into AppStaticData.CurrentUserInfo and the dialog closes with true.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Solredex.CC.AppStaticHelper;
using Solredex.CC.LoginService;
using Solredex.CC.MainModel;
using Solredex.CC.MessageService;
using Solredex.CC.PromptAppWindow;
using Solredex.CC.Protocols;
using Solredex.CC.RegistryHelper;

namespace Solredex.CC.LoginWindow
{
    /// <summary>
    /// 登录窗口：账号（记住的账号来自 UserRecord.db）、密码、记住密码、隐身登录
    /// </summary>
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// Must be filled before the window loads, because Window_Loaded reads
        /// ApplicationDocumentPath from it.
        /// </summary>
        public HybridDictionary config;

        public LoginWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            string folder = config["ApplicationDocumentPath"] + "\\Mycc Files\\All";
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            if (!File.Exists(folder + "\\UserRecord.db"))
            {
                new CreateSqliteDataTable(folder + "\\UserRecord.db").CreateTable(LoginRecordDAL.CreateTableSql);
            }
            List<AccountInfoModel> records = new LoginRecordDAL(folder + "\\UserRecord.db").GetListArray(string.Empty);
            cbox_Account.ItemsSource = records;
            // Selects the last record; with no records, -1 leaves the box empty.
            cbox_Account.SelectedIndex = records.Count - 1;
        }

        private void cbox_Account_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            AccountInfoModel record = cbox_Account.SelectedItem as AccountInfoModel;
            if (record != null)
            {
                // Isrp 1 means the password was remembered; only then is the stored password
                // shown, decoded as ASCII.
                chk_Remember.IsChecked = record.Isrp == 1;
                chk_Hidden.IsChecked = record.ActiveState == ActiveStates.Hidden;
                pwd_Password.Password = record.Isrp == 1 && record.Password != null ? Encoding.ASCII.GetString(record.Password) : string.Empty;
            }
        }

        private void bnt_Login_Click(object sender, RoutedEventArgs e)
        {
            // Taken from the box text, so an account typed in that is not among the records works
            // too.
            string account = cbox_Account.Text.Trim();
            string warning = null;
            // The registry is checked only when both fields are filled; any string value named
            // after the account under that key blocks the login.
            if (account.Length == 0 || pwd_Password.Password.Length == 0)
            {
                warning = "请输入账号和密码！";
            }
            else if (new RegistryProvider().GetRegValue(@"SOFTWARE\Mycc\Record", account) != null)
            {
                warning = "该账号已在本机登录！";
            }
            if (warning != null)
            {
                WarningWindow warningWindow = new WarningWindow();
                warningWindow.Owner = this;
                warningWindow.SetWarningText(warning);
                warningWindow.ShowDialog();
                return;
            }
            // The password is kept as ASCII bytes, so any non-ASCII character becomes "?".
            AppStaticData.CurrentUserInfo = new AccountInfoModel
            {
                UserIdentity = account,
                Password = Encoding.ASCII.GetBytes(pwd_Password.Password),
                Isrp = chk_Remember.IsChecked == true ? 1 : 0,
                ActiveState = chk_Hidden.IsChecked == true ? ActiveStates.Hidden : ActiveStates.OnLine
            };
            DialogResult = true;
        }
    }
}
