using System;
using System.Windows;
using System.Windows.Input;

namespace Welbetor.LS.ICM.AdministrationTool
{
    /// <summary>
    /// CommandControlの親クラス
    /// </summary>
    /// <typeparam name="T">制御対象となるコントロールのデータコンテクスト型</typeparam>
    public class AdminToolCommandBase<T> : ICommand
    {
        /// <summary>
        /// 制御対象となるテータコンテクスト
        /// </summary>
        protected T _viewModel;

        /// <summary>
        /// 制御対象となるテータコンテクストを設定するコンストラクター
        /// </summary>
        /// <param name="viewmodel">制御対象テータコンテクスト</param>
        public AdminToolCommandBase(T viewmodel)
        {
            // The view model is stored as given; every Execute below calls straight into it.
            _viewModel = viewmodel;
        }

        /// <summary>
        /// Execute可否状態が変更されたとき通知するためのデリゲート呼出関数
        /// </summary>
        public void OnCanExecuteChanged()
        {
            // The event is raised with null EventArgs, so handlers must not read the args.
            if (this.CanExecuteChanged != null)
            {
                this.CanExecuteChanged(this, null);
            }
        }

        /// <summary>
        /// Execute可否状態が変更されたときに発生するイベント
        /// </summary>
        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// 現在の状態でコマンドが無効化どうかを問い合わせるメソッド
        /// </summary>
        /// <param name="parameter">コマンド パラメーターとして使用されるデータ</param>
        /// <returns>
        /// このコマンドが実行できる場合は true。それ以外の場合は false。
        /// </returns>
        /// <remarks>
        /// 基底クラスとしての操作なため、常にtrueを返します。
        /// </remarks>
        public virtual bool CanExecute(object parameter)
        {
            // The base always returns true and never raises CanExecuteChanged by itself. Bound
            // buttons therefore stay enabled unless a subclass overrides this.
            return true;
        }

        /// <summary>
        /// コマンドを実行する前に呼び出されるメソッド
        /// </summary>
        /// <param name="parameter">コマンド パラメーターとして使用されるデータ</param>
        /// <remarks>
        /// 基底クラスとしての操作なため、何も処理しません。
        /// </remarks>
        public virtual void Execute(object parameter)
        {
            //処理なし
        }
    }

    /// <summary>
    /// 保存ボタン
    /// </summary>
    public class SaveCommand : AdminToolCommandBase<AdminToolViewModelBaseForEdit>
    {
        /// <summary>
        /// SaveCommandのコンストラクター
        /// </summary>
        /// <param name="viewmodel">制御対象テータコンテクスト</param>
        public SaveCommand(AdminToolViewModelBaseForEdit viewmodel) : base(viewmodel)
        {
        }

        /// <summary>
        /// 保存処理を行う
        /// </summary>
        /// <param name="parameter">コマンド パラメーターとして使用されるデータ</param>
        public override void Execute(object parameter)
        {
            // Saves without closing, so the dialog stays open.
            _viewModel.Save();
        }
    }

    /// <summary>
    /// OKボタン
    /// </summary>
    public class OkCommand : AdminToolCommandBase<AdminToolViewModelBaseForEdit>
    {
        public OkCommand(AdminToolViewModelBaseForEdit viewmodel) : base(viewmodel)
        {
        }

        /// <summary>
        /// 保存処理を行い画面を閉じる
        /// </summary>
        /// <param name="parameter">コマンド パラメーターとして使用されるデータ</param>
        public override void Execute(object parameter)
        {
            // Save runs first so the data is written before OnClose(true) reports success to the
            // window.
            _viewModel.Save();
            _viewModel.OnClose(true);
        }
    }

    /// <summary>
    /// キャンセルボタン
    /// </summary>
    public class CancelCommand : AdminToolCommandBase<AdminToolViewModelBaseForEdit>
    {
        public CancelCommand(AdminToolViewModelBaseForEdit viewmodel) : base(viewmodel)
        {
        }

        /// <summary>
        /// 画面を閉じる
        /// </summary>
        /// <param name="parameter">コマンド パラメーターとして使用されるデータ</param>
        public override void Execute(object parameter)
        {
            // Closes with false and never calls Save, so edits held in the view model are not
            // written.
            _viewModel.OnClose(false);
        }
    }

    /// <summary>
    /// 初期化ボタン
    /// </summary>
    public class DefaultCommand : AdminToolCommandBase<AdminToolViewModelBaseForEdit>
    {
        public DefaultCommand(AdminToolViewModelBaseForEdit viewmodel) : base(viewmodel)
        {
        }

        /// <summary>
        /// デフォルトデータに置き換える
        /// </summary>
        /// <param name="parameter">コマンド パラメーターとして使用されるデータ</param>
        public override void Execute(object parameter)
        {
            // Default, Add and Delete are implemented in the view model; these commands only
            // forward to it.
            _viewModel.Default();
        }
    }

    /// <summary>
    /// 追加ボタン
    /// </summary>
    public class AddCommand : AdminToolCommandBase<AdminToolViewModelBaseForEdit>
    {
        public AddCommand(AdminToolViewModelBaseForEdit viewmodel) : base(viewmodel)
        {
        }

        /// <summary>
        /// 追加処理を行う
        /// </summary>
        /// <param name="parameter">コマンド パラメーターとして使用されるデータ</param>
        public override void Execute(object parameter)
        {
            _viewModel.Add();
        }
    }

    /// <summary>
    /// 削除ボタン
    /// </summary>
    public class DeleteCommand : AdminToolCommandBase<AdminToolViewModelBaseForEdit>
    {
        public DeleteCommand(AdminToolViewModelBaseForEdit viewmodel) : base(viewmodel)
        {
        }

        /// <summary>
        /// 削除処理を行う
        /// </summary>
        /// <param name="parameter">コマンド パラメーターとして使用されるデータ</param>
        public override void Execute(object parameter)
        {
            _viewModel.Delete();
        }
    }
}
