/*
 * Stores remembered logins in the LoginRecord table through SQLiteHelper. The account model serves
 * as the row type, with only identity, password bytes, the remember flag and active state filled.
 */
using System.Collections.Generic;
using Solredex.CC.MainModel;
using Solredex.CC.MessageService;

namespace Solredex.CC.LoginService
{
    /// <summary>
    /// 记住的登录账号（Mycc Files\All\UserRecord.db）
    /// </summary>
    public class LoginRecordDAL
    {
        /// <summary>
        /// Schema for callers to pass to CreateSqliteDataTable before the first Add.
        /// </summary>
        public const string CreateTableSql = "CREATE TABLE LoginRecord(UserIdentity TEXT,Password BLOB,Isrp INTEGER,ActiveState INTEGER)";

        private readonly string m_Path;

        public LoginRecordDAL(string path)
        {
            m_Path = path;
        }

        public void Add(AccountInfoModel model)
        {
            SQLiteHelper.ExecuteSql(m_Path, "insert into LoginRecord(UserIdentity,Password,Isrp,ActiveState) values(@p0,@p1,@p2,@p3)",
                model.UserIdentity, model.Password, model.Isrp, model.ActiveState);
        }

        public void Delete(string userIdentity)
        {
            // Removes every row with this identity, including duplicates left by repeated Add
            // calls.
            SQLiteHelper.ExecuteSql(m_Path, "delete from LoginRecord where UserIdentity=@p0", userIdentity);
        }

        public List<AccountInfoModel> GetListArray(string strWhere)
        {
            // Other model properties keep their defaults; a NULL Password reads back as null.
            return SQLiteHelper.Query(m_Path, "select UserIdentity,Password,Isrp,ActiveState from LoginRecord", strWhere, r => new AccountInfoModel
            {
                UserIdentity = r.GetString("UserIdentity"),
                Password = r.GetBytes("Password"),
                Isrp = r.GetInt("Isrp"),
                ActiveState = r.GetInt("ActiveState")
            });
        }
    }
}
