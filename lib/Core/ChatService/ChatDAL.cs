/*
 * Data access for the expression and chat message SQLite files. Each class keeps the path given to
 * its constructor and hands every call to SQLiteHelper, which opens and closes its own connection,
 * so no handle stays open between calls. Reads map columns by name, and writes bind values by
 * position as @p0, @p1 and so on.
 */
using System.Collections.Generic;
using Solredex.CC.ChatModel;
using Solredex.CC.MessageService;

namespace Solredex.CC.ChatService
{
    /// <summary>
    /// 表情分组（exp.dll）
    /// </summary>
    public class ChatExpressionGroupDAL
    {
        private readonly string m_Path;

        public ChatExpressionGroupDAL(string path)
        {
            m_Path = path;
        }

        public List<ExpressionGroupModel> GetListArray(string strWhere)
        {
            // strWhere is SQL text placed after where, or nothing when empty; a NULL GroupName
            // reads as null and a NULL GroupID as 0.
            return SQLiteHelper.Query(m_Path, "select GroupID,GroupName from ExpressionGroup", strWhere, r => new ExpressionGroupModel
            {
                GroupID = r.GetInt("GroupID"),
                GroupName = r.GetString("GroupName")
            });
        }
    }

    /// <summary>
    /// 表情（exp.dll）
    /// </summary>
    public class ChatExpressionDAL
    {
        private readonly string m_Path;

        public ChatExpressionDAL(string path)
        {
            m_Path = path;
        }

        public List<ExpressionModel> GetListArray(string strWhere)
        {
            return SQLiteHelper.Query(m_Path, "select ExpressionID,GroupID,ExpressionName,ExpressionCode from Expression", strWhere, r => new ExpressionModel
            {
                ExpressionID = r.GetInt("ExpressionID"),
                GroupID = r.GetInt("GroupID"),
                ExpressionName = r.GetString("ExpressionName"),
                ExpressionCode = r.GetString("ExpressionCode")
            });
        }
    }

    /// <summary>
    /// 聊天记录（msg.db）
    /// </summary>
    public class ChatMessagesDAL
    {
        private readonly string m_Path;

        public ChatMessagesDAL(string path)
        {
            m_Path = path;
        }

        public void Add(ChatMessageModel model)
        {
            // Argument order must match @p0 to @p2; a null Account or Message is stored as NULL.
            SQLiteHelper.ExecuteSql(m_Path, "insert into ChatMessages(Account,Message,SendTime) values(@p0,@p1,@p2)", model.Account, model.Message, model.SendTime);
        }
    }
}
