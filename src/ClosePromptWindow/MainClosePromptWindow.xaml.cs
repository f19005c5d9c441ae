/*
 * Asks how to close the main window; after OK, DialogResult is true and isCloseMainWindow is true
 * only when rbtn_Exit is checked.
 */
using System.Windows;

namespace Solredex.CC.ClosePromptWindow
{
    /// <summary>
    /// 关闭主窗体时的选择：退出程序或隐藏到托盘
    /// </summary>
    public partial class MainClosePromptWindow : Window
    {
        public bool isCloseMainWindow;

        public MainClosePromptWindow()
        {
            InitializeComponent();
        }

        private void bnt_OK_Click(object sender, RoutedEventArgs e)
        {
            isCloseMainWindow = rbtn_Exit.IsChecked == true;
            // Setting DialogResult closes the dialog and returns true from ShowDialog.
            DialogResult = true;
        }
    }
}
