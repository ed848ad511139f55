/*
 * Debug window with test buttons that show sample alarm and caution dialogs through
 * Provider.Current. It also runs a repeated on/off check of the temperature controller's SSR
 * outputs and counts readback mismatches. The constructor picks the window icon from the
 * deployment resource set. The visibility handler places the window near the mouse pointer
 * whenever it is shown.
 */
using System.Windows;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Util;

using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using System.Windows.Media;
using System;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using System.Reflection;

namespace Welbetor.LS.ICM.OperationWindowICM.Views
{
    public partial class DebugWindow : Window
    {
        public DebugWindow()
        {
            InitializeComponent();
            var imageName = EResourceFeature.Icon.ToString();
            var iconFileName = "CQ1AppIcon.ico";
            // Each resource whose name matches replaces the default icon file name, so the last
            // match wins.
            foreach (var resource in MainViewModel.Current.AppModel.SettingProvider.System.DeploySetting.ResourceSet)
            {
                if (resource.Name == imageName)
                {
                    iconFileName = resource.FileName;
                }
            }
            // Builds a pack URI into the Resources folder of the OperationWindowICM assembly and
            // converts it to the window icon.
            var urlPath = "pack://application:,,,/OperationWindowICM;component/Resources/" + iconFileName;
            var i = new ImageSourceConverter();
            ImageSource newicon = (ImageSource)i.ConvertFromString(urlPath);
            this.Icon = newicon;
        }

        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.IsVisible)
            {
                PopupDialogLocater.LocateFromMousePointer(this, 8, 0);   // 表示する位置を補正
            }
        }

        private void ButtonAlarm_Click(object sender, RoutedEventArgs e)
        {
            Action<EDialogButton> action = (btn) =>
            {
                MessageBox.Show(btn.ToString() + " selected.");
            };
            
            // Two alarms are raised one after the other, the first with OK and Cancel and the
            // second with OK only. The callback reports which button was chosen.
            Provider.Current.RaiseAlarm(AlarmDefines.INFO_DeviceReset, true, new[] { EDialogButton.OK, EDialogButton.Cancel }, action);
            Provider.Current.RaiseAlarm(AlarmDefines.INFO_DeviceReset, true, new[] { EDialogButton.OK }, action);
        }

        private void ButtonCaution_Click(object sender, RoutedEventArgs e)
        {
            Action<EDialogButton> action = (btn) =>
            {
                MessageBox.Show(btn.ToString() + " selected.");
            };

            Provider.Current.RaiseCaution(AlarmDefines.INFO_DeviceReset, false, new[] { EDialogButton.OK }, action);
            // The second caution passes a one-element array holding the enum's default value
            // rather than a named button.
            Provider.Current.RaiseCaution(AlarmDefines.INFO_DeviceReset, false, new EDialogButton[1], action);
        }

        private async void ButtonCtrlONTest_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var result = MessageBox.Show("Do you want to start?", "CTRLON Test", MessageBoxButton.YesNo);

                if (result != MessageBoxResult.Yes)
                    return;

                var title = MethodInfo.GetCurrentMethod().Name;
                Provider.Current.WriteLog(new TraceLog() { Information = "CTRLON Test Start", MethodName = title });

                // int.Parse throws on non-numeric text, and the catch below logs the exception and
                // shows its message.
                var repeat = int.Parse(ss_test_num.Text);
                var issue = 0;

                // Counts each readback that differs from the value just written. It runs only
                // inside the background task, so issue is not updated from two threads at once.
                Action<int, int> checkIssue = (a, b) =>   {
                    if (a != b)
                    {
                        issue++;
                    }
                };
                var ssrs = new List<int> { 1, 2, 4, 5 };

                // Runs on a worker thread so the sleeps do not block the UI. An exception from the
                // task is rethrown at the await and reaches the catch.
                await Task.Run(() => {
                    var device = MainViewModel.Current.EquipmentStatusViewModel.ISITemperature.TemperatureControllerDevice;
                    for (int index = 0; index < repeat; index++)
                    {
                        foreach (var ssrID in ssrs)
                        {
                            // Writes 0 and then 1 to each SSR, checking the readback at once and
                            // again after one second. Per repeat this takes 4 SSRs × (2 × 1 s + 5
                            // s) = 28 s and can record up to 16 mismatches.
                            for (int onOff = 0; onOff < 2; onOff++)
                            {
                                var value = onOff;
                                device.SetSSRControlOn(ssrID, value);
                                checkIssue(device.GetSSRControlOn(ssrID), value);
                                Thread.Sleep(1000);
                                checkIssue(device.GetSSRControlOn(ssrID), value);
                            }

                            Thread.Sleep(5000);
                        }
                    }
                });

                Provider.Current.WriteLog(new TraceLog() { Information = "CTRLON Test Finish issue:" + issue, MethodName = title });

                MessageBox.Show("Finish! issue:" + issue);
            }
            catch(Exception ex)
            {
                Provider.Current.WriteLog(new HandledException() { Information = "CTRLON Test Exception", InnerException = ex });
                MessageBox.Show(ex.Message);
            }
        }
    }
}
