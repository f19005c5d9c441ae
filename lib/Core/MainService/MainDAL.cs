/*
 * Data access for three local SQLite files: stored card blobs, reminders and personal tasks. Each
 * class keeps its file path and sends every call through SQLiteHelper, which opens a new
 * connection per call and binds arguments by position as @p0, @p1 and so on. The GetListArray
 * methods return every row, or the rows matching strWhere, and map columns by name. NULL integers
 * read as 0, NULL text as null and NULL dates as DateTime.MinValue.
 */
using System.Collections.Generic;
using Solredex.CC.MainModel;
using Solredex.CC.MessageService;

namespace Solredex.CC.MainService
{
    /// <summary>
    /// 本地名片数据（info.db）
    /// </summary>
    public class UserInfoDAL
    {
        private readonly string m_Path;

        public UserInfoDAL(string path)
        {
            m_Path = path;
        }

        /// <summary>
        /// 保存该 CarteID 的数据（替换原有的行）
        /// </summary>
        public void Create(CarteInfoModel model)
        {
            // Both statements run in one command and share @p0. Deleting first means that saving
            // the same CarteID twice leaves one row holding the newer Carte.
            SQLiteHelper.ExecuteSql(m_Path, "delete from UserInfo where CarteID=@p0;insert into UserInfo(CarteID,Carte) values(@p0,@p1)", model.CarteID, model.Carte);
        }

        public List<CarteInfoModel> GetListArray(string strWhere)
        {
            return SQLiteHelper.Query(m_Path, "select CarteID,Carte from UserInfo", strWhere, r => new CarteInfoModel
            {
                CarteID = r.GetInt("CarteID"),
                Carte = r.GetBytes("Carte")
            });
        }
    }

    /// <summary>
    /// 提醒（remin.db）
    /// </summary>
    public class RemindDAL
    {
        private readonly string m_Path;

        public RemindDAL(string path)
        {
            m_Path = path;
        }

        public void Add(RemindModel model)
        {
            // ID is not written, so its value is whatever the table supplies; the eight values
            // must stay in the column order of the insert.
            SQLiteHelper.ExecuteSql(m_Path, "insert into Remind(Title,Type,Week,RemindTime,Remarks,SoundFileUrl,CreateTime,IsOpen) values(@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7)",
                model.Title, model.Type, model.Week, model.RemindTime, model.Remarks, model.SoundFileUrl, model.CreateTime, model.IsOpen);
        }

        public void Delete(int id)
        {
            SQLiteHelper.ExecuteSql(m_Path, "delete from Remind where ID=@p0", id);
        }

        public List<RemindModel> GetListArray(string strWhere)
        {
            // Columns are read by name, so extra columns in the table are ignored and a missing
            // one fails when it is read.
            return SQLiteHelper.Query(m_Path, "select * from Remind", strWhere, r => new RemindModel
            {
                ID = r.GetInt("ID"),
                Title = r.GetString("Title"),
                Type = r.GetInt("Type"),
                Week = r.GetInt("Week"),
                RemindTime = r.GetDate("RemindTime"),
                Remarks = r.GetString("Remarks"),
                SoundFileUrl = r.GetString("SoundFileUrl"),
                CreateTime = r.GetDate("CreateTime"),
                IsOpen = r.GetInt("IsOpen")
            });
        }
    }

    /// <summary>
    /// 个人任务（individualtask.db）
    /// </summary>
    public class IndividualTaskDAL
    {
        private readonly string m_Path;

        public IndividualTaskDAL(string path)
        {
            m_Path = path;
        }

        public void Add(IndividualTaskModel model)
        {
            SQLiteHelper.ExecuteSql(m_Path, "insert into IndividualTask(Title,IndividualTaskTime,Remarks) values(@p0,@p1,@p2)",
                model.Title, model.IndividualTaskTime, model.Remarks);
        }

        public void Delete(int id)
        {
            // An id with no matching row deletes nothing and raises no error.
            SQLiteHelper.ExecuteSql(m_Path, "delete from IndividualTask where ID=@p0", id);
        }

        public List<IndividualTaskModel> GetListArray(string strWhere)
        {
            return SQLiteHelper.Query(m_Path, "select * from IndividualTask", strWhere, r => new IndividualTaskModel
            {
                ID = r.GetInt("ID"),
                Title = r.GetString("Title"),
                IndividualTaskTime = r.GetDate("IndividualTaskTime"),
                Remarks = r.GetString("Remarks")
            });
        }
    }
}
