/*
 * Saves the target-search protocol to a given path and deletes protocol files; both work only
 * while the main measurement is idle. Each Execute logs the call and then checks again before
 * touching the file system.
 */
using System;
using System.IO;
using System.Windows.Input;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;

namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
    /// <summary>
    /// ターゲットサーチ(逐次測定)のプロトコルを、パラメータのパスに保存する
    /// </summary>
    public class SaveTargetSearchProtocolCommand
    {
        /// <summary>待機中で、保存するプロトコルがあるとき実行できる</summary>
        public bool CanExecute(string parameter)
        {
            var provider = AppModel.CurrentInstance?.TargetSearchMeasurementProvider;
            // Needs the target-search provider idle, a protocol source present and the main
            // measurement idle; with no AppModel instance the result is false.
            return provider != null && provider.IsIdle && provider.ProtocolProvider.Source != null
                && MainViewModel.Current.MeasurementViewModel.IsIdle;
        }

        public void Execute(string parameter)
        {
            Provider.Current.WriteLog(new TraceLog { ClassName = GetType().ToString(), MethodName = "Execute()", Information = parameter ?? "" });
            // A null or empty path is refused before CanExecute, so Path.GetDirectoryName never
            // receives one.
            if (string.IsNullOrEmpty(parameter) || !CanExecute(parameter))
            {
                return;
            }
            // The parent folder is created first so Save can write to a new location; an existing
            // folder is left as is.
            Directory.CreateDirectory(Path.GetDirectoryName(parameter));
            AppModel.CurrentInstance.TargetSearchMeasurementProvider.ProtocolProvider.Source.Save(parameter);
        }
    }

    /// <summary>
    /// プロトコルのファイル(パラメータのパス)を削除する。測定プロトコルとターゲットサーチのプロトコルの
    /// 一覧が使う。
    /// </summary>
    public class DeleteMeasurementProtocolCommand : ICommand
    {
        /// <summary>
        /// Forwards to CommandManager.RequerySuggested, so WPF re-asks CanExecute on its own
        /// requery, e.g. after the file has gone.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        /// <summary>ファイルがあり、測定中でないとき実行できる</summary>
        public bool CanExecute(object parameter)
        {
            // A parameter that is not a string, or a path with no file, gives false.
            return parameter is string path && File.Exists(path) && MainViewModel.Current.MeasurementViewModel.IsIdle;
        }

        public void Execute(object parameter)
        {
            Provider.Current.WriteLog(new TraceLog { ClassName = GetType().ToString(), MethodName = "Execute()", Information = (parameter ?? "").ToString() });
            if (!CanExecute(parameter))
            {
                return;
            }
            string path = (string)parameter;
            File.Delete(path);
            // Logged only after File.Delete returned without throwing.
            Provider.Current.WriteLog(new OperationLog { Information = "Protocol file deleted: " + path });
        }
    }
}
