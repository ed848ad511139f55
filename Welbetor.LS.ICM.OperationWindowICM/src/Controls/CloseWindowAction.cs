using System.Windows;
using Microsoft.Xaml.Behaviors;

namespace Welbetor.LS.ICM.OperationWindowICM.Controls
{
    /// <summary>
    /// ボタンにアクションをトリガーするクラス
    /// ボタンにアクションを設定することができる・
    /// </summary>
    public class CloseWindowAction : TriggerAction<FrameworkElement>
    {
        /// <summary>
        /// ウィンドウを閉じるメソッド。
        /// </summary>
        /// <param name="parameter">
        /// Invokeをトリガーしたイベントからのデータを含むオブジェクト。
        /// </param>
        protected override void Invoke(object parameter)
        {
            // The element must be inside a Window when the trigger fires; otherwise GetWindow
            // returns null and Close fails.
            Window wnd = Window.GetWindow(this.AssociatedObject);
            wnd.Close();
        }
    }
    /// <summary>
    /// ボタンにアクションをトリガーするクラス
    /// ボタンにアクションを設定することができる・
    /// </summary>
    public class OKDialogAction : TriggerAction<FrameworkElement>
    {
        /// <summary>
        /// OK時のウィンドウを閉じるメソッド。
        /// </summary>
        /// <param name="parameter">
        /// Invokeをトリガーしたイベントからのデータを含むオブジェクト。
        /// </param>
        protected override void Invoke(object parameter)
        {
            Window wnd = Window.GetWindow(this.AssociatedObject);
            // Setting DialogResult needs a window shown with ShowDialog; on a window opened with
            // Show it throws InvalidOperationException.
            wnd.DialogResult = true;
            wnd.Close();
        }
    }
    /// <summary>
    /// ボタンにアクションをトリガーするクラス
    /// ボタンにアクションを設定することができる・
    /// </summary>
    public class CancelDialogAction : TriggerAction<FrameworkElement>
    {
        /// <summary>
        /// CANCEL時のウィンドウを閉じるメソッド。
        /// </summary>
        /// <param name="parameter">
        /// Invokeをトリガーしたイベントからのデータを含むオブジェクト。
        /// </param>
        protected override void Invoke(object parameter)
        {
            Window wnd = Window.GetWindow(this.AssociatedObject);
            // The caller of ShowDialog receives false here; this also needs a modal window.
            wnd.DialogResult = false;
            wnd.Close();
        }
    }
}
