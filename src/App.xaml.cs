/*
 * Starts the client, runs the login handshake with the server over UDP, and then hosts the main
 * window. Main loads paths from the registry into a shared config dictionary and starts the UDP
 * service, whose receive callback is Reve. It then loops on the login dialog; a confirmed login
 * queues a token request and blocks on a modal wait window. Reve handles each reply in turn
 * (token, login, group list, friend list) by queuing the next request, and sends its UI work
 * through the wait window's dispatcher. The friend reply sets the wait window's DialogResult to
 * true so Main can run the main window; a 20-second timeout or an error reply closes the wait
 * window instead, and Main shows the login dialog again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Collections.ObjectModel;
using System.Net;
using Software.Net.Sockets;
using System.Windows.Forms;
using Solredex.CC.Protocols;
using Solredex.CC.ChatService;
using Solredex.CC.ChatModel;
using Solredex.CC.ChatExpressionWindow;
using Solredex.CC.AppStaticHelper;
using Solredex.CC.LoginWindow;
using Solredex.CC.LoginService;
using Solredex.CC.MessageService;
using Solredex.CC.MainService;
using Solredex.CC.MainModel;
using Solredex.CC.RegistryHelper;
using Solredex.CC.PromptAppWindow;
using Solredex.CC.DigitalHelper;
using Microsoft.Win32;

namespace Solredex.CC
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : System.Windows.Application
    {
        #region 定义变量
        /// <summary>
        /// Tray icon image; the flicker tick compares the current tray icon against this same
        /// reference to decide which image to show next.
        /// </summary>
        public static System.Drawing.Icon m_appLogo = Solredex.CC.AppResource.Properties.Resources.Logo;
        /// <summary>
        /// Wait window for the current attempt, shared between Main and the receive callback, which
        /// closes it on failure or sets its DialogResult on success.
        /// </summary>
        private static Solredex.CC.LoginWindow.WaitWindow m_logWait = null;
        /// <summary>
        /// Keeps Main's login loop running; the friend-list reply clears it once the whole
        /// handshake is done, so Main exits after the main window's Run returns.
        /// </summary>
        private static bool isLoginSuccess = true;
        /// <summary>
        /// Login timeout timer, started once the token request is queued and stopped on success, on
        /// timeout or before the next login attempt.
        /// </summary>
        private static System.Timers.Timer loginTimeout = null;
        /// <summary>
        /// Holds ApplicationDocumentPath and ApplicationExecutionPath; Reve reads it directly, and
        /// Main copies it into Application.Current.Properties after login.
        /// </summary>
        private static System.Collections.Specialized.HybridDictionary config = null;
        #endregion

        public App()
        {
            // With OnLastWindowClose, Run returns once the main window and any other open windows
            // are closed.
            this.ShutdownMode = System.Windows.ShutdownMode.OnLastWindowClose;
            // Startup only prepares the flicker timer, while Exit and the unhandled-exception
            // handler remove the registry value that Initialize writes for this user.
            this.Startup += new StartupEventHandler(this.Application_Startup);
            this.Exit += new ExitEventHandler(this.Application_Exit);
            this.DispatcherUnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(this.App_DispatcherUnhandledException);
        }

        #region 获取注册表配置到内存中
        /// <summary>
        /// Fills config with the document folder and the executable folder, and prepares the Record
        /// registry key that holds one value per signed-in user.
        /// </summary>
        private static void GetRegistryConfig(System.Collections.Specialized.HybridDictionary config)
        {
            Solredex.CC.RegistryHelper.RegistryProvider regHelper = new Solredex.CC.RegistryHelper.RegistryProvider();
            System.Diagnostics.Process curProcess = System.Diagnostics.Process.GetCurrentProcess();
            // Counts running processes with this executable's name; a count of 1 means only this
            // instance is running.
            System.Diagnostics.Process[] processes = System.Diagnostics.Process.GetProcessesByName(curProcess.ProcessName);
            // Only a lone instance touches Record, so a second instance leaves the first one's
            // user value in place.
            if (processes.Length <= 1)
            {
                if (regHelper.IsRegeditExit(@"SOFTWARE\Mycc\Record"))
                {
                    // An existing Record key is passed to ClearRegistryItem, so values left by
                    // earlier runs do not carry into this one.
                    regHelper.ClearRegistryItem(@"SOFTWARE\Mycc\Record");
                }
                else
                {
                    // If Record is missing, the parent key is created first when it is absent too,
                    // then Record under it.
                    bool isExit = regHelper.IsRegeditExit(@"SOFTWARE\Mycc");
                    if (!isExit)
                    {
                        regHelper.CreateRegEditItem(@"SOFTWARE", @"Mycc");
                        regHelper.CreateRegEditItem(@"SOFTWARE\Mycc", "Record");
                    }
                    else
                    {
                        regHelper.CreateRegEditItem(@"SOFTWARE\Mycc", "Record");
                    }
                }
            }
            //获取我的文档路径
            string myDocPath = regHelper.GetRegValue(@"SOFTWARE\Mycc", "AppDocumentPath");
            // A document path stored in the registry takes precedence; otherwise the user's
            // Personal folder is used, and in both cases the files subfolder is created when it is
            // missing.
            if (myDocPath != null)
            {
                if (!Directory.Exists(myDocPath + "\\Mycc Files"))
                {
                    Directory.CreateDirectory(myDocPath + "\\Mycc Files");
                }
            }
            else
            {
                myDocPath = Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
                if (!Directory.Exists(myDocPath + "\\Mycc Files"))
                {
                    Directory.CreateDirectory(myDocPath + "\\Mycc Files");
                }
            }
            // Only the base folder is stored; callers append the files subfolder and the user
            // identity themselves.
            config["ApplicationDocumentPath"] = myDocPath;
            //获取应用程序当前路径
            config["ApplicationExecutionPath"] = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
        }
        #endregion

        [STAThread]
        public static void Main()
        {
            #region 启动运行时
            // config must be filled before InitializeNetwork and before the login window, which
            // receives it through loginView.config.
            config = new System.Collections.Specialized.HybridDictionary();
            GetRegistryConfig(config);

            // The UDP service must be running before any request is queued, because
            // GetIPEndPointListen reads its listen endpoint.
            InitializeNetwork(config);
            loginTimeout = new System.Timers.Timer();
            // Timeout of 20000 ms, that is 20 seconds from queuing the token request until the
            // friend list arrives.
            loginTimeout.Interval = 20000.0;
            loginTimeout.Elapsed += new ElapsedEventHandler(loginTimeout_Elapsed);

            // Background thread running AppStaticData.RepSend in STA mode; because IsBackground is
            // true, it does not keep the process alive after Main returns.
            RepSendThread = new System.Threading.Thread(new System.Threading.ThreadStart(AppStaticData.RepSend));
            RepSendThread.Name = "RepSend";
            RepSendThread.SetApartmentState(System.Threading.ApartmentState.STA);
            RepSendThread.IsBackground = true;
            RepSendThread.Start();
            #endregion

            // Each pass shows a fresh login dialog. A failed or timed-out attempt leaves
            // isLoginSuccess true and loops back here, while a full login clears it so the loop
            // ends after the main window closes.
            while (isLoginSuccess)
            {
                LoginWindow.LoginWindow loginView = new LoginWindow.LoginWindow();
                // Stops a timer that may still be running from the previous attempt before the
                // user types again.
                loginTimeout.Stop();
                loginView.config = config;
                bool? result = loginView.ShowDialog();
                // Both conditions are needed: the dialog must return true and it must have set
                // CurrentUserInfo, otherwise the branch below stops the network and leaves Main.
                if (result == true && AppStaticData.CurrentUserInfo != null)
                {
                    try
                    {
                        #region 向服务端发送获取token请求
                        // This sequence becomes the SendInfoModel ID; Reve removes the pending
                        // entry whose ID equals the reply header's Sequence, and ignores replies
                        // with no matching entry.
                        uint seq = AppStaticData.Sequence;
                        LoginTokenRequest loginTokenRequest = new LoginTokenRequest(Protocols.Version.V_0001, seq, 10);
                        // Tells the server the client's IPv4 address and UDP port as raw
                        // SocketAddress bytes.
                        loginTokenRequest.SocketAddress = GetIPEndPointListen().ToArray();
                        loginTokenRequest.UserIdentity = System.Text.Encoding.ASCII.GetBytes(AppStaticData.CurrentUserInfo.UserIdentity);
                        // Requests are serialized into a 2048-byte buffer; Serialize returns the
                        // used length, which is passed as Size so only those bytes count.
                        byte[] sendBuffer = new byte[2048];
                        int tokenRequestSize = loginTokenRequest.Serialize(sendBuffer, 0);
                        AppStaticData.AddSendList(new SendInfoModel { ID = seq, Sendbuffer = sendBuffer, Size = tokenRequestSize, SendIp = AppStaticData.ServerIp });
                        #endregion
                        // The timer starts only after the request is queued, so the 20 seconds
                        // cover the server round trips.
                        loginTimeout.Start();
                        m_logWait = new LoginWindow.WaitWindow();

                        // Blocks until Reve sets DialogResult to true after the friend list, or
                        // until a timeout or error closes the window, which returns false.
                        if (m_logWait.ShowDialog() == true)
                        {
                            // The App is created only after a successful login, so its Startup and
                            // Exit handlers never run for a failed attempt.
                            App app = new App();
                            // Initialize and the code below read paths from
                            // Application.Current.Properties, so config is copied in before they
                            // run.
                            foreach (object key in config.Keys)
                            {
                                System.Windows.Application.Current.Properties.Add(key, config[key]);
                            }
                            app.Initialize();

                            //添加用户记忆信息
                            LoginRecordDAL loginRecordDAL = new LoginRecordDAL(System.Windows.Application.Current.Properties["ApplicationDocumentPath"] + "\\Mycc Files\\All\\UserRecord.db");
                            // Deleting before adding keeps a single stored record per user
                            // identity.
                            loginRecordDAL.Delete(AppStaticData.CurrentUserInfo.UserIdentity);
                            // When Isrp is 0, the password is replaced by an empty array before
                            // the record is saved, so the stored record carries no password.
                            if (AppStaticData.CurrentUserInfo.Isrp == 0)
                            {
                                AppStaticData.CurrentUserInfo.Password = new byte[0];
                            }
                            loginRecordDAL.Add(AppStaticData.CurrentUserInfo);

                            // Per-user image folder under the document path, for example
                            // <documents>\<files folder>\<identity>\Image.
                            AppStaticData.MessageImage_Path =  System.Windows.Application.Current.Properties["ApplicationDocumentPath"]+ "\\Mycc Files\\"+AppStaticData.CurrentUserInfo.UserIdentity+"\\Image";

                            MainWindow mainWindow = new MainWindow();
                            System.Windows.Application.Current.MainWindow = mainWindow;
                            // Blocks until the application shuts down; afterwards isLoginSuccess
                            // is false, so the loop ends and Main returns.
                            app.Run(mainWindow);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception in the post-login steps is shown with an "app:" prefix,
                        // and the loop then offers the login dialog again.
                        System.Windows.MessageBox.Show("app:" + ex.Message);
                    }
                }
                else
                {
                    // Login was cancelled or gave no user, so the UDP service is stopped before
                    // Main returns and the process ends.
                    if (AppStaticData.NetWorkServer != null)
                    {
                        AppStaticData.NetWorkServer.Stop();
                    }
                    return;
                }
            }
        }

        #region 登录超时事件
        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so the UI work is invoked on
        /// the wait window's dispatcher.
        /// </summary>
        private static void loginTimeout_Elapsed(object sender, ElapsedEventArgs e)
        {
            m_logWait.Dispatcher.Invoke(new Action(() =>
            {
                // Stopping first keeps the repeating timer from firing again while the modal
                // warning is open.
                loginTimeout.Stop();
                WarningWindow warningWindow = new WarningWindow();
                warningWindow.Owner = m_logWait;
                warningWindow.SetWarningText("连接服务器超时！");
                warningWindow.ShowDialog();
                // Closing without setting DialogResult makes the wait window's ShowDialog return
                // false, so Main shows the login dialog again.
                m_logWait.Close();
            }));
        }
        #endregion

        #region 程序初始化函数
        /// <summary>
        /// Runs after login: records the per-user data folder as DataBasePath, loads expression
        /// groups and expressions from exp.dll in the executable folder, and writes this user's
        /// value under Record.
        /// </summary>
        private void Initialize()
        {
            string conPath = System.Windows.Application.Current.Properties["ApplicationDocumentPath"] + "\\Mycc Files\\" + AppStaticData.CurrentUserInfo.UserIdentity;
            System.Windows.Application.Current.Properties["DataBasePath"] = conPath;

            // exp.dll is appended with no separator, which relies on ApplicationExecutionPath
            // ending in one.
            ChatExpressionGroupDAL chatExpressionGroupDAL = new ChatExpressionGroupDAL(System.Windows.Application.Current.Properties["ApplicationExecutionPath"] + "exp.dll");
            // An empty string is passed as the GetListArray argument for both lists.
            List<ExpressionGroupModel> listChatExpressionGroup = chatExpressionGroupDAL.GetListArray(string.Empty);

            //查询聊天基础信息
            ChatExpressionDAL chatExpressionDAL = new ChatExpressionDAL(System.Windows.Application.Current.Properties["ApplicationExecutionPath"] + "exp.dll");
            List<ExpressionModel> listChatExpression = chatExpressionDAL.GetListArray(string.Empty);

            AppStaticData.m_ChatExpression = new ChatExpression(listChatExpressionGroup, listChatExpression);

            RegistryProvider regHelper = new RegistryProvider();
            // The value name and the data are both the user identity; Application_Exit and the
            // unhandled-exception handler delete the same name.
            regHelper.SetRegValue(@"SOFTWARE\Mycc\Record", AppStaticData.CurrentUserInfo.UserIdentity, AppStaticData.CurrentUserInfo.UserIdentity);
        }
        #endregion

        #region 创建网络连接函数
        public static void InitializeNetwork(System.Collections.Specialized.HybridDictionary config)
        {
            // Binding to IPAddress.Any with port 0 lets the system choose a free port;
            // GetIPEndPointListen later reports that port to the server.
            AppStaticData.NetWorkServer = new UdpService(IPAddress.Any, 0);
            AppStaticData.NetWorkServer.NetworkEventHendler += new Software.Net.NetworkServiceEvent(netstate);
            AppStaticData.NetWorkServer.ReceiveEventHendler += new Software.Net.ReceiveEvent(Reve);
            // From here on, incoming datagrams reach Reve and network state changes reach
            // netstate.
            AppStaticData.NetWorkServer.Start();
        }
        #endregion

        #region 创建监听端点
        /// <summary>
        /// Builds the raw socket-address bytes sent in token and login requests: the service's
        /// listen port combined with the first IPv4 address of this host.
        /// </summary>
        public static MemoryStream GetIPEndPointListen()
        {
            MemoryStream address_stream = new MemoryStream();
            // ListenEndPoint supplies the port the system chose at bind time.
            IPEndPoint listen_ep = AppStaticData.NetWorkServer.ListenEndPoint;
            IPAddress[] addrs = Dns.GetHostAddresses(Dns.GetHostName());
            foreach (IPAddress a in addrs)
            {
                // Only the first IPv4 address is used; if the host has none, the endpoint keeps
                // the address it already had.
                if (a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    listen_ep.Address = a;
                    break;
                }
            }
            // For IPv4, the SocketAddress is 16 bytes: 2 for the family, 2 for the port in network
            // order, 4 for the address, and 8 of padding. Each byte is copied into the stream.
            SocketAddress address = listen_ep.Serialize();
            for (int i = 0; i < address.Size; i++)
            {
                address_stream.WriteByte(address[i]);
            }
            return address_stream;
        }
        #endregion

        #region 网络状态事件
        /// <summary>
        /// Receives network state changes from the UDP service and takes no action.
        /// </summary>
        public static void netstate(Software.Net.NetworkState state)
        {
        }
        #endregion

        #region 接收消息函数
        /// <summary>
        /// Receive callback for every datagram. Each reply is first matched to a pending request by
        /// sequence, then dispatched by command to continue the login chain: token, login, group
        /// list, friend list.
        /// </summary>
        public static void Reve(byte[] message, IPEndPoint ep)
        {
            // Each received datagram waits one second before it is parsed.
            System.Threading.Thread.Sleep(1000);
            Head head = new Head();
            // Only the common header is read here to get Command and Sequence; each branch then
            // deserializes the full reply from offset 0.
            head.Deserialize(message, 0);
            // SendList is locked because AddSendList and the RepSend thread also use it. RemoveAll
            // returning 0 means no pending request had this sequence, so a repeated or unmatched
            // reply is dropped.
            lock (AppStaticData.SendList)
            {
                //重发的请求得到的重复应答只处理一次
                if (AppStaticData.SendList.RemoveAll(m => m.ID == head.Sequence) == 0)
                {
                    return;
                }
            }
            if (head.Command == Solredex.CC.Protocols.Commands.LoginTokenReply)
            {
                Solredex.CC.Protocols.LoginTokenReply reply = new LoginTokenReply();
                reply.Deserialize(message, 0);
                if (reply.MessageCode == MessageCode.OK)
                {
                    #region 获取token成功后使用token登录应用
                    // Each request in the chain takes a new sequence, so its reply clears only its
                    // own pending entry.
                    uint seq = AppStaticData.Sequence;
                    LoginRequest loginRequest = new LoginRequest(Protocols.Version.V_0001, seq, 10);
                    // CurrentUserInfo is locked while the token is stored and the request is
                    // filled from it, because Main and the UI also read it.
                    lock (AppStaticData.CurrentUserInfo)
                    {
                        AppStaticData.CurrentUserInfo.Token = System.Text.Encoding.ASCII.GetString(reply.LoginToken);
                        loginRequest.UserIdentity = System.Text.Encoding.ASCII.GetBytes(AppStaticData.CurrentUserInfo.UserIdentity);
                        loginRequest.Password = AppStaticData.CurrentUserInfo.Password;
                        loginRequest.LoginToken = reply.LoginToken;
                        loginRequest.SocketAddress = GetIPEndPointListen().ToArray();
                        // Any active state other than OnLine is sent as Hidden.
                        loginRequest.ActiveState = AppStaticData.CurrentUserInfo.ActiveState == ActiveStates.OnLine ? ActiveStates.OnLine : ActiveStates.Hidden;
                    }
                    byte[] sendBuffer = new byte[2048];
                    int loginRequestSize = loginRequest.Serialize(sendBuffer, 0);
                    AppStaticData.AddSendList(new SendInfoModel { ID = seq, Sendbuffer = sendBuffer, Size = loginRequestSize, SendIp = AppStaticData.ServerIp });
                    #endregion
                }
                else if (reply.MessageCode == MessageCode.Errer)
                {
                    // An error code shows a warning on the wait window's thread and then closes
                    // it, which sends Main back to the login dialog.
                    m_logWait.Dispatcher.Invoke(new Action(() =>
                    {
                        WarningWindow warningWindow = new WarningWindow();
                        warningWindow.SetWarningText("连接服务器错错,代码x100000215！");
                        warningWindow.Owner = m_logWait;
                        warningWindow.ShowDialog();
                        m_logWait.Close();
                    }));
                }
                else if (reply.MessageCode == MessageCode.AddressRedirect)
                {
                }
            }
            else if (head.Command == Solredex.CC.Protocols.Commands.LoginReply)
            {
                Solredex.CC.Protocols.LoginReply reply = new LoginReply();
                reply.Deserialize(message, 0);
                if (reply.MessageCode == MessageCode.OK)
                {
                    #region 加载客户端数据
                    // The per-user folder and its four database files must exist before the local
                    // profile cache (info.db) is read below; if that fails, the attempt ends with
                    // a warning.
                    if (!CreateLoadSQLiteDB(AppStaticData.CurrentUserInfo.UserIdentity, config["ApplicationDocumentPath"] + "\\Mycc Files\\" + AppStaticData.CurrentUserInfo.UserIdentity))
                    {
                        m_logWait.Dispatcher.Invoke(new Action(() =>
                        {
                            WarningWindow warningWindow = new WarningWindow();
                            warningWindow.SetWarningText("创建用户数据失败！");
                            warningWindow.Owner = m_logWait;
                            warningWindow.ShowDialog();
                            m_logWait.Close();
                        }));
                        return;
                    }

                    lock (AppStaticData.CurrentUserInfo)
                    {
                        // The session key returned by the server is kept as AccountID; the group
                        // and friend requests later send it back, cast to uint.
                        AppStaticData.CurrentUserInfo.AccountID = reply.SessionKey;
                    }

                    #region 向服务端发送客户端环境信息
                    uint recordSeq = AppStaticData.Sequence;
                    LoginRecordRequest loginRecordRequest = new LoginRecordRequest(Protocols.Version.V_0001, recordSeq, 10);

                    // Reports the Windows product name from the registry as the platform string;
                    // UserAgent, Client and ClientVersion are sent as null.
                    RegistryKey reg = Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows NT\\CurrentVersion");
                    loginRecordRequest.Platform = System.Text.Encoding.ASCII.GetBytes(DigitalConvert.ToString(reg.GetValue("ProductName"),""));
                    reg.Close();
                    loginRecordRequest.SessionKey = reply.SessionKey;
                    loginRecordRequest.UserAgent = null;
                    loginRecordRequest.UserIdentity = reply.UserIdentity;
                    loginRecordRequest.Client = null;
                    loginRecordRequest.ClientVersion = null;
                    byte[] recordBuffer = new byte[2048];
                    int recordRequestSize = loginRecordRequest.Serialize(recordBuffer, 0);
                    // Queued alongside the group request below; the login chain does not wait for
                    // this record request's reply.
                    AppStaticData.AddSendList(new SendInfoModel { ID = recordSeq, Sendbuffer = recordBuffer, Size = recordRequestSize, SendIp = AppStaticData.ServerIp });
                    #endregion

                    #region 读取个人信息
                    // Loads cached friend profiles from the first UserInfo row: its Carte blob is
                    // deserialized into groups and every friend is flattened into
                    // LocalAccountInfoModelList, which the friend reply uses to fill in names and
                    // images.
                    try
                    {
                        UserInfoDAL userInfoDAL = new UserInfoDAL(config["ApplicationDocumentPath"] + "\\Mycc Files\\" + AppStaticData.CurrentUserInfo.UserIdentity + "\\info.db");
                        List<CarteInfoModel> listInfo = userInfoDAL.GetListArray(string.Empty);
                        if (listInfo != null && listInfo.Count > 0)
                        {
                            // If the blob does not deserialize to this collection type, carte is
                            // null; that exception, like any read failure, is swallowed and leaves
                            // the cache list as it was.
                            ObservableCollection<CarteGroup> carte = Software.Runtime.Serialization.Binary.Deserialize(listInfo[0].Carte) as ObservableCollection<CarteGroup>;
                            foreach (CarteGroup g in carte)
                            {
                                foreach (AccountInfoModel fried in g.FriedList)
                                {
                                    AppStaticData.LocalAccountInfoModelList.Add(fried);
                                }
                            }
                        }
                    }
                    catch (Exception)
                    { 
                    }
                    #endregion

                    #region 从服务端下载群组并添加到群组列表
                    // The group download comes after login, so the friend download, which depends
                    // on the group list, runs only once the groups have arrived.
                    uint groupSeq = AppStaticData.Sequence;
                    GroupDataRequest groupDataRequest = new GroupDataRequest(Protocols.Version.V_0001, groupSeq, Flags.DataDownload);
                    lock (AppStaticData.CurrentUserInfo)
                    {
                        groupDataRequest.SessionKey = (uint)AppStaticData.CurrentUserInfo.AccountID;
                    }
                    groupDataRequest.UserIdentity = System.Text.Encoding.ASCII.GetBytes(AppStaticData.CurrentUserInfo.UserIdentity);
                    byte[] groupBuffer = new byte[2048];
                    int groupRequestSize = groupDataRequest.Serialize(groupBuffer, 0);
                    AppStaticData.AddSendList(new SendInfoModel { ID = groupSeq, Sendbuffer = groupBuffer, Size = groupRequestSize, SendIp = AppStaticData.ServerIp });
                    #endregion
                    #endregion
                }
                else if (reply.MessageCode == MessageCode.LoginErrer)
                {
                    m_logWait.Dispatcher.Invoke(new Action(() =>
                    {
                        WarningWindow warningWindow = new WarningWindow();
                        warningWindow.SetWarningText("您输入的密码有误！");
                        warningWindow.Owner = m_logWait;
                        warningWindow.ShowDialog();
                        m_logWait.Close();
                    }));
                }
                else if (reply.MessageCode == MessageCode.Errer)
                {
                }
            }
            else if (head.Command == Solredex.CC.Protocols.Commands.GroupDataReply)
            {
                Solredex.CC.Protocols.GroupDataReply reply = new GroupDataReply();
                reply.Deserialize(message, 0);
                if (reply.MessageCode == MessageCode.NotLogin)
                {
                }
                else
                {
                    // Only DataDownload replies are handled; a NotLogin reply does nothing, so the
                    // chain stops and only the timeout ends the attempt.
                    if (reply.Flag == Flags.DataDownload)
                    {
                        ObservableCollection<CarteGroup> list_Group = new ObservableCollection<CarteGroup>();
                        if (reply.GroupData != null)
                        {
                            MemoryStream stream_group = new MemoryStream(reply.GroupData);
                            // Each group record is 24 bytes: an 8-byte Int64 ID in BitConverter
                            // byte order, then 16 bytes of UTF-16 name, which is at most 8
                            // characters with trailing NULs trimmed. For example, 48 bytes of data
                            // give 2 groups.
                            for (int i = 0; i < stream_group.Length; i += 24)
                            {
                                CarteGroup item_Group = new CarteGroup();

                                byte[] bytes_groupID = new byte[8];
                                stream_group.Read(bytes_groupID, 0, bytes_groupID.Length);
                                item_Group.GroupID = BitConverter.ToInt64(bytes_groupID, 0);

                                byte[] bytes_groupName = new byte[16];
                                stream_group.Read(bytes_groupName, 0, bytes_groupName.Length);
                                item_Group.GroupName = System.Text.Encoding.Unicode.GetString(bytes_groupName, 0, bytes_groupName.Length).Trim('\0');

                                list_Group.Add(item_Group);
                            }
                        }
                        // If the parsed count differs from GroupCount, nothing is added and no
                        // friend request is sent, so the attempt ends at the timeout.
                        if (reply.GroupCount == list_Group.Count)
                        {
                            // Queued on the wait window's dispatcher before the friend request is
                            // even sent, so these groups are in place before the friend-placement
                            // action queued later on the same dispatcher runs.
                            m_logWait.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                lock (AppStaticData.GroupFriendList)
                                {
                                    foreach (CarteGroup item in list_Group)
                                    {
                                        AppStaticData.GroupFriendList.Add(item);
                                    }

                                    // 增加【我的关系】
                                    AppStaticData.GroupFriendList.Insert(0, new CarteGroup { GroupID = null, GroupName = "我的关系" });
                                    // 增加【陌生人】
                                    AppStaticData.GroupFriendList.Add(new CarteGroup { GroupID = AppStaticData.GroupID_Stranger, GroupName = "陌生人" });
                                }
                            }));

                            #region 从服务端下载好友并添加到群组列表中
                            // Friend download, sent only after the group list matched its count.
                            uint seq = AppStaticData.Sequence;
                            FriendDataRequest friendDataRequest = new FriendDataRequest(Protocols.Version.V_0001, seq, Flags.DataDownload);
                            lock (AppStaticData.CurrentUserInfo)
                            {
                                friendDataRequest.SessionKey = (uint)AppStaticData.CurrentUserInfo.AccountID;
                                friendDataRequest.UserIdentity = System.Text.Encoding.ASCII.GetBytes(AppStaticData.CurrentUserInfo.UserIdentity);
                            }
                            byte[] sendBuffer = new byte[2048];
                            int friendRequestSize = friendDataRequest.Serialize(sendBuffer, 0);
                            AppStaticData.AddSendList(new SendInfoModel { ID = seq, Sendbuffer = sendBuffer, Size = friendRequestSize, SendIp = AppStaticData.ServerIp });
                            #endregion
                        }
                    }
                }
            }
            else if (head.Command == Solredex.CC.Protocols.Commands.FriendDataReply)
            {
                Solredex.CC.Protocols.FriendDataReply reply = new FriendDataReply();
                reply.Deserialize(message, 0);
                if (reply.MessageCode == MessageCode.NotLogin)
                {
                }
                else
                {
                    if (reply.Flag == Flags.DataDownload)
                    {
                        // GroupFriendList is locked while parsing, the same lock the dispatcher
                        // actions take.
                        lock (AppStaticData.GroupFriendList)
                        {
                            ObservableCollection<AccountInfoModel> list_Friend = new ObservableCollection<AccountInfoModel>();
                            if (reply.FriendData != null)
                            {
                                MemoryStream stream_Friend = new MemoryStream(reply.FriendData);
                                // Each friend record is 32 bytes: 8-byte AccountID, 8-byte
                                // GroupID, and 16 bytes of ASCII identity with NULs trimmed. For
                                // example, 96 bytes give 3 friends.
                                for (int i = 0; i < stream_Friend.Length; i += 32)
                                {
                                    AccountInfoModel fried = new AccountInfoModel();

                                    byte[] bytes_AccountID = new byte[8];
                                    stream_Friend.Read(bytes_AccountID, 0, bytes_AccountID.Length);
                                    fried.AccountID = BitConverter.ToInt64(bytes_AccountID, 0);

                                    byte[] bytes_GroupID = new byte[8];
                                    stream_Friend.Read(bytes_GroupID, 0, bytes_GroupID.Length);
                                    long l_GroupID = BitConverter.ToInt64(bytes_GroupID, 0);
                                    // A GroupID of 0 becomes null, so that friend lands in the
                                    // null-ID group at index 0.
                                    fried.GroupID = l_GroupID != 0 ? l_GroupID : (long?)null;

                                    byte[] bytes_UserIdentity = new byte[16];
                                    stream_Friend.Read(bytes_UserIdentity, 0, bytes_UserIdentity.Length);
                                    fried.UserIdentity = System.Text.Encoding.ASCII.GetString(bytes_UserIdentity, 0, bytes_UserIdentity.Length).Trim('\0');

                                    // Profile details come from the local cache loaded after
                                    // login; a missing cache entry or a null image falls back to
                                    // the default images.
                                    AccountInfoModel model = AppStaticData.LocalAccountInfoModelList.FirstOrDefault(u => u.AccountID == fried.AccountID);

                                    if (model != null)
                                    {
                                        fried.RealName = model.RealName;
                                        fried.Position = model.Position;
                                        fried.CompanyName = model.CompanyName;
                                        fried.AvatorImage = model.AvatorImage == null ? AppStaticData.DefaultAvatorImage : model.AvatorImage;
                                        fried.LogoImage = model.LogoImage == null ? AppStaticData.DefaultLogoImage : model.LogoImage;
                                        fried.CardImage = model.CardImage == null ? AppStaticData.DefaultCardImage : model.CardImage;
                                    }

                                    else
                                    {
                                        fried.AvatorImage = AppStaticData.DefaultAvatorImage;
                                        fried.LogoImage =AppStaticData.DefaultLogoImage;
                                        fried.CardImage =AppStaticData.DefaultCardImage;
                                    }

                                    list_Friend.Add(fried);
                                }
                            }
                            // The list is applied only when the parsed count equals FriendCount;
                            // otherwise the wait window stays open until the timeout.
                            if (reply.FriendCount == list_Friend.Count)
                            {
                                // The current user's own profile is filled the same way, from the
                                // cached entry whose AccountID matches the session key stored at
                                // login.
                                AccountInfoModel user = AppStaticData.LocalAccountInfoModelList.FirstOrDefault(u => u.AccountID == AppStaticData.CurrentUserInfo.AccountID);

                                if (user !=null)
                                {
                                    AppStaticData.CurrentUserInfo.RealName = user.RealName;
                                    AppStaticData.CurrentUserInfo.Position = user.Position;
                                    AppStaticData.CurrentUserInfo.CompanyName = user.CompanyName;
                                    AppStaticData.CurrentUserInfo.AvatorImage = user.AvatorImage == null ? AppStaticData.DefaultAvatorImage : user.AvatorImage;
                                    AppStaticData.CurrentUserInfo.LogoImage = user.LogoImage == null ? AppStaticData.DefaultLogoImage : user.LogoImage;
                                    AppStaticData.CurrentUserInfo.CardImage = user.CardImage == null ? AppStaticData.DefaultCardImage : user.CardImage;
                                }
                                else
                                {
                                    AppStaticData.CurrentUserInfo.AvatorImage = AppStaticData.DefaultAvatorImage;
                                    AppStaticData.CurrentUserInfo.LogoImage = AppStaticData.DefaultLogoImage;
                                    AppStaticData.CurrentUserInfo.CardImage = AppStaticData.DefaultCardImage;
                                }

                                // Stops the timeout before success is signalled, so it cannot
                                // close the wait window afterwards.
                                loginTimeout.Stop();
                                // Ends Main's login loop once the main window's Run returns.
                                isLoginSuccess = false;
                                // The cache is cleared because it was needed only for this merge,
                                // and it is rebuilt on the next login.
                                AppStaticData.LocalAccountInfoModelList.Clear();
                                m_logWait.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    lock (AppStaticData.GroupFriendList)
                                    {
                                        // The current user goes first in the group at index 0, the
                                        // null-ID group inserted by the group-reply action.
                                        AppStaticData.GroupFriendList[0].FriedList.Insert(0, AppStaticData.CurrentUserInfo);
                                        foreach (AccountInfoModel group in list_Friend)
                                        {
                                            // Each friend joins the group whose GroupID matches;
                                            // null matches the group at index 0.
                                            CarteGroup carte = AppStaticData.GroupFriendList.FirstOrDefault(m => m.GroupID == group.GroupID);
                                            carte.FriedList.Add(group);
                                        }
                                    }
                                    // Setting DialogResult to true closes the modal wait window
                                    // and makes its ShowDialog in Main return true.
                                    if (m_logWait.DialogResult != true)
                                    {
                                        m_logWait.DialogResult = true;
                                    }
                                }));
                            }
                        }
                    }
                }
            }
        }
        #endregion

        #region 创建数据库
        /// <summary>
        /// Creates the per-user folder and any of msg.db, info.db, remin.db and individualtask.db
        /// that are missing, each with its single table; existing files are left untouched. Any
        /// exception returns false.
        /// </summary>
        private static bool CreateLoadSQLiteDB(string account, string path)
        {
            try
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                // Creating a table only when its file is new keeps existing data and avoids
                // creating a table that already exists.
                if (!File.Exists(path + "\\msg.db"))
                {
                    CreateSqliteDataTable createSqliteDataTable = new CreateSqliteDataTable(path + "\\msg.db");
                    createSqliteDataTable.CreateTable("CREATE TABLE ChatMessages(ID INTEGER PRIMARY KEY AUTOINCREMENT,Account TEXT,Message BLOB,SendTime Datetime)");
                }
                if (!File.Exists(path + "\\info.db"))
                {
                    CreateSqliteDataTable createSqliteDataTable = new CreateSqliteDataTable(path + "\\info.db");
                    createSqliteDataTable.CreateTable("CREATE TABLE UserInfo(CarteID INTEGER,Carte BLOB)");
                }
                if (!File.Exists(path + "\\remin.db"))
                {
                    CreateSqliteDataTable createSqliteDataTable = new CreateSqliteDataTable(path + "\\remin.db");
                    createSqliteDataTable.CreateTable("CREATE TABLE Remind(ID INTEGER PRIMARY KEY AUTOINCREMENT,Title TEXT,Type INTEGER,Week INTEGER,RemindTime Datatime,Remarks TEXT,SoundFileUrl TEXT,CreateTime Datatime,IsOpen INTEGER)");
                }
                if (!File.Exists(path + "\\individualtask.db"))
                {
                    CreateSqliteDataTable createSqliteDataTable = new CreateSqliteDataTable(path + "\\individualtask.db");
                    createSqliteDataTable.CreateTable("CREATE TABLE IndividualTask(ID INTEGER PRIMARY KEY AUTOINCREMENT,Title TEXT,IndividualTaskTime Datatime,Remarks TEXT)");
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion

        #region 应用程序启动事件
        /// <summary>
        /// Only configures the tray flicker timer: a 500 ms interval gives half a second per image,
        /// or a one-second blink cycle. It is not started here.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            AppStaticData.NotifyIconFlicker_Timer = new System.Windows.Forms.Timer();
            AppStaticData.NotifyIconFlicker_Timer.Interval = 500;
            AppStaticData.NotifyIconFlicker_Timer.Tick += new EventHandler(this.m_NotifyIconFlicker_Timer_Tick);
        }
        #endregion

        #region 应用程序退出事件
        /// <summary>
        /// Disposes the tray icon, stops the UDP service and removes this user's value under
        /// Record, undoing what Initialize wrote.
        /// </summary>
        private void Application_Exit(object sender, ExitEventArgs e)
        {
            if (AppStaticData.NotifyIcon != null)
            {
                AppStaticData.NotifyIcon.Dispose();
            }

            if (AppStaticData.NetWorkServer != null)
            {
                AppStaticData.NetWorkServer.Stop();
            }

            RegistryProvider regHelper = new RegistryProvider();
            regHelper.DeleteRegistryValue(@"SOFTWARE\Mycc\Record", AppStaticData.CurrentUserInfo.UserIdentity);
        }
        #endregion

        /// <summary> 
        /// 应用程序级别异常捕获 
        /// </summary> 
        /// <param name="sender"></param> 
        /// <param name="e"></param> 
        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // Removes this user's Record value when a dispatcher exception goes unhandled; Handled
            // is not set, so the exception continues to its default handling.
            RegistryProvider regHelper = new RegistryProvider();
            regHelper.DeleteRegistryValue(@"SOFTWARE\Mycc\Record", AppStaticData.CurrentUserInfo.UserIdentity);
        }

        #region 图标闪动事件
        /// <summary>
        /// Alternates the tray icon between the logo and the transparent image on each tick, by
        /// comparing the current icon's reference with m_appLogo.
        /// </summary>
        private void m_NotifyIconFlicker_Timer_Tick(object sender, EventArgs e)
        {
            if (AppStaticData.NotifyIcon.Icon == m_appLogo)
            {
                AppStaticData.NotifyIcon.Icon = Solredex.CC.AppResource.Properties.Resources.FlickerTransparent;
            }
            else
            {
                AppStaticData.NotifyIcon.Icon = m_appLogo;
            }
        }
        #endregion

        #region 应用程序小化托盘
        /// <summary>
        /// Hides the main window while it is minimized, so it is shown only through the tray.
        /// </summary>
        private void SysTray_StateChanged(object sender, EventArgs e)
        {
            if (System.Windows.Application.Current.MainWindow.WindowState == System.Windows.WindowState.Minimized)
            {
                System.Windows.Application.Current.MainWindow.Visibility = Visibility.Hidden;
            }
        }
        #endregion

        /// <summary>
        /// Holds the background RepSend thread started in Main.
        /// </summary>
        public static System.Threading.Thread RepSendThread = null;
    }
}
