/*
 * Shows one reminder by binding to the RemindModel passed in; OK closes the window.
 */
using System.Windows;
using Solredex.CC.MainModel;

namespace Solredex.CC.RemindUserControl
{
    /// <summary>
    /// 到时弹出的提醒
    /// </summary>
    public partial class RemindWindow : Window
    {
        public RemindWindow(RemindModel remind)
        {
            InitializeComponent();
            DataContext = remind;
        }

        private void bnt_OK_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
