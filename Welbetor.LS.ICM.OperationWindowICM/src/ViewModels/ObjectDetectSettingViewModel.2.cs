/*
 * Wraps one object-detect setting and its list of imaging methods for viewing and editing, and
 * resolves the named inputs those methods refer to. SetSource builds one ImagingMethodViewModel
 * per method in the source algorithm and looks up the reference channel. Editing works on clones:
 * MakeMethodGroupToEditing snapshots the source list and sorts cloned methods into groups.
 * CommitEditingToSource or WriteBackEditingToSource then writes the group contents back, or
 * RollbackToPreEditing restores the snapshot. GetWork and GetChannelImage resolve input names
 * against local outputs, source channels and other settings' outputs, reached through callbacks
 * supplied by the owner.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Models.Analysis;
using Welbetor.LS.ICM.Model.Common;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Welbetor.LS.ICM.Util;
using System.Windows.Input;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// 客体抽出設定となる撮影メソッドのViewModelです。
    /// </summary>
    /// <remarks>
    /// 解析モード固有の項目として<see cref="Source"/>プロパティを使用して<see cref="ObjectDetectSetting"/>オブジェクトを参照します。<br/>
    /// <see cref="Source"/>プロパティは解析モードに固有なのでViewModel生成時には後からデータをセットするように対応されています。
    /// </remarks>
    public class ObjectDetectSettingViewModel : ViewModelBase
    {
        #region Fields ---------------------------------------------
        /// <summary>
        /// Shared static marker returned by GetWork for empty or previous-output references. It is
        /// the same object as WorkingDataViewModel.NotSpecified, so reference checks against either
        /// one match.
        /// </summary>
        public static readonly WorkingDataViewModel InputPreviousResult = WorkingDataViewModel.NotSpecified;
        private ObjectDetectSetting source = null;
        private Channel channel = null;
        /// <summary>
        /// Output of this setting as a whole; SetSource links it back to this instance.
        /// </summary>
        private WorkingDataViewModel resultImageViewModel = new WorkingDataViewModel() { AnalysisObjectType = EAnalysisObjectType.ObjectDetect, WorkType = EWorkType.Result };
        /// <summary>
        /// Snapshot of the source method list taken by MakeMethodGroupToEditing. It stays null
        /// until then and is what RollbackToPreEditing restores.
        /// </summary>
        private ImagingAlgorithm editPreviousImagingAlgorithm = null;

        private ObservableCollection<ImagingMethodViewModel> imagingMethodViewModels = new ObservableCollection<ImagingMethodViewModel>();

        private bool isLinkObject = false;
        private bool isIdle = false;

        #endregion ---------------------------------------------

        /// <summary>
        /// インスタンスを初期化します。
        /// </summary>
        public ObjectDetectSettingViewModel()
            : base()
        {
        }

        #region Procs ---------------------------------------------

        /// <summary>
        /// 参照する客体抽出設定を取得、設定します
        /// </summary>
        public ObjectDetectSetting Source
        {
            get { return this.source; }
            private set
            {
                this.source = value;
                this.RaisePropertyChanged("Source");
                // Name reads through Source, so its change is announced together with it.
                this.RaisePropertyChanged("Name");
            }
        }

        public ObjectDetectSettingViewModel(ObjectDetectSetting source, int index, ImagingProtocolProvider provider, Func<IEnumerable<WorkingDataViewModel>> getGlovalWorkingImages, IEnumerable<ImagingMethodViewModel> selectableMethods
                        , Action raiseUpdateGlovalWorkingImages, Action<WorkingDataViewModel> raiseRemoveGlovalInputReference)
        {
            // Index is what GetWork compares against other settings' indices when it resolves
            // outputs across settings.
            this.Index = index;
            this.SetSource(source, provider, getGlovalWorkingImages, selectableMethods, raiseUpdateGlovalWorkingImages, raiseRemoveGlovalInputReference);
        }

        public void SetSource(ObjectDetectSetting source, ImagingProtocolProvider provider, Func<IEnumerable<WorkingDataViewModel>> getGlovalWorkingImages, IEnumerable<ImagingMethodViewModel> selectableMethods
            , Action raiseUpdateGlovalWorkingImages, Action<WorkingDataViewModel> raiseRemoveGlovalInputReference)
        {
            // Provider has to be assigned first, because the channel lookup at the end of this
            // method reads Provider.Protocol.
            this.Provider = provider;
            this.Source = source;
            this.AllSelectableMethods = selectableMethods;
            this.GetGlovalWorkingImages = getGlovalWorkingImages;
            // Linking the result to this setting lets GetWork compare the owner indices of global
            // outputs.
            this.ResultImageViewModel.OwnedObjectDetectSetting = this;
            this.RaiseUpdateGlovalWorkingImages = raiseUpdateGlovalWorkingImages;
            this.RaiseRemoveGlovalInputReference = raiseRemoveGlovalInputReference;
            
            ImagingMethodInfoProvider infoprov = new ImagingMethodInfoProvider();

            // Clearing first lets SetSource run again on the same instance and replace the earlier
            // method view models.
            imagingMethodViewModels.Clear();
            // Method indices are 1-based in source order, so three methods get 1, 2 and 3.
            int index = 1;
            foreach(ImagingMethod method in source.ImagingAlgorithm)
            {                
                // Each method resolves its inputs through GetWork with itself as the caller, and
                // receives both the global and the local image lookups.
                ImagingMethodViewModel vm = new ImagingMethodViewModel(method, this, (imvm, workName) => GetWork(imvm, workName)) { Index = index, GetGlovalWorkingImages = this.GetGlovalWorkingImages, GetLocalWorkingImages = this.GetLocalWorkingImages };
                index++;
                imagingMethodViewModels.Add(vm);
            }
            // Last() throws on an empty sequence, so the source algorithm must hold at least one
            // method. Only the final view model gets the last-item flag.
            imagingMethodViewModels.Last().IsLastItem = true;
            this.Channel = AnalysisProtocolProvider.GetRefChannel(source, this.Provider.Protocol);
        }

        public ImagingProtocolProvider Provider { get; private set; }

        public WorkingDataViewModel ResultImageViewModel
        {
            get { return this.resultImageViewModel; }
            private set { this.resultImageViewModel = value; }
        }

        /// <summary>
        /// 作業名称を元に、作業データを取得する
        /// </summary>
        /// <param name="workName"></param>
        /// <returns></returns>
        public WorkingDataViewModel GetWork(ImagingMethodViewModel vm, string workName)
        {
            // workNameと一致する出力先名を持つもの
            if(string.IsNullOrEmpty(workName)){
                // An empty name means no explicit input and is treated the same as a
                // previous-output reference.
                return InputPreviousResult;
            }

            if(workName.Contains(AnalysisProtocolNameManager.PREVIOUSOUTPUT))
            {
                return InputPreviousResult;
            }
            if(workName.Contains(AnalysisProtocolNameManager.SRCCH))
            {// 0_Ch1という文字列が来る
                // The channel marker is stripped and the rest parsed as a number. If parsing
                // fails, TryParse leaves 0 and the lookup runs for channel 0.
                string value = workName.Replace(AnalysisProtocolNameManager.SRCCH, "");
                int intvalue = 0;
                int.TryParse(value, out intvalue);
                return GetChannelImage(intvalue);
            }
           
            // In editing mode the grouped clones are searched, otherwise the committed list, so a
            // lookup sees the outputs currently being worked on.
            var methods = this.IsEditingMode ? MethodGroups.SelectMany(gr => gr, (gr, me) => me) : ImagingMethodViewModels.Select(me => me);
            // Outputs of this setting's own methods are tried first, by exact name; if names
            // repeat, the first match wins.
            var myresult = methods.Where(me => me.Output.Name == workName).Select(me => me.Output).ToList();
            if(myresult.Count() > 0){
                return myresult.First();
            }else{
                // Outputs from other settings count only if their owner's Index is not greater
                // than the caller's. For example, a method in the setting at index 2 may use
                // outputs from settings 1 and 2, but not 3.
                var otherResult = GetGlovalWorkingImages().Where(o => o.Name == workName && o.OwnedObjectDetectSetting.Index <= vm.OwnedObjectDetectSetting.Index);
                if(otherResult.Count() > 0)
                {
                    return otherResult.First();
                }
            }
            // Returned when nothing matches, as a marker distinct from the not-specified one.
            return WorkingDataViewModel.LostReference;
        }

        public WorkingDataViewModel GetChannelImage(int ch)
        {
            // SingleOrDefault yields null when no source image has that channel number, and throws
            // when more than one does.
            var result = GetGlovalWorkingImages().SingleOrDefault(w => w.WorkType == EWorkType.Source && w.SourceChannelNo == ch);
            return result;
        }

        /// <summary>
        /// 客体抽出設定のキャプションを取得します
        /// </summary>
        public string Caption
        {
            // Caption, Name and ReferenceChannel read Source directly, so they need SetSource to
            // have run.
            get { return this.Source.Caption; }
        }

        /// <summary>
        /// 表示順を含むインデックスを取得または設定します
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// 参照チャンネルを取得または設定します
        /// </summary>
        public int ReferenceChannel
        {
            get { return this.Source.ReferenceChannel; }
            set
            {
                // Writes straight into the model; the Channel object is not looked up again here.
                this.Source.ReferenceChannel = value;
                RaisePropertyChanged("ReferenceChannel");
            }
        }

        /// <summary>
        /// チャンネルのViewModelを取得または設定します
        /// </summary>
        public Channel Channel
        {
            get { return this.channel; }
            set
            {
                this.channel = value;
                // The four channel detail properties are computed from channel, so all of them are
                // announced whenever it changes.
                this.RaisePropertyChanged("Channel");
                this.RaisePropertyChanged("ChannelNumber");
                this.RaisePropertyChanged("LightSourceName");
                this.RaisePropertyChanged("LightSourceWaveLength");
                this.RaisePropertyChanged("EmissionName");
                this.RaisePropertyChanged("EmissionWaveLength");
            }
        }

        /// <summary>
        /// チャンネルの照明名称を取得します
        /// </summary>
        public string LightSourceName
        {
            get {
                // Returns null when either the channel or its light source is missing, so bindings
                // show nothing instead of failing.
                if(channel == null || channel.LightSource == null)
                {
                    return null;
                }
                return this.channel.LightSource.Name;
            }
        }

        /// <summary>
        /// チャンネルの照明波長を取得します
        /// </summary>
        public int? LightSourceWaveLength
        {
            get {
                if (channel == null || channel.LightSource == null)
                {
                    return null;
                }
                return this.channel.LightSource.WaveLength;
            }
        }

        /// <summary>
        /// チャンネルの蛍光蛋白名称を取得します
        /// </summary>
        public string EmissionName
        {
            get {
                // The emission getters follow the same null rule as the light-source ones.
                if (channel == null || channel.Emission == null)
                {
                    return null;
                }
                return this.channel.Emission.Name;
            }
        }

        /// <summary>
        /// チャンネルの蛍光蛋白波長を取得します
        /// </summary>
        public int? EmissionWaveLength
        {
            get
            {
                if (channel == null || channel.Emission == null)
                {
                    return null;
                }
                return this.channel.Emission.WaveLength;
            }
        }

        /// <summary>
        /// このSettingに使われているWorkingDataViewModelをリストにして返す
        /// </summary>
        /// <returns></returns>
        public IEnumerable<WorkingDataViewModel> GetLocalWorkingImages()
        {
            // This reads MethodGroups whether or not editing mode is on. It yields nothing until
            // MakeMethodGroupToEditing has filled the groups.
            return MethodGroups.SelectMany(gr => gr, (gr, me) => me.Output);
        }

        /// <summary>
        /// 現在定義されているWorkingDataViewModelをリストにして返す
        /// </summary>
        /// <returns></returns>
        public Func<IEnumerable<WorkingDataViewModel>> GetGlovalWorkingImages {
            get;
            set;
        }
        /// <summary>
        /// These callbacks are supplied by the owner through SetSource.
        /// RaiseUpdateUsableWorkingImages calls RaiseUpdateGlovalWorkingImages without a null
        /// check.
        /// </summary>
        public Action RaiseUpdateGlovalWorkingImages
        {
            get;
            set;
        }
        public Action<WorkingDataViewModel> RaiseRemoveGlovalInputReference
        {
            get;
            set;
        }

        /// <summary>
        /// 全データのIndex再付与
        /// グループ間移動したときなどに呼ぶ
        /// </summary>
        public void ReAssignMethodsIndex()
        {
            // Numbers follow group order, then order within each group, so after a method moves
            // between groups the indices run 1, 2, 3 with no gaps.
            var mList = this.MethodGroups.SelectMany(gr => gr, (gr, me) => me).ToList();
            int i = 1;
            foreach(ImagingMethodViewModel im in mList)
            {
                im.Index = i++;
            }
        }

        #endregion ---------------------------------------------
        /// <summary>
        /// データ作成時に利用できるすべての撮影メソッドViewModelを取得または設定します
        /// </summary>
        private IEnumerable<ImagingMethodViewModel> AllSelectableMethods { get; set; }

        /// <summary>
        /// 新規作成、編集時に使用するメソッドViewModelリストを取得します
        /// </summary>
        public ObservableCollection<ImagingMethodViewModel> ImagingMethodViewModels { get { return this.imagingMethodViewModels; } set { this.imagingMethodViewModels = value; } }

        /// <summary>
        /// プロファイルに保存されている撮影メソッドリストをViewModelリストに複製して編集モードに入ります
        /// </summary>
        public void MakeMethodGroupToEditing()
        {
            var outputList = new List<ImagingMethodViewModel>();
            int index = 1;
            
            // The snapshot and the edited view models get separate clones, so edits touch neither
            // the source list nor the snapshot until a commit.
            this.editPreviousImagingAlgorithm = new ImagingAlgorithm();
            foreach(var method in this.source.ImagingAlgorithm)
            {
                ImagingMethod pre = method.Clone() as ImagingMethod;
                this.editPreviousImagingAlgorithm.Add(pre);
                // Indices here follow source order, and the grouping below can reorder methods
                // without renumbering them.
                ImagingMethodViewModel vm = new ImagingMethodViewModel(method.Clone() as ImagingMethod, this, (imvm, workName) => GetWork(imvm, workName)) { Index = index, GetGlovalWorkingImages = this.GetGlovalWorkingImages, GetLocalWorkingImages = this.GetLocalWorkingImages };
                index++;
                outputList.Add(vm);
            }

            // One group is created per entry of GroupingRule.Default, in that order.
            var gList = GroupingRule.Default.Select(mType => new ImagingMethodGroupViewModel(mType, this)).ToList();
            // 撮影メソッド側を捌く
            foreach(var gvm in gList)
            {
                // A method goes into every group whose type list contains its type. A method whose
                // type is in no list appears in no group.
                var gmList = outputList.Where(im => gvm.AnalysisMethodTypes.Contains(im.AnalysisMethodType));
                if (gmList != null)
                {
                    gvm.SetSource(gmList, () =>
                        {
                            return this.GetLocalWorkingImages();
                        }, this.AllSelectableMethods);
                }
            }
            // Last() needs GroupingRule.Default to produce at least one group.
            gList.Last().IsLastItem = true;
            
            // The existing collection is refilled rather than replaced, so bindings to
            // MethodGroups stay attached.
            this.MethodGroups.Clear();
            foreach(var gr in gList)
            {
                this.MethodGroups.Add(gr);
            }
        }

        /// <summary>
        /// すべてのMethodViewModelをModelDataに書き戻します
        /// </summary>
        public void CommitEditingToSource()
        {
            // Both lists are rebuilt from the group contents in group order, and the edited clones
            // themselves become the new source entries.
            this.Source.ImagingAlgorithm.Clear();
            this.ImagingMethodViewModels.Clear();
            var methods = MethodGroups.SelectMany(gr => gr, (gr, me) => me);
            foreach(var item in methods)
            {
                // Each view model pushes its edits into its own Source before that Source is added
                // to the model list.
                item.CommitToSource();
                this.ImagingMethodViewModels.Add(item);
                this.Source.ImagingAlgorithm.Add(item.Source);
                // The flag is cleared on every item and set again only on the final one; if the
                // groups are empty, Last() throws.
                item.IsLastItem = false;
            }
            methods.Last().IsLastItem = true;
        }

        /// <summary>
        /// 指定メソッドがソースモデルに書き戻されたことを返します。
        /// </summary>
        /// <param name="terminateMethod"></param>
        /// <returns></returns>
        public bool WriteBackEditingToSource(ImagingMethodViewModel terminateMethod)
        {
            // Writing stops after terminateMethod, so the source list ends up holding only the
            // methods up to and including it. ImagingMethodViewModels is left unchanged.
            this.Source.ImagingAlgorithm.Clear();
            var methods = MethodGroups.SelectMany(gr => gr, (gr, me) => me);
            foreach (var item in methods)
            {
                item.CommitToSource();
                this.Source.ImagingAlgorithm.Add(item.Source);
                // This is a reference comparison. If terminateMethod is in no group, every method
                // is written and false is returned.
                if (item == terminateMethod) return true;
            }
            return false;
        }

        /// <summary>
        /// 編集前の撮影メソッドリストにロールバックします
        /// </summary>
        public void RollbackToPreEditing()
        {
            // 編集に引き出されている工程をすべて定例の状態に戻します。
            this.Source.ImagingAlgorithm = this.editPreviousImagingAlgorithm;
            // Needs MakeMethodGroupToEditing to have run first. The snapshot object itself becomes
            // the source list, and new view models wrap its entries.
            this.ImagingMethodViewModels.Clear();
            int index = 1;
            foreach (var method in this.Source.ImagingAlgorithm)
            {
                ImagingMethodViewModel im = new ImagingMethodViewModel(method, this, (imvm, workName) => GetWork(imvm, workName)) { Index = index, GetGlovalWorkingImages = this.GetGlovalWorkingImages, GetLocalWorkingImages = this.GetLocalWorkingImages };
                ImagingMethodViewModels.Add(im);
                index++;
            }
            // As in SetSource, the restored list must not be empty.
            ImagingMethodViewModels.Last().IsLastItem = true;
        }

        #region -- Property used in verification --

        /// <summary>
        /// 客体抽出設定に含まれる撮影メソッドの内、一つもエラーがないか?を返します
        /// </summary>
        public bool Verified
        {
            get
            {
                // All over an empty collection is true, so a setting with no groups counts as
                // verified.
                return this.MethodGroups.All(gr => gr.All(met => !met.IsErrorOccurring));
            }
        }

        #endregion -- Property used in verification --

        #region -- Processing used in verification --

        /// <summary>
        /// データグロバルな整合性検証処理と競合をフラグアップする
        /// </summary>
        internal void CheckOrderInputReference()
        {
            var methods = this.MethodGroups.SelectMany(grp => grp, (grp, met) => met);
            foreach (var method in methods.ToList()) // ToList()をしないと列挙中のコレクションを変更しています的な例外発生します.
            {
                // For each method, the order check runs before input validation.
                method.CheckOrderInputReference();
                method.ValidateInput();
            }
        }

        internal void RaiseUpdateUsableWorkingImages()
        {
            foreach(var method in MethodGroups.SelectMany(grp => grp, (grp, met) => met))
            {
                // Every method refreshes its usable images first, and only then is the owner told
                // to refresh the global list.
                method.UpdateUsableWorkingImages();
            }
            RaiseUpdateGlovalWorkingImages();
        }

        #endregion -- Processing used in verification --

        /// <summary>
        /// 客体抽出設定名(表示用)を取得します
        /// </summary>
        public string Name
        {
            get { return this.Source.Name; }
        }

        /// <summary>
        /// リンクオブジェクトフラグを取得, 設定します
        /// </summary>
        public bool IsLinkObject
        {
            get { return this.isLinkObject; }

            set
            {
                this.isLinkObject = value;
                this.RaisePropertyChanged("IsLinkObject");
                // DoSinglePreview depends on both flags, so each setter announces it.
                this.RaisePropertyChanged("DoSinglePreview");
            }
        }

        /// <summary>
        /// アイドルフラグを取得, 設定します
        /// </summary>
        public bool IsIdle
        {
            get { return this.isIdle; }

            set
            {
                this.isIdle = value;
                this.RaisePropertyChanged("IsIdle");
                this.RaisePropertyChanged("DoSinglePreview");
            }
        }

        /// <summary>
        /// 単一客体の解析を実行中か否か?を取得します
        /// </summary>
        public bool DoSinglePreview
        {
            get
            {
                // True only when the setting is both idle and marked as a link object.
                return this.isIdle && this.isLinkObject;
            }
        }

        /// <summary>
        /// 編集モード動作中の撮影メソッドグループリスト
        /// </summary>
        public ObservableCollection<ImagingMethodGroupViewModel> methodGroupVMs = new ObservableCollection<ImagingMethodGroupViewModel>();
        /// <summary>
        /// Returns the public methodGroupVMs field itself; within this class it is filled by
        /// MakeMethodGroupToEditing.
        /// </summary>
        public ObservableCollection<ImagingMethodGroupViewModel> MethodGroups { get { return this.methodGroupVMs; } }

        /// <summary>
        /// EditModeかどうか
        /// </summary>
        public bool IsEditingMode
        {
            // Chooses which list GetWork searches; changes to it raise no property notification.
            get;
            set;
        }

        public ICommand StartSingleObjectAnalysisCommand
        {
            get {
                // Both commands come from MainViewModel.Current, which must exist when a binding
                // reads them.
                return MainViewModel.Current.MainCommands.StartSingleObjectAnalysisCommand;
            }
        }
        public ICommand StopSingleObjectAnalysisCommand
        {
            get
            {
                return MainViewModel.Current.MainCommands.StopSingleObjectAnalysisCommand;
            }
        }
    }
}
