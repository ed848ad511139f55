/*
 * Presents one object-detection setting and its ordered imaging methods for viewing and editing.
 * SetSource builds a flat list of method view models from the setting. MakeMethodGroupToEditing
 * builds a separate, cloned set sorted into method groups, and CommitEditingToSource,
 * WriteBackEditingToSource or RollbackToPreEditing then end that editing pass. GetWork resolves
 * each method's input name to a working image, looking first at this setting's own outputs and
 * then at images supplied by the caller through GetGlovalWorkingImages. IsEditingMode decides
 * whether those lookups use the grouped editing set or the flat list.
 */
using GalaSoft.MvvmLight;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Models.Analysis;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
	public class ObjectDetectSettingViewModel : ViewModelBase
	{
		#region プロパティ
		/// <summary>
		/// Shared marker returned by GetWork when a method's input is empty or names the previous
		/// output; it is the same instance as WorkingDataViewModel.NotSpecified.
		/// </summary>
		public static readonly WorkingDataViewModel InputPreviousResult = WorkingDataViewModel.NotSpecified;
		private ObjectDetectSetting source;
		public ObjectDetectSetting Source
		{
			get => source; private set
			{
				// Name reads through Source, so it is raised here as well.
				source = value; RaisePropertyChanged("Source"); RaisePropertyChanged("Name");
			}
		}

		public ObjectDetectSettingViewModel() { }

		public ObjectDetectSettingViewModel(ObjectDetectSetting source, int index, ImagingProtocolProvider provider, Func<IEnumerable<WorkingDataViewModel>> getGlobalWorkingImages, IEnumerable<ImagingMethodViewModel> selectableMethods, Action raiseUpdateGlobalWorkingImages, Action<WorkingDataViewModel> raiseRemoveGlobalInputReference)
		{
			Index = index;
			SetSource(source, provider, getGlobalWorkingImages, selectableMethods, raiseUpdateGlobalWorkingImages, raiseRemoveGlobalInputReference);
		}

		/// <summary>
		/// ソースデータから、表示用のViewModelを構築/再構築する。
		/// </summary>
		/// <param name="source"></param>
		/// <param name="getGlobalWorkingImages"></param>
		public void SetSource(ObjectDetectSetting source, ImagingProtocolProvider provider, Func<IEnumerable<WorkingDataViewModel>> getGlobalWorkingImages,
			IEnumerable<ImagingMethodViewModel> selectableMethods, Action raiseUpdateGlobalWorkingImages, Action<WorkingDataViewModel> raiseRemoveGlobalInputReference)
		{
			Provider = provider;
			Source = source;
			AllSelectableMethods = selectableMethods;
			GetGlovalWorkingImages = getGlobalWorkingImages;
			// Makes this setting the owner of its result image, so the Index comparison in GetWork
			// can place that image in evaluation order.
			this.ResultImageViewModel.OwnedObjectDetectSetting = this;
			RaiseUpdateGlovalWorkingImages = raiseUpdateGlobalWorkingImages;
			RaiseRemoveGlovalInputReference = raiseRemoveGlobalInputReference;
			var methodInfoProvider = new ImagingMethodInfoProvider();
			// Clearing first means a repeated SetSource replaces the methods instead of appending;
			// numbering starts at 1 and follows source order.
			imagingMethodViewModels.Clear();
			var i = 1;
			// 解析手法の変換
			foreach (var eachM in source.ImagingAlgorithm)
			{
				var avm = new ImagingMethodViewModel(eachM, this, GetWork)
				{ Index = i, GetGlovalWorkingImages = GetGlovalWorkingImages, GetLocalWorkingImages = this.GetLocalWorkingImages };
				i++;
				imagingMethodViewModels.Add(avm);
			}
			// The source must hold at least one method, because Last throws
			// InvalidOperationException on an empty list; only the final method is flagged.
			this.ImagingMethodViewModels.Last().IsLastItem = true;
			// チャネル情報の取り込み
			this.Channel = AnalysisProtocolProvider.GetRefChannel(source, this.Provider.Protocol);
		}

		public ImagingProtocolProvider Provider { get; private set; }

		private WorkingDataViewModel resultImageViewModel = new WorkingDataViewModel
		{ AnalysisObjectType = EAnalysisObjectType.Object, WorkType = EWorkType.Result };
		public WorkingDataViewModel ResultImageViewModel { get => resultImageViewModel; private set => resultImageViewModel = value; }

		/// <summary>
		/// 指定した文字列をキーにWorkingDataViewModelを取得する。指定された文字列が無いときには「入力なし」ビューモデルを返す。
		/// </summary>
		/// <param name="workName"></param>
		/// <returns></returns>
		public WorkingDataViewModel GetWork(ImagingMethodViewModel vm, string workName)
		{
			// Resolution order is: empty or previous-output name, then source channel, then this
			// setting's outputs, then shared images, ending in LostReference when nothing matches.
			if (string.IsNullOrEmpty(workName))
			{
				return ObjectDetectSettingViewModel.InputPreviousResult;
			}
			else
			{
				if (workName.Contains(AnalysisProtocolNameManager.PREVIOUSOUTPUT))
				{
					return ObjectDetectSettingViewModel.InputPreviousResult;
				}
				else if (workName.Contains(AnalysisProtocolNameManager.SRCCH))
				{
					// Whatever remains after removing the SRCCH marker is parsed as the channel
					// number; if it is not a valid integer, TryParse leaves chNo at 0 and channel
					// 0 is looked up.
					var chNo_str = workName.Replace(AnalysisProtocolNameManager.SRCCH, "");
					int chNo = 0;
					int.TryParse(chNo_str, out chNo);
					return this.GetChannelImage(chNo);
				}

				// In editing mode the outputs come from the cloned methods in MethodGroups,
				// otherwise from the committed flat list; when several methods share the output
				// name, the first in order wins.
				var localImages = (this.IsEditingMode ?
					MethodGroups.SelectMany(gr => gr)
					: ImagingMethodViewModels)
					.Where(me => me.Output.Name == workName).Select(me => me.Output).ToList();
				if (localImages.Count() > 0)
				{
					return localImages.First();
				}
				else
				{
					// Only images whose owning setting has an Index no greater than the requesting
					// method's owner qualify, e.g. a method in setting 2 can use images from
					// settings 1 and 2 but not from setting 3.
					var imageViewModelCandidates = GetGlovalWorkingImages()
						.Where(o => o.Name == workName && o.OwnedObjectDetectSetting.Index <= vm.OwnedObjectDetectSetting.Index);
					if (imageViewModelCandidates.Count() > 0)
					{
						return imageViewModelCandidates.First();
					}
					else
					{
						return WorkingDataViewModel.LostReference;
					}
				}
			}
		}

		#region 対象チャネル
		private Channel channel;

		public string Caption { get => Source.Caption; }

		/// <summary>
		/// Evaluation position of this setting, compared against other settings' Index when GetWork
		/// filters shared images.
		/// </summary>
		public int Index { get; set; }

		public int ReferenceChannel
		{
			get { return Source.ReferenceChannel; }
			set
			{
				Source.ReferenceChannel = value;
				RaisePropertyChanged("ReferenceChannel");
			}
		}

		public Channel Channel
		{
			get => channel;
			set
			{
				channel = value;
				RaisePropertyChanged("Channel");
				RaisePropertyChanged("ChannelNumber");
				RaisePropertyChanged("LightSourceName");
				RaisePropertyChanged("LightSourceWaveLength");
				RaisePropertyChanged("EmissionName");
				RaisePropertyChanged("EmissionWaveLength");
			}
		}
		public string LightSourceName { get => this.channel?.LightSource?.Name; }
		public int? LightSourceWaveLength { get => this.channel?.LightSource?.WaveLength; }
		public string EmissionName { get => this.channel?.Emission?.Name; }
		public int? EmissionWaveLength { get => this.channel?.Emission?.WaveLength; }
		#endregion

		/// <summary>
		/// 現在編集中の補正手法ビューモデルの中から指定したChannelに関連するものを返す。なければnull。
		/// </summary>
		/// <param name="ch"></param>
		/// <returns></returns>
		public WorkingDataViewModel GetChannelImage(int ch)
		{
			// SingleOrDefault gives null when no channel source has this number and throws if more
			// than one does.
			return this.GetGlovalWorkingImages()
				.SingleOrDefault(w => w.WorkType == EWorkType.ChannelSource && w.SourceChannelNo == ch);
		}

		/// <summary>
		/// 編集中のすべての補正手法ビューモデルの出力作業データを取得する。
		/// </summary>
		/// <returns></returns>
		public IEnumerable<WorkingDataViewModel> GetLocalWorkingImages()
		{
			// Reads only the editing groups, so outside editing mode it returns whatever
			// MethodGroups last held.
			return this.MethodGroups.SelectMany(gr => gr, (gr, me) => me.Output);
		}

		/// <summary>
		/// 自身より評価順が後の補正オブジェクトから解析オブジェクトを含めて供給できる作業データのビューモデルを提供するデリゲートを取得/設定する。
		/// </summary>
		public Func<IEnumerable<WorkingDataViewModel>> GetGlovalWorkingImages { get; set; }

		public Action RaiseUpdateGlovalWorkingImages { get; set; }

		public Action<WorkingDataViewModel> RaiseRemoveGlovalInputReference { get; set; }


		/// <summary>
		/// すべての補正手法ビューモデルに対して、その評価順序番号の値を再設定する。
		/// </summary>
		public void ReAssignMethodsIndex()
		{
			// Numbers run on across groups in group order, e.g. groups of 2 and 3 methods get 1–2
			// and 3–5.
			var allImgMethod = this.MethodGroups
				.SelectMany(gr => gr).ToList();
			var i = 1;
			foreach (var eachMethod in allImgMethod)
				eachMethod.Index = i++;
		}

		/// <summary>
		/// このオブジェクトが提供しうる補正手法の一覧を取得/設定する
		/// </summary>
		private IEnumerable<ImagingMethodViewModel> AllSelectableMethods { get; set; }


		/// <summary>
		/// Committed methods in evaluation order, rebuilt by SetSource, CommitEditingToSource and
		/// RollbackToPreEditing.
		/// </summary>
		private ObservableCollection<ImagingMethodViewModel> imagingMethodViewModels = new ObservableCollection<ImagingMethodViewModel>();
		public ObservableCollection<ImagingMethodViewModel> ImagingMethodViewModels { get => this.imagingMethodViewModels; set => this.imagingMethodViewModels = value; }

		/// <summary>
		/// Editing-time groups, filled by MakeMethodGroupToEditing and read by commit, write-back,
		/// validation and local lookups.
		/// </summary>
		public ObservableCollection<ImagingMethodGroupViewModel> methodGroupVMs
			= new ObservableCollection<ImagingMethodGroupViewModel>();
		public ObservableCollection<ImagingMethodGroupViewModel> MethodGroups => this.methodGroupVMs;

		/// <summary>
		/// 解析条件設定途中で中断された場合のロールバック用データ
		/// </summary>
		private ImagingAlgorithm editPreviousImagingAlgorithm;

		/// <summary>
		/// EditMode中に新しいMethod ViewModel groupを作成する。
		/// </summary>
		public void MakeMethodGroupToEditing()
		{
			//画像処理手法はフラットなリストに変換した上で、
			var methodViewModels = new List<ImagingMethodViewModel>();
			var i = 1;
			// The snapshot and the view models each get their own clone, so edits touch neither
			// the source nor the snapshot until commit.
			this.editPreviousImagingAlgorithm = new ImagingAlgorithm();
			foreach (var eachModel in this.source.ImagingAlgorithm)
			{
				this.editPreviousImagingAlgorithm.Add(eachModel.Clone() as ImagingMethod);
				var avm = new ImagingMethodViewModel(eachModel.Clone() as ImagingMethod, this, GetWork);
				avm.Index = i;
				avm.GetGlovalWorkingImages = GetGlovalWorkingImages;
				avm.GetLocalWorkingImages = this.GetLocalWorkingImages;
				i++;
				methodViewModels.Add(avm);
			}

			// 新しいグループを作る
			var methodGroupViewModels = GroupingRule.Default
				.Select(mtype => new ImagingMethodGroupViewModel(mtype, this)).ToList();

			foreach (var gvm in methodGroupViewModels)
			{
				// A method whose type fits no group in GroupingRule.Default is left out of the
				// editing set, and one fitting several groups is added to each of them.
				var models = methodViewModels.Where(im => gvm.AnalysisMethodTypes.Contains(im.AnalysisMethodType));
				if (models != null)
					gvm.SetSource(models, this.GetLocalWorkingImages, this.AllSelectableMethods);
			}
			// リストの最後の要素に印を付ける
			methodGroupViewModels.Last().IsLastItem = true;

			// 編集用のグループで表示を置き換える。
			MethodGroups.Clear();
			// Clearing and refilling keeps the existing collection instance, so change
			// notifications reach anything observing MethodGroups.
			foreach (var vm in methodGroupViewModels)
				MethodGroups.Add(vm);
		}

		/// <summary>
		/// EditingModeで編集したModelを仮置きしているところから、正規コレクションに写す。
		/// </summary>
		public void CommitEditingToSource()
		{
			// Commit編集中の内部を消去して。
			Source.ImagingAlgorithm.Clear();
			// Both lists are rebuilt from the groups in group order, so the committed order
			// follows the grouping rather than the order before editing.
			ImagingMethodViewModels.Clear();

			// 新規群を登録する
			var setS = this.MethodGroups
				.SelectMany(gr => gr);
			foreach (var each in setS)
			{
				each.CommitToSource();
				// The editing view models themselves become the committed ones.
				ImagingMethodViewModels.Add(each);
				Source.ImagingAlgorithm.Add(each.Source);
				each.IsLastItem = false;
			}
			// setS is a lazy query enumerated again here; the flag was cleared on every method, so
			// only the final one ends up marked, and an empty set makes Last throw.
			setS.Last().IsLastItem = true;
		}

		/// <summary>
		/// 編集中に異常検知があっても、強制的に正規コレクションに適用する
		/// </summary>
		public bool WriteBackEditingToSource(ImagingMethodViewModel terminateMethod)
		{
			// Writes methods in group order up to and including terminateMethod and returns true;
			// if it is never reached, all methods are written and false is returned. The flat list
			// and IsLastItem flags are left as they were.
			Source.ImagingAlgorithm.Clear();

			// 新規群を登録する
			var setS = this.MethodGroups.SelectMany(gr => gr);
			foreach (var each in setS)
			{
				each.CommitToSource();
				Source.ImagingAlgorithm.Add(each.Source);
				if (each == terminateMethod)
				{
					return true;
				}
			}
			return false;
		}

		public void RollbackToPreEditing()
		{
			// Restores the snapshot taken by MakeMethodGroupToEditing by assigning that object
			// itself, so it becomes the live algorithm list; until MakeMethodGroupToEditing has
			// run, the field is still null.
			this.Source.ImagingAlgorithm = this.editPreviousImagingAlgorithm;
			ImagingMethodViewModels.Clear();
			var index = 1;
			foreach (var eachM in Source.ImagingAlgorithm)
			{
				var avm = new ImagingMethodViewModel(eachM, this, GetWork);
				avm.GetGlovalWorkingImages = GetGlovalWorkingImages;
				avm.GetLocalWorkingImages = this.GetLocalWorkingImages;
				avm.Index = index;
				ImagingMethodViewModels.Add(avm);
				index++;
			}
			ImagingMethodViewModels.Last().IsLastItem = true;
		}



		public bool Verified
		{
			// True when no method in any group reports an error, including when there are no
			// groups.
			get => this.MethodGroups.All(gr => gr.All(met => !met.IsErrorOccurring));
		}

		internal void CheckOrderInputReference()
		{
			// The list is copied first, so the loop runs over the methods present when it starts;
			// each method checks its input order and then validates its input.
			foreach (var each in this.MethodGroups
				.SelectMany(grp => grp)
				.ToList())
			{
				each.CheckOrderInputReference();
				each.ValidateInput();
			}
		}

		internal void RaiseUpdateUsableWorkingImages()
		{
			foreach (var each in this.MethodGroups.SelectMany(grp => grp))
			{
				each.UpdateUsableWorkingImages();
			}
			// After each method refreshes its usable images, the owner is notified through the
			// callback passed to SetSource.
			this.RaiseUpdateGlovalWorkingImages();
		}
		#endregion

		public string Name => Source.Name;

		private bool isLinkObject;
		public bool IsLinkObject
		{
			get { return isLinkObject; }
			// DoSinglePreview depends on both flags, so each setter raises it.
			set { isLinkObject = value; RaisePropertyChanged("IsLinkObject"); RaisePropertyChanged("DoSinglePreview"); }
		}
		private bool isIdle;
		public bool IsIdle
		{
			get { return isIdle; }
			set { isIdle = value; RaisePropertyChanged("IsIdle"); RaisePropertyChanged("DoSinglePreview"); }
		}
		public bool DoSinglePreview => isIdle && isLinkObject;

		public bool IsEditingMode { get; set; }

		/// <summary>
		/// Both commands are read from the shared main view model every time the property is
		/// accessed.
		/// </summary>
		public ICommand StartSingleObjectAnalysisCommand => MainViewModel.Current.MainCommands.StartSingleObjectAnalysisCommand;
		public ICommand StopSingleObjectAnalysisCommand => MainViewModel.Current.MainCommands.StopSingleObjectAnalysisCommand;
	}
}
