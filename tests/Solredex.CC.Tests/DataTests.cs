/*
 * Tests the data-access classes against SQLite files in a fresh temporary folder for each test
 * instance, along with a few model helpers. The constructor creates every database file with its
 * table. Each test then drives one DAL through add, query and delete calls and checks the rows
 * that come back, and Dispose removes the folder. Other tests read expression lists from the
 * exp.dll shipped beside the test binaries, round-trip a group list through Binary, and copy a
 * web-service account model onto the local one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.Data.Sqlite;
using Software.Runtime.Serialization;
using Solredex.CC.ChatModel;
using Solredex.CC.ChatService;
using Solredex.CC.DigitalHelper;
using Solredex.CC.LoginService;
using Solredex.CC.MainModel;
using Solredex.CC.MainService;
using Solredex.CC.MessageService;
using Xunit;

namespace Solredex.CC.Tests
{
    public class DataTests : IDisposable
    {
        /// <summary>
        /// A Guid in "N" format is 32 hex digits with no hyphens, so each instance gets its own
        /// folder and tests never share database files.
        /// </summary>
        private readonly string m_Dir = Path.Combine(Path.GetTempPath(), "cc-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// xUnit builds a new instance for every test, so every test starts with empty tables
        /// created here.
        /// </summary>
        public DataTests()
        {
            // App.CreateLoadSQLiteDB 的建表语句
            Directory.CreateDirectory(m_Dir);
            // Each table lives in its own file, and every DAL below is constructed with the
            // matching file path.
            new CreateSqliteDataTable(Db("msg.db")).CreateTable("CREATE TABLE ChatMessages(ID INTEGER PRIMARY KEY AUTOINCREMENT,Account TEXT,Message BLOB,SendTime Datetime)");
            new CreateSqliteDataTable(Db("info.db")).CreateTable("CREATE TABLE UserInfo(CarteID INTEGER,Carte BLOB)");
            new CreateSqliteDataTable(Db("remin.db")).CreateTable("CREATE TABLE Remind(ID INTEGER PRIMARY KEY AUTOINCREMENT,Title TEXT,Type INTEGER,Week INTEGER,RemindTime Datatime,Remarks TEXT,SoundFileUrl TEXT,CreateTime Datatime,IsOpen INTEGER)");
            new CreateSqliteDataTable(Db("individualtask.db")).CreateTable("CREATE TABLE IndividualTask(ID INTEGER PRIMARY KEY AUTOINCREMENT,Title TEXT,IndividualTaskTime Datatime,Remarks TEXT)");
            new CreateSqliteDataTable(Db("UserRecord.db")).CreateTable(LoginRecordDAL.CreateTableSql);
        }

        public void Dispose()
        {
            // The recursive delete removes all database files together, so no connection may still
            // hold one open at this point.
            Directory.Delete(m_Dir, true);
        }

        private string Db(string name)
        {
            return Path.Combine(m_Dir, name);
        }

        [Fact]
        public void LoginRecordIsReplacedAsAppMainDoes()
        {
            LoginRecordDAL dal = new LoginRecordDAL(Db("UserRecord.db"));
            // Isrp 1 and ActiveState 2 are set here so the replacement below can show which values
            // change and which carry over.
            AccountInfoModel user = new AccountInfoModel { UserIdentity = "zhangsan", Password = new byte[] { 49 }, Isrp = 1, ActiveState = 2 };
            dal.Add(user);
            dal.Add(new AccountInfoModel { UserIdentity = "lisi", Password = new byte[0] });

            user.Isrp = 0;
            user.Password = new byte[0];
            // Replacing the record means deleting by UserIdentity and adding the changed object
            // again. ActiveState is still 2 on that object, so it is written back unchanged.
            dal.Delete(user.UserIdentity);
            dal.Add(user);

            // An empty where clause returns every row. Two rows show that Delete removed the old
            // zhangsan row instead of leaving a duplicate.
            List<AccountInfoModel> list = dal.GetListArray(string.Empty);
            Assert.Equal(2, list.Count);
            AccountInfoModel read = list.Single(m => m.UserIdentity == "zhangsan");
            Assert.Equal(0, read.Isrp);
            Assert.Equal(2, read.ActiveState);
            // Neither row has Isrp 1 after the replacement, so the filter returns nothing.
            Assert.Empty(dal.GetListArray("Isrp=1"));
        }

        [Fact]
        public void UserInfoCreateKeepsOneRowPerCarte()
        {
            UserInfoDAL dal = new UserInfoDAL(Db("info.db"));
            dal.Create(new CarteInfoModel { CarteID = 10001, Carte = new byte[] { 1 } });
            dal.Create(new CarteInfoModel { CarteID = 10002, Carte = new byte[] { 3 } });
            // Creating a second CarteID 10001 must replace the first: one row with Carte {2}, and
            // two rows in total.
            dal.Create(new CarteInfoModel { CarteID = 10001, Carte = new byte[] { 2 } });

            List<CarteInfoModel> list = dal.GetListArray("CarteID=10001");
            Assert.Equal(new byte[] { 2 }, Assert.Single(list).Carte);
            Assert.Equal(2, dal.GetListArray(string.Empty).Count);
        }

        [Fact]
        public void RemindWhereClauseOfTheTimerPicksTodaysReminders()
        {
            RemindDAL dal = new RemindDAL(Db("remin.db"));
            DateTime today = DateTime.Today;
            // Three days ahead always falls on another weekday, so otherBit never equals todayBit.
            DateTime otherDay = today.AddDays(3);
            // DayOfWeek numbers Sunday as 0. Adding 6 modulo 7 makes Monday bit 0 and Sunday bit
            // 6. Wednesday (3) gives 1 << 2 = 4, and Sunday (0) gives 1 << 6 = 64.
            int todayBit = 1 << (((int)today.DayOfWeek + 6) % 7);
            int otherBit = 1 << (((int)otherDay.DayOfWeek + 6) % 7);
            dal.Add(new RemindModel { Title = "daily", Type = 1, RemindTime = otherDay.AddHours(9) });
            dal.Add(new RemindModel { Title = "once", Type = 0, RemindTime = today.AddHours(10) });
            dal.Add(new RemindModel { Title = "weekly", Type = 2, Week = todayBit | otherBit, RemindTime = otherDay.AddHours(11) });
            // IsOpen 1 marks a closed reminder. The filter keeps only IsOpen '0', so this row is
            // excluded even though Type 1 would match.
            dal.Add(new RemindModel { Title = "closed", Type = 1, RemindTime = today.AddHours(12), IsOpen = 1 });
            dal.Add(new RemindModel { Title = "other day", Type = 0, RemindTime = otherDay.AddHours(13) });
            dal.Add(new RemindModel { Title = "other weekday", Type = 2, Week = otherBit, RemindTime = otherDay.AddHours(14) });

            // MainWindow.m_RemindAvatarTimer_Tick 的条件，CaculateWeekDay 给出今天的星期位
            DateTime tomorrow = today.AddDays(1);
            // SQLite turns the quoted number into an integer for the & operator, and any nonzero
            // result counts as true. "weekly" matches through todayBit, while "other weekday"
            // gives 0.
            List<RemindModel> list = dal.GetListArray(" IsOpen='0' and ((Type='1') or (RemindTime between '" + today.Date.ToString("yyyy-MM-dd") + "' and '" + tomorrow.Date.ToString("yyyy-MM-dd") + "') or (Week & '" + todayBit + "')) ");

            // Type 1 matches on any date, "once" falls between today and tomorrow, and "weekly"
            // matches on its bit. The assertion also expects rows in the order they were added.
            Assert.Equal(new[] { "daily", "once", "weekly" }, list.Select(m => m.Title));
            // The hour of RemindTime has to survive storage for the timer to fire at the right
            // time.
            Assert.Equal(10, list[1].RemindTime.Hour);

            dal.Delete(list[0].ID);
            // Six rows were added and "daily" was deleted by ID, leaving five.
            Assert.Equal(5, dal.GetListArray(string.Empty).Count);
        }

        [Fact]
        public void IndividualTasksAddListAndDelete()
        {
            IndividualTaskDAL dal = new IndividualTaskDAL(Db("individualtask.db"));
            dal.Add(new IndividualTaskModel { Title = "拜访客户", IndividualTaskTime = new DateTime(2026, 12, 14, 9, 30, 0), Remarks = "带名片" });
            dal.Add(new IndividualTaskModel { Title = "写报告", IndividualTaskTime = new DateTime(2026, 12, 15, 14, 0, 0) });

            // Index 0 is the first task added, whose time includes minutes, so the full date and
            // time round trip is checked.
            IndividualTaskModel first = dal.GetListArray(string.Empty)[0];
            Assert.Equal(new DateTime(2026, 12, 14, 9, 30, 0), first.IndividualTaskTime);
            dal.Delete(first.ID);
            // Only the second task remains, and its Chinese title reads back intact.
            Assert.Equal("写报告", Assert.Single(dal.GetListArray(string.Empty)).Title);
        }

        [Fact]
        public void ChatMessageIsStored()
        {
            DateTime sent = new DateTime(2026, 12, 13, 8, 0, 0);
            new ChatMessagesDAL(Db("msg.db")).Add(new ChatMessageModel { Account = "lisi", Message = new byte[] { 5, 6 }, SendTime = sent });

            // Pooling=False releases the file when the connection is disposed. Without it, a
            // pooled handle could block Directory.Delete in Dispose.
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + Db("msg.db") + ";Pooling=False"))
            {
                connection.Open();
                SqliteCommand command = connection.CreateCommand();
                command.CommandText = "select Account,Message,SendTime from ChatMessages";
                using (SqliteDataReader reader = command.ExecuteReader())
                {
                    Assert.True(reader.Read());
                    Assert.Equal("lisi", reader.GetString(0));
                    // A BLOB column comes back as byte[] through the indexer.
                    Assert.Equal(new byte[] { 5, 6 }, (byte[])reader[1]);
                    Assert.Equal(sent, reader.GetDateTime(2));
                }
            }
        }

        [Fact]
        public void ExpressionsAreReadFromExpDll()
        {
            // exp.dll has to be copied to the test output folder, because both DALs open it by
            // this path.
            string exp = Path.Combine(AppContext.BaseDirectory, "exp.dll");
            List<ExpressionGroupModel> groups = new ChatExpressionGroupDAL(exp).GetListArray(string.Empty);
            List<ExpressionModel> expressions = new ChatExpressionDAL(exp).GetListArray(string.Empty);

            Assert.True(groups.Count >= 2);
            // Every expression must belong to one of the listed groups.
            Assert.All(expressions, m => Assert.Contains(groups, g => g.GroupID == m.GroupID));
            // The second group is expected to hold at least one expression.
            Assert.NotEmpty(new ChatExpressionDAL(exp).GetListArray("GroupID=" + groups[1].GroupID));
        }

        /// <summary>
        /// The class has no Serializable attribute. It stands in as ChatWindow to show that the
        /// window property is never written.
        /// </summary>
        private class NotSerializableWindow
        {
        }

        [Fact]
        public void GroupFriendListSurvivesBinaryWithoutAddressAndWindow()
        {
            AccountInfoModel friend = new AccountInfoModel { AccountID = 10002, GroupID = 1, RealName = "李四", IpAddress = new IPEndPoint(IPAddress.Loopback, 9000), ChatWindow = new NotSerializableWindow() };
            // Handlers are attached to the friend and to FriedList, so the round trip has to
            // succeed with subscribers present.
            friend.PropertyChanged += (s, e) => { };
            // The first group has a null GroupID, and that null must survive the round trip.
            ObservableCollection<CarteGroup> list = new ObservableCollection<CarteGroup> { new CarteGroup { GroupID = null, GroupName = "我的关系" }, new CarteGroup { GroupID = 1, GroupName = "同事" } };
            list[1].FriedList.Add(friend);
            list[1].FriedList.CollectionChanged += (s, e) => { };

            // If the result is not the same collection type, `as` gives null and the next line
            // throws.
            ObservableCollection<CarteGroup> read = Binary.Deserialize(Binary.Serialize(list)) as ObservableCollection<CarteGroup>;

            Assert.Null(read[0].GroupID);
            AccountInfoModel readFriend = Assert.Single(read[1].FriedList);
            Assert.Equal("李四", readFriend.RealName);
            // IpAddress and ChatWindow are dropped during serialization, while plain fields such
            // as RealName are kept.
            Assert.Null(readFriend.IpAddress);
            Assert.Null(readFriend.ChatWindow);
        }

        [Fact]
        public void CopyObject2VoFillsTheModelFromTheWebServiceModel()
        {
            AppStaticHelper.WebServices.AccountInfoModel info = new AppStaticHelper.WebServices.AccountInfoModel { AccountID = 10003, UserIdentity = "wangwu", RealName = "王五", ActiveState = 1, Creator = null, AvatorPath = "http://x/a.png" };

            // The target starts with Creator 5. Since the result's Creator is null, null source
            // values overwrite existing target values.
            AccountInfoModel model = (AccountInfoModel)Generic.copyObject2Vo(info, new AccountInfoModel { Creator = 5 });

            Assert.Equal(10003, model.AccountID);
            Assert.Equal("wangwu", model.UserIdentity);
            Assert.Equal("王五", model.RealName);
            Assert.Equal(1, model.ActiveState);
            Assert.Null(model.Creator);
        }
    }
}
