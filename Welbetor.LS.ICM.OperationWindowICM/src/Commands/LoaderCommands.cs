/*
 * Opens and closes the loader through action lists and keeps the measurement status in step. Both
 * commands share Execute in LoaderCommandBase, which checks CanExecute and runs MakeChangeLoad
 * with the open flag. It then sets LoaderOpen after opening or Idle after closing. Opening needs
 * an idle connected device, while closing needs the LoaderOpen status and a connection, so the two
 * commands alternate. Failures are logged and shown in an error message box.
 */
using System;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.Model.Commands.LoaderCommandTasks
{
    /// <summary>
    /// ローダー(試料の出し入れ口)の開閉。開いている間は LoaderOpen の状態になり、
    /// 閉じると待機に戻る。
    /// </summary>
    public abstract class LoaderCommandBase : CommandBase
    {
        protected abstract bool IsOpen { get; }

        public override void Execute(object parameter)
        {
            Provider.Current.WriteLog(new TraceLog { ClassName = GetType().ToString(), MethodName = "Execute()", Information = (parameter ?? "").ToString() });
            // Execute checks CanExecute itself, so a direct call in the wrong state does nothing.
            if (!CanExecute(parameter))
            {
                return;
            }
            var main = MainViewModel.Current;
            var context = main.MeasurementContextViewModel;
            try
            {
                main.ActionListMaker.MakeChangeLoad(IsOpen, context, AppModel.CurrentInstance.EquipmentProvider.Config).Exec();
                // Reached only when Exec returns without throwing, so a failed open or close
                // leaves the status as it was.
                context.MeasurementStatus.Status = IsOpen ? EMeasurementStatus.LoaderOpen : EMeasurementStatus.Idle;
            }
            catch (Exception ex)
            {
                Provider.Current.WriteLog(new HandledException { Information = "Error " + GetType().Name, InnerException = ex });
                main.ShowMessageBox(System.Windows.Application.Current?.MainWindow, ex.Message, GetType().Name, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error, false);
            }
        }
    }

    public class OpenLoaderCommand : LoaderCommandBase
    {
        protected override bool IsOpen => true;

        public override bool CanExecute(object parameter)
        {
            var measurementViewModel = MainViewModel.Current?.MeasurementViewModel;
            return measurementViewModel != null && measurementViewModel.IsIdleAndConnected;
        }
    }

    public class CloseLoaderCommand : LoaderCommandBase
    {
        protected override bool IsOpen => false;

        public override bool CanExecute(object parameter)
        {
            var context = MainViewModel.Current?.MeasurementContextViewModel;
            return context != null
                && context.MeasurementStatus.Status == EMeasurementStatus.LoaderOpen
                && context.EcquipmentStatus.Status == EEcquipmentStatus.Connected;
        }
    }
}
