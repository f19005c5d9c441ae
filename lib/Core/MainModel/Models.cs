/*
 * Plain data classes for contact groups with their members, stored card blobs, friend records,
 * downloaded files, packets awaiting a reply, reminders and personal tasks. Only CarteGroup here
 * is marked serializable. RemindModel.Week is a set of day bits, so Monday and Wednesday together
 * are 1 + 4 = 5.
 */
using System;
using System.Collections.ObjectModel;
using System.Net;

namespace Solredex.CC.MainModel
{
    /// <summary>
    /// 人脉分组
    /// </summary>
    [Serializable]
    public class CarteGroup
    {
        public long? GroupID { get; set; }
        public string GroupName { get; set; }
        /// <summary>
        /// Initialized so a new group starts with an empty list; the observable collection notifies
        /// bound views as members are added or removed.
        /// </summary>
        public ObservableCollection<AccountInfoModel> FriedList { get; set; } = new ObservableCollection<AccountInfoModel>();
    }

    /// <summary>
    /// 本地保存的名片数据（info.db 的 UserInfo 表）
    /// </summary>
    public class CarteInfoModel
    {
        public int CarteID { get; set; }
        public byte[] Carte { get; set; }
    }

    /// <summary>
    /// 好友记录
    /// </summary>
    public class FriedCarte
    {
        public long AccountID { get; set; }
        public long? GroupID { get; set; }
        public string UserAccount { get; set; }
    }

    /// <summary>
    /// 下载的文件及其所属的人脉
    /// </summary>
    public class AccountInfoAndFile
    {
        public AccountInfoModel AccountInfoModel { get; set; }
        public string DowanlFileName { get; set; }
    }

    /// <summary>
    /// 待发送（等待应答）的数据包
    /// </summary>
    public class SendInfoModel
    {
        public uint ID { get; set; }
        public byte[] Sendbuffer { get; set; }
        public int Size { get; set; }
        public IPEndPoint SendIp { get; set; }
        /// <summary>已发送次数</summary>
        public int SendCount { get; set; }
    }

    /// <summary>
    /// 提醒（remin.db 的 Remind 表）
    /// </summary>
    public class RemindModel
    {
        public int ID { get; set; }
        public string Title { get; set; }
        /// <summary>0 一次，1 每天，2 每周</summary>
        public int Type { get; set; }
        /// <summary>星期位：1 星期一 … 64 星期日</summary>
        public int Week { get; set; }
        /// <summary>
        /// Read with GetDate, so a NULL column becomes DateTime.MinValue.
        /// </summary>
        public DateTime RemindTime { get; set; }
        public string Remarks { get; set; }
        public string SoundFileUrl { get; set; }
        public DateTime CreateTime { get; set; }
        /// <summary>
        /// Integer column; GetInt reads NULL as 0.
        /// </summary>
        public int IsOpen { get; set; }
    }

    /// <summary>
    /// 个人任务（individualtask.db 的 IndividualTask 表）
    /// </summary>
    public class IndividualTaskModel
    {
        public int ID { get; set; }
        public string Title { get; set; }
        public DateTime IndividualTaskTime { get; set; }
        public string Remarks { get; set; }
    }
}
