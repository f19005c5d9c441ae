/*
 * Runs the signed-in user's main window: it builds the left and bottom module menus, swaps module
 * controls in and out of Grid_Control, and keeps a tray icon for restoring the window, opening
 * unread chats and exiting. Presence rests on several timers: a one-second KeepAlive, a
 * fifteen-second self-status heartbeat, a thirty-second friend-status poll and a daily contact
 * refresh that also downloads avatars, cards and logos. Outgoing packets are serialized into
 * 2048-byte buffers and queued through AppStaticData.AddSendList under a fresh
 * AppStaticData.Sequence. Reve, which InitializeUserInfo installs as the network receive handler,
 * drops SendList entries whose ID matches an incoming header's sequence and then dispatches by
 * command. Shared state lives in AppStaticData, chiefly GroupFriendList, which is locked wherever
 * it is walked because the System.Threading timers run off the UI thread. Closing the window saves
 * the login record and the friend list locally and sends a logout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Solredex.CC.AppResource.Properties;
using Solredex.CC.AppStaticHelper;
using Solredex.CC.AutoCompleteContorl;
using Solredex.CC.ChatModel;
using Solredex.CC.ChatService;
using Solredex.CC.ChatWindow;
using Solredex.CC.ClosePromptWindow;
using Solredex.CC.ContactsManagerControl;
using Solredex.CC.CreateCarteUserControl;
using Solredex.CC.IndividualTasksUserControl;
using Solredex.CC.LoginModel;
using Solredex.CC.LoginService;
using Solredex.CC.Mini;
using Solredex.CC.MainModel;
using Solredex.CC.MainService;
using Solredex.CC.MainWindowContorl;
using Solredex.CC.Protocol;
using Solredex.CC.Protocols;
using Solredex.CC.RemindUserControl;
using Solredex.CC.SearchContact;
using Solredex.CC.TransferHelper;
using Software.Net;
using Software.Runtime.Serialization;
using Solredex.CC.DigitalHelper;
using System.Net;
using System.Windows.Media.Animation;
using System.ComponentModel;
using Solredex.CC.WindowHelper;
using Solredex.CC.PromptAppWindow;
using System.Windows.Threading;
using System.Threading;
using Microsoft.Win32;


namespace Solredex.CC
{

    public partial class MainWindow : BaseMainWindow
    {
        #region 构造函数
        /// <summary>
        /// Creates the window and wires Loaded and Closed. Almost all setup waits for Loaded, but
        /// the tray icon is built here, so it exists before the window is shown.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            // Loaded does the real initialisation because it needs named XAML elements and
            // AppStaticData.CurrentUserInfo to be in place.
            Loaded += new RoutedEventHandler(MainWindow_Loaded);
            Closed += new EventHandler(MainWindow_Closed);
            // Builds the tray icon from CurrentUserInfo, so the current user must already be set
            // when the window is constructed.
            NotifyIcon();
        }

        #endregion

        #region 用户主窗体加载
        /// <summary>
        /// 用户主窗体加载
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Binds the window's header controls to the logged-in user's model, so they follow
            // changes to that shared object.
            DataContext = AppStaticData.CurrentUserInfo;
            //默认选中人脉管理
            bnt_ContactsControl_Click(null, null);
            // Fills the status combo with the shared status list; LoginStatusShow later finds its
            // entry by the item's Loginstatus value.
            cbox_State.ItemsSource = AppStaticData.LoginStatusList;

            // Keeps one CardLayerWindow in application properties so other parts of the app can
            // reach it by key instead of creating their own.
            Application.Current.Properties["CardLayerWindow"] = new CardLayerWindow();
            // Pins the window to the bottom-right corner of the work area, with the default
            // two-pixel margins.
            SetWindowStartupLocation(this);

            bnt_Minimize.Click += new RoutedEventHandler(bnt_Minimize_Click);
            bnt_Close.Click += new RoutedEventHandler(bnt_Close_Click);
            bnt_sys.Click += new RoutedEventHandler(bnt_sys_Click);
            cbox_State.SelectionChanged += new SelectionChangedEventHandler(cbox_State_SelectionChanged);
            // Must run exactly once. It adds the "LeftMenuFunction" key with Properties.Add, which
            // throws if that key already exists.
            BindFunctionMenu();
            // Starts the 59-second reminder check against the local remin.db.
            InitializeRemind();
            // From here on, this window's Reve handles incoming packets instead of App.Reve.
            InitializeUserInfo();
            // Must come before LoginStatusShow below. Selecting OffLine there runs
            // cbox_State_SelectionChanged, which calls Stop and Start on the DispatcherTimers
            // created here, and those calls would fail on null fields.
            InitializemApplicationTimer();

            // Selects the combo entry that matches the user's saved state. Because the handler is
            // attached, this immediately sends the user's status to the server and to online
            // friends.
            LoginStatusShow(AppStaticData.CurrentUserInfo.ActiveState);
        }

        #endregion
        #region 窗体关闭
        /// <summary>
        /// Persists the session locally, then tells the server the user is leaving. Each step uses
        /// the same CurrentUserInfo, so it must still be populated when the window closes.
        /// </summary>
        private void MainWindow_Closed(object sender, EventArgs e)
        {
            // The login record store sits under the application document path. It holds one row
            // per UserIdentity, which is kept by deleting the old row before adding the new one.
            LoginRecordDAL record = new LoginRecordDAL(System.Windows.Application.Current.Properties["ApplicationDocumentPath"] + "\\Mycc Files\\All\\UserRecord.db");
            record.Delete(AppStaticData.CurrentUserInfo.UserIdentity);
            // When Isrp is 0 the password is blanked before saving, so the record is stored
            // without credentials. The in-memory user object is modified too.
            if (AppStaticData.CurrentUserInfo.Isrp == 0)
            {
                AppStaticData.CurrentUserInfo.Password = new byte[0];
            }
            // Writes the possibly password-stripped user back as that identity's only record.
            record.Add(AppStaticData.CurrentUserInfo);

            // Saves the whole friend list, serialized, under the user's AccountID, so the next
            // start can show contacts before the server answers.
            UserInfoDAL file = new UserInfoDAL(System.Windows.Application.Current.Properties["DataBasePath"] + "\\info.db");
            file.Create(new CarteInfoModel()
            {
                CarteID = (int)AppStaticData.CurrentUserInfo.AccountID.Value,
                Carte = Binary.Serialize(AppStaticData.GroupFriendList)
            });

            // Each packet takes a new sequence from AppStaticData.Sequence. Here it only fills the
            // header, because the logout is not queued.
            uint sequence = AppStaticData.Sequence;
            LogoutRequest request = new LogoutRequest(Protocols.Version.V_0001, sequence, 10);
            request.UserIdentity = System.Text.Encoding.ASCII.GetBytes(AppStaticData.CurrentUserInfo.UserIdentity);
            request.SessionKey = (uint)AppStaticData.CurrentUserInfo.AccountID.Value;
            byte[] buffer = new byte[2048];
            int size = request.Serialize(buffer, 0);
            // Sent directly instead of through AddSendList, so the logout goes out at once rather
            // than waiting for the send queue, which stops with the application.
            AppStaticData.NetWorkServer.Send(buffer, size, AppStaticData.ServerIp);
            // Blocks the closing UI thread for one second after the send call returns.
            System.Threading.Thread.Sleep(1000);
        }
        #endregion

        #region 用户登入状态
        /// <summary>
        /// 用户登入状态
        /// </summary>
        private void LoginStatusShow(int status)
        {
            // Selects the last item whose Loginstatus equals status. If none matches, the
            // selection stays as it was. Changing SelectedItem raises SelectionChanged, so callers
            // that must not trigger status packets detach the handler first.
            foreach (LoginStatus item in cbox_State.Items)
            {
                if (item.Loginstatus == status)
                {
                    cbox_State.SelectedItem = item;
                }
            }
        }

        /// <summary>
        /// Applies a status the user picked. It reports the new status to the server for the user
        /// and for each reachable friend, handles going offline, and sends a fresh login when the
        /// user was offline. Any exception restores the combo to the saved state and shows the
        /// error.
        /// </summary>
        private void cbox_State_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                LoginStatus state = cbox_State.SelectedItem as LoginStatus;
                // A null ServerIp means the server login never succeeded, so no status packets are
                // queued. The offline and re-login handling below still runs.
                if (state != null && AppStaticData.ServerIp!=null)
                {
                    // Reports the user's own status first, with the user as both sender and
                    // target.
                    SendApplicationLoginStatus();

                    // Locked because ActiveStateTimer_Elapsed and MainTimer_Elapsed walk the same
                    // list from thread-pool threads.
                    lock (AppStaticData.GroupFriendList)
                    {
                        foreach (CarteGroup group in AppStaticData.GroupFriendList)
                        {
                            foreach (AccountInfoModel enty in group.FriedList)
                            {
                                // Only friends whose state is numerically above OffLine and whose
                                // endpoint was learned from an ActiveStateReply are told about the
                                // change. Offline friends or friends with an unknown address are
                                // skipped.
                                if (enty.ActiveState > ActiveStates.OffLine && enty.IpAddress!=null)
                                {
                                    // Every friend gets its own sequence, so each queued packet
                                    // can be removed separately when its reply arrives.
                                    uint sequence = AppStaticData.Sequence;
                                    ActiveStateRequest request = new ActiveStateRequest(Protocols.Version.V_0001, sequence, 10);

                                    request.SessionKey = (uint)AppStaticData.CurrentUserInfo.AccountID;
                                    // Includes this client's listening endpoint, so the peer can
                                    // record where to reach the user.
                                    request.SocketAddress = App.GetIPEndPointListen().ToArray();
                                    request.TargetUserIdentity = System.Text.Encoding.ASCII.GetBytes(enty.UserIdentity);
                                    request.TargetID = (uint)enty.AccountID;
                                    request.UserIdentity = System.Text.Encoding.ASCII.GetBytes(AppStaticData.CurrentUserInfo.UserIdentity);

                                    // The state sent is the one just picked, not
                                    // CurrentUserInfo.ActiveState, which is updated only at the
                                    // end of this method.
                                    request.ActiveState = state.Loginstatus;
                                    byte[] buffer = new byte[2048];
                                    int size = request.Serialize(buffer, 0);
                                    // Queued with the sequence as ID. Reve removes SendList
                                    // entries with a matching ID when a reply carrying that
                                    // sequence arrives.
                                    AppStaticData.AddSendList(new SendInfoModel() { ID = sequence, Sendbuffer = buffer, Size = size, SendIp = AppStaticData.ServerIp });
                                }
                            }
                        }
                    }
                }

                // Going offline stops both heartbeat timers and switches the contacts panel to its
                // offline display. It then returns the centre area to the contacts control, which
                // is always Grid_Control child 0.
                if (state.Loginstatus == ActiveStates.OffLine)
                {
                    // Stopping these keeps the 15-second heartbeat from sending status packets
                    // while the user is offline.
                    m_ApplicationNetStatusTime.Stop();
                    m_ApplicationHeartbeatUserStatusTime.Stop();

                    (AppStaticData.m_ContactsManagerTabControl as ContactsManagerTabControl).m_relationshipPanelControl.SetActiveOffline();
                    // Removes other module controls and hides child 0, which the next line then
                    // shows again.
                    Grid_ControlClear();
                    Grid_Control.Children[0].Visibility = System.Windows.Visibility.Visible;
                }
                //离线后在上线的情况下
                if (AppStaticData.CurrentUserInfo.ActiveState == ActiveStates.OffLine)
                {
                    // The handler is detached around LoginStatusShow, so putting the combo back on
                    // OffLine does not re-enter this method. The combo shows offline until the
                    // server confirms the login.
                    cbox_State.SelectionChanged -= new SelectionChangedEventHandler(cbox_State_SelectionChanged);
                    LoginStatusShow(ActiveStates.OffLine);
                    cbox_State.SelectionChanged += new SelectionChangedEventHandler(cbox_State_SelectionChanged);

                    uint sequence = AppStaticData.Sequence;
                    // A full LoginRequest, rebuilt from the stored identity, password and token,
                    // brings an offline user back online. The chosen state travels in ActiveState.
                    LoginRequest request = new LoginRequest(Protocols.Version.V_0001, sequence, 10);
                    request.UserIdentity = System.Text.Encoding.ASCII.GetBytes(AppStaticData.CurrentUserInfo.UserIdentity);
                    // After a close with Isrp 0 this password may be empty. Only the stored token
                    // is sent alongside it.
                    request.Password = AppStaticData.CurrentUserInfo.Password;
                    request.LoginToken = System.Text.Encoding.ASCII.GetBytes(AppStaticData.CurrentUserInfo.Token);

                    request.SocketAddress = App.GetIPEndPointListen().ToArray();

                    // The requested state comes from the new selection. Once LoginReply arrives,
                    // Reve calls LoginStatusShow with CurrentUserInfo.ActiveState, which is set
                    // just below.
                    request.ActiveState = state.Loginstatus;
                    byte[] buffer = new byte[2048];
                    int size = request.Serialize(buffer, 0);
                    AppStaticData.AddSendList(new SendInfoModel() { ID = sequence, Sendbuffer = buffer, Size = size, SendIp = AppStaticData.ServerIp });
                    //登录应答后 LoginStatusShow 显示此状态，心跳恢复
                    AppStaticData.CurrentUserInfo.ActiveState = state.Loginstatus;
                    // Restarts the KeepAlive and the status heartbeat that were stopped when the
                    // user went offline.
                    m_ApplicationNetStatusTime.Start();
                    m_ApplicationHeartbeatUserStatusTime.Start();
                }
                else
                {
                    // For an online user the new state takes effect locally at once, with no
                    // server round trip.
                    AppStaticData.CurrentUserInfo.ActiveState = state.Loginstatus;
                }
            }
            catch (Exception ex)
            {
                // Undoes the visible change without firing this handler again: the combo goes back
                // to the state that was last applied.
                cbox_State.SelectionChanged -= new SelectionChangedEventHandler(cbox_State_SelectionChanged);
                LoginStatusShow(AppStaticData.CurrentUserInfo.ActiveState);
                cbox_State.SelectionChanged += new SelectionChangedEventHandler(cbox_State_SelectionChanged);
                // The user sees the exception message prefixed by the switch-failed text, in a
                // modal dialog owned by this window.
                WarningWindow warWindow = new WarningWindow();
                warWindow.SetWarningText("切换状态失败：" + ex.Message);
                warWindow.Owner = this;
                warWindow.ShowDialog();
            }
        }

        /// <summary>
        /// Queues the user's own status, with the user as both sender and target, so the server's
        /// ActiveStateReply comes back to the self branch of Reve. It is sent on each status change
        /// and on every 15-second heartbeat. Failures are ignored.
        /// </summary>
        private void SendApplicationLoginStatus()
        {
            // If the combo has no selected item, the cast on the ActiveState line throws, and the
            // empty catch skips the send.
            try
            {
                uint sequence = AppStaticData.Sequence;
                ActiveStateRequest request = new ActiveStateRequest(Protocols.Version.V_0001, sequence, 10);

                request.SessionKey = (uint)AppStaticData.CurrentUserInfo.AccountID;
                request.UserIdentity = System.Text.Encoding.ASCII.GetBytes(AppStaticData.CurrentUserInfo.UserIdentity);
                request.ActiveState = (cbox_State.SelectedItem as LoginStatus).Loginstatus;
                request.SocketAddress = App.GetIPEndPointListen().ToArray();
                // Targeting the user's own AccountID and identity makes Reve compare UserIdentity
                // with TargetUserIdentity and treat the reply as news about this account.
                request.TargetID = (uint)AppStaticData.CurrentUserInfo.AccountID;
                request.TargetUserIdentity = System.Text.Encoding.ASCII.GetBytes(AppStaticData.CurrentUserInfo.UserIdentity);

                byte[] buffer = new byte[2048];
                int size = request.Serialize(buffer, 0);
                // Goes to ServerIp even while it is null. The heartbeat calls this whether or not
                // the server login succeeded.
                AppStaticData.AddSendList(new SendInfoModel() { ID = sequence, Sendbuffer = buffer, Size = size, SendIp = AppStaticData.ServerIp });
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region 用户主窗体定时器
        /// <summary>
        /// Fires every 59 seconds and opens reminders that are due in the current hour and minute.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer m_RemindAvatarTimer;//提醒
        /// <summary>
        /// The last "yyyy-MM-dd HH:mm" string that was checked. It stops the same minute from being
        /// processed twice.
        /// </summary>
        private string m_RemindMinute;//提醒已检查过的分钟
        /// <summary>
        /// The 15-second self-status heartbeat. It is stopped while the user is offline and when
        /// the account is signed in elsewhere.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer m_ApplicationHeartbeatUserStatusTime;//心跳包，用户离线时状态
        /// <summary>
        /// The one-second KeepAlive timer.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer m_ApplicationNetStatusTime;//定时判断网络是否正常
        /// <summary>
        /// The only open mini window, or null. closeMini resets it when the window closes.
        /// </summary>
        private MiniWindow m_MiniWindow;
        /// <summary>
        /// Used only by m_MiniTimer_Tick, which opens the mini window once and discards the timer.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer m_MiniTimer;
        /// <summary>
        /// A thread-pool timer for polling friends' states. Its callback does not run on the UI
        /// thread.
        /// </summary>
        private Timer m_ActiveStateTimer;
        /// <summary>
        /// A thread-pool timer for the daily contact refresh and image download.
        /// </summary>
        private Timer m_MainTimer;

        #region 主程序定时器初始化
        /// <summary>
        /// 主程序定时器初始化
        /// </summary>
        private void InitializemApplicationTimer()
        {
            //心跳包  离线后可更改用户状态
            m_ApplicationHeartbeatUserStatusTime = new System.Windows.Threading.DispatcherTimer();
            m_ApplicationHeartbeatUserStatusTime.Tick += new EventHandler(m_ApplicationHeartbeatUserStatusTime_Tick);
            // Every 15 seconds: shows offline if no server login has succeeded, and resends the
            // user's own status.
            m_ApplicationHeartbeatUserStatusTime.Interval = TimeSpan.FromSeconds(15.0);
            m_ApplicationHeartbeatUserStatusTime.Start();

            //1秒一次心跳包
            m_ApplicationNetStatusTime = new System.Windows.Threading.DispatcherTimer();
            m_ApplicationNetStatusTime.Tick += new EventHandler(m_ApplicationNetStatusTime_Tick);
            // Every second a KeepAlive SYN is queued to the server.
            m_ApplicationNetStatusTime.Interval = TimeSpan.FromSeconds(1.0);
            m_ApplicationNetStatusTime.Start();


            //30秒请求好友在线状态,5秒后开始
            m_ActiveStateTimer = new System.Threading.Timer(new TimerCallback(ActiveStateTimer_Elapsed), null, 5000, 30000);



            // First run after 2000 ms, then every 86,400,000 ms, which is 24 hours, so contact
            // details are refreshed once a day while the app stays open.
            m_MainTimer = new System.Threading.Timer(new TimerCallback(MainTimer_Elapsed), null, 2000, 86400000);
        }

        /// <summary>
        /// 心跳包，服务器未登录时显示离线状态
        /// </summary>
        private void m_ApplicationHeartbeatUserStatusTime_Tick(object sender, EventArgs e)
        {
            //服务器没有登录成功
            if (AppStaticData.ServerIp == null)
            {
                // Compares against the last entry of LoginStatusList. That entry is treated as the
                // offline entry, so once it is selected the offline switch is not repeated on
                // later ticks.
                if (cbox_State.SelectedItem != AppStaticData.LoginStatusList[AppStaticData.LoginStatusList.Count - 1])
                {
                    // Selecting the offline entry runs cbox_State_SelectionChanged. That handler
                    // stops both DispatcherTimers, so this tick does not repeat until the user
                    // picks a state again.
                    LoginStatusShow(ActiveStates.OffLine);
                }
            }
            //发送心跳包
            SendApplicationLoginStatus();

        }

        /// <summary>
        /// Queues a KeepAlive with the SYN flag under the user's session key, once a second while
        /// the timer runs.
        /// </summary>
        void m_ApplicationNetStatusTime_Tick(object sender, EventArgs e)
        {
            uint sequence = AppStaticData.Sequence;
            // The header's flags argument carries SYN. Reve only checks replies for the ACK bit.
            KeepAlive request = new KeepAlive(Protocols.Version.V_0001, sequence, Protocols.Flags.SYN);

            request.SessionKey = (uint)AppStaticData.CurrentUserInfo.AccountID;
            request.UserIdentity = System.Text.Encoding.ASCII.GetBytes(AppStaticData.CurrentUserInfo.UserIdentity);

            byte[] buffer = new byte[2048];
            int size = request.Serialize(buffer, 0);
            // Goes through the send queue like the other requests, keyed by its sequence.
            AppStaticData.AddSendList(new SendInfoModel() { ID = sequence, Sendbuffer = buffer, Size = size, SendIp = AppStaticData.ServerIp });
        }


        /// <summary>
        /// 请求好友状态
        /// </summary>
        private void ActiveStateTimer_Elapsed(object sender)
        {
            //自己在线的情况下
            if (AppStaticData.CurrentUserInfo.ActiveState != ActiveStates.OffLine)
            {
                // Runs on a thread-pool thread, so the friend list is locked while it builds one
                // status request per friend. The lock is held for the whole pass.
                lock (AppStaticData.GroupFriendList)
                {
                    foreach (CarteGroup group in AppStaticData.GroupFriendList)
                    {
                        foreach (AccountInfoModel enty in group.FriedList)
                        {
                            uint sequence = AppStaticData.Sequence;
                            // Unlike the status change, every friend is queried here, including
                            // offline ones, and a different flags value is used than in the
                            // status-change request.
                            ActiveStateRequest request = new ActiveStateRequest(Protocols.Version.V_0001, sequence, 170);

                            request.SessionKey = (uint)AppStaticData.CurrentUserInfo.AccountID;
                            request.UserIdentity = System.Text.Encoding.ASCII.GetBytes(AppStaticData.CurrentUserInfo.UserIdentity);
                            request.TargetID = (uint)enty.AccountID;
                            request.TargetUserIdentity = System.Text.Encoding.ASCII.GetBytes(enty.UserIdentity);
                            request.SocketAddress = App.GetIPEndPointListen().ToArray();
                            // Sends the friend's last known state. The reply handled in Reve
                            // overwrites it with the server's value and the friend's endpoint.
                            request.ActiveState = (byte)enty.ActiveState;

                            byte[] buffer = new byte[2048];
                            int size = request.Serialize(buffer, 0);
                            AppStaticData.AddSendList(new SendInfoModel() { ID = sequence, Sendbuffer = buffer, Size = size, SendIp = AppStaticData.ServerIp });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Daily refresh of every contact in groups whose GroupID is null or positive. For each
        /// friend it calls the account web service synchronously, copies the returned fields into
        /// the local model and starts asynchronous downloads for avatar, card and logo. It then
        /// refreshes each group's heading and saves the list to info.db.
        /// </summary>
        private void MainTimer_Elapsed(object sender)
        {

            // The lock is held across all the blocking web-service calls. Other code that locks
            // GroupFriendList, including the receive handler and the tray click, waits until the
            // whole pass ends.
            lock (AppStaticData.GroupFriendList)
            {
                foreach (CarteGroup group in AppStaticData.GroupFriendList)
                {
                    // Groups with GroupID zero or negative are skipped for the refresh, but their
                    // heading is still refreshed on the line after the loop.
                    if (group.GroupID == null || group.GroupID > 0)
                    {
                        foreach (AccountInfoModel enty in group.FriedList)
                        {
                            try
                            {
                                //更新人脉信息
                                AppStaticHelper.WebServices.AccountService service = new AppStaticHelper.WebServices.AccountService();
                                // Looks the friend up by AccountID using the current user's ID and
                                // token. A failure for one friend is swallowed by the catch below,
                                // and the loop moves on to the next friend.
                                AppStaticHelper.WebServices.AccountInfoModel accountInfo = service.GetAccountInfoByID(AppStaticData.CurrentUserInfo.AccountID.Value, AppStaticData.CurrentUserInfo.Token, enty.AccountID.Value);
                                // A null result leaves the friend's local data as it was.
                                if (accountInfo != null)
                                { 
                                    enty.ActiveState = accountInfo.ActiveState;
                                    enty.CompanyAddress = accountInfo.CompanyAddress;
                                    enty.CompanyArea = accountInfo.CompanyArea;
                                    enty.CompanyCity = accountInfo.CompanyCity;
                                    enty.CompanyCountry = accountInfo.CompanyCountry;
                                    enty.CompanyEmail = accountInfo.CompanyEmail;
                                    enty.CompanyFax = accountInfo.CompanyFax;
                                    enty.CompanyHomepage = accountInfo.CompanyHomepage;
                                    enty.CompanyName = accountInfo.CompanyName;
                                    enty.CompanyTelephone = accountInfo.CompanyTelephone;
                                    enty.IM = accountInfo.IM;
                                    enty.Mobile = accountInfo.Mobile;
                                    enty.NickName = accountInfo.NickName;
                                    enty.OperatingRange = accountInfo.OperatingRange;
                                    enty.PersonAddress = accountInfo.PersonAddress;
                                    enty.PersonArea = accountInfo.PersonArea;
                                    enty.PersonCity = accountInfo.PersonCity;
                                    enty.PersonCountry = accountInfo.PersonCountry;
                                    enty.PersonEmail = accountInfo.PersonEmail;
                                    enty.PersonHomepage = accountInfo.PersonHomepage;
                                    enty.PersonTelephone = accountInfo.PersonTelephone;
                                    enty.Position = accountInfo.Position;
                                    enty.Sex = accountInfo.Sex;
                                    enty.RealName = accountInfo.RealName;
                                    //个人直通车好友信息
                                    if (accountInfo.Creator == AppStaticData.CurrentUserInfo.AccountID)
                                    {
                                        // Creator is copied only when the friend's record was
                                        // created by the current user. Otherwise the local Creator
                                        // value is kept.
                                        enty.Creator = accountInfo.Creator;
                                    }

                                    #region 下载头像，卡片，图标
                                    // Each image path is handled on its own. An empty or missing
                                    // path skips only that download.
                                    if (accountInfo.AvatorPath!="" && accountInfo.AvatorPath!=null)
                                    {
                                        try
                                        {
                                            // A malformed path throws here and is swallowed, and
                                            // only this image is skipped. Paths whose scheme is
                                            // not http are ignored without a message.
                                            Uri uri = new Uri(accountInfo.AvatorPath);

                                            // Only deal with http here...
                                            if (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.CurrentCultureIgnoreCase))
                                            {
                                                // Regenerate full path from our existing path...
                                                var fullpath = new UriBuilder(uri);
                                                fullpath.Host = new Uri(AppStaticData.commonfile).Host;
                                                fullpath.Port = new Uri(AppStaticData.commonfile).Port;



                                                // The extension here includes the dot: "p.png"
                                                // yields ".png".
                                                var extension = accountInfo.AvatorPath.Substring(accountInfo.AvatorPath.LastIndexOf("."));
                                                // The temp file is named "Avator" + UserIdentity +
                                                // extension, so each contact has one avatar file
                                                // that is overwritten on the next refresh.
                                                string fileName = System.IO.Path.GetTempPath() + "Avator" + enty.UserIdentity + extension;
                                                WebClient client = new WebClient();
                                                client.DownloadFileCompleted += new AsyncCompletedEventHandler(AvatorWC_DownloadFileCompleted);
                                                // The friend model and file name travel as
                                                // UserState, so the completion handler knows which
                                                // contact to update. A new WebClient is created for
                                                // each download.
                                                client.DownloadFileAsync(fullpath.Uri, fileName, new AccountInfoAndFile { AccountInfoModel = enty, DowanlFileName = fileName });
                                            }
                                        }
                                        catch (Exception)
                                        {
                                        }
                                    }

                                    if (accountInfo.CardPath!="" && accountInfo.CardPath!=null)
                                    {
                                        try
                                        {
                                            Uri uri = new Uri(accountInfo.CardPath);

                                            // Only deal with http here...
                                            if (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.CurrentCultureIgnoreCase))
                                            {
                                                // Regenerate full path from our existing path...
                                                var fullpath = new UriBuilder(uri);
                                                fullpath.Host = new Uri(AppStaticData.commonfile).Host;
                                                fullpath.Port = new Uri(AppStaticData.commonfile).Port;



                                                // For the card and logo, the extension is the text
                                                // after the last dot, without the dot.
                                                var extension = accountInfo.CardPath.Substring(accountInfo.CardPath.LastIndexOf(".") + 1);
                                                string fileName = System.IO.Path.GetTempPath() + "Card" + enty.UserIdentity + extension;
                                                WebClient client = new WebClient();
                                                client.DownloadFileCompleted += new AsyncCompletedEventHandler(CardWC_DownloadFileCompleted);
                                                client.DownloadFileAsync(fullpath.Uri, fileName, new AccountInfoAndFile { AccountInfoModel = enty, DowanlFileName = fileName });
                                            }
                                        }
                                        catch (Exception)
                                        {
                                        }
                                    }

                                    if (accountInfo.LogoPath!="" && accountInfo.LogoPath!=null)
                                    {
                                        try
                                        {
                                            Uri uri = new Uri(accountInfo.LogoPath);

                                            // Only deal with http here...
                                            if (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.CurrentCultureIgnoreCase))
                                            {
                                                // Regenerate full path from our existing path...
                                                var fullpath = new UriBuilder(uri);
                                                fullpath.Host = new Uri(AppStaticData.commonfile).Host;
                                                fullpath.Port = new Uri(AppStaticData.commonfile).Port;



                                                var extension = accountInfo.LogoPath.Substring(accountInfo.LogoPath.LastIndexOf(".") + 1);
                                                string fileName = System.IO.Path.GetTempPath() + "Logo" + enty.UserIdentity + extension;
                                                WebClient client = new WebClient();
                                                client.DownloadFileCompleted += new AsyncCompletedEventHandler(LogoWC_DownloadFileCompleted);
                                                client.DownloadFileAsync(fullpath.Uri, fileName, new AccountInfoAndFile { AccountInfoModel = enty, DowanlFileName = fileName });
                                            }
                                        }
                                        catch (Exception)
                                        {
                                        }
                                    }

                                    #endregion

                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    // Called once per visited group, whether or not its friends were refreshed, so
                    // headings reflect any state changes.
                    TreeViewInfoHelper.RefreshShowGroupName(group);
                }


                //保存自己的数据
                UserInfoDAL file = new UserInfoDAL(System.Windows.Application.Current.Properties["DataBasePath"] + "\\info.db");
                // Writes the refreshed list, serialized, under the user's AccountID, the same
                // record that MainWindow_Closed writes.
                file.Create(new CarteInfoModel()
                {
                    CarteID = (int)AppStaticData.CurrentUserInfo.AccountID.Value,
                    Carte = Binary.Serialize(AppStaticData.GroupFriendList)
                });
            }
        }

        /// <summary>
        /// Runs when an avatar download finishes. On the dispatcher it reads the temp file into
        /// bytes and stores them as the contact's AvatorImage. Download errors surface as an
        /// exception from the read and are swallowed.
        /// </summary>
        private void AvatorWC_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // WebClient raises completion outside this window's control flow, so the model update
            // is moved onto the window's dispatcher, where bound UI can react.
            Dispatcher.Invoke(new Action(() =>
                {
                    try
                    {
                        if (e.UserState is AccountInfoAndFile)
                        {
                            var file = e.UserState as AccountInfoAndFile;
                            byte[] imgbyte = ImageConvert.BindImageByte(file.DowanlFileName);
                            // An empty read keeps the previous image rather than replacing it with
                            // nothing.
                            if (imgbyte.Length>0)
                            {
                                file.AccountInfoModel.AvatorImage = imgbyte;
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }));
        }

        /// <summary>
        /// Same flow as the avatar handler, but the bytes go to CardImage.
        /// </summary>
        private void CardWC_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                try
                {
                    if (e.UserState is AccountInfoAndFile)
                    { 
                        var file=e.UserState as AccountInfoAndFile;
                        byte[] imgbyte = ImageConvert.BindImageByte(file.DowanlFileName);
                        if (imgbyte.Length>0)
                        {
                            file.AccountInfoModel.CardImage = imgbyte;
                        }
                    }     
                }
                catch (Exception)
                {
                }
            }));
        }

        /// <summary>
        /// Same flow as the avatar handler, but the bytes go to LogoImage.
        /// </summary>
        private void LogoWC_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                try
                {
                    if (e.UserState is AccountInfoAndFile)
                    {
                        var file = e.UserState as AccountInfoAndFile;
                        byte[] imgbyte = ImageConvert.BindImageByte(file.DowanlFileName);
                        if (imgbyte.Length>0)
                        {
                            file.AccountInfoModel.LogoImage = imgbyte;
                        }
                    }
                }
                catch (Exception)
                {
                }
            }));
        }

        #endregion

        #region 提醒模块
        /// <summary>
        /// 提醒模块
        /// </summary>
        private void InitializeRemind()
        {
            // A DispatcherTimer, so the tick runs on the UI thread and may open RemindWindow
            // directly.
            m_RemindAvatarTimer = new DispatcherTimer();
            m_RemindAvatarTimer.Tick += new EventHandler(m_RemindAvatarTimer_Tick);
            // 59 seconds is shorter than a minute, so each clock minute normally gets at least one
            // tick. m_RemindMinute then drops a second tick in the same minute, such as ticks at
            // 10:00:00.5 and 10:00:59.5.
            m_RemindAvatarTimer.Interval = TimeSpan.FromSeconds(59.00);
            m_RemindAvatarTimer.Start();
        }

        /// <summary>
        /// Once per minute, queries open reminders for today and shows a window for each whose hour
        /// and minute match now.
        /// </summary>
        void m_RemindAvatarTimer_Tick(object sender, EventArgs e)
        {
            //59秒一次，同一分钟的第二次不再提醒
            string minute = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            // Ticks at 10:00:30 and 10:01:29 give different strings and both run. A second tick in
            // the same minute returns here.
            if (minute == m_RemindMinute)
            {
                return;
            }
            m_RemindMinute = minute;
            // Builds midnight today and midnight tomorrow as the bounds of the date filter.
            int year = DateTime.Now.Year;
            int month =DateTime.Now.Month;
            int day =DateTime.Now.Day;
            DateTime today = new DateTime(year, month, day);
            DateTime tomorrow = today.AddDays(1);

            RemindDAL remindDAL = new RemindDAL(System.Windows.Application.Current.Properties["DataBasePath"] + "\\remin.db");

            // Selects reminders with IsOpen '0' that are either Type '1', dated between today and
            // tomorrow, or whose Week bitmask shares a bit with today's weekday flag from
            // CaculateWeekDay. The bounds are formatted as "yyyy-MM-dd".
            List<RemindModel> remindList = remindDAL.GetListArray(" IsOpen='0' and ((Type='1') or (RemindTime between '" + today.Date.ToString("yyyy-MM-dd") + "' and '" + tomorrow.Date.ToString("yyyy-MM-dd") + "') or (Week & '" + CaculateWeekDay(today.Year, today.Month, today.Day) + "')) ");
            if (remindList != null && remindList.Count > 0)
            {
                foreach (RemindModel entity in remindList )
                {
                    // Only the time of day is compared, so a matching daily, weekly or dated
                    // reminder fires in its hour and minute. Each match opens its own window.
                    if (entity.RemindTime.Hour == DateTime.Now.Hour)
                    {
                        if (entity.RemindTime.Minute == DateTime.Now.Minute)
                        {
                            RemindWindow reWindow = new RemindWindow(entity);
                            reWindow.Show();
                        }
                    }
                }
            }
        }

        /// <summary> 
        /// 根据年月日计算星期
        /// </summary>
        /// <param name="y">年</param>
        /// <param name="m">月</param>
        /// <param name="d">日</param>
        private string CaculateWeekDay(int y, int m, int d)
        {
            // January and February count as months 13 and 14 of the previous year, so the month
            // term 2m + 3(m+1)/5 works for the whole year.
            if (m == 1) m = 13;
            if (m == 2) m = 14;
            // Also true for ordinary months above 12, but only the remapped January and February
            // values reach it.
            if (m > 12) y = y - 1;
            // The formula gives 0 to 6 before the +1. If the sum were 9, the result would be 9 % 7
            // + 1 = 3.
            int week = (d + 2 * m + 3 * (m + 1) / 5 + y + y / 4 - y / 100 + y / 400) % 7 + 1;
            string week_str = "";
            // Each weekday number becomes one bit for the SQL "&" filter: 1 → "1", 2 → "2", 3 →
            // "4", up to 7 → "64". So weekday n is bit n-1.
            switch (week)
            {
                case 1:
                    week_str = "1";
                    break;
                case 2:
                    week_str = "2";
                    break;
                case 3:
                    week_str = "4";
                    break;
                case 4:
                    week_str = "8";
                    break;
                case 5:
                    week_str = "16";
                    break;
                case 6:
                    week_str = "32";
                    break;
                case 7:
                    week_str = "64";
                    break;
            }
            // Returns "" only if week falls outside 1 to 7, which the modulo above rules out.
            return week_str;
        }
        #endregion

        #endregion

        #region 主菜单
        /// <summary>
        /// 绑定左侧菜单
        /// </summary>
        private void BindFunctionMenu()
        {
            // Left-menu buttons share SetButtonStyle. Each is added to lbox_LeftMenu and wired to
            // its module handler.
            Button bnt_ContactsManager = new Button();
            SetButtonStyle(bnt_ContactsManager, "ContactsManagerIconBrush", "人脉管理");
            bnt_ContactsManager.Click += new RoutedEventHandler(bnt_ContactsControl_Click);
            lbox_LeftMenu.Items.Add(bnt_ContactsManager);

            Button bnt_CarteManager = new Button();
            SetButtonStyle(bnt_CarteManager, "CarteManagerIconBrush", "我的名片");
            bnt_CarteManager.Click += new RoutedEventHandler(bnt_CarteManageControl_Click);
            lbox_LeftMenu.Items.Add(bnt_CarteManager);

            Button bnt_CreateCarte = new Button();
            SetButtonStyle(bnt_CreateCarte, "NavigationIconBrush", "创建名片");
            bnt_CreateCarte.Click += new RoutedEventHandler(bnt_CreateCarteBrowser_Click);
            lbox_LeftMenu.Items.Add(bnt_CreateCarte);

            // The navigation and announcement buttons are styled but never added to lbox_LeftMenu
            // and get no Click handler.
            Button bnt_Navigation = new Button();//公告聊天模块中
            SetButtonStyle(bnt_Navigation, "NavigationIconBrush", "快捷导航");

            Button bnt_ChattingAnnouncement = new Button();
            SetButtonStyle(bnt_ChattingAnnouncement, "AnnouncementIconBrush", "公告聊天");

            Button bnt_SearchContact = new Button();
            SetButtonStyle(bnt_SearchContact, "AccurateSelectIconBrush", "搜索联系人");
            bnt_SearchContact.Click += new RoutedEventHandler(bnt_SearchContactWebBrowser_Click);
            lbox_LeftMenu.Items.Add(bnt_SearchContact);

            Button bnt_SolredexMini = new Button();
            SetButtonStyle(bnt_SolredexMini, "WebSolredexIconBrush", "资讯网迷你版");
            bnt_SolredexMini.Click += new RoutedEventHandler(bnt_SolredexWebBrowser_Click);
            lbox_LeftMenu.Items.Add(bnt_SolredexMini);

            Button bnt_Remind = new Button();
            SetButtonStyle(bnt_Remind, "RemindIconBrush", "提醒功能");
            bnt_Remind.Click += new RoutedEventHandler(bnt_RemindControl_Click);
            lbox_LeftMenu.Items.Add(bnt_Remind);

            Button bnt_ITasks = new Button();
            SetButtonStyle(bnt_ITasks, "ITasksIconBrush", "个人任务");
            bnt_ITasks.Click += new RoutedEventHandler(bnt_ITasksControl_Click);
            lbox_LeftMenu.Items.Add(bnt_ITasks);

            // Collects the five menu buttons listed here, including the two that are not shown.
            List<Button> list = new List<Button>();
            list.Add(bnt_ContactsManager);
            list.Add(bnt_CarteManager);
            list.Add(bnt_Navigation);
            list.Add(bnt_ChattingAnnouncement);
            list.Add(bnt_SolredexMini);
            // Properties.Add throws if "LeftMenuFunction" already exists, so this method can run
            // only once per application run.
            Application.Current.Properties.Add("LeftMenuFunction", list);

            // Bottom-bar shortcuts for contacts, my card and search. They take their default and
            // hover images from Background and Foreground brushes under the ButtonTransparentStyle
            // resource.
            Button bnt_contacts = new Button();
            bnt_contacts.ToolTip = "人脉管理";
            bnt_contacts.Style = this.Resources["ButtonTransparentStyle"] as Style;
            bnt_contacts.Background = this.Resources["bottom_ContactsManager_DefaultBrush"] as ImageBrush;
            bnt_contacts.Foreground = this.Resources["bottom_ContactsManager_EnterBrush"] as ImageBrush;
            bnt_contacts.Click += new RoutedEventHandler(bnt_ContactsControl_Click);
            sp_bottom.Children.Add(bnt_contacts);

            Button bnt_carte = new Button();
            bnt_carte.ToolTip = "我的名片";
            bnt_carte.Style = this.Resources["ButtonTransparentStyle"] as Style;
            bnt_carte.Background = this.Resources["bottom_CarteManager_DefaultBrush"] as ImageBrush;
            bnt_carte.Foreground = this.Resources["bottom_CarteManager_EnterBrush"] as ImageBrush;
            bnt_carte.Click += new RoutedEventHandler(bnt_CarteManageControl_Click);
            sp_bottom.Children.Add(bnt_carte);

            Button bnt_select = new Button();
            bnt_select.ToolTip = "搜索联系人";
            bnt_select.Style = this.Resources["ButtonTransparentStyle"] as Style;
            bnt_select.Background = this.Resources["bottom_AccurateSelect_DefaultBrush"] as ImageBrush;
            bnt_select.Foreground = this.Resources["bottom_AccurateSelect_EnterBrush"] as ImageBrush;
            bnt_select.Click += new RoutedEventHandler(bnt_SearchContactWebBrowser_Click);
            sp_bottom.Children.Add(bnt_select);
        }
        /// <summary>
        /// list集合设置
        /// </summary>
        private void SetButtonStyle(Button bnt, string br, string tool)
        {
            // Puts the menu label in the tooltip and the icon brush in BorderBrush for
            // ButtonMovedOutStyle to use. A missing resource key gives a null brush.
            bnt.ToolTip = tool;
            bnt.Style = this.Resources["ButtonMovedOutStyle"] as Style;
            bnt.BorderBrush = this.Resources[br] as System.Windows.Media.Brush;
        }
        /// <summary>
        /// 主中心控件操作
        /// </summary>
        private void Grid_ControlClear()
        {
            // Grid_Control child 0 is the shared contacts control. It is hidden, not removed, so
            // its state survives switching modules, while the added module controls are removed.
            Grid_Control.Children[0].Visibility = Visibility.Collapsed;
            for (int i = 0; i < Grid_Control.Children.Count; i++)
            {
                if (i != 0)
                    Grid_Control.Children.RemoveAt(i);
            }
        }
        #endregion

        #region 人脉管理
        /// <summary>
        /// 人脉管理
        /// </summary>
        private void bnt_ContactsControl_Click(object sender, RoutedEventArgs e)
        {
            // The contacts control is created once and kept in AppStaticData. Other code, such as
            // the offline handling, local search and group replies, reaches it there.
            if (AppStaticData.m_ContactsManagerTabControl == null)
            {
                AppStaticData.m_ContactsManagerTabControl = new ContactsManagerTabControl();
                // Children are cleared so the new contacts control becomes child 0, which
                // Grid_ControlClear and the offline branch rely on.
                Grid_Control.Children.Clear();
                Grid_Control.Children.Add(AppStaticData.m_ContactsManagerTabControl); 
            }
            else
            {
                // Later clicks keep the existing control and only remove whatever module was shown
                // over it.
                Grid_ControlClear();
            }
            // Child 0 is shown again after Grid_ControlClear hid it.
            Grid_Control.Children[0].Visibility = Visibility.Visible;
            txtb_ModuleName.Text = "人脉管理";
        }
        #endregion

        #region 我的名片
        /// <summary>
        /// 我的名片
        /// </summary>
        private void bnt_CarteManageControl_Click(object sender, RoutedEventArgs e)
        {
            // The button's DataContext is passed to the card control. In the finally block it is
            // reset to the current user, so the next click starts from that user.
            Button bnt = sender as Button;
            try
            {
                if (bnt != null)
                {
                    // Builds a new control on every click, seeded with whatever the clicked button
                    // currently holds as DataContext.
                    CarteManageUserControl.CarteManageControl cardControl = new CarteManageUserControl.CarteManageControl(bnt.DataContext);
                    Grid_ControlClear();
                    Grid_Control.Children.Add(cardControl);
                    txtb_ModuleName.Text = "我的名片";
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Runs even when building the control fails.
                bnt.DataContext = AppStaticData.CurrentUserInfo;
            }
        }

        #endregion

        #region 提 醒
        /// <summary>
        /// A fresh RemindControl on each click. It replaces any other module, while the contacts
        /// control stays hidden at child 0.
        /// </summary>
        private void bnt_RemindControl_Click(object sender, RoutedEventArgs e)
        {
            RemindControl remindControl = new RemindControl();
            Grid_ControlClear();
            Grid_Control.Children.Add(remindControl);
            txtb_ModuleName.Text = "提醒功能";
        }
        #endregion

        #region 个人任务
        /// <summary>
        /// A fresh task control on each click, shown the same way as the reminder module.
        /// </summary>
        private void bnt_ITasksControl_Click(object sender, RoutedEventArgs e)
        {
            IndividualTasksControl iTasksControl = new IndividualTasksControl();
            Grid_ControlClear();
            Grid_Control.Children.Add(iTasksControl);
            txtb_ModuleName.Text = "个人任务";
        }
        #endregion

        #region 搜索联系人
        /// <summary>
        /// 搜索联系人 
        /// </summary>
        private void bnt_SearchContactWebBrowser_Click(object sender, RoutedEventArgs e)
        {
            // Searching needs the server, so an offline user gets a modal warning and the current
            // module stays.
            if (AppStaticData.CurrentUserInfo.ActiveState == ActiveStates.OffLine)
            {
                WarningWindow warWindow = new WarningWindow();
                warWindow.SetWarningText("您的CC已离线,请登陆在进行搜索联系人！");
                warWindow.Owner = this;
                warWindow.ShowDialog();
                return;
            }
            SearchControl searchControl = new SearchControl();
            txtb_ModuleName.Text = "搜索联系人";
            Grid_ControlClear();
            Grid_Control.Children.Add(searchControl);
        }
        #endregion

        #region 迷你版
        /// <summary>
        /// 迷你版
        /// </summary>
        private void bnt_SolredexWebBrowser_Click(object sender, RoutedEventArgs e)
        {
            // Only one mini window is kept. A second click restores it from minimized but does not
            // create another.
            if (m_MiniWindow == null)
            {
                // Stops a pending delayed open, so it cannot run after the window has been opened
                // by hand.
                if (m_MiniTimer != null && m_MiniTimer.IsEnabled)
                {
                    m_MiniTimer.Stop();
                }
                m_MiniWindow = new MiniWindow();
                // The mini window calls closeMini when it closes, so the next click creates a new
                // one.
                m_MiniWindow.delegateCloseMini += new MiniWindow.CloseMini(closeMini);
                m_MiniWindow.Show();
            }
            else
            {
                // A mini window in any state other than minimized is left as it is.
                if (m_MiniWindow.WindowState == WindowState.Minimized)
                {
                    m_MiniWindow.WindowState = WindowState.Normal;
                }
            }
        }

        /// <summary>
        /// Dropping the reference is what lets bnt_SolredexWebBrowser_Click build a new mini
        /// window.
        /// </summary>
        void closeMini()
        {
            m_MiniWindow = null;
        }

        /// <summary>
        /// Opens the mini window once, then stops and discards the timer so it does not fire again.
        /// </summary>
        private void m_MiniTimer_Tick(object sender, EventArgs e)
        {
            bnt_SolredexWebBrowser_Click(null, null);
            m_MiniTimer.Stop();
            m_MiniTimer = null;
        }

        #endregion

        #region 创建名片
        /// <summary>
        /// 创建名片
        /// </summary>
        private void bnt_CreateCarteBrowser_Click(object sender, RoutedEventArgs e)
        {
            // Creating a card needs the server, so an offline user is warned and the module is not
            // changed.
            if (AppStaticData.CurrentUserInfo.ActiveState == ActiveStates.OffLine)
            {
                WarningWindow warWindow = new WarningWindow();
                warWindow.SetWarningText("您的CC已离线,请登陆在进行创建名片！");
                warWindow.Owner = this;
                warWindow.ShowDialog();
                return;
            }

            CreateCarteTabControl createCarte = new CreateCarteTabControl();
            Grid_ControlClear();
            Grid_Control.Children.Add(createCarte);
            txtb_ModuleName.Text = "创建名片";
        }
        #endregion

        #region 本地搜索联系人
        /// <summary>
        /// The UserIdentity of the last chosen suggestion. It is cleared when the search box loses
        /// focus while empty.
        /// </summary>
        private string m_autoSelectValue = string.Empty;

        /// <summary>
        /// Builds up to five suggestions across all groups from friends whose UserIdentity starts
        /// with the typed text. Each shows as "RealName(UserIdentity)" with UserIdentity as its
        /// value.
        /// </summary>
        private void autoCities_PatternChanged(object sender, AutoComplete.AutoCompleteArgs args)
        {
            if (string.IsNullOrEmpty(args.Pattern))
            {
                // Cancel history search for empty filter
                args.CancelBinding = true;
            }
            else
            {
                // Filled under the friend-list lock, because timer threads change the same list.
                List<KeyValuePair<string, string>> dataArray = new List<KeyValuePair<string, string>>();
                lock (AppStaticData.GroupFriendList)
                {
                    foreach (CarteGroup group in AppStaticData.GroupFriendList)
                    {
                        var friendlist = group.FriedList;
                        // The prefix match uses string.StartsWith with the current culture and
                        // case. A friend with a null UserIdentity would throw here.
                        foreach (AccountInfoModel entity in friendlist.Where(m => m.UserIdentity.StartsWith(args.Pattern)))
                        {
                            dataArray.Add(new KeyValuePair<string, string>(string.Format("{0}({1})", entity.RealName, entity.UserIdentity), entity.UserIdentity));

                            // The inner break ends this group, and the outer check below stops
                            // scanning further groups once five suggestions exist.
                            if (dataArray.Count == 5)
                            {
                                break;
                            }
                        }
                        if (dataArray.Count == 5)
                        {
                            break;
                        }
                    }
                }
                // An empty list still replaces the data source, so the dropdown shows no matches.
                args.DataSource = dataArray;
            }
        }

        /// <summary>
        /// Stores the value half of the selected pair. A cleared selection makes the unbox throw,
        /// which the catch ignores, so the old value stays.
        /// </summary>
        private void autoCities_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                AutoComplete autoSender = sender as AutoComplete;
                m_autoSelectValue = ((KeyValuePair<string, string>)autoSender.SelectedItem).Value;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Asks the contacts control to select the chosen contact, then switches to the contacts
        /// module if another one is showing.
        /// </summary>
        private void bnt_localSearch_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(m_autoSelectValue))
            {
                (AppStaticData.m_ContactsManagerTabControl as ContactsManagerTabControl).CitiesSelectCarte(m_autoSelectValue);
                // The module is detected by the title text that each click handler sets.
                if (txtb_ModuleName.Text != "人脉管理")
                {
                    bnt_ContactsControl_Click(null, null);
                }
            }
        }

        /// <summary>
        /// When the text is empty, the stored selection is cleared, so the search button does
        /// nothing.
        /// </summary>
        private void autoCities_LostFocus(object sender, RoutedEventArgs e)
        {
            if (autoCities.Text.Length <= 0)
            {
                m_autoSelectValue = string.Empty;
            }
        }

        #endregion

        #region 获取服务端响应
        /// <summary>
        /// Moves the receive event from App.Reve to this window's Reve. The -= line removes
        /// App.Reve if it is attached, so the two handlers do not both process packets.
        /// </summary>
        private void InitializeUserInfo()
        {
            // Removing with a new delegate works because delegate equality compares the target
            // method.
            AppStaticData.NetWorkServer.ReceiveEventHendler -= new Software.Net.ReceiveEvent(App.Reve);
            AppStaticData.NetWorkServer.ReceiveEventHendler += new Software.Net.ReceiveEvent(Reve);
        }
        /// <summary>
        /// 接收数据处理
        /// </summary>
        private void Reve(byte[] message, System.Net.IPEndPoint ep)
        {
            try
            {
                // Only the header is parsed at first. Its Command picks the full message type, and
                // its Sequence identifies the request being answered.
                Solredex.CC.Protocols.Head head = new Head();
                head.Deserialize(message, 0);
                // Every incoming packet, whatever its command, clears queued sends with the same
                // sequence.
                lock (AppStaticData.SendList)
                {
                    AppStaticData.SendList.RemoveAll(m => m.ID == head.Sequence);
                }

                // A KeepAlive needs no action beyond the SendList removal above. Its flags are
                // only read and adjusted locally.
                if (head.Command == Protocols.Commands.KeepAlive)
                {
                    KeepAlive _KeepAlive = new KeepAlive();
                    _KeepAlive.Deserialize(message, 0);

                    if ((_KeepAlive.Flag & Protocols.Flags.ACK) == Protocols.Flags.ACK)
                    {
                        _KeepAlive.Flag &= Flags.ACK;
                    }
                }
                else if (head.Command == Protocols.Commands.ActiveStateReply) //用户状态返回
                {
                    try
                    {
                        // Replies to status requests from this window's timers and handlers. Self
                        // replies change this account, and friend replies update that friend's
                        // state and endpoint.
                        ActiveStateReply _ActiveStateReply = new ActiveStateReply();
                        _ActiveStateReply.Deserialize(message, 0);
                        //非法用户
                        if (_ActiveStateReply.MessageCode == MessageCode.NotLogin)
                        {
                            return;
                        }

                        // Replies with codes other than OK and NotLogin are ignored.
                        if (_ActiveStateReply.MessageCode == MessageCode.OK)
                        {
                            //个人的，离线后登陆
                            if (System.Text.Encoding.ASCII.GetString(_ActiveStateReply.UserIdentity) == System.Text.Encoding.ASCII.GetString(_ActiveStateReply.TargetUserIdentity))
                            {
                                // A self reply without an address stops the reminder and heartbeat
                                // timers, shows the signed-in-elsewhere warning and shuts the
                                // application down.
                                if (_ActiveStateReply.SocketAddress == null)
                                {
                                    // Invoke blocks this receive call until the modal warning is
                                    // dismissed and shutdown has been requested.
                                    Dispatcher.Invoke(new Action(() =>
                                        {
                                            AppStaticData.CurrentUserInfo.ActiveState = ActiveStates.OffLine;

                                            //异地登陆退出所有定时器
                                            m_RemindAvatarTimer.Stop();
                                            // The KeepAlive timer is not stopped here. Application
                                            // shutdown follows at once.
                                            m_ApplicationHeartbeatUserStatusTime.Stop();

                                            WarningWindow warWindow = new WarningWindow();
                                            warWindow.SetWarningText("您的账号在异地登陆，您被迫下线！如不是您操作请及时修改密码。");
                                            warWindow.Owner = this;
                                            warWindow.ShowDialog();
                                            // Shutdown closes this window too, so
                                            // MainWindow_Closed saves the session and sends the
                                            // logout.
                                            System.Windows.Application.Current.Shutdown();

                                        }));
                                }
                                else if (_ActiveStateReply.ActiveState == ActiveStates.OffLine)//本地改变用户状态
                                {
                                    // The server reporting this account as offline moves the combo
                                    // to the offline entry. That runs the offline path of
                                    // cbox_State_SelectionChanged, on the UI thread.
                                    Dispatcher.Invoke(new Action(() =>
                                    {
                                        LoginStatusShow(ActiveStates.OffLine);
                                    }));
                                }
                            }
                            else
                            {
                                //获取好友状态
                                AccountInfoModel accountInfo = null;
                                // A friend reply is matched by TargetID in each group. The state
                                // and endpoint are written to the match in every group where that
                                // account appears.
                                lock (AppStaticData.GroupFriendList)
                                {
                                    foreach (CarteGroup group in AppStaticData.GroupFriendList)
                                    {
                                        var friendlist = group.FriedList;

                                        // accountInfo is reassigned for each group, so a contact
                                        // listed in several groups is updated in each.
                                        accountInfo = friendlist.FirstOrDefault(m => m.AccountID == _ActiveStateReply.TargetID);
                                        if (accountInfo != null)
                                        {
                                            // Only the model is updated here. The tree headings
                                            // are refreshed per group below.
                                            accountInfo.ActiveState = _ActiveStateReply.ActiveState;
                                            if (_ActiveStateReply.SocketAddress != null)
                                            {
                                                // The reply's raw address bytes are copied into a
                                                // SocketAddress marked InterNetwork, sized to the
                                                // received array, so IPEndPoint.Create can decode
                                                // it.
                                                SocketAddress sAddr = new SocketAddress(System.Net.Sockets.AddressFamily.InterNetwork, _ActiveStateReply.SocketAddress.Length);

                                                for (int i = 0; i < sAddr.Size; i++)
                                                {
                                                    sAddr[i] = _ActiveStateReply.SocketAddress[i];
                                                }

                                                // The placeholder endpoint is used only for its
                                                // Create method, which decodes the copied bytes into
                                                // the friend's address.
                                                IPEndPoint tempIpEndPoint = new IPEndPoint(0, 0);
                                                accountInfo.IpAddress = (IPEndPoint)tempIpEndPoint.Create(sAddr);

                                            }
                                            else
                                            {
                                                accountInfo.IpAddress = null;
                                            }
                                        }
                                        // Runs for every group, found or not, so all headings are
                                        // recomputed on each friend reply.
                                        TreeViewInfoHelper.RefreshShowGroupName(group);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (head.Command == Protocols.Commands.MessageRequest)
                {
                    // Every chat-related packet is handled synchronously on the application
                    // dispatcher, because most cases create or update windows.
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        try
                        {
                            // The stream is kept because its bytes are what gets stored in msg.db
                            // for ordinary messages.
                            MemoryStream stream = new MemoryStream(message);
                            IMRequest imRequest = new IMRequest(0, 0, 0);
                            imRequest.Deserialize(stream, 0);
                            AccountInfoModel friendModel = null;

                            // Finds the sender by UserIdentity, stopping at the first group that
                            // contains them.
                            lock (AppStaticData.GroupFriendList)
                            {
                                foreach (CarteGroup group in AppStaticData.GroupFriendList)
                                {
                                    var friendlist = group.FriedList;

                                    AccountInfoModel accountModel = friendlist.FirstOrDefault(m => m.UserIdentity == imRequest.SendUserIdentity);
                                    if (accountModel != null)
                                    {
                                        friendModel = accountModel;
                                        break;
                                    }
                                }
                            }
                            //添加陌生人到本地
                            if (friendModel == null)
                            {
                                // An unknown sender is fetched from the web service and copied
                                // into a local AccountInfoModel. The server is asked to put the
                                // sender in the stranger group.
                                AppStaticHelper.WebServices.AccountService service = new AppStaticHelper.WebServices.AccountService();
                                AppStaticHelper.WebServices.AccountInfoModel infoModel = service.GetAccountInfoByIdetity(AppStaticData.CurrentUserInfo.AccountID.Value, AppStaticData.CurrentUserInfo.Token, imRequest.SendUserIdentity);
                                friendModel = (AccountInfoModel)DigitalHelper.Generic.copyObject2Vo(infoModel, new AccountInfoModel());

                                // A return code of 0 adds the stranger locally. Any other code
                                // leaves friendModel set but not listed in any group.
                                int code = service.AddFriendCard(AppStaticData.CurrentUserInfo.AccountID.Value, AppStaticData.CurrentUserInfo.Token, AppStaticData.GroupID_Stranger, friendModel.AccountID.Value);
                                if (code == 0)
                                {
                                    // Strangers get the default images until a later refresh
                                    // downloads their own.
                                    friendModel.GroupID = AppStaticData.GroupID_Stranger;
                                    friendModel.AvatorImage = AppStaticData.DefaultAvatorImage;
                                    friendModel.CardImage = AppStaticData.DefaultCardImage;
                                    friendModel.LogoImage = AppStaticData.DefaultLogoImage;

                                    lock (AppStaticData.GroupFriendList)
                                    {
                                        // Added to the stranger group only if that group exists
                                        // locally. Its heading is then refreshed.
                                        CarteGroup cateGroup = AppStaticData.GroupFriendList.FirstOrDefault(m => m.GroupID == AppStaticData.GroupID_Stranger);
                                        if (cateGroup != null)
                                        {
                                            cateGroup.FriedList.Add(friendModel);
                                            TreeViewInfoHelper.RefreshShowGroupName(cateGroup);
                                        }
                                    }
                                }
                            }


                            // 窗口抖动
                            if (imRequest.FragmentID == 56)
                            {
                                // FragmentID 56 shakes the sender's chat window. The window is
                                // opened first if needed.
                                if (friendModel.ChatWindow != null)
                                {
                                    var chatWindow = (ChatToolWindow)friendModel.ChatWindow;
                                    chatWindow.WindowShake(imRequest);
                                }
                                else
                                {
                                    // Opening a window for the sender also delivers their unread
                                    // messages below, so they appear before the shake.
                                    ChatToolWindow chatToolWin = new ChatToolWindow() { DataContext = friendModel };
                                    friendModel.ChatWindow = chatToolWin;
                                    chatToolWin.Show();

                                    // Flushes this sender's unread messages only if their avatar
                                    // was flashing. Those messages are marked by the non-window
                                    // path of ordinary messages.
                                    if (friendModel.AvatarFlicker)
                                    {
                                        friendModel.AvatarFlicker = false;

                                        // Queued messages go to the window in the order they were
                                        // received, then are removed from the shared list.
                                        var msgObjects = AppStaticData.UnreadMessageList.FindAll(m => m.Key == friendModel.UserIdentity);
                                        foreach (KeyValuePair<string, IMRequest> item in msgObjects)
                                        {
                                            chatToolWin.ShowMessage = item.Value;
                                        }
                                        AppStaticData.UnreadMessageList.RemoveAll(m => m.Key == friendModel.UserIdentity);

                                        // The tray icon stops flashing and returns to the logo
                                        // only when no unread messages remain from anyone.
                                        if (AppStaticData.UnreadMessageList.Count == 0)
                                        {
                                            AppStaticData.NotifyIconFlicker_Timer.Stop();
                                            AppStaticData.NotifyIcon.Icon = AppResource.Properties.Resources.Logo;
                                        }
                                    }
                                    // Both branches end by shaking, once the window exists.
                                    chatToolWin.WindowShake(imRequest);
                                }
                            }
                            //文件传输
                            else if (imRequest.FragmentID == 57)
                            {
                                if (friendModel.ChatWindow != null)
                                {
                                    var chatWindow = (ChatToolWindow)friendModel.ChatWindow;
                                    // FragmentID 57 is a file offer. The message bytes are turned
                                    // back into a FileTransferModel and given to the sender's chat
                                    // window, which is created if missing.
                                    chatWindow.ReceiverFileInfo((FileTransferModel)DigitalHelper.P2PHelper.RetrieveObject(imRequest.Message));
                                }
                                else
                                {
                                    ChatToolWindow chatToolWin = new ChatToolWindow() { DataContext = friendModel };
                                    friendModel.ChatWindow = chatToolWin;
                                    chatToolWin.ReceiverFileInfo((FileTransferModel)DigitalHelper.P2PHelper.RetrieveObject(imRequest.Message));
                                    chatToolWin.Show();
                                }
                            }
                            //取消发送文件
                            else if (imRequest.FragmentID == 64)
                            {
                                // FragmentID 64 closes the cancelled file entry in the open
                                // window, with the other-side-cancelled text. Without a window it
                                // is ignored.
                                if (friendModel.ChatWindow != null)
                                {
                                    FileTransferModel fileModel = (FileTransferModel)DigitalHelper.P2PHelper.RetrieveObject(imRequest.Message);
                                    ChatToolWindow touserWindow = friendModel.ChatWindow as ChatToolWindow;
                                    if (touserWindow != null)
                                    {
                                        touserWindow.CloseFileList(fileModel.ID,"对方已经取消发送",false);
                                    }
                                }
                            }
                            //同意接受
                            else if (imRequest.FragmentID == 65)
                            {
                                // FragmentID 65 means the peer accepted, so the sending side marks
                                // that file as sending.
                                if (friendModel.ChatWindow != null)
                                {
                                    ChatToolWindow touserWindow = friendModel.ChatWindow as ChatToolWindow;
                                    FileTransferModel fileModel = (FileTransferModel)DigitalHelper.P2PHelper.RetrieveObject(imRequest.Message);
                                    touserWindow.SetIsSendStatus(fileModel.ID);
                                }
                            }
                            //接收发送文件断点
                            else if (imRequest.FragmentID == 66)
                            {
                                if (friendModel.ChatWindow != null)
                                {
                                    // FragmentID 66 is one received chunk. It is written only when
                                    // its FileNumber equals the chunk this side expects next,
                                    // CurrentReceiver, so duplicates or out-of-order chunks are
                                    // dropped.
                                    TransferModel transferModel = (TransferModel)DigitalHelper.P2PHelper.RetrieveObject(imRequest.Message);
                                    ChatToolWindow chatWindow = friendModel.ChatWindow as ChatToolWindow;
                                    var fileTransManager = chatWindow.m_FileTransferManager.FirstOrDefault(m => m.Key == transferModel.Id);
                                    // FirstOrDefault on a key-value collection gives a default
                                    // pair when no transfer matches, so Value is null and the
                                    // chunk is ignored.
                                    if (fileTransManager.Value != null && fileTransManager.Value.m_FileTransferModel.CurrentReceiver == transferModel.FileNumber)
                                    {
                                        // The bytes are appended to the open stream in arrival
                                        // order, then released from the model before it is echoed
                                        // back.
                                        fileTransManager.Value.m_FileStream.Write(transferModel.FileByte, 0, transferModel.FileByte.Length);
                                        transferModel.FileByte = null;
                                        //接收完成
                                        if (fileTransManager.Value.m_FileTransferModel.CurrentReceiver == fileTransManager.Value.m_FileTransferModel.FileSumLengh)
                                        {
                                            // The last chunk is the one whose number equals
                                            // FileSumLengh. It flushes and closes the file, sends
                                            // FragmentID 68 to the sender and closes the entry as
                                            // received.
                                            fileTransManager.Value.m_FileStream.Flush();
                                            fileTransManager.Value.m_FileStream.Close();

                                            // The sender's address is the endpoint learned from
                                            // ActiveStateReply. A null address there means this
                                            // reply may not reach the sender.
                                            SendTransfer.SendiMRequestInfo(68, friendModel.IpAddress, transferModel);
                                            chatWindow.CloseFileList(transferModel.Id,"已接收完成", false);
                                        }
                                        else
                                        {
                                            // Moves the expected chunk forward and acknowledges
                                            // this one with FragmentID 67, which lets the sender
                                            // drop it.
                                            fileTransManager.Value.m_FileTransferModel.CurrentReceiver += 1;
                                            SendTransfer.SendiMRequestInfo(67, friendModel.IpAddress, transferModel);
                                            // Progress in bytes is chunk size times chunk number.
                                            // With a 4096-byte chunk size and FileNumber 3,
                                            // FormatBytes is given 12288.
                                            chatWindow.SetProgressBar(transferModel.Id,transferModel.FileNumber, fileTransManager.Value.FormatBytes(fileTransManager.Value.file_SubcontractSize * transferModel.FileNumber, true));
                                        }
                                    }
                                }
                            }
                            //发送方获取断点要传的包
                            else if (imRequest.FragmentID == 67)
                            {
                                if (friendModel.ChatWindow != null)
                                {
                                    // FragmentID 67 is the receiver's acknowledgement. The sender
                                    // removes that chunk number from its pending list and updates
                                    // progress with the same bytes formula.
                                    TransferModel transferModel = (TransferModel)DigitalHelper.P2PHelper.RetrieveObject(imRequest.Message);
                                    ChatToolWindow chatWindow = friendModel.ChatWindow as ChatToolWindow;
                                    var fileTransManager = chatWindow.m_FileTransferManager.FirstOrDefault(m => m.Key == transferModel.Id);
                                    // Removing by FileNumber means any pending copy of the
                                    // acknowledged chunk is dropped.
                                    fileTransManager.Value.m_TransferInfoList.RemoveAll(m => m.Transfer.FileNumber == transferModel.FileNumber);

                                    chatWindow.SetProgressBar(transferModel.Id,transferModel.FileNumber, fileTransManager.Value.FormatBytes(fileTransManager.Value.file_SubcontractSize * transferModel.FileNumber, true));
                                }
                            }
                            //接收方传输完成
                            else if (imRequest.FragmentID == 68)
                            {
                                if (friendModel.ChatWindow != null)
                                {
                                    // FragmentID 68 tells the sender the receiver finished, so the
                                    // entry closes as sent.
                                    TransferModel transferModel = (TransferModel)DigitalHelper.P2PHelper.RetrieveObject(imRequest.Message);
                                    ChatToolWindow chatWindow = friendModel.ChatWindow as ChatToolWindow;
                                    chatWindow.CloseFileList(transferModel.Id,"已发送完成", false);
                                }
                            }
                            //存储聊天记录
                            else if (imRequest.FragmentID != 69)
                            {
                                // All other FragmentIDs except 69 are chat messages. The full raw
                                // packet is stored in msg.db with the sender and send time before
                                // it is shown.
                                ChatMessagesDAL dal = new ChatMessagesDAL(System.Windows.Application.Current.Properties["DataBasePath"] + "\\msg.db");
                                dal.Add(new ChatMessageModel { Account = imRequest.SendUserIdentity, SendTime = imRequest.SendDateTime, Message = stream.ToArray() });
                                // With an open chat window the message is shown there and the
                                // window flashes. Otherwise it waits in UnreadMessageList.
                                if (friendModel != null && friendModel.ChatWindow != null)
                                {
                                    ChatToolWindow chatWin = friendModel.ChatWindow as ChatToolWindow;
                                    chatWin.ShowMessage = imRequest;
                                    WindowEffectHelper.WindowFlicker(chatWin);
                                }
                                else
                                {
                                    // Pending messages are keyed by sender, so the shake handler
                                    // and the tray click can deliver and remove them per contact.
                                    AppStaticData.UnreadMessageList.Add(new KeyValuePair<string, IMRequest>(imRequest.SendUserIdentity, imRequest));
                                    friendModel.AvatarFlicker = true;
                                    AppStaticData.NotifyIconFlicker_Timer.Start();
                                    // Tree item Tags hold group IDs as long?. Only the sender's
                                    // own group item flashes, and only while it is collapsed.
                                    foreach (TreeViewItem item in AppStaticData.TreeViewItemList)
                                    {
                                        // The first item with a matching group ID is handled, then
                                        // the search stops.
                                        if (((Nullable<long>)(item.Tag)) == friendModel.GroupID)
                                        {
                                            if (!item.IsExpanded)
                                            {
                                                // The storyboard is looked up from the item's
                                                // resources. A missing key throws and is swallowed
                                                // by the catch above.
                                                Storyboard boar = (Storyboard)item.FindResource("storyboard_TreeItemFlicker");
                                                item.BeginStoryboard(boar);
                                            }
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }));
                }
                else if (head.Command == Protocols.Commands.GroupDataReply)//分组数据
                {
                    try
                    {
                        // Group data is a run of 24-byte records: an 8-byte Int64 GroupID followed
                        // by 16 bytes of UTF-16 name. The reply's Flag decides what is done with
                        // each group.
                        GroupDataReply reply = new GroupDataReply();
                        reply.Deserialize(message, 0);

                        // A not-logged-in reply is dropped without changing any groups.
                        if (reply.MessageCode == MessageCode.NotLogin)
                        {
                            return;
                        }

                        // For DataDownload the records are parsed, but the parsed groups are not
                        // stored here.
                        if (reply.Flag == Protocols.Flags.DataDownload)
                        {
                            if (reply.GroupData != null)
                            {
                                // Reads follow the stream position, so i only counts records and
                                // must advance by the record size, 8 + 16 = 24.
                                MemoryStream ms = new MemoryStream(reply.GroupData);

                                // A buffer of 48 bytes gives two passes, at i = 0 and i = 24.
                                for (int i = 0; i < ms.Length; i = i + 24)
                                {
                                    CarteGroup group = new CarteGroup();

                                    // BitConverter reads the 8 bytes in machine byte order.
                                    byte[] temp = new byte[8];
                                    ms.Read(temp, 0, temp.Length);
                                    group.GroupID = BitConverter.ToInt64(temp, 0);

                                    temp = new byte[16];
                                    ms.Read(temp, 0, temp.Length);
                                    // 16 bytes of UTF-16 hold at most 8 characters. Trailing NUL
                                    // padding is trimmed.
                                    group.GroupName = System.Text.Encoding.Unicode.GetString(temp, 0, temp.Length).Trim('\0');
                                }
                            }
                        }
                        else if (reply.Flag == Protocols.Flags.DataUpload)
                        {
                            // DataUpload passes each parsed group to the contacts panel's
                            // GroupEdit on the UI thread.
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                MemoryStream ms = new MemoryStream(reply.GroupData);

                                for (int i = 0; i < ms.Length; i = i + 24)
                                {
                                    CarteGroup group = new CarteGroup();

                                    byte[] temp = new byte[8];
                                    ms.Read(temp, 0, temp.Length);
                                    group.GroupID = BitConverter.ToInt64(temp, 0);

                                    temp = new byte[16];
                                    ms.Read(temp, 0, temp.Length);
                                    group.GroupName = System.Text.Encoding.Unicode.GetString(temp, 0, temp.Length).Trim('\0');

                                    // Relies on the contacts control already existing in
                                    // AppStaticData. Otherwise the cast gives null and the call
                                    // throws into the catch.
                                    ContactsManagerTabControl contactsManager = AppStaticData.m_ContactsManagerTabControl as ContactsManagerTabControl;
                                    contactsManager.m_relationshipPanelControl.GroupEdit(group);
                                }
                            }));
                        }
                        else if (reply.Flag == Protocols.Flags.DataDelete)
                        {
                            // DataDelete parses the same 24-byte records and passes each one to
                            // GroupDelete.
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                MemoryStream ms = new MemoryStream(reply.GroupData);

                                for (int i = 0; i < ms.Length; i = i + 24)
                                {
                                    CarteGroup group = new CarteGroup();

                                    byte[] temp = new byte[8];
                                    ms.Read(temp, 0, temp.Length);
                                    group.GroupID = BitConverter.ToInt64(temp, 0);

                                    temp = new byte[16];
                                    ms.Read(temp, 0, temp.Length);
                                    group.GroupName = System.Text.Encoding.Unicode.GetString(temp, 0, temp.Length).Trim('\0');

                                    ContactsManagerTabControl contactsManager = AppStaticData.m_ContactsManagerTabControl as ContactsManagerTabControl;
                                    contactsManager.m_relationshipPanelControl.GroupDelete(group);
                                }
                            }));
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (head.Command == Protocols.Commands.LoginReply)
                {
                    try
                    {
                        // A successful login refreshes the status display, reports the platform,
                        // rebuilds the contacts module, saves the user locally and asks for group
                        // data. A wrong password ends the application.
                        LoginReply loginReply = new LoginReply();
                        loginReply.Deserialize(message, 0);

                        // Codes other than OK and LoginErrer are ignored.
                        if (loginReply.MessageCode == MessageCode.OK)
                        {
                            // Shows the state that cbox_State_SelectionChanged saved before
                            // sending the login.
                            Dispatcher.Invoke(new Action(() =>
                            {
                                LoginStatusShow(AppStaticData.CurrentUserInfo.ActiveState);

                            }));


                            //登陆记录信息            
                            uint sequence = AppStaticData.Sequence;
                            // Reports where the login came from. Platform is the Windows product
                            // name read from the registry.
                            LoginRecordRequest request = new LoginRecordRequest(Protocols.Version.V_0001, sequence, 10);
                            // OpenSubKey returns null if the key cannot be opened. The GetValue
                            // call would then throw and skip the rest of this handler.
                            RegistryKey software = Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows NT\\CurrentVersion");
                            request.Platform = System.Text.Encoding.ASCII.GetBytes(DigitalConvert.ToString(software.GetValue("ProductName"), ""));
                            software.Close();
                            // Session key and identity come from the reply, not from local state.
                            request.SessionKey = loginReply.SessionKey;
                            request.UserAgent = null;
                            request.UserIdentity = loginReply.UserIdentity;
                            request.Client = null;
                            request.ClientVersion = null;

                            byte[] buffer = new byte[2048];
                            int size = request.Serialize(buffer, 0);
                            AppStaticData.AddSendList(new SendInfoModel() { ID = sequence, Sendbuffer = buffer, Size = size, SendIp = AppStaticData.ServerIp });
                            // The receiving call pauses one second between queuing the login
                            // record and rebuilding the contacts module.
                            Thread.Sleep(1000);
                            //重建人脉管理：本地搜索、离线和分组应答都用到它
                            Dispatcher.Invoke(new Action(() =>
                            {
                                // Clearing the cached tree items and the contacts control makes
                                // bnt_ContactsControl_Click build a new one and clear
                                // Grid_Control. Local search, the offline path and group replies
                                // use the new control.
                                AppStaticData.TreeViewItemList.Clear();
                                AppStaticData.m_ContactsManagerTabControl = null;
                                bnt_ContactsControl_Click(null, null);
                            }));
                            // Stores the serialized current user under the AccountID key in
                            // info.db.
                            UserInfoDAL file = new UserInfoDAL(System.Windows.Application.Current.Properties["DataBasePath"] + "\\info.db");
                            file.Create(new CarteInfoModel()
                            {
                                CarteID = (int)AppStaticData.CurrentUserInfo.AccountID.Value,
                                Carte = P2PHelper.GetBinaryFormatData(AppStaticData.CurrentUserInfo)
                            });

                            //获取服务器端的数据
                            //分组数据的请求
                            sequence = AppStaticData.Sequence;
                            // Asks the server for the user's groups. The reply comes back as
                            // GroupDataReply with the DataDownload flag.
                            GroupDataRequest groupDataRequest = new GroupDataRequest(Protocols.Version.V_0001, sequence, Protocols.Flags.DataDownload);
                            groupDataRequest.SessionKey = (uint)AppStaticData.CurrentUserInfo.AccountID.Value;
                            groupDataRequest.UserIdentity = System.Text.Encoding.ASCII.GetBytes(AppStaticData.CurrentUserInfo.UserIdentity);

                            byte[] groupBuffer = new byte[2048];
                            int groupSize = groupDataRequest.Serialize(groupBuffer, 0);
                            AppStaticData.AddSendList(new SendInfoModel() { ID = sequence, Sendbuffer = groupBuffer, Size = groupSize, SendIp = AppStaticData.ServerIp });

                        }
                        else if (loginReply.MessageCode == MessageCode.LoginErrer)
                        {
                            // The wrong-password warning is modal. Shutdown follows once it is
                            // closed.
                            Dispatcher.Invoke(new Action(() =>
                            {
                                WarningWindow warWindow = new WarningWindow();
                                warWindow.SetWarningText("您的密码有误，请重新登陆！");
                                warWindow.Owner = this;
                                warWindow.ShowDialog();
                                System.Windows.Application.Current.Shutdown();
                            }));
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                else if (head.Command == Protocols.Commands.FriendDataReply)//分组好友数据
                {
                    try
                    {
                        // Friend data arrives as 32-byte records: an 8-byte AccountID, an 8-byte
                        // GroupID and 16 bytes of ASCII account name.
                        FriendDataReply reply = new FriendDataReply();
                        reply.Deserialize(message, 0);

                        // Only downloads with data are parsed. Other flags are ignored.
                        if (reply.Flag == Protocols.Flags.DataDownload && reply.FriendData != null)
                        {
                            MemoryStream ms = new MemoryStream(reply.FriendData);
                            // As with groups, i counts records while the reads move the stream, so
                            // the step must equal the record size.
                            for (int i = 0; i < ms.Length; i += 32)
                            {
                                // Invoke is synchronous, so each record's three reads finish
                                // before the loop checks the stream length again.
                                Dispatcher.Invoke(new Action(() =>
                                {
                                    FriedCarte carte = new FriedCarte();

                                    byte[] temp = new byte[8];
                                    ms.Read(temp, 0, temp.Length);
                                    carte.AccountID = BitConverter.ToInt64(temp, 0);

                                    temp = new byte[8];
                                    ms.Read(temp, 0, temp.Length);
                                    long groupID = BitConverter.ToInt64(temp, 0);
                                    // A zero GroupID becomes null, which the daily refresh
                                    // includes together with positive group IDs.
                                    carte.GroupID = groupID != 0 ? (long?)groupID : null;

                                    temp = new byte[16];
                                    ms.Read(temp, 0, temp.Length);
                                    // The account name is up to 16 ASCII characters, with NUL
                                    // padding trimmed.
                                    carte.UserAccount = System.Text.Encoding.ASCII.GetString(temp, 0, temp.Length).Trim('\0');
                                }));
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion

        #region 窗体操作
        /// <summary>
        /// 关闭程序
        /// </summary>
        private void bnt_Close_Click(object sender, RoutedEventArgs e)
        {
            // The close prompt decides between exiting and hiding to the tray. Cancelling closes
            // the prompt and keeps the window as it is.
            MainClosePromptWindow closePromp = new MainClosePromptWindow();
            closePromp.Owner = this;
            bool? bl = closePromp.ShowDialog();
            if (bl.HasValue && bl.Value)
            {
                // isCloseMainWindow set in the prompt means a full shutdown. Otherwise the window
                // is only hidden and the tray click shows it again.
                if (closePromp.isCloseMainWindow)
                {
                    System.Windows.Application.Current.Shutdown();
                }
                else
                {
                    // Hiding keeps the timers and the receive handler running.
                    this.Visibility = Visibility.Hidden;
                }
            }
            else
            {
                // Reached when the dialog returns false or null. Close is called on a prompt that
                // ShowDialog has already returned from.
                closePromp.Close();
            }
        }

        /// <summary>
        /// 最小化
        /// </summary>
        private void bnt_Minimize_Click(object sender, RoutedEventArgs e)
        {
            // Minimize hides instead of using WindowState, so the window leaves the taskbar and
            // comes back through the tray icon.
            this.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// 系统设置
        /// </summary>
        private void bnt_sys_Click(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Puts the window at the bottom-right of the work area, leaving width pixels on the right
        /// and height pixels at the bottom. For a 1920x1040 work area and a 300x700 window, Left =
        /// 1618 and Top = 338.
        /// </summary>
        public void SetWindowStartupLocation(Window window, int width = 2, int height = 2)
        {
            //获得屏幕的宽,高  
            double x = System.Windows.SystemParameters.WorkArea.Width;
            double y = System.Windows.SystemParameters.WorkArea.Height;

            //显示的位置赋值  
            window.Left = x - window.Width - width;
            // Reads window.Width and Height, so it needs explicit sizes. With an automatic size
            // these are NaN.
            window.Top = y - window.Height - height;
        }

        #endregion

        void m_ForLoginTimer_Tick(object sender, EventArgs e)
        {
        }

        #region NotifyIcon
        /// <summary>
        /// NotifyIcon
        /// </summary>
        private void NotifyIcon()
        {
            // A WinForms NotifyIcon stored in AppStaticData, so the flash timer and the message
            // handlers can change its icon.
            AppStaticData.NotifyIcon = new System.Windows.Forms.NotifyIcon();

            // The tooltip shows "RealName(UserIdentity)" for the signed-in user.
            AppStaticData.NotifyIcon.Text = string.Format("{0}({1})", AppStaticData.CurrentUserInfo.RealName, AppStaticData.CurrentUserInfo.UserIdentity);
            AppStaticData.NotifyIcon.Icon =App.m_appLogo;
            AppStaticData.NotifyIcon.Visible = true;

            // Any click goes to notifyIcon_MouseClick, which either opens unread chats or shows
            // the window.
            AppStaticData.NotifyIcon.MouseClick += notifyIcon_MouseClick;

            // The context menu holds only Exit, which shuts down the application and so runs
            // MainWindow_Closed.
            AppStaticData.NotifyIcon.ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip();
            System.Windows.Forms.ToolStripMenuItem exit = new System.Windows.Forms.ToolStripMenuItem("退出", null, exit_Click);
            AppStaticData.NotifyIcon.ContextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { exit });
        }

        /// <summary>
        /// Shuts down the application from the tray menu, which also closes this window.
        /// </summary>
        void exit_Click(object sender, EventArgs e)
        {
            System.Windows.Application.Current.Shutdown();
        }

        void notifyIcon_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // While the tray icon flashes, a click opens the chat for the sender of the oldest
            // unread message. Otherwise a left click brings the main window back.
            if (AppStaticData.NotifyIconFlicker_Timer.Enabled)
            {
                if (AppStaticData.UnreadMessageList.Count > 0)
                {
                    lock (AppStaticData.GroupFriendList)
                    {
                        // Only the first queued sender is handled per click. Later senders need
                        // further clicks.
                        string sendUserIdentity = AppStaticData.UnreadMessageList[0].Value.SendUserIdentity;
                        foreach (CarteGroup group in AppStaticData.GroupFriendList)
                        {
                            AccountInfoModel accountModel = group.FriedList.FirstOrDefault(m => m.UserIdentity == sendUserIdentity);
                            if (accountModel != null)
                            {
                                // If the sender's chat window is already open, nothing is
                                // delivered and the loop goes on to later groups.
                                if (accountModel.ChatWindow == null)
                                {
                                    ChatToolWindow chatToolWin = new ChatToolWindow();
                                    chatToolWin.DataContext = accountModel;
                                    accountModel.ChatWindow = chatToolWin;
                                    chatToolWin.Show();

                                    // Delivers all of this sender's queued messages in order, then
                                    // removes them and stops the avatar flash.
                                    var msgObjects = AppStaticData.UnreadMessageList.FindAll(m => m.Key == sendUserIdentity);
                                    foreach (KeyValuePair<string, IMRequest> item in msgObjects)
                                    {
                                        chatToolWin.ShowMessage = item.Value;

                                    }
                                    AppStaticData.UnreadMessageList.RemoveAll(m => m.Key == sendUserIdentity);
                                    accountModel.AvatarFlicker = false;

                                    // The flash stops and the normal logo returns only when no one
                                    // has unread messages left.
                                    if (AppStaticData.UnreadMessageList.Count == 0)
                                    {
                                        AppStaticData.NotifyIconFlicker_Timer.Stop();
                                        AppStaticData.NotifyIcon.Icon =App.m_appLogo;
                                    }
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // Only the left button restores the window. The first matching case below wins.
                if (e.Button == System.Windows.Forms.MouseButtons.Left)
                {
                    // 控制窗体到屏幕外，自动隐藏
                    double width = SystemParameters.WorkArea.Width;
                    double height = SystemParameters.WorkArea.Height;

                    // A window parked past the left edge slides back. With Width 300 and Left
                    // -297, so 3 pixels showing, Left becomes 0.
                    if (Left < 0)
                    {
                        // Top and right edges work the same way: the window moves by its size less
                        // the 3-pixel strip left visible.
                        Left = Left + Width - 3.0;
                    }
                    else if (Top < 0)
                    {
                        Top = Top + Height - 3.0;
                    }
                    else if ((Left + 3.0) >= width)
                    {
                        // Past the right edge: with a work area 1920 wide, Width 300 and Left
                        // 1917, Left becomes 1620, so the right edge meets the screen edge.
                        Left = Left - Width + 3.0;
                    }
                    //普通模式
                    else if (WindowState == WindowState.Minimized)
                    {
                        // A minimized window is only restored, without changing its visibility.
                        WindowState = WindowState.Normal;
                    }
                    else
                    {
                        // A window hidden by minimize or close-to-tray is shown and brought to the
                        // front. A window that is already visible is left alone.
                        if (Visibility != Visibility.Visible)
                        {
                            Visibility = Visibility.Visible;
                            Activate();
                        }
                    }
                }
            }
        }
        #endregion



    }
}
