/*
 * Runs a serial command editor with two completion popups, plus hooks that let the view model
 * write to and scroll the send and receive logs. Each text change takes the word before the caret,
 * lets the view model fill the command list, and opens the first popup if it has items. Choosing a
 * command inserts its name and a comma, then opens the second popup with that command's details.
 * Choosing a detail appends it, and a lock flag makes the next text change skip the list refresh.
 * Every completion step is skipped when the language is OFF.
 */
using System;
using System.Collections.Generic;
using Welbetor.LS.ICM.AdjustmentTool.ViewModel;
using Welbetor.LS.ICM.AdjustmentTool.Model;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Linq;

namespace Welbetor.LS.ICM.AdjustmentTool.View
{
    /// <summary>
    /// SerialComToolView.xaml の相互作用ロジック
    /// </summary>
    public partial class SerialComToolView : UserControl
    {
        /// <summary>
        /// 入力した値からコマンド等のリストを生成するのをロックするか
        /// </summary>
        bool isLockIntellisence;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public SerialComToolView()
        {
            InitializeComponent();
        }
        #region プロパティ

        /// <summary>
        /// SerialComToolViewModel
        /// </summary>
        public SerialComToolViewModel VM
        {
            // Null when the data context is not a SerialComToolViewModel; the members below assume
            // it is set.
            get { return this.DataContext as SerialComToolViewModel; }
        }

        /// <summary>
        /// 言語
        /// </summary>
        public Lang Lang
        {
            get { return VM.Lang; }
        }

        /// <summary>
        /// 現在の単語
        /// </summary>
        public string CurrentCommand
        {
            get { return VM.CurrentCommand; }
            set
            {
                VM.CurrentCommand = value;
            }
        }
        #endregion
        #region メソッド
        /// <summary>
        /// コマンド記入textbox
        /// </summary>
        /// <param name="textBox"></param>
        /// <returns></returns>
        // この関数はテキストボックスのCaretIndex(カーソル位置)にある単語を返す
        static string GetCurrentWord(TextBox textBox)
        {
            // Empty text, or a caret at the start, means there is no word to return.
            if (string.IsNullOrEmpty(textBox.Text))
            {
                return string.Empty;
            }
            if (textBox.CaretIndex == 0)
            {
                return string.Empty;
            }

            var index = textBox.CaretIndex - 1;

            // 単語が始まるdeix(空白文字、改行、タブ)
            var start = textBox.Text.LastIndexOfAny(new char[] { ' ', '\r', '\n', '\t' }, index) + 1;
            return textBox.Text.Substring(start, textBox.CaretIndex - start);
        }

        /// <summary>
        /// コマンドTB Key Down
        /// </summary>
        private void CommandTB_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
        }

