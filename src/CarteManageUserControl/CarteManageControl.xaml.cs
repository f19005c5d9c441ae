/*
 * Shows an account's card by using the account object passed in as the data context for the
 * control's bindings.
 */
using System.Windows.Controls;

namespace Solredex.CC.CarteManageUserControl
{
    /// <summary>
    /// 我的名片：显示账号的名片
    /// </summary>
    public partial class CarteManageControl : UserControl
    {
        public CarteManageControl(object account)
        {
            InitializeComponent();
            DataContext = account;
        }
    }
}
