/*
 * Card popup owned by the application's main window, so it stays above that window, minimises with
 * it and closes with it.
 */
using System.Windows;

namespace Solredex.CC.ContactsManagerControl
{
    /// <summary>
    /// 鼠标停在人脉上时显示的名片浮层；随主窗体关闭
    /// </summary>
    public partial class CardLayerWindow : Window
    {
        public CardLayerWindow()
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
        }
    }
}
