using System;

namespace Solredex.CC.ChatModel
{
    /// <summary>
    /// 表情分组（exp.dll 的 ExpressionGroup 表）
    /// </summary>
    public class ExpressionGroupModel
    {
        public int GroupID { get; set; }
        public string GroupName { get; set; }
    }

    /// <summary>
    /// 表情（exp.dll 的 Expression 表）
    /// </summary>
    public class ExpressionModel
    {
        public int ExpressionID { get; set; }
        public int GroupID { get; set; }
        public string ExpressionName { get; set; }
        public string ExpressionCode { get; set; }
    }

    /// <summary>
    /// 聊天记录（msg.db 的 ChatMessages 表）
    /// </summary>
    public class ChatMessageModel
    {
        public string Account { get; set; }
        public byte[] Message { get; set; }
        public DateTime SendTime { get; set; }
    }
}
