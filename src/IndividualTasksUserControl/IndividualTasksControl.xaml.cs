/*
 * Lists, adds and deletes personal tasks in individualtask.db under the data path, and re-reads
 * the whole list after each change. Title checks and time parsing reuse RemindControl's helpers.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Solredex.CC.MainModel;
using Solredex.CC.MainService;
using Solredex.CC.RemindUserControl;

namespace Solredex.CC.IndividualTasksUserControl
{
    /// <summary>
    /// 个人任务：individualtask.db 中的任务
    /// </summary>
    public partial class IndividualTasksControl : UserControl
    {
        /// <summary>
        /// Built at field initialization, so the DataBasePath application property must be set
        /// before this control is created.
        /// </summary>
        private readonly IndividualTaskDAL m_TaskDAL = new IndividualTaskDAL(Application.Current.Properties["DataBasePath"] + "\\individualtask.db");

        public IndividualTasksControl()
        {
            InitializeComponent();
            lbox_Task.ItemsSource = m_TaskDAL.GetListArray(string.Empty);
        }

        private void bnt_Add_Click(object sender, RoutedEventArgs e)
        {
            DateTime time;
            // A blank title only shows a warning; a time that fails the "H:mm" parse is warned
            // about inside TryGetTime, and nothing is saved in either case.
            if (txt_Title.Text.Trim().Length == 0)
            {
                RemindControl.Warn(this, "请输入任务。");
            }
            else if (RemindControl.TryGetTime(this, dp_Date.SelectedDate ?? DateTime.Today, txt_Time.Text, out time))
            {
                m_TaskDAL.Add(new IndividualTaskModel { Title = txt_Title.Text.Trim(), IndividualTaskTime = time, Remarks = txt_Remarks.Text });
                lbox_Task.ItemsSource = m_TaskDAL.GetListArray(string.Empty);
            }
        }

        private void bnt_Delete_Click(object sender, RoutedEventArgs e)
        {
            IndividualTaskModel task = lbox_Task.SelectedItem as IndividualTaskModel;
            if (task != null)
            {
                m_TaskDAL.Delete(task.ID);
                lbox_Task.ItemsSource = m_TaskDAL.GetListArray(string.Empty);
            }
        }
    }
}
