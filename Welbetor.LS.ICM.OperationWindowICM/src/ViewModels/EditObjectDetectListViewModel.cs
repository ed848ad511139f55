/*
 * Manages an editing session over the analysis protocol's object-detection settings. Initialize
 * builds one row view model per cloned setting, connects the rows' cross-references, and builds a
 * name-checking protocol clone whose setting list mirrors the rows and is refreshed on every
 * CollectionChanged. Commands move, add, copy and delete rows; each keeps every row's Index equal
 * to its list position and recomputes reference flags. Caption validation per row and for
 * duplicates sets IsError on each row and CanCommit on the list. GetObjectDetectSettingList and
 * ValidateProtocol give the edited result and report rows with broken references, and Dispose
 * unhooks the event handler and row callbacks.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System.Linq;
using System.Windows;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Models.Analysis;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class EditObjectDetectListViewModel : ViewModelBase, System.IDisposable
	{
        /// <summary>検出画像の最大数</summary>
        public const int MaxDetectCount = 10;

        /// <summary>
        /// While this is null, the CollectionChanged handler does not sync, so rows can be rebuilt
        /// without pushing partial lists into it.
        /// </summary>
        private Models.ModelData.Schema.AnalysisProtocol nameCheckingAnalysisProtocol = null;
        /// <summary>
        /// Names of the settings present when the session began; these are passed to name
        /// generation for added or copied rows.
        /// </summary>
        private System.Collections.Generic.List<string> startedUsedObjectName = null;

        private ProtocolProvider provider;
        /// <summary>
        /// Defaults to the application's main window and is used as the owner of the delete
        /// confirmation box.
        /// </summary>
        private Window owner = System.Windows.Application.Current.MainWindow;
        private EditObjectDetectListItemViewModel selectedItem = null;
        private System.Collections.ObjectModel.ObservableCollection<EditObjectDetectListItemViewModel> detectList = new System.Collections.ObjectModel.ObservableCollection<EditObjectDetectListItemViewModel>();

        /// <summary>
        /// Becomes false when any row has IsError; only ValidateCaption_DetectList sets it.
        /// </summary>
        private bool canCommit = true;

        #region コンストラクタ
        public EditObjectDetectListViewModel() : base()
		{
            // The handler is removed in Dispose.
            detectList.CollectionChanged += detectList_CollectionChanged;
		}
		#endregion

		#region プロパティ
        internal Window Owner
        {
            get { return owner; }
            set { this.owner = value; }
        }
        public ProtocolProvider Provider
        {
            get { return provider; }
            private set { provider = value; }
        }
        public EditObjectDetectListItemViewModel SelectedItem
		{
			get { return selectedItem; }
			set
			{
                selectedItem = value;
                RaisePropertyChanged("SelectedItem");
			}
		}
        public System.Collections.ObjectModel.ObservableCollection<EditObjectDetectListItemViewModel> DetectList
		{
			get { return detectList; }
			set
			{
                detectList = value;
                RaisePropertyChanged("DetectList");
			}
		}
		#endregion

		#region 依存プロパティ
        public bool CanCommit
		{
			get { return canCommit; }
			set
			{
                canCommit = value;
				RaisePropertyChanged("CanCommit");
			}
        }
        #endregion
        #region メソッド
        /// <summary>
        /// 画面スタートアップのときに、Providerをセットする
        /// </summary>
        /// <param name="provider"></param>
    	public void Initialize(ProtocolProvider provider)
		{
            this.Provider = provider;
            // This is cleared before detectList.Clear and the Adds below, so those collection
            // changes skip the sync until the new checking protocol exists.
            nameCheckingAnalysisProtocol = null;
			detectList.Clear();
            if (provider.MeasurementProtocol.AnalysisProtocol == null)
            {
                // With no analysis protocol, the list stays empty and no validation runs.
                return;
            }
			System.Collections.Generic.List<Models.ModelData.Schema.ObjectDetectSetting> objectDetectSettingList = provider.MeasurementProtocol.AnalysisProtocol.ObjectDetectSettingList;
			System.Collections.Generic.List<string> linkedObjectNameList = provider.Analysis.GetLinkedObjectDetectList();
            System.Collections.ObjectModel.ObservableCollection<Models.ModelData.Schema.Channel> selectableChannelList = new System.Collections.ObjectModel.ObservableCollection<Models.ModelData.Schema.Channel>(AnalysisProtocolProvider.GetCanUseChannel(provider.Imaging.Protocol));
			foreach (Models.ModelData.Schema.ObjectDetectSetting setting in objectDetectSettingList)
			{
                EditObjectDetectListItemViewModel item = new EditObjectDetectListItemViewModel();
                // Index starts as the setting's position in the protocol's list.
                item.Index = objectDetectSettingList.IndexOf(setting);
                // Rows edit clones, so the provider's protocol is untouched until the caller
                // applies the result.
                item.Source = setting.Clone() as Models.ModelData.Schema.ObjectDetectSetting;
				item.IsLinkData = linkedObjectNameList.Contains(setting.Name);
                // A single channel collection instance is shared by all rows loaded here.
                item.SelectableChannelList = selectableChannelList;
                // Through the SelectedChannel setter, this also writes the channel number into the
                // clone's ReferenceChannel.
                item.SelectedChannel = AnalysisProtocolProvider.GetRefChannel(setting, provider.Imaging.Protocol);
                item.UpdateCaptionAction = this.ValidateCaption;
				detectList.Add(item);
			}

            // 参照関係作る
            System.Collections.Generic.List<Models.ModelData.Schema.ObjectDetectSetting> settingList = new System.Collections.Generic.List<Models.ModelData.Schema.ObjectDetectSetting>();
            foreach (EditObjectDetectListItemViewModel item in detectList)
            {
                settingList.Add(item.Source);
            }
            this.SetRefObjectDetections(settingList);

            // 名称チェック用プロトコルの作成
            this.nameCheckingAnalysisProtocol = (provider.MeasurementProtocol.AnalysisProtocol.ReferClone() as Models.ModelData.Schema.AnalysisProtocol);
            // Passing false puts the rows' live Source objects into the checking protocol, so
            // later caption edits in rows are visible to it without a resync.
            this.nameCheckingAnalysisProtocol.ObjectDetectSettingList = this.GetObjectDetectSettingList(false);
            this.startedUsedObjectName = new System.Collections.Generic.List<string>();
            foreach (Models.ModelData.Schema.ObjectDetectSetting setting in provider.MeasurementProtocol.AnalysisProtocol.ObjectDetectSettingList)
            {
                this.startedUsedObjectName.Add(setting.Name);
            }

            // Initial validation sets IsError on each row and CanCommit for the loaded names.
            this.ValidateCaption();
        }
		/// <summary>
		/// ViewModelの起動からCommit前までに編集して内容でプロトコルを作成する。
		/// </summary>
		/// <returns>ビューで編集した内容でAnalysisProtocolに登録するObjectDetectSetting</returns>
		public System.Collections.Generic.List<Models.ModelData.Schema.ObjectDetectSetting> GetObjectDetectSettingList(bool isSetInvalidObject = true)
		{
			System.Collections.Generic.List<Models.ModelData.Schema.ObjectDetectSetting> settingList = new System.Collections.Generic.List<Models.ModelData.Schema.ObjectDetectSetting>();
			foreach (EditObjectDetectListItemViewModel item in detectList)
			{
                // With true, each row contributes a clone with unusable references replaced by
                // "Invalid"; with false, the live Source object itself.
                settingList.Add(isSetInvalidObject ? item.GetObjectDetectSetting() : item.Source);
			}
            return settingList;
		}
		/// <summary>
		/// A row is listed once, on the first of its references that is removed or does not point
		/// to an earlier row. Example: one such row produces the fixed message followed by a line "
		/// - " plus its caption, and the method returns false.
		/// </summary>
		public bool ValidateProtocol(out string message)
		{
            message = null;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (EditObjectDetectListItemViewModel item in detectList)
            {
                foreach (EditObjectDetectListItemViewModel.RefObjectDetectSetting refObj in item.RefObjectList)
                {
                    if (!refObj.SpecifiedReference || refObj.IsRemoved)
                    {
                        sb.AppendLine();
                        sb.Append("  - " + item.Caption);
                        break;
                    }
                }
            }
            
            if (sb.Length > 0)
            {
                message = "Invalid parameter occurred.";
                message += sb.ToString();
            }
            return (message == null || message == "");
		}
        #endregion

        #region バリデーション
        /// <summary>
        /// 名称変更が行なわれた
        /// </summary>
        /// <param name="item"></param>
        private void ValidateCaption(EditObjectDetectListItemViewModel item)
        {
            this.ValidateCaption();
        }
        /// <summary>
        /// 名称のバリデーション
        /// </summary>
        private void ValidateCaption()
        {
            // The reserved names come from the checking protocol, which shares the rows' live
            // settings.
            System.Collections.Generic.HashSet<string> captionList = 
                AnalysisProtocolNameManager.GetCaptionList(this.nameCheckingAnalysisProtocol, true, false, true, true);

            foreach (EditObjectDetectListItemViewModel source in this.detectList)
            {
                source.ValidateCaption(captionList);
            }
            this.ValidateCaption_DetectList();
        }
        /// <summary>
        /// 名称のバリデーション（同一名のチェック）
        /// </summary>
        private void ValidateCaption_DetectList()
        {
            // Only rows that passed their own check are tested for duplicates, so a per-row
            // message is never replaced. The comparison ignores case under the current culture;
            // for example, "Cell" and "cell" both get the same-name message. A unique row is reset
            // to no error with a null message.
            foreach (EditObjectDetectListItemViewModel source in this.detectList)
            {
                if (!source.IsError)
                {
                    bool isError = false;
                    string errorMessage = null;
                    foreach (EditObjectDetectListItemViewModel dest in this.detectList)
                    {
                        if (source != dest && source.Caption.Equals(dest.Caption, System.StringComparison.CurrentCultureIgnoreCase))
                        {
                            isError = true;
                            errorMessage = AnalysisProtocolNameManager.Error_SameName_Message;
                            break;
                        }
                    }
                    source.IsError = isError;
                    source.ErrorMessage = errorMessage;
                }
            }

            // CanCommit is computed only after both checks have finished on every row.
            bool canCommit = true;
            foreach (EditObjectDetectListItemViewModel item in this.detectList)
            {
                if (item.IsError)
                {
                    canCommit = false; break;
                }
            }
            this.CanCommit = canCommit;
        }
        #endregion
        #region 参照物体検出の設定
        /// <summary>
        /// For each row, the dictionary gives pairs of an int and a referenced setting. The indexer
        /// throws if a row's Source is not a key. Each referenced setting is matched to the row
        /// whose Source it equals; SingleOrDefault leaves Source null when no row matches. The
        /// initial SpecifiedReference from the int is then recomputed from the rows' Index values
        /// by UpdateSpecifiedReference.
        /// </summary>
        private void SetRefObjectDetections(System.Collections.Generic.List<Models.ModelData.Schema.ObjectDetectSetting> detectSettingList)
        {
            System.Collections.Generic.Dictionary<Models.ModelData.Schema.ObjectDetectSetting,
                System.Collections.Generic.HashSet<System.Tuple<int,
                    Models.ModelData.Schema.ObjectDetectSetting>>>
                detectRefInfoDic =
                    AnalysisProtocolProvider.GetReferanceObjectList(detectSettingList);

            foreach (EditObjectDetectListItemViewModel item in this.detectList)
            {
                foreach (System.Tuple<int, Models.ModelData.Schema.ObjectDetectSetting> refItem 
                    in detectRefInfoDic[item.Source])
                {
                    EditObjectDetectListItemViewModel refItemDetectVM = this.detectList.Where(delegate(EditObjectDetectListItemViewModel detect) { return refItem.Item2 == detect.Source; }).SingleOrDefault();
                    item.RefObjectList.Add(new EditObjectDetectListItemViewModel.RefObjectDetectSetting() { Source = refItemDetectVM, SpecifiedReference = item.Index > refItem.Item1 ? true : false, IsRemoved = false });
                }
                item.UpdateSpecifiedReference();
            }
        }
        #endregion

        /// <summary>
        /// Keeps the checking protocol's setting order and membership in step with the rows after
        /// each add, remove or move.
        /// </summary>
        private void detectList_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (this.nameCheckingAnalysisProtocol != null)
            {
                this.nameCheckingAnalysisProtocol.ObjectDetectSettingList = this.GetObjectDetectSettingList(false);
            }
        }

        #region コマンド
        private RelayCommand settingUpCommand = null;
        /// <summary>
        /// 選択している対象物体検出設定を上にあげるコマンドを返却します。
        /// </summary>
        public System.Windows.Input.ICommand SettingUpCommand
        {
            get
            {
                if (this.settingUpCommand == null)
                {
                    this.settingUpCommand = new RelayCommand(this.SettingUp_Exec, this.SettingUp_CanExecute);
                }
                return this.settingUpCommand;
            }
        }
        /// <summary>
        /// The first row cannot move up.
        /// </summary>
        private bool SettingUp_CanExecute()
        {
            return ((this.selectedItem != null) &&
                    (this.detectList.IndexOf(this.selectedItem) != 0));
        }
        /// <summary>
        /// After Move, the selected row sits at destIndex and the displaced row sits at
        /// selectedIndex, and both are renumbered. Example: moving the row at 3 up gives it Index
        /// 2, and the former row 2 gets Index 3. Only these two rows recompute their own reference
        /// flags here.
        /// </summary>
        private void SettingUp_Exec()
        {
            int selectedIndex = this.detectList.IndexOf(this.selectedItem);
            int destIndex = selectedIndex - 1;
            this.detectList.Move(selectedIndex, destIndex);
            this.detectList[selectedIndex].Index = selectedIndex;
            this.detectList[destIndex].Index = destIndex;

            this.detectList[selectedIndex].UpdateSpecifiedReference();
            this.detectList[destIndex].UpdateSpecifiedReference();
        }
        private RelayCommand settingDownCommand = null;
        /// <summary>
        /// 選択している対象物体検出設定を下げるコマンドを返却します。
        /// </summary>
        public System.Windows.Input.ICommand SettingDownCommand
        {
            get
            {
                if (this.settingDownCommand == null)
                {
                    this.settingDownCommand = new RelayCommand(this.SettingDown_Exec, this.SettingDown_CanExecute);
                }
                return this.settingDownCommand;
            }
        }
        /// <summary>
        /// The last row cannot move down.
        /// </summary>
        private bool SettingDown_CanExecute()
        {
            return ((this.selectedItem != null) &&
                    !(this.detectList.IndexOf(this.selectedItem) == this.detectList.Count - 1));
        }
        /// <summary>
        /// This mirrors the move-up case. Example: moving the row at 1 down gives it Index 2, and
        /// the former row 2 gets Index 1.
        /// </summary>
        private void SettingDown_Exec()
        {
            int selectedIndex = this.detectList.IndexOf(this.selectedItem);
            int destIndex = selectedIndex + 1;
            this.detectList.Move(selectedIndex, destIndex);
            this.detectList[selectedIndex].Index = selectedIndex;
            this.detectList[destIndex].Index = destIndex;

            this.detectList[selectedIndex].UpdateSpecifiedReference();
            this.detectList[destIndex].UpdateSpecifiedReference();
        }
        private RelayCommand addSettingCommand = null;
        /// <summary>
        /// 対象物体検出設定を追加するコマンドを返却します。
        /// </summary>
        public System.Windows.Input.ICommand AddSettingCommand
        {
            get
            {
                if (this.addSettingCommand == null)
                {
                    this.addSettingCommand = new RelayCommand(this.AddSetting_Exec, this.AddSetting_CanExecute);
                }
                return this.addSettingCommand;
            }
        }
        /// <summary>
        /// At most MaxDetectCount rows are allowed.
        /// </summary>
        private bool AddSetting_CanExecute()
        {
            return (EditObjectDetectListViewModel.MaxDetectCount > this.detectList.Count);
        }
        private void AddSetting_Exec()
        {
            System.Collections.ObjectModel.ObservableCollection<Models.ModelData.Schema.Channel> selectableChannelList
                = new System.Collections.ObjectModel.ObservableCollection<Models.ModelData.Schema.Channel>(
                AnalysisProtocolProvider.GetCanUseChannel(provider.Imaging.Protocol));

            //流れる画像のチャンネルが0の場合は追加できない。
            if (selectableChannelList.Count == 0)
                return;

            // Without existing rows, the first usable channel is chosen.
            int refCh = selectableChannelList.First().Number;

            if (this.detectList.Count > 0)
            {
                // 最後に登録されている物体検出の参照チャンネルより大きいチャンネル数を取得する。
                int lastRefCh = this.detectList.Last().RefCh.Value;
                // The loop stops at the first channel numbered above the last row's RefCh; if none
                // is higher, the last channel in the list is used. Example: channels 1, 2, 3 with
                // last RefCh 2 give 3.
                foreach (Welbetor.LS.ICM.Models.ModelData.Schema.Channel item in selectableChannelList)
                {
                    refCh = item.Number;
                    if (refCh > lastRefCh)
                    {
                        break;
                    }
                }
            }

            #region 追加する
            // The name is generated from the checking protocol and the session's starting names;
            // the caption is generated from the checking protocol.
            string objectName = AnalysisProtocolNameManager.GetDetectObjectName(
                this.nameCheckingAnalysisProtocol, this.startedUsedObjectName);
            string objectCaption 
                = AnalysisProtocolNameManager.GetDetectObjectCaption(this.nameCheckingAnalysisProtocol);
            
            Welbetor.LS.ICM.Models.ModelData.Schema.ObjectDetectSetting objectDetectSetting =
                AnalysisProtocolProvider.GetDefaultObjectDetectSetting(
                objectName, objectCaption, refCh);

            EditObjectDetectListItemViewModel item2 = new EditObjectDetectListItemViewModel();
            // Count before Add is the row's final position.
            item2.Index = this.detectList.Count;
            item2.Source = objectDetectSetting;
            item2.IsLinkData = false;
            item2.SelectableChannelList = selectableChannelList;
            item2.SelectedChannel = AnalysisProtocolProvider.
                GetRefChannel(objectDetectSetting, provider.Imaging.Protocol);
            item2.UpdateCaptionAction = this.ValidateCaption;

            item2.UpdateSpecifiedReference();
            // Add raises CollectionChanged, so the checking protocol contains the new setting
            // before ValidateCaption runs.
            this.detectList.Add(item2);
            #endregion

            this.ValidateCaption();
        }
        private RelayCommand copySettingCommand = null;
        /// <summary>
        /// 対象物体検出設定を複製するコマンドを返却します。
        /// </summary>
        public System.Windows.Input.ICommand CopySettingCommand
        {
            get
            {
                if (this.copySettingCommand == null)
                {
                    this.copySettingCommand = new RelayCommand(this.CopySetting_Exec, this.CopySetting_CanExecute);
                }
                return this.copySettingCommand;
            }
        }
        private bool CopySetting_CanExecute()
        {
            return ((this.selectedItem != null) && 
                    (EditObjectDetectListViewModel.MaxDetectCount > this.detectList.Count));
        }
        /// <summary>
        /// The copy clones the selected row's setting, shares its channel list and selection, and
        /// is never marked as linked. It keeps the original's caption, so the duplicate check flags
        /// both rows until one is renamed, unless the per-row check already flagged them.
        /// </summary>
        private void CopySetting_Exec()
        {
            EditObjectDetectListItemViewModel item = new EditObjectDetectListItemViewModel();
            item.Index = this.detectList.Count;
            item.Source = this.selectedItem.Source.Clone() as Welbetor.LS.ICM.Models.ModelData.Schema.ObjectDetectSetting;
            item.IsLinkData = false;
            item.SelectableChannelList = this.selectedItem.SelectableChannelList;
            item.SelectedChannel = this.selectedItem.SelectedChannel;
            item.UpdateCaptionAction = this.ValidateCaption;

            foreach (EditObjectDetectListItemViewModel.RefObjectDetectSetting refObjectDetectSetting in this.selectedItem.RefObjectList)
            {
                // The copy gets its own entries for the same targets, so recomputing its flags
                // leaves the original's as they were. At the end of the list, every still-present
                // target counts as earlier.
                item.RefObjectList.Add(new EditObjectDetectListItemViewModel.RefObjectDetectSetting() { Source = refObjectDetectSetting.Source });
            }
            item.UpdateSpecifiedReference();

            // The new name is generated and applied before Add, so the sync triggered by Add gives
            // the checking protocol the renamed setting.
            string objectName = AnalysisProtocolNameManager.GetDetectObjectName(this.nameCheckingAnalysisProtocol, this.startedUsedObjectName);
            item.SetNewName(objectName);

            this.detectList.Add(item);

            //処理中のObjectListを作り直してValidateCaptionする。
            this.ValidateCaption();
        }
        private RelayCommand deleteSettingCommand = null;
        /// <summary>
        /// 対象物体検出設定を削除するコマンドを返却します。
        /// </summary>
        public System.Windows.Input.ICommand DeleteSettingCommand
        {
            get
            {
                if (this.deleteSettingCommand == null)
                {
                    this.deleteSettingCommand = new RelayCommand(this.DeleteSetting_Exec, this.DeleteSetting_CanExecute);
                }
                return this.deleteSettingCommand;
            }
        }
        private bool DeleteSetting_CanExecute()
        {
            return ((this.selectedItem != null) &&
                    (this.detectList.Count > 1));
        }
        /// <summary>
        /// Deleting a linked row first asks for OK/Cancel confirmation; the title is the enum
        /// value's text.
        /// </summary>
        private void DeleteSetting_Exec()
        {
            bool isDelete = true;
            if (this.selectedItem.IsLinkData)
            {
                isDelete = System.Windows.MessageBox.Show(owner, "Deleting linked object.", System.Windows.MessageBoxImage.Exclamation.ToString(), MessageBoxButton.OKCancel, MessageBoxImage.Exclamation) == MessageBoxResult.OK;
            }
            if (isDelete)
            {
                int lastIndex = this.selectedItem.Index.Value;
                // Setting Index to null before removal makes rows that still reference this one
                // see IsRemoved when they recompute.
                this.selectedItem.Index = null;
                this.selectedItem.UpdateCaptionAction = null;
                this.detectList.Remove(this.selectedItem);
                // Rows after the deleted one move up by one position. Example: deleting Index 1
                // out of four rows renumbers the former rows 2 and 3 to 1 and 2.
                for (int i = lastIndex; i < this.detectList.Count; i++)
                {
                    this.detectList[i].Index = this.detectList[i].Index.Value - 1;
                }
                // Every row recomputes its flags, because any row may reference the deleted row or
                // a renumbered one.
                foreach (EditObjectDetectListItemViewModel objectDetect in this.detectList)
                {
                    objectDetect.UpdateSpecifiedReference();
                }

                //処理中のObjectListを作り直してValidateCaptionする。
                this.ValidateCaption();
            }
        }
        #endregion
        #region downコマンドしたとき。上をプレビューしたとき、その参照関係を除去するのに参照の確認を行なっている
        /// <summary>
        /// Returns true when no row holds a live reference to the selected row, and stops at the
        /// first row that does. An empty list gives true.
        /// </summary>
        public bool PreviewRemoveSpecifiedReference()
        {
            bool canRemove = true;
            foreach (EditObjectDetectListItemViewModel detect in this.detectList)
            {
                canRemove = detect.PreviewRemoveSpecifiedReference(this.selectedItem);
                if (!canRemove) break;
            }
            return canRemove;
        }
        #endregion
        #region デストラクタ
        /// <summary>
        /// Clearing each row's callback stops those rows from calling back into this list after
        /// disposal.
        /// </summary>
        public void Dispose()
        {
            detectList.CollectionChanged -= detectList_CollectionChanged;
            foreach (EditObjectDetectListItemViewModel vm in detectList)
            {
                vm.UpdateCaptionAction = null;
            }
            owner = null;
        }
        #endregion
    }
}
