using GalaSoft.MvvmLight;

namespace Welbetor.LS.ICM.AdministrationTool
{
    /// <summary>
    /// 管理ツールのViewModelの基底クラス
    /// </summary>
    public abstract class AdminToolViewModelBase : ViewModelBase
    {
        /// <summary>
        /// 再表示時の処理
        /// </summary>
        public virtual void Refresh()
        {
        }

        /// <summary>
        /// プロパティ更新
        /// </summary>
        /// <param name="name"></param>
        public void OnPropertyChanged(string name)
        {
            RaisePropertyChanged(name);
        }
    }

    /// <summary>
    /// 管理ツールのViewModelの基底クラス
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public abstract class AdminToolViewModelBase<T> : AdminToolViewModelBase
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
            // The source is stored before Refresh runs, so overrides of Refresh can read the new
            // model.
            this._source = source;
            this.Refresh();
        }

        /// <summary>
        /// ソースを取得する
        /// </summary>
        public virtual T GetSource => this._source;

        /// <summary>
        /// 表示する要素が選択された
        /// </summary>
        public void OnSelect()
        {
            // With no handler set, selecting the item does nothing.
            if (this._onSelect != null)
            {
                _onSelect(this);
            }
        }
    }
}
