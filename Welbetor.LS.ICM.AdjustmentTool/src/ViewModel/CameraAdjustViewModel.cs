/*
 * Camera adjustment item whose only command brings an open camera tool window to the front,
 * looking it up among the application's windows.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Welbetor.LS.ICM.AdjustmentTool.View;

namespace Welbetor.LS.ICM.AdjustmentTool.ViewModel
{
    /// <summary>
    /// カメラ調整の項目: カメラツールのウィンドウを前に出す
    /// </summary>
    public class CameraAdjustViewModel : ViewModelBase
    {
        private RelayCommand showCameraToolCommand;

        /// <summary>カメラツールのウィンドウを前に出す(開いていなければ何もしない)</summary>
        public ICommand ShowCameraToolCommand
        {
            get
            {
                // Created on first read and cached, so bindings get the same command each time.
                return showCameraToolCommand ?? (showCameraToolCommand = new RelayCommand(() =>
                {
                    var window = Application.Current.Windows.OfType<CameraToolWindow>().FirstOrDefault();
                    if (window != null)
                    {
                        // Setting Normal restores a minimized or maximized window before Activate
                        // brings it forward; only the first CameraToolWindow found is used.
                        window.WindowState = WindowState.Normal;
                        window.Activate();
                    }
                }));
            }
        }
    }
}
