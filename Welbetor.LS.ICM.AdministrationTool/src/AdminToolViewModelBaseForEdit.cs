/*
 * Base class for edit-screen view models. The constructor builds six command objects, each bound
 * to this instance, and the virtual Save, Add, Delete and Default hooks do nothing until a
 * subclass overrides them. Refresh, reached through SetSource in the generic variant, asks every
 * command to renew its can-execute state after the data changes. OnClose forwards the caller's
 * result to an optional close handler, and OnSelect hands the view model itself to an optional
 * selection handler. Both handlers are protected fields that a subclass fills, typically from its
 * constructor.
 */
namespace Welbetor.LS.ICM.AdministrationTool
{
    /// <summary>
    /// 設定値の編集を行う管理ツールのViewModelの基底クラス
    /// </summary>
    public abstract class AdminToolViewModelBaseForEdit : AdminToolViewModelBase
    {
        /// <summary>
        /// 画面を閉じた際の処理を表すイベントハンドラ
        /// </summary>
        protected CloseWindowHandler _onClose;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        protected AdminToolViewModelBaseForEdit()
        {
            // The commands are created here, in the base constructor, so they already exist when a
            // derived constructor calls SetSource; Refresh touches every command and would throw
            // on a null one.
            OkCommand = new OkCommand(this);
            CancelCommand = new CancelCommand(this);
            SaveCommand = new SaveCommand(this);
            DefaultCommand = new DefaultCommand(this);
            AddCommand = new AddCommand(this);
            DeleteCommand = new DeleteCommand(this);
        }

        /// <summary>
        /// OkCommand
        /// </summary>
        public OkCommand OkCommand { get; set; }

        /// <summary>
        /// CancelCommand
        /// </summary>
        public CancelCommand CancelCommand { get; set; }

        /// <summary>
        /// SaveCommand
        /// </summary>
        public SaveCommand SaveCommand { get; set; }

        /// <summary>
        /// DefaultCommand
        /// </summary>
        public DefaultCommand DefaultCommand { get; set; }

        /// <summary>
        /// AddCommand
        /// </summary>
        public AddCommand AddCommand { get; set; }

        /// <summary>
        /// DeleteCommand
        /// </summary>
        public DeleteCommand DeleteCommand { get; set; }

        /// <summary>
        /// 画面を閉じた際の処理
        /// </summary>
        /// <param name="result">データを保存するかどうか</param>
        public virtual void OnClose(bool result)
        {
            // The close handler is optional; with none set, closing does nothing here and the
            // result is dropped.
            if (this._onClose != null)
            {
                this._onClose(result);
            }
        }

        /// <summary>
        /// データを保存する
        /// </summary>
        public virtual void Save()
        {
        }

        /// <summary>
        /// データを追加する
        /// </summary>
        public virtual void Add()
        {
        }

        /// <summary>
        /// データを削除する
        /// </summary>
        public virtual void Delete()
        {
        }

        /// <summary>
        /// デフォルトにセットする
        /// </summary>
        public virtual void Default()
        {
        }

        /// <summary>
        /// 画面を再表示する
        /// </summary>
        public override void Refresh()
        {
            // The commands are re-notified after the base step so that buttons bound to them
            // reassess whether they are enabled, against the data just loaded.
            base.Refresh();
            this.OkCommand.OnCanExecuteChanged();
            this.CancelCommand.OnCanExecuteChanged();
            this.SaveCommand.OnCanExecuteChanged();
            this.DefaultCommand.OnCanExecuteChanged();
            this.AddCommand.OnCanExecuteChanged();
            this.DeleteCommand.OnCanExecuteChanged();
        }
    }

    /// <summary>
    /// 設定値の編集を行う管理ツールのViewModelの基底クラス
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public abstract class AdminToolViewModelBaseForEdit<T> : AdminToolViewModelBaseForEdit
    {
        /// <summary>
        /// 画面の元になっているモデル
        /// </summary>
        protected T _source;

        /// <summary>
        /// 表示する要素が選択されているかどうかを表すイベントハンドラ
        /// </summary>
        protected ChangeSelectedItemHandler _onSelect;

        /// <summary>
        /// ソースをセットする
        /// </summary>
        /// <param name="source"></param>
        public virtual void SetSource(T source)
        {
            // The source is stored before Refresh so that every property notification raised
            // during Refresh already reads the new model.
            this._source = source;
            this.Refresh();
        }

        /// <summary>
        /// ソースを取得する
        /// </summary>
        public virtual T GetSource
        {
            get
            {
                return _source;
            }
        }

        /// <summary>
        /// 表示する要素が選択された
        /// </summary>
        public void OnSelect()
        {
            if (this._onSelect != null)
            {
                // The view model itself is passed, so the handler learns which item was chosen.
                _onSelect(this);
            }
        }
    }
}
