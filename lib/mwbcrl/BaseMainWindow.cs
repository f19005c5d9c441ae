/*
 * Base window with no system frame and a fixed size that merges shared styles from a XAML
 * dictionary in the mwbcrl assembly and can be dragged by pressing the left mouse button anywhere
 * on it.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace Solredex.CC.MainWindowContorl
{
    /// <summary>
    /// 主窗体基类：无边框、可拖动，资源中放主窗体使用的样式和画刷
    /// </summary>
    public class BaseMainWindow : Window
    {
        public BaseMainWindow()
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            Resources.MergedDictionaries.Add((ResourceDictionary)Application.LoadComponent(new Uri("/mwbcrl;component/BaseMainWindowResources.xaml", UriKind.Relative)));
            MouseLeftButtonDown += (sender, e) => DragMove();
        }
    }
}
