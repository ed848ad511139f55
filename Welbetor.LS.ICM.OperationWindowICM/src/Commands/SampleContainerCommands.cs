/*
 * Commands that change sample container registration, the selected container, the attachment and
 * the handling protocol. The base class logs every call and allows it only while the measurement
 * view model is idle, then calls ExecuteCore. Each subclass checks its parameter's type and does
 * nothing when that type is wrong.
 */
using System;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Model.Commands;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
    /// <summary>試料容器の登録を変えるコマンドの共通部分: 測定していないときだけ実行できる。</summary>
    public abstract class SampleContainerCommandBase : CommandBase
    {
        /// <summary>
        /// Read afresh on each access from the current main view model, so it follows whatever
        /// EquipmentProvider holds at that moment.
        /// </summary>
        protected static ContainersInformation Containers => MainViewModel.Current.EquipmentProvider.ContainersInformation;

        public override bool CanExecute(object parameter)
        {
            var measurementViewModel = MainViewModel.Current?.MeasurementViewModel;
            // False when the main view model or its measurement view model does not exist yet.
            return measurementViewModel != null && measurementViewModel.IsIdle;
        }

        public override void Execute(object parameter)
        {
            Provider.Current.WriteLog(new TraceLog { ClassName = GetType().ToString(), MethodName = "Execute()", Information = (parameter ?? "").ToString() });
            if (!CanExecute(parameter))
            {
                return;
            }
            // ExecuteCore runs only after the idle check, so subclasses do not repeat it.
            ExecuteCore(parameter);
        }

        protected abstract void ExecuteCore(object parameter);
    }

    /// <summary>編集した試料容器を保存し、選択中の容器として登録し直す。</summary>
    public class RegistSampleContainerCommand : SampleContainerCommandBase
    {
        protected override void ExecuteCore(object parameter)
        {
            if (!(parameter is SampleContainer container))
            {
                return;
            }
            Containers.SaveContainer(container);
            var context = MainViewModel.Current.MeasurementContextViewModel;
            // Compared with ==; when the saved container is not the selected one, only the save
            // happens.
            if (context.SelectedSampleContainer == container)
            {
                context.RegistSampleContainer();
            }
        }
    }

    /// <summary>試料容器を新しいファイルとして保存する(引数: 容器、ファイルのパス、保存先の種類)。</summary>
    public class SaveAsSampleContainerCommand : SampleContainerCommandBase
    {
        protected override void ExecuteCore(object parameter)
        {
            // Needs an array of at least three items in this order: container, path string,
            // ETargetFolder. A wrong type or a shorter array does nothing, and extra items are
            // ignored.
            if (!(parameter is object[] args) || args.Length < 3 || !(args[0] is SampleContainer container) || !(args[1] is string path) || !(args[2] is ETargetFolder target))
            {
                return;
            }
            Containers.AddContainer(container, path, target);
        }
    }

    /// <summary>試料容器の登録を消す。</summary>
    public class RemoveSampleContainerCommand : SampleContainerCommandBase
    {
        protected override void ExecuteCore(object parameter)
        {
            if (parameter is SampleContainer container)
            {
                Containers.RemoveContainer(container);
            }
        }
    }

    /// <summary>プレパラート用のアタッチメントを取り付けたものとして設定する(引数: Attachment)。</summary>
    public class SetPreparedSlideAttachmentCommand : SampleContainerCommandBase
    {
        protected override void ExecuteCore(object parameter)
        {
            if (parameter is Attachment attachment)
            {
                // The second argument to SetAttachment is always null here.
                MainViewModel.Current.MeasurementContextViewModel.AttachmentProvider.SetAttachment(attachment, null);
            }
        }
    }

    /// <summary>測定対象(試料容器)を切り替える(引数: SampleContainer、null で選択解除)。</summary>
    public class ProtcolTargetChangeCommand : SampleContainerCommandBase
    {
        protected override void ExecuteCore(object parameter)
        {
            // Any parameter that is not a SampleContainer, null included, clears the selection;
            // SampleContainerSelected is called in either case.
            MainViewModel.Current.MeasurementContextViewModel.SelectedSampleContainer = parameter as SampleContainer;
            MainViewModel.Current.MeasurementViewModel.SampleContainerSelected();
        }
    }

    /// <summary>ハンドリング(試料の出し入れ)のプロトコルの種類を切り替える(引数: EHandlingProtocolStatus)。</summary>
    public class HandlingProtcolTargetChangeCommand : SampleContainerCommandBase
    {
        protected override void ExecuteCore(object parameter)
        {
            if (parameter is EHandlingProtocolStatus status)
            {
                MainViewModel.Current.MeasurementContextViewModel.HandlingProtocolStatus.Status = status;
                // The status is set first, so the update reads the new value.
                MainViewModel.Current.MeasurementViewModel.UpdateProtocolAndHandlingStatus();
            }
        }
    }
}