        /// <summary>
        /// Intellisense Key Down
        /// </summary>
        private void IntelliLB_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                popup.IsOpen = false;
                CommandTB.Focus();
                return;
            }

            // Enter or Tab accepts the selection; any other key except Escape only returns focus
            // to the text box.
            if (e.Key == Key.Return || e.Key == Key.Tab)
            {
                if (IntelliLB.SelectedItem == null)
                    return;

                var textBox = CommandTB;
                var caretIndex = textBox.CaretIndex;
                var current = GetCurrentWord(textBox);
                var insertText = (IntelliLB.SelectedItem as ICMCommand).Name + ",";

                var sel = IntelliLB.SelectedItem;

                // The partial word before the caret is replaced by the command name and a comma.
                // For example, "SE" with the caret at 2 and the command SET becomes "SET," with
                // the caret at 4.
                textBox.Text = textBox.Text.Remove(caretIndex - current.Length, current.Length).Insert(caretIndex - current.Length, insertText);

                textBox.CaretIndex = caretIndex - current.Length + insertText.Length;
                // The first popup is closed after the text is set, because setting the text raises
                // TextChanged, which can reopen it.
                popup.IsOpen = false;
                textBox.Focus();

                popup2.IsOpen = true;
                VM.SetDetails(sel as ICMCommand);
                popup2.PlacementTarget = textBox;
                // The details popup is anchored at the caret's character rectangle, just after the
                // inserted comma.
                popup2.PlacementRectangle = textBox.GetRectFromCharacterIndex(textBox.CaretIndex);

                return;
            }

            CommandTB.Focus();
        }
        /// <summary>
        /// SubIntelisence Key Down
        /// </summary>
        private void IntelliLB2_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                popup2.IsOpen = false;
                CommandTB.Focus();
                return;
            }

            if (e.Key == Key.Return || e.Key == Key.Tab)
            {
                if (IntelliLB2.SelectedItem == null)
                    return;

                // Setting the text below raises TextChanged; this flag makes that one event skip
                // the list refresh, so the first popup is not reopened.
                isLockIntellisence = true;

                var textBox = CommandTB;
                var caretIndex = textBox.CaretIndex;
                var current = GetCurrentWord(textBox);
                // The current word is kept and the detail is appended after it. For example,
                // "SET," followed by a detail gives "SET," plus that detail.
                var insertText = current + (IntelliLB2.SelectedItem as ICMCommandDetail).Detail;

                textBox.Text = textBox.Text.Remove(caretIndex - current.Length, current.Length).Insert(caretIndex - current.Length, insertText);

                textBox.CaretIndex = caretIndex - current.Length + insertText.Length;
                popup2.IsOpen = false;
                textBox.Focus();

                return;
            }

            CommandTB.Focus();
        }

        /// <summary>
        /// CommmandTB PreviewKey Down
        /// </summary>
        private void CommandTB_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (Lang == Lang.OFF)
            {
                return;
            }

            // Up or Down moves focus into whichever list is open, the first popup taking priority,
            // so arrow keys browse the suggestions.
            if (popup.IsOpen)
            {
                if (e.Key == Key.Down || e.Key == Key.Up)
                {
                    IntelliLB.Focus();
                }
            }
            else if (popup2.IsOpen)
            {
                if (e.Key == Key.Down || e.Key == Key.Up)
                {
                    IntelliLB2.Focus();
                }
            }

            if (e.Key == Key.Escape || e.Key == Key.Return)
            {
                popup.IsOpen = false;
                popup2.IsOpen = false;
                return;
            }

            // This is a preview event, so the comma is not in the text yet; the word checked is
            // the one typed before it.
            if (e.Key == Key.OemComma)
            {
                var current = GetCurrentWord(sender as TextBox);
                var sel = VM.IsIncludeCommand(current);
                if (sel != null)
                {
                    VM.SetDetails(sel);
                    popup2.IsOpen = true;
                }
            }
        }
        private void CommandTB_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (Lang == Lang.OFF)
            {
                return;
            }

            // Consumes the lock set by IntelliLB2_KeyDown, so exactly one text change skips the
            // refresh.
            if (isLockIntellisence)
            {
                isLockIntellisence = false;
                return;
            }

            var textBox = sender as TextBox;
            CurrentCommand = GetCurrentWord(textBox);

            // 表示するコマンドのリストアップ
            VM.SetIntelliSenseCommnad();

            popup.PlacementTarget = textBox;
            // Anchors the popup at the caret, so it follows the cursor as the user types.
            popup.PlacementRectangle = textBox.GetRectFromCharacterIndex(textBox.CaretIndex);
            if (IntelliLB.Items.Count != 0)
            {
                popup.IsOpen = true;
            }
            else
            {
                popup.IsOpen = false;
            }
        }
        /// <summary>
        /// Popup を閉じる
        /// </summary>
        public void ClosePopup()
        {
            popup.IsOpen = false;
            popup2.IsOpen = false;
        }

        /// <summary>
        /// view modelでappendtextする方法
        /// </summary>
        /// <param name="str"></param>
        public void AppendSendTextBox(string str)
        {
            SendTB.AppendText(str);
        }

        /// <summary>
        /// view modelでappendtextする方法
        /// </summary>
        /// <param name="str"></param>
        public void AppendReceiveTextBox(string str)
        {
            ReceiveTB.AppendText(str);
        }


        /// <summary>
        /// view modelでスクロールする 方法
        /// </summary>
        public void SendTextBoxScrollToEnd()
        {
            SendTB.ScrollToEnd();
        }

        /// <summary>
        /// view modelでスクロールする 方法
        /// </summary>
        public void RecieveTextBoxScrollToEnd()
        {
            ReceiveTB.ScrollToEnd();
        }


        private void UserControl_DataContextChanged_1(object sender, DependencyPropertyChangedEventArgs e)
        {

            // Hands these view methods to the view model as delegates, so it can write to and
            // scroll the logs and close the popups without referring to the controls.
            VM.SendTextBoxScrollToEnd = new Action(SendTextBoxScrollToEnd);
            VM.RecieveTextBoxScrollToEnd = new Action(RecieveTextBoxScrollToEnd);
            VM.AppendStrToSendTB = new Action<string>(AppendSendTextBox);
            VM.AppendStrToRecvTB = new Action<string>(AppendReceiveTextBox);
            VM.ClosePopup = new Action(ClosePopup);

        }

        #endregion
    }
}
