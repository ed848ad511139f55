/*
 * Shows the adjustment tool's serial communication view in an 800 by 600 window over a serial port
 * opened elsewhere, with a title that marks the gas mixer port apart from the equipment port.
 */
using System.Windows;
using Welbetor.LS.ICM.AdjustmentTool.View;
using Welbetor.LS.ICM.AdjustmentTool.ViewModel;
using Welbetor.LS.ICM.Devices.DevicesCommunication;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    /// <summary>
    /// シリアル通信モニタ: 調整ツールのシリアル通信ビューを、プログラムが開いているポートの上で表示する。
    /// ポートはプログラムのものなので、閉じても開いたままにする。
    /// </summary>
    public class SerialComToolWindow : Window
    {
        /// <param name="remote">開いているポート(装置、またはガス濃度測定器)</param>
        /// <param name="isGasMixer">ガス濃度測定器のポート</param>
        public SerialComToolWindow(RemoteDeviceSerial remote, bool isGasMixer)
        {
            this.Title = isGasMixer ? "GM Serial Communication Tool" : "Serial Communication Tool";
            this.Width = 800;
            this.Height = 600;
            // Each window gets its own view model over the given port and this window's
            // Dispatcher.
            this.Content = new SerialComToolView()
            {
                DataContext = new SerialComToolViewModel(remote, true, this.Dispatcher),
            };
        }
    }
}
