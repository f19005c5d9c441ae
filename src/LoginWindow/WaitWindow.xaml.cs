/*
 * Only loads its XAML; the class adds no logic of its own.
 */
using System.Windows;

namespace Solredex.CC.LoginWindow
{
    /// <summary>
    /// 登录等待窗口，取消即关闭
    /// </summary>
    public partial class WaitWindow : Window
    {
        public WaitWindow()
        {
            InitializeComponent();
        }
    }
}
