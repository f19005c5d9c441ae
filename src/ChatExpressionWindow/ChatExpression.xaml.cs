/*
 * Builds an expression picker with one tab per group, each tab holding 32-by-32 buttons for the
 * expressions whose GroupID matches. Clicking a button replaces the selection in Target with the
 * expression code, which inserts at the caret when nothing is selected, and then hides the window.
 * The window is kept and reused: losing focus hides it, and closing is cancelled and turned into a
 * hide.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Solredex.CC.ChatModel;

namespace Solredex.CC.ChatExpressionWindow
{
    /// <summary>
    /// 表情选择窗口：每个分组一页，点击表情插入到 Target 文本框
    /// </summary>
    public partial class ChatExpression : Window
    {
        /// <summary>
        /// Set by the caller before showing; when it is null, a click only hides the window.
        /// </summary>
        public TextBox Target;

        public ChatExpression(List<ExpressionGroupModel> listGroup, List<ExpressionModel> listExpression)
        {
            InitializeComponent();
            foreach (ExpressionGroupModel group in listGroup)
            {
                WrapPanel panel = new WrapPanel();
                foreach (ExpressionModel expression in listExpression.Where(m => m.GroupID == group.GroupID))
                {
                    Button button = new Button { Content = expression.ExpressionCode, ToolTip = expression.ExpressionName, Width = 32, Height = 32 };
                    button.Click += (sender, e) =>
                    {
                        if (Target != null)
                        {
                            Target.SelectedText = expression.ExpressionCode;
                        }
                        Hide();
                    };
                    panel.Children.Add(button);
                }
                tab_Expression.Items.Add(new TabItem { Header = group.GroupName, Content = panel });
            }
            Deactivated += (sender, e) => Hide();
            Closing += (sender, e) =>
            {
                e.Cancel = true;
                Hide();
            };
        }
    }
}
