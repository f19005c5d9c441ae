/*
 * Lists, adds and deletes reminders in remin.db and re-reads the list after each change. It also
 * supplies the warning dialog and the "H:mm" parsing that IndividualTasksControl uses. A weekly
 * reminder sums the checked weekday boxes into a bit mask and starts from the first matching day.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Solredex.CC.MainModel;
using Solredex.CC.MainService;
using Solredex.CC.PromptAppWindow;

namespace Solredex.CC.RemindUserControl
{
    /// <summary>
    /// 提醒：remin.db 中的提醒，由主窗体的提醒定时器按 Type、Week、RemindTime、IsOpen 弹出
    /// </summary>
    public partial class RemindControl : UserControl
    {
        private readonly RemindDAL m_RemindDAL = new RemindDAL(Application.Current.Properties["DataBasePath"] + "\\remin.db");

        public RemindControl()
        {
            InitializeComponent();
            lbox_Remind.ItemsSource = m_RemindDAL.GetListArray(string.Empty);
        }

        /// <summary>
        /// 提示输入有误，返回 false
        /// </summary>
        internal static bool Warn(FrameworkElement owner, string text)
        {
            WarningWindow warningWindow = new WarningWindow();
            warningWindow.Owner = Window.GetWindow(owner);
            warningWindow.SetWarningText(text);
            warningWindow.ShowDialog();
            // Always returns false, so a check can end in "valid || Warn(...)".
            return false;
        }

        /// <summary>
        /// 日期加上“时:分”，时间有误时提示
        /// </summary>
        internal static bool TryGetTime(FrameworkElement owner, DateTime date, string text, out DateTime time)
        {
            // "H:mm" takes a one- or two-digit hour and two-digit minutes: "9:30" and "09:30"
            // pass, while "9:5" fails.
            bool valid = DateTime.TryParseExact(text.Trim(), "H:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out time);
            // Only the time of day is kept; on failure, time is DateTime.MinValue, so the result
            // is midnight of the given date.
            time = date.Date + time.TimeOfDay;
            return valid || Warn(owner, "请输入正确的时间，如 09:30。");
        }

        private void bnt_Add_Click(object sender, RoutedEventArgs e)
        {
            int type = cbox_Type.SelectedIndex;
            // For example, Monday (1) and Wednesday (4) checked give 5; int.Parse needs every Tag
            // to be a number string.
            int week = wp_Week.Children.OfType<CheckBox>().Where(m => m.IsChecked == true).Sum(m => int.Parse((string)m.Tag));
            DateTime time;
            // Only type 0 uses the picked date; the other types start from today.
            DateTime date = type == 0 ? dp_Date.SelectedDate ?? DateTime.Today : DateTime.Today;
            // 每周提醒的日期取今天起第一个勾选了的星期（1 星期一 … 64 星期日）
            while (type == 2 && week != 0 && (week & (1 << ((int)date.DayOfWeek + 6) % 7)) == 0)
            {
                // For example, on a Thursday (bit 8) with mask 5, Thursday through Sunday miss and
                // Monday (bit 1) matches, so the date moves 4 days.
                date = date.AddDays(1);
            }
            if (txt_Title.Text.Trim().Length == 0)
            {
                Warn(this, "请输入提醒标题。");
            }
            else if (type == 2 && week == 0)
            {
                Warn(this, "请选择每周提醒的星期。");
            }
            else if (TryGetTime(this, date, txt_Time.Text, out time))
            {
                // Week is stored only for type 2, and IsOpen starts at 0.
                m_RemindDAL.Add(new RemindModel
                {
                    Title = txt_Title.Text.Trim(),
                    Type = type,
                    Week = type == 2 ? week : 0,
                    RemindTime = time,
                    Remarks = txt_Remarks.Text,
                    CreateTime = DateTime.Now,
                    IsOpen = 0
                });
                lbox_Remind.ItemsSource = m_RemindDAL.GetListArray(string.Empty);
            }
        }

        private void bnt_Delete_Click(object sender, RoutedEventArgs e)
        {
            RemindModel remind = lbox_Remind.SelectedItem as RemindModel;
            if (remind != null)
            {
                m_RemindDAL.Delete(remind.ID);
                lbox_Remind.ItemsSource = m_RemindDAL.GetListArray(string.Empty);
            }
        }
    }
}
