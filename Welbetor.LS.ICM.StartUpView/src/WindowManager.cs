using System.Windows;

namespace Welbetor.LS.ICM.StartUpView
{
    /// <summary>
    /// メインプログラムのウィンドウを保持する
    /// </summary>
    public class WindowManager
    {
        /// <summary>プロセスで一つの管理</summary>
        public static WindowManager Current { get; } = new WindowManager();

        /// <summary>メインウィンドウ(表示した後で設定される)</summary>
        public Window MainWindow { get; set; }
    }
}
