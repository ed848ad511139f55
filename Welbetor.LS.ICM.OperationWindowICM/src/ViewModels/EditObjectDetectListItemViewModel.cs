/*
 * Acts as the view model for one row of an editable list of object-detection settings. It wraps a
 * working ObjectDetectSetting (Source) and exposes its name, caption and reference channel with
 * change notifications. RefObjectList holds this row's references to other rows, and
 * UpdateSpecifiedReference recomputes each reference's flags by comparing Index values. The owning
 * list sets Index, Source and UpdateCaptionAction, and a caption edit calls that action so every
 * row can be revalidated. GetObjectDetectSetting returns a copy in which parameters naming
 * unusable references are replaced, and SetNewName renames the setting along with the outputs and
 * parameters that mention it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using System.Windows;
using Welbetor.LS.ICM.Model.Models.Analysis;
using Welbetor.LS.ICM.Model.Models;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class EditObjectDetectListItemViewModel : ViewModelBase
	{
        #region メンバ変数
        /// <summary>
        /// Position of the row in the owning list; null marks a deleted row, which
        /// UpdateSpecifiedReference in other rows reads as IsRemoved.
        /// </summary>
        private int? index;
        private Models.ModelData.Schema.ObjectDetectSetting source;
        private Channel selectedChannel = null;
        private ObservableCollection<Channel> selectableChannelList = new ObservableCollection<Channel>();
        private bool isLinkData;
        private bool isReferenceData;
        private ObservableCollection<EditObjectDetectListItemViewModel.RefObjectDetectSetting> refObjectList = new ObservableCollection<EditObjectDetectListItemViewModel.RefObjectDetectSetting>();
        /// <summary>
        /// Starts as a no-op lambda so the Caption setter can invoke it before any owner has
        /// assigned a callback.
        /// </summary>
        private Action<EditObjectDetectListItemViewModel> updateCaptionAction = (vm) => {};
        private bool isError = false;
        private string errorMessage = "";

        #endregion

        #region プロパティ
        public int? Index
		{
            get { return index; }
			set {
                index = value;
                RaisePropertyChanged("Index");
            }
        }
        /// <summary>
        /// Name, Caption and RefCh are all read from the wrapped setting, so replacing it notifies
        /// them too.
        /// </summary>
        public Models.ModelData.Schema.ObjectDetectSetting Source
        {
            get { return source; }
            set {
                source = value;
                RaisePropertyChanged("Source");
                RaisePropertyChanged("Name");
                RaisePropertyChanged("Caption");
                RaisePropertyChanged("RefCh");
            }
        }
        public string Name
        {
            get
            {
                if (this.source == null) return null;
                return this.source.Name;
            }
        }
		public string Caption
        {
			get {
                if (this.source == null) return null;
                return this.source.Caption;
            }
			// The trimmed value is stored, and then the callback runs so the owner can recheck
			// names across all rows. When there is no source, only the notification is raised.
			set {
                if (source != null)
                {
                    source.Caption = value.Trim();
                    this.UpdateCaptionAction(this);
                }
                RaisePropertyChanged("Caption");
            }
        }
        public int? RefCh
        {
            get
            {
                if (source == null) return null;
                return source.ReferenceChannel;
            }
            // A null value leaves the stored reference channel unchanged, but the notification is
            // still raised.
            set
            {
                if (source != null && value.HasValue)
                {
                    source.ReferenceChannel = value.Value;
                }
                RaisePropertyChanged("RefCh");
            }
        }
        public Channel SelectedChannel
        {
            get { return this.selectedChannel; }
            // A non-null selection writes the channel's Number into the setting's
            // ReferenceChannel, so RefCh follows it; a null selection keeps the previous channel.
            // No RefCh notification is raised here.
            set
            {
                this.selectedChannel = value;
                RaisePropertyChanged("SelectedChannel");
                if (this.selectedChannel != null)
                {
                    this.source.ReferenceChannel = this.selectedChannel.Number;
                }
            }
        }
        public ObservableCollection<Channel> SelectableChannelList
        {
            get { return selectableChannelList; }
            set
            {
                selectableChannelList = value;
                RaisePropertyChanged("SelectableChannelList");
            }
        }
        /// <summary>
        /// 図形判定の結果対象物から抽出したオブジェクト判定の場合にtrue
        /// </summary>
        public bool IsLinkData
        {
            get { return isLinkData; }
            set {
                isLinkData = value;
                RaisePropertyChanged("IsLinkData");
            }
        }
        /// <summary>
        /// このオブジェクト判定設定の参照物体検出が存在すれば、true
        /// </summary>
        public bool IsReferenceData
        {
            get { return isReferenceData; }
            set
            {
                isReferenceData = value;
                RaisePropertyChanged("IsReferenceData");
            }
        }
        public ObservableCollection<RefObjectDetectSetting> RefObjectList
        {
            get { return this.refObjectList; }
            set
            {
                this.refObjectList = value;
                RaisePropertyChanged("RefObjectList");
            }
        }
        public Action<EditObjectDetectListItemViewModel> UpdateCaptionAction
        {
            get { return this.updateCaptionAction; }
            set
            {
                this.updateCaptionAction = value;
            }
        }
        public bool IsError
        {
            get { return this.isError; }
            set
            {
                this.isError = value;
                RaisePropertyChanged("IsError");
            }
        }
        public string ErrorMessage
        {
            get { return this.errorMessage; }
            set
            {
                this.errorMessage = value;
                RaisePropertyChanged("ErrorMessage");
            }
        }
        #endregion

        #region メソッド
        /// <summary>
        /// ユーザーが設定した内容でObjectDetectSettingを返却します。
        /// </summary>
        /// <returns></returns>
        public Welbetor.LS.ICM.Models.ModelData.Schema.ObjectDetectSetting GetObjectDetectSetting()
        {
            // The result is a clone, so the "Invalid" substitutions never reach Source. A
            // referenced row's Name is collected when that row is deleted or is not earlier in the
            // list. Example: a row at Index 1 referencing the row at Index 3 has
            // SpecifiedReference false, so parameters holding that row's Name are rewritten.
            Welbetor.LS.ICM.Models.ModelData.Schema.ObjectDetectSetting result =
                this.Source.Clone() as Welbetor.LS.ICM.Models.ModelData.Schema.ObjectDetectSetting;
            System.Collections.Generic.HashSet<string> invalidObjectName = new System.Collections.Generic.HashSet<string>();
            foreach (EditObjectDetectListItemViewModel.RefObjectDetectSetting refObjetct in this.refObjectList)
            {
                if (refObjetct.IsRemoved || !refObjetct.SpecifiedReference)
                {
                    invalidObjectName.Add(refObjetct.Source.Name);
                }
            }
            if (invalidObjectName.Count > 0)
            {
                this.SetInvalidObject(invalidObjectName, ref result);
            }
            return result;
        }

        /// <summary>
        /// For each imaging method, its metadata is looked up by MethodName, and only parameters
        /// whose metadata has an AnalysisObjectValueInfo are checked. SingleOrDefault throws if two
        /// metadata entries share a parameter name.
        /// </summary>
        private void SetInvalidObject(System.Collections.Generic.HashSet<string> invalidList,
            ref Welbetor.LS.ICM.Models.ModelData.Schema.ObjectDetectSetting setting)
        {
            foreach (Welbetor.LS.ICM.Models.ModelData.Schema.ImagingMethod imagingMethod in
                setting.ImagingAlgorithm)
            {
                Welbetor.LS.ICM.Models.ModelData.Primitive.ImagingMethodInfo imagingMethodInfo =
                    Welbetor.LS.ICM.Model.Models.Analysis.ImagingMethodInfoProvider.MethodInfoDic[imagingMethod.MethodName];

                foreach (IValueData param in imagingMethod.ParameterList)
                {
                    ParamValueAndInfo paramInfo = imagingMethodInfo.ParamValueAndInfos.SingleOrDefault(delegate(ParamValueAndInfo item) { return item.ParametaName == param.Name; });
                    if (paramInfo != null && paramInfo.ValueInfo is AnalysisObjectValueInfo)
                    {
                        string val = param.ValueObj as string;
                        // A parameter is replaced only on an exact match with a collected name.
                        if (invalidList.Contains(val))
                        {
                            ((param) as Welbetor.LS.ICM.Models.ModelData.Primitive.ValueData<string>).Value = "Invalid";
                        }
                    }
                }
            }
        }        

        #endregion
        #region 「下」コマンドしたときのチェック

        /// <summary>
        /// この次レベルを下に下がると、自分は自分より下を参照できなくなる。自分を参照している者がいるならへんしないとエラーが出る。
        /// そのチェックをします。
        /// </summary>
        /// <returns>true:参照せずにすむ　false:エラー</returns>
        public bool PreviewUpSpecifiedReference()
        {
            // The row directly above this one has Index one less than this row's Index. The method
            // returns false when any live reference points at that row, and true otherwise. Index
            // must have a value.
            int settingIndexOfIthem = this.index.Value - 1;
            foreach (RefObjectDetectSetting refSetting in this.refObjectList)
            {
                if (!refSetting.IsRemoved &&
                    settingIndexOfIthem == refSetting.Source.index.Value)
                {
                    return false;
                }
            }
            return true;
        }
        #endregion
        #region 「削除」コマンドしたときのチェック
        /// <summary>
        /// 自分を消すと参照できなくなるので、「削除」コマンドしたときはチェックする。
        /// </summary>
        /// <param name="removeItem"></param>
        /// <returns></returns>
        public bool PreviewRemoveSpecifiedReference(EditObjectDetectListItemViewModel removeItem)
        {
            // References are compared by object identity with the row being removed. References
            // already marked removed are ignored.
            foreach (RefObjectDetectSetting refSetting in this.refObjectList)
            {
                if (!refSetting.IsRemoved && removeItem == refSetting.Source)
                {
                    return false;
                }
            }
            return true;
        }
        #endregion
        #region 「上」下」を実行した後の参照関係の再構築
        /// <summary>
        /// 実際に上下した後の参照関係を再構築する
        /// </summary>
        public void UpdateSpecifiedReference()
        {
            // SpecifiedReference is true only when both rows have an Index and this row comes
            // strictly later. Example: this Index 2 with target 0 gives true, and with target 2 or
            // 3 gives false. IsRemoved depends only on whether the target's Index is null. If this
            // row's own Index is null, every SpecifiedReference becomes false.
            foreach (RefObjectDetectSetting item in this.refObjectList)
            {
                item.SpecifiedReference = 
                    this.Index.HasValue && item.Source.Index.HasValue &&
                    this.Index.Value > item.Source.Index.Value;
                item.IsRemoved = (item.Source.Index.HasValue == false);
            }
        }
        #endregion
        #region 名前
        /// <summary>
        /// One reference from the owning row to another row. A copied row gets its own entries,
        /// so the flags computed for one owner are not seen by another.
        /// </summary>
        public class RefObjectDetectSetting : ViewModelBase
        {
            private bool specifiedReference = true;
            public bool SpecifiedReference
            {
                get { return this.specifiedReference; }
                set
                {
                    this.specifiedReference = value;
                    RaisePropertyChanged("SpecifiedReference");
                }
            }

            private bool isRemoved = false;
            public bool IsRemoved
            {
                get { return this.isRemoved; }
                set
                {
                    this.isRemoved = value;
                    RaisePropertyChanged("IsRemoved");
                }
            }

            private EditObjectDetectListItemViewModel source;
            /// <summary>
            /// The referenced row's view model, not the raw setting;
            /// PreviewRemoveSpecifiedReference compares against this reference.
            /// </summary>
            public EditObjectDetectListItemViewModel Source
            {
                get { return this.source; }
                set
                {
                    this.source = value;
                    RaisePropertyChanged("Source");
                    RaisePropertyChanged("Caption");
                }
            }
        }
        #endregion
        #region バリデーション
        /// <summary>
        /// 名称のバリデーション
        /// </summary>
        public void ValidateCaption(HashSet<string> defaultCheckNameList)
        {
            // The per-row check runs against the names passed in. Its description becomes
            // ErrorMessage whether or not the check passed. The owner's duplicate check may later
            // overwrite both values.
            string description;
            bool result =
                AnalysisProtocolNameManager.CheckCaptionOfObjectDetect(
                    this.source.Caption, defaultCheckNameList, out description, 25);
            this.IsError = !result;
            this.ErrorMessage = description;
        }
        #endregion
        #region 画像判定名称の設定
        /// <summary>
        /// 新しい名称をセットして、ローカルで自分の名前に関わる作装置の名前を置き換えます。
        /// </summary>
        /// <param name="newName"></param>
        public void SetNewName(string newName)
        {
            // The rename runs in two passes. First, every occurrence of the old name inside each
            // method's OutputObjectName is replaced, and changed outputs are recorded as old→new.
            // Example: old "Obj1" and new "Obj3" turn output "Obj1_Mask" into "Obj3_Mask".
            string oldName = this.source.Name;
            this.source.Name = newName;
            

            // 処理中のパラメータにこのオブジェクトが入っていれば、置き換える。
            Dictionary<string, string> replaceDic = new Dictionary<string, string>();
            foreach (Welbetor.LS.ICM.Models.ModelData.Schema.ImagingMethod alp in this.source.ImagingAlgorithm)
            {
                if (alp.OutputObjectName != null)
                {
                    string oldOutputName = alp.OutputObjectName;
                    string newOutputName = oldOutputName.Replace(oldName, newName);
                    if (oldOutputName != newOutputName)
                    {
                        alp.OutputObjectName = newOutputName;
                        // Dictionary.Add throws if two methods had the same original output name.
                        replaceDic.Add(oldOutputName, newOutputName);
                    }
                }
            }
            // Second pass: object-typed string parameters whose value equals a recorded old output
            // name get the new one, so inputs stay linked to the renamed outputs.
            foreach (Welbetor.LS.ICM.Models.ModelData.Schema.ImagingMethod alp in this.source.ImagingAlgorithm)
            {
                Welbetor.LS.ICM.Models.ModelData.Primitive.ImagingMethodInfo imagingMethodInfo =
                    Welbetor.LS.ICM.Model.Models.Analysis.ImagingMethodInfoProvider.MethodInfoDic[alp.MethodName];

                foreach (IValueData param in alp.ParameterList)
                {
                    ParamValueAndInfo paramInfo = imagingMethodInfo.ParamValueAndInfos.SingleOrDefault(delegate(ParamValueAndInfo item) { return item.ParametaName == param.Name; });
                    if (paramInfo != null && paramInfo.ValueInfo is AnalysisObjectValueInfo)
                    {
                        if (param is ValueData<string>)
                        {
                            Welbetor.LS.ICM.Models.ModelData.Primitive.ValueData<string> paramVal = param as
                                Welbetor.LS.ICM.Models.ModelData.Primitive.ValueData<string>;
                            if (replaceDic.ContainsKey(paramVal.Value))
                            {
                                paramVal.Value = replaceDic[paramVal.Value];
                            }
                        }
                    }
                }
            }
        }
        #endregion
    }
}
