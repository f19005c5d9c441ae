/*
 * The text is set through SetWarningText before the window is shown; OK only closes it.
 */
using System.Windows;

namespace Solredex.CC.PromptAppWindow
{
    /// <summary>
    /// 提示窗口
    /// </summary>
    public partial class WarningWindow : Window
    {
        public WarningWindow()
        {
            InitializeComponent();
        }

        public void SetWarningText(string text)
        {
            txt_Warning.Text = text;
        }

        private void bnt_OK_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
