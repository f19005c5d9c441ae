/*
 * An editable ComboBox that asks its owner for suggestions each time the typed text changes.
 * OnTextChanged raises PatternChanged with the current text; the handler fills DataSource or sets
 * CancelBinding, and the box then shows the list or closes the drop-down. Items are shown by their
 * Key property. m_Selecting stops the lookup while a chosen item writes its text back.
 */
using System;
using System.Collections;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Solredex.CC.AutoCompleteContorl
{
    /// <summary>
    /// 自动完成输入框：文本改变时引发 PatternChanged，下拉列表显示调用者给出的 DataSource
    /// </summary>
    public class AutoComplete : ComboBox
    {
        public class AutoCompleteArgs : EventArgs
        {
            public string Pattern { get; set; }
            public bool CancelBinding { get; set; }
            public IEnumerable DataSource { get; set; }
        }

        public delegate void PatternChangedEventHandler(object sender, AutoCompleteArgs args);

        public event PatternChangedEventHandler PatternChanged;

        private bool m_Selecting;

        public AutoComplete()
        {
            IsEditable = true;
            IsTextSearchEnabled = false;
            // Suggestion items must have a Key property, for example KeyValuePair entries.
            DisplayMemberPath = "Key";
            AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(OnTextChanged));
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            // 选中项写回文本时不再查找
            m_Selecting = true;
            base.OnSelectionChanged(e);
            m_Selecting = false;
        }

        private void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            if (m_Selecting || PatternChanged == null)
            {
                return;
            }
            AutoCompleteArgs args = new AutoCompleteArgs { Pattern = Text };
            PatternChanged(this, args);
            if (args.CancelBinding)
            {
                IsDropDownOpen = false;
                return;
            }
            ItemsSource = args.DataSource;
            // Opens only when the source yields at least one item; a null or empty source leaves
            // the list closed.
            IsDropDownOpen = args.DataSource != null && args.DataSource.GetEnumerator().MoveNext();
            TextBox box = e.OriginalSource as TextBox;
            if (box != null)
            {
                // Clears any selection and puts the caret after the last character, so typing goes
                // on at the end.
                box.Select(box.Text.Length, 0);
            }
        }
    }
}
