/*
 * Presents the acquisition settings for each channel of the current imaging protocol and writes
 * most edits straight back into that protocol. It rebuilds the channel list from the protocol's
 * channels, or from a sub item's channels when one is current. On each rebuild it resets the gain
 * and binning selectors, attaches the Rec and Z-stack rule callbacks, restores the selection, and
 * then re-clamps exposure against limits supplied through delegates that the owner can replace.
 * Selection is shared state: the SelectedChannelView setter mirrors it into
 * MeasurementSetting.SelectedChannel and hooks the selected view's exposure callbacks. The public
 * handlers are meant to be subscribed to measurement, status and sub item events, and each one
 * re-runs part of this pipeline.
 */
using GalaSoft.MvvmLight;

using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System;
using System.Windows;

using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.ViewModels;


using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.Controls;
using Welbetor.LS.ICM.OperationWindowICM.Commands;
using Welbetor.LS.ICM.Models.ModelData.Migration;
using Welbetor.LS.ICM.Model.Models.R104;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
	/// <summary>
	/// This class contains properties that a View can data bind to.
	/// <para>
	/// Use the <strong>mvvminpc props</strong> snippet to add bindable properties to this ViewModel.
	/// </para>
	/// <para>
	/// You can also use Blend to data bind with the tool's support.
	/// </para>
	/// <para>
	/// See http://www.galasoft.ch/mvvm/getstarted
	/// </para>
	/// </summary>
    public class ChannelAcquisitionSettingViewModel : ViewModelBase
    {
		/// <summary>
		/// 測定設定参照Alias
		/// </summary>
		private AliasObject<ProtocolProvider> sourceMesurementSettingArias;

		/// <summary>
		/// 装置プロパイダ
		/// </summary>
		private EquipmentProvider equipmentProvider;

		/// <summary>
		/// 測定コンテキストビューモデル
		/// </summary>
		private MeasurementContextViewModel measurementContextViewModel;

		/// <summary>
		/// チャンネル表示ビューモデルのコレクション
		/// </summary>
		private ObservableCollection<ChannelViewModel> channelViews = new ObservableCollection<ChannelViewModel>();

		/// <summary>
		/// 選択されたチャンネル表示ビューモデル
		/// </summary>
		private ChannelViewModel selectedChannelView;

		/// <summary>
		/// ビニングタイプ
		/// </summary>
		private ObservableCollection<TypeSelectorViewModel> binningTypes;
				
		/// <summary>
		/// 選択されたビニングタイプ
		/// </summary>
		private TypeSelectorViewModel selectedBinningType;

		/// <summary>
		/// 露光時間デフォルト値
		/// </summary>
		private const int DEFAULT_MIN_EXPOSURE_MS = 50;
		/// <summary>
		/// Returned by the default GetCalculatedMaxExposure. The minimum constant above (50) is the
		/// default minimum, and it is also the width that ChannelZStackModeHederWidth returns.
		/// </summary>
		private const int DEFAULT_MAX_EXPOSURE_MS = 10000;

		/// <summary>
		/// 露光時間変更時に呼び出すアクション
		/// </summary>
		public Action<ChannelAcquisitionSettingViewModel> ExposureRangeChanged = (ChannelAcquisitionSettingViewModel vm) => { return; };

		/// <summary>
		/// 取得条件設定変更時に呼び出すアクション
		/// </summary>
		public Action AcquisitionSettingChanged = () => { return; };

		/// <summary>
		/// 計算された最小露光時間
		/// </summary>
		public Func<int> GetCalculatedMinExposure = () => DEFAULT_MIN_EXPOSURE_MS;

		/// <summary>
		/// 計算された最大露光時間
		/// </summary>
		public Func<int> GetCalculatedMaxExposure = () => DEFAULT_MAX_EXPOSURE_MS;

		/// <summary>
		/// 幾何補正が有効か否か
		/// </summary>
		private bool isGeometricCorrectionEnabled;

		/// <summary>
		/// シャッター管理のキャプション
		/// </summary>
		private string doShutterManagementCaption = "Shutter management";

		/// <summary>
		/// シャッター管理の説明文
		/// </summary>
		private string doShutterManagementDescription = "Mechanical excitation shutter open/close management on the every exposure.";

		/// <summary>
		/// フラットフィールド補正のキャプション
		/// </summary>
		private string flatFieldCorrectionCaption = "Flat Field";

		/// <summary>
		/// フラットフィールド補正の説明文
		/// </summary>
		private string flatFieldCorrectionDescription = "Flat Field Correction ON/OFF";

		/// <summary>
		/// 色収差補正のキャプション
		/// </summary>
		private string geometricCorrectionCaption = "Chromatic Aberration";

		/// <summary>
		/// 色収差補正の説明文
		/// </summary>
		private string geometricCorrectionDescription = "Chromatic aberration of magnification Correction ON/OFF";

		/// <summary>
		/// レーザー増強のキャプション
		/// </summary>
		private string laserEnhancementCaption = "Laser Enhancement";

		/// <summary>
		/// レーザー増強の説明文
		/// </summary>
		private string laserEnhancementDescription = "Laser Enhancement ON/OFF";

		/// <summary>
		/// コンフォーカルディスク回転速度のキャプション
		/// </summary>
		public string pinholeDiskSpeedCaption = "Pinhole Disk Speed";


		/// <summary>
		/// コンフォーカルディスク回転速度の単位
		/// </summary>
		public string pinholeDiskSpeedUnit = "rpm";

		/// <summary>
		/// コンストラクタです
		/// </summary>
		public ChannelAcquisitionSettingViewModel(
			AliasObject<ProtocolProvider> sourceMesurementSettingArias, 
			EquipmentProvider equipmentProvider,
			MeasurementContextViewModel measurementContextViewModel)
		{
			// References of Singletons
			this.SourceMesurementSettingArias = sourceMesurementSettingArias;
			this.EquipmentProvider = equipmentProvider;
			this.MeasurementContextViewModel = measurementContextViewModel;
		}

		/// <summary>
		/// 測定設定参照Alias
		/// </summary>
		public AliasObject<ProtocolProvider> SourceMesurementSettingArias
		{
			get { return this.sourceMesurementSettingArias; }
			set
			{
				this.sourceMesurementSettingArias = value;
			}
		}

		//ItemGroupView MeasureItem.
		public ImagingProtocolProvider MeasurementSetting
		{
			// Resolved through the alias on every access, so each property below follows the
			// protocol the alias currently targets. It throws if Target is null.
			get { return this.SourceMesurementSettingArias.Target.Imaging; }
		}

		/// <summary>
		/// 装置プロパイダ
		/// </summary>
		public EquipmentProvider EquipmentProvider
		{
			get { return this.equipmentProvider; }
			set
			{
				this.equipmentProvider = value;
			}
		}

		/// <summary>
		/// 測定コンテキストビューモデル
		/// </summary>
		public MeasurementContextViewModel MeasurementContextViewModel
		{
			get { return this.measurementContextViewModel; }
			set
			{
				this.measurementContextViewModel = value;
			}
		}

		/// <summary>
		/// 取得チャンネル設定ビューモデルのコレクション
		/// </summary>
		public ObservableCollection<ChannelViewModel> ChannelViews
		{
			// Replacing the collection raises no notification of its own. The handlers below raise
			// "ChannelViews" after they rebuild the list.
			get { return this.channelViews; }
			set
			{
				this.channelViews = value;
			}
		}

		/// <summary>
		/// 選択された取得チャンネル設定ビューモデル
		/// </summary>
		public ChannelViewModel SelectedChannelView
		{
			get { return this.selectedChannelView; }
			set
			{
				this.selectedChannelView = value;
				// Keeps the model's selected channel equal to the source channel of the selected
				// view. A null selection clears the model's selection too.
				this.MeasurementSetting.SelectedChannel = (this.selectedChannelView != null) ? this.selectedChannelView.SourceChannel : null;
				this.RaisePropertyChanged("SelectedChannelView");

				if (this.selectedChannelView != null)
				{
					// The callbacks are hooked only on the view being selected, and they overwrite
					// any earlier delegate. Views selected before keep whatever delegates they
					// had, because nothing here clears them.
					this.selectedChannelView.ExposureChanged = (int exp) => {
						this.AcquisitionSettingChanged();
					};
					this.selectedChannelView.ExposureRangeChanged = (int min, int max) => {
						this.ExposureRangeChanged(this);
					};
				}
			}
		}

		/// <summary>
		/// Zスタッキングモードのヘッダークリックのボタンの伸縮幅
		/// </summary>
		public double ChannelZStackModeHederWidth
		{
			get
			{
				// Returns 0 when no channel uses WideField or ConfocalFluorescence, and 50
				// otherwise. For example, channels [WideField, other] give 50, while channels of
				// other methods only give 0.
				return this.ChannelViews.ToList().Where(item => 
					item.SourceChannel.Method == MethodType.WideField || 
					item.SourceChannel.Method == MethodType.ConfocalFluorescence).Count() == 0 ? 0 : DEFAULT_MIN_EXPOSURE_MS;
			}
		}

		/// <summary>
		/// 画面表示を更新
		/// </summary>
		/// <param name="chIndex"></param>
		public bool SelectChannelFromIndex(int chIndex)
		{
			// SingleOrDefault throws if two views share the same Number. When no view matches, the
			// method returns false and the selection is left untouched.
			ChannelViewModel foundChv
				 = this.ChannelViews.SingleOrDefault(chv0 => chv0.Number == chIndex);
			if (foundChv == null)
			{
				return false;
			}
			SelectedChannelView = foundChv;
			return true;
		}

		public void UpdateMeasurementSetting()
		{
			this.ReCreateChannelViewModels();

			// The views wrap the protocol's own Channel objects, so a reference match finds the
			// view for the model's selected channel. This overrides whatever selection the rebuild
			// restored, but only when a match exists.
			ChannelViewModel selected = ChannelViews.SingleOrDefault(chvm => chvm.SourceChannel == MeasurementSetting.SelectedChannel);
			if (selected != null)
			{
				SelectedChannelView = selected;
			}

			this.RaisePropertyChanged("ChannelViews");
			this.RaisePropertyChanged("Binning");
			this.RaisePropertyChanged("MeasurementSetting");
			this.RaisePropertyChanged("DoFlatFieldCorrection");
			this.RaisePropertyChanged("DoGeometricCorrection");
			this.RaisePropertyChanged("PinholeDiskSpeed");
			this.RaisePropertyChanged("DoLaserEnhancement");
		}

		public void ChannelRegisted(object sender, EventArgs e)
		{
			// Unlike UpdateMeasurementSetting, this matches by channel Number. If no view has that
			// number, the selection becomes null, and the setter then also clears the model's
			// SelectedChannel.
			this.ReCreateChannelViewModels();
			// 設定値がなくなってしまう不具合の暫定対応
			if (ChannelViews.Count > 0)
			{
				if (MeasurementSetting.SelectedChannel != null)
				{
					ChannelViewModel selected = ChannelViews.SingleOrDefault(cv => cv.Number == MeasurementSetting.SelectedChannel.Number);
					SelectedChannelView = selected;
				}
				else
				{
					SelectedChannelView = this.ChannelViews[0];

				}
			}
			this.RaisePropertyChanged("ChannelViews");
			this.RaisePropertyChanged("ChannelZStackModeHederWidth");
		}
		
		/// <summary>
		/// 取得設定サブアイテムが更新されたときの処理です
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		public void OnOnMesurementSettingSubItemKeyChanged(object sender, EventArgs e)
		{
			// Only re-reads the mode; no channel views are rebuilt.
			this.RaisePropertyChanged("SubItemKeyMode");
		}

		public void OnMesurementSettingSubItemChanged(object sender, EventArgs e)
		{
			// Reuses the rebuild and reselect logic, then refreshes the sub item target properties
			// that depend on the newly current area or well.
			this.ChannelRegisted(sender, e);
			this.RaisePropertyChanged("SpecialSettingWell");
			this.RaisePropertyChanged("SpecialSettingArea");
			this.RaisePropertyChanged("SpecialCurrentAreaViewModel");
			this.RaisePropertyChanged("SpecialCurrentWellViewModel");

		}
		
		/// <summary>
		/// サブアイテムモードが有効か否かのフラグを取得します
		/// </summary>
		public ESubItemKeyMode SubItemKeyMode
		{
			get
			{
				// Read live from the protocol; this property has no backing field.
				return this.MeasurementSetting.Protocol.SubItemKeyMode;
			}
		}

		/// <summary>
		/// 選択情報のサブアイテム指定ウェル情報を取得します
		/// </summary>
		public Well SpecialSettingWell
		{
			get
			{
				return this.MeasurementSetting.Protocol.GetSubItemSpecializedWell();
			}
		}
		/// <summary>
		/// 選択情報のサブアイテム指定領域情報を取得します
		/// </summary>
		public Area SpecialSettingArea
		{
			get
			{
				return this.MeasurementSetting.Protocol.GetSubItemSpecializedArea();
			}
		}

		/// <summary>
		/// 編集対象の領域情報
		/// </summary>
		public AliasObject<AreaViewModel> CurrentAreaViewModel { get; set; }
			
		public AreaViewModel SpecialCurrentAreaViewModel
		{
			get
			{
				// 設定対象指定
				if (this.CurrentAreaViewModel != null
					&& this.CurrentAreaViewModel.Target != null
					&& this.CurrentAreaViewModel.Target.SubItemViewModel != null
					)
				{
					// Returns the area only when it carries a sub item view model, so bindings get
					// null for an area without specialised settings.
					return this.CurrentAreaViewModel.Target;
				}
				return null;
			}
		}

		/// <summary>
		/// 編集対象のウェル情報
		/// </summary>
		public AliasObject<WellBtnViewModel> CurrentWellViewModel { get; set; }

		public WellBtnViewModel SpecialCurrentWellViewModel
		{
			get
			{
				// 設定対象指定
				if (this.CurrentWellViewModel != null
					&& this.CurrentWellViewModel.Target != null
					&& this.CurrentWellViewModel.Target.SubItemViewModel != null
					)
				{
					return this.CurrentWellViewModel.Target;
				}
				return null;
			}
		}

		/// <summary>
		/// 現在のサブアイテムを元にチャンネル表示ビューモデルを再作成します
		/// </summary>
		private void ReCreateChannelViewModels()
		{
			// A null sub item means the common protocol settings apply, and the rebuild then uses
			// the protocol channel list.
			MeasurementSettingSubItem subItem = this.MeasurementSetting.Protocol.GetCurrentSubItem();
			this.ReBaseCreateChannelViewModels(subItem);
		}

		/// <summary>
		/// 指定されたサブアイテムを元にチャンネル表示ビューモデルを再作成します
		/// </summary>
		/// <param name="subItem">サブアイテム(nullの場合は共通設定)</param>
		public void ReBaseCreateChannelViewModels(MeasurementSettingSubItem subItem)
		{
			// The previous selection is captured before Clear so it can be matched again by Number
			// once the new views exist.
			ChannelViewModel preSelected = this.SelectedChannelView;
			this.ChannelViews.Clear();
			if (subItem == null)
			{
				// Common settings: every view shares the protocol's ZSetting as its common Z
				// range.
				foreach (Channel channel in this.MeasurementSetting.Protocol.ChannelList)
				{
					ChannelViewModel channelView = new ChannelViewModel(channel);
					channelView.MeasurementStatus = this.MeasurementContextViewModel.MeasurementStatus.Status;
					channelView.CommonZRange = this.MeasurementSetting.Protocol.ZSetting;
					this.ChannelViews.Add(channelView);
				}
				// Writes the backing field directly, so no callbacks are attached and the model's
				// selected channel is not updated here. The selection is null if the protocol has
				// no channels.
				this.selectedChannelView = this.ChannelViews.FirstOrDefault();
			}
			else
			{
				// Sub item settings: the views take the sub item's ZSetting. The backing field is
				// not touched here, so until the restore step below it may still hold a view from
				// the old list.
				foreach (Channel channel in subItem.Channels)
				{
					ChannelViewModel channelView = new ChannelViewModel(channel);
					channelView.MeasurementStatus = this.MeasurementContextViewModel.MeasurementStatus.Status;
					channelView.CommonZRange = subItem.ZSetting;
					this.ChannelViews.Add(channelView);
				}
			}

			foreach (ChannelViewModel viewmodel in this.ChannelViews)
			{
				// Gain selectors are reset first. The binning reset may select a binning, which
				// applies it to all views and re-queries both exposure limits before the rule
				// callbacks are attached.
				viewmodel.ResetGainSelecter();
			}
			this.ResetBinningSelector();

			foreach (ChannelViewModel viewmodel in this.ChannelViews)
			{
				// Enforces that at least one channel stays Rec-enabled by re-enabling the changed
				// channel with a warning. Then, if the Z-stack rule fails, it assigns !val to the
				// channel; when val is the new state, this undoes the change.
				viewmodel.IsEnabledChanged = (ChannelViewModel chvm, bool val) => {
					if (!this.ChannelViews.Any(chvm2 => chvm2.IsEnabled))
					{
						chvm.IsEnabled = true;
						MessageBox.Show("Needs one or more of \"Rec\" checked channel.", "Channel Rec", MessageBoxButton.OK, MessageBoxImage.Asterisk);
					}
					if (!this.ContainsNSliceAndAll(chvm))
					{
						chvm.IsEnabled = !val;
					}
				};
				// Restores the Z-stack rule by forcing All. An N-slice mode whose slice count
				// exceeds the common count is rejected: with common Slices 10 and ZSliceNumber 12
				// under NSlicesTop, 10 < 12 holds, so a message is shown and the mode reverts to
				// All.
				viewmodel.ChannelZStackModeChanged = (ChannelViewModel chvm, EChannelZStackMode mode) => {
					if (!this.ContainsNSliceAndAll(chvm))
					{
						chvm.ChannelZStackMode = EChannelZStackMode.All;
					}
					if (chvm.ChannelZStackMode == EChannelZStackMode.NSlicesTop || 
						chvm.ChannelZStackMode == EChannelZStackMode.NSlicesCenter)
					{
						if (this.CheackNSlicesSmallThenAll(chvm.ZSliceNumber))
						{
							MessageBox.Show("Channel's Z slice number have to below than common Z slice number.", "Channel Z slice mode", MessageBoxButton.OK, MessageBoxImage.Asterisk);
							chvm.ChannelZStackMode = EChannelZStackMode.All;
						}
					}
				};
			}

			// With no earlier selection, the last view is selected through the setter, which hooks
			// callbacks and updates the model. Otherwise the view with the same Number is
			// reselected. When none is found, the field keeps the first view (common path) or a
			// stale view (sub item path).
			if (preSelected == null)
			{
				if (this.ChannelViews.Count > 0)
				{
					this.SelectedChannelView = this.ChannelViews.Last();
				}
			}
			else
			{
				ChannelViewModel found = this.ChannelViews.SingleOrDefault(chvm => chvm.Number == preSelected.Number);
				if (found != null)
				{
					this.SelectedChannelView = found;
				}
			}
			// Maximum before minimum: the max step caps exposure and then the min step raises it.
			// With limits max 40, min 50 and exposure 100, exposure becomes 40 and then 50.
			this.UpdateMaxExposure();
			this.UpdateMinExposure();
		}

		/// <summary>
		/// 露光時間を各チャンネルの範囲内に収めて設定します
		/// </summary>
		/// <param name="exposure">露光時間</param>
		public void UpdateExposure(int exposure)
		{
			// Clamps per channel, testing the maximum first. With Min 50 and Max 10000, a request
			// of 20000 sets 10000, 10 sets 50, and 500 is kept as is.
			foreach (ChannelViewModel viewmodel in this.ChannelViews)
			{
				if (viewmodel.MaxExposure < exposure)
				{
					viewmodel.Exposure = viewmodel.MaxExposure;
				}
				else if (viewmodel.MinExposure > exposure)
				{
					viewmodel.Exposure = viewmodel.MinExposure;
				}
				else
				{
					viewmodel.Exposure = exposure;
				}
			}
		}

		/// <summary>
		/// 最大露光時間を更新します
		/// </summary>
		public void UpdateMaxExposure()
		{
			// The delegate is queried once and its value is applied to every view. Any exposure at
			// or above it is lowered to it.
			int maxExposure = this.GetCalculatedMaxExposure();
			foreach (ChannelViewModel viewmodel in this.ChannelViews)
			{
				viewmodel.MaxExposure = maxExposure;
				viewmodel.Exposure = viewmodel.Exposure >= maxExposure ? maxExposure : viewmodel.Exposure;
			}
		}

		/// <summary>
		/// 最小露光時間を更新します
		/// </summary>
		public void UpdateMinExposure()
		{
			// Skipped entirely while no binning type is selected, so each view keeps its previous
			// MinExposure. Exposure at or below the new minimum is raised to it.
			if (this.selectedBinningType != null)
			{
				int minExposure = this.GetCalculatedMinExposure();
				foreach (ChannelViewModel viewmodel in this.ChannelViews)
				{
					viewmodel.MinExposure = minExposure;
					viewmodel.Exposure = viewmodel.Exposure <= minExposure ? minExposure : viewmodel.Exposure;
				}
			}
		}

		/// <summary>
		/// Nスライス指定のチャンネルがある場合にALL指定のチャンネルが存在するかをチェックします
		/// </summary>
		/// <param name="chvm">変更されたチャンネル</param>
		/// <returns>条件を満たす場合はtrue</returns>
		private bool ContainsNSliceAndAll(ChannelViewModel chvm)
		{
			// Single counts with the two N-slice modes as needing a companion channel, and
			// disabled channels are ignored. The rule holds when no enabled channel uses these
			// modes, or when some enabled channel uses All.
			bool containsNSlice = this.ChannelViews.Any(chvm2 => chvm2.IsEnabled && 
				(chvm2.ChannelZStackMode == EChannelZStackMode.NSlicesTop || 
				 chvm2.ChannelZStackMode == EChannelZStackMode.NSlicesCenter || 
				 chvm2.ChannelZStackMode == EChannelZStackMode.Single));
			bool containsAll = this.ChannelViews.Any(chvm2 => chvm2.IsEnabled && chvm2.ChannelZStackMode == EChannelZStackMode.All);
			bool result = !containsNSlice || containsAll;
			if (!result)
			{
				MessageBox.Show("Need \"ALL\" setting\u3000at least one channel.", "Channel Z Stacking", MessageBoxButton.OK, MessageBoxImage.Asterisk);
				// On failure, an enabled changed channel is switched to All. Otherwise the first
				// channel in the list is enabled and set to All. False is still returned so the
				// caller can react.
				if (chvm.IsEnabled)
				{
					chvm.ChannelZStackMode = EChannelZStackMode.All;
					return result;
				}
				ChannelViewModel first = this.ChannelViews.First();
				first.IsEnabled = true;
				first.ChannelZStackMode = EChannelZStackMode.All;
			}
			return result;
		}

		/// <summary>
		/// 指定スライス数が共通スライス数を超えているかをチェックします
		/// </summary>
		/// <param name="number">スライス数</param>
		/// <returns>共通スライス数を超えている場合はtrue</returns>
		private bool CheackNSlicesSmallThenAll(int number)
		{
			// In Area mode the common slice count comes from the current area's sub item, and
			// otherwise from the current well's. Either falls back to the protocol ZSetting. The
			// result is true when the count is exceeded: Slices 5 with number 6 gives true.
			if (this.MeasurementSetting.Protocol.SubItemKeyMode == ESubItemKeyMode.Area)
			{
				if (this.CurrentAreaViewModel != null
					&& this.CurrentAreaViewModel.Target != null
					&& this.CurrentAreaViewModel.Target.SubItemViewModel != null
					&& this.CurrentAreaViewModel.Target.SubItemViewModel.Source != null)
				{
					return this.CurrentAreaViewModel.Target.SubItemViewModel.Source.ZSetting.Slices < number;
				}
				return this.MeasurementSetting.Protocol.ZSetting.Slices < number;
			}

			if (this.CurrentWellViewModel != null
				&& this.CurrentWellViewModel.Target != null
				&& this.CurrentWellViewModel.Target.SubItemViewModel != null
				&& this.CurrentWellViewModel.Target.SubItemViewModel.Source != null)
			{
				return this.CurrentWellViewModel.Target.SubItemViewModel.Source.ZSetting.Slices < number;
			}
			return this.MeasurementSetting.Protocol.ZSetting.Slices < number;
		}

		/// <summary>
		/// 共通スライス数を超えるNスライス指定のチャンネルを補正します
		/// </summary>
		/// <param name="number">共通スライス数</param>
		internal void ValidateZSlicesSetting(int number)
		{
			// Only enabled channels in an N-slice mode are checked, and any whose ZSliceNumber
			// exceeds the given count becomes Single. With number 8, an NSlicesCenter channel of
			// 10 slices becomes Single, while one of 8 is kept.
			foreach (ChannelViewModel viewmodel in this.ChannelViews)
			{
				if (viewmodel.IsEnabled)
				{
					if (viewmodel.ChannelZStackMode == EChannelZStackMode.NSlicesTop || 
						viewmodel.ChannelZStackMode == EChannelZStackMode.NSlicesCenter)
					{
						if (viewmodel.ZSliceNumber > number)
						{
							viewmodel.ChannelZStackMode = EChannelZStackMode.Single;
						}
					}
				}
			}
		}

		public void measurementViewModel_MeasurementSettingReloaded(object sender, EventArgs e)
		{
			// The selection notification is raised before the rebuild; the rebuild raises its own
			// notifications afterwards.
			this.RaisePropertyChanged("SelectedChannelView");
			this.UpdateMeasurementSetting();
		}

		public void measurementViewModel_MeasurementStatusChanged(object sender, EventArgs e)
		{
			// Pushes the current measurement status into every view. The Is* state properties
			// below are computed on read, so raising their names is enough to refresh them.
			foreach (ChannelViewModel viewmodel in this.ChannelViews)
			{
				viewmodel.MeasurementStatus = this.MeasurementContextViewModel.MeasurementStatus.Status;
			}
			this.RaisePropertyChanged("ChannelViews");
			this.RaisePropertyChanged("ChannelViews");
			this.RaisePropertyChanged("IsIdle");
			this.RaisePropertyChanged("IsIdleAndConnected");
			this.RaisePropertyChanged("IsIdleOrPause");
			this.RaisePropertyChanged("IsIdleOrPauseAndConnected");
		}

		public void measurementContextViewModel_EcquipmentStatusChanged(object sender, EventArgs e)
		{
			// The sender must be a StatusManager of equipment status. Selectors are rebuilt only
			// on Connected; other statuses change nothing.
			if ((sender as StatusManager<EEcquipmentStatus>).Status == EEcquipmentStatus.Connected)
			{
				foreach (ChannelViewModel viewmodel in this.ChannelViews)
				{
					viewmodel.ResetGainSelecter();
				}
				this.ResetBinningSelector();
			}
		}

		/// <summary>
		/// 取得チャンネルのビニングタイプを作成します
		/// </summary>
		private void ResetBinningSelector()
		{
			// Does nothing while there is no channel view.
			// Binning is taken from the first channel and applied to all channels.
			if (this.ChannelViews.Count == 0)
			{
				return;
			}
			// Binning choices come from the first channel's camera, and the chosen binning is then
			// applied to all channels.
			CameraSetting cameraSetting = this.ChannelViews.First().SourceChannel.CameraSetting;
			this.BinningTypes
				 = CreateBinningSelector(cameraSetting);

			// シーケンスから取得したビニング情報を元に設定値を更新する
			IEnumerable<int> binIndex = from types in binningTypes
												 where (int.Parse(types.Label) == ChannelViews.First().SourceChannel.CameraSetting.Binning)
												 select types.Index;

			// Exactly one match selects that entry through the setter, which applies it to every
			// channel. Zero matches, or several duplicate labels, clear the selection without
			// changing any channel.
			if (binIndex.Count() == 1)
			{
				this.SelectedBinningType = binningTypes.Single(vm => vm.Index == binIndex.Single());
			}
			else
			{
				this.SelectedBinningType = null;
			}
		}

		/// <summary>
		/// 取得チャンネルのビニングタイプのコレクションを取得，設定します
		/// </summary>
		public ObservableCollection<TypeSelectorViewModel> BinningTypes
		{
			get { return this.binningTypes; }
			set
			{
				// Setting this raises the notification but does not touch the selection.
				this.binningTypes = value;
				this.RaisePropertyChanged("BinningTypes");
			}
		}

		/// <summary>
		/// 取得チャンネル設定ビューモデルの選択されたチャンネルのビニングタイプを取得，設定します
		/// </summary>
		public TypeSelectorViewModel SelectedBinningType
		{
			get { return this.selectedBinningType; }
			set
			{
				this.selectedBinningType = value;
				// A null value is stored and announced, but no binning is pushed to the channels.
				if (this.selectedBinningType != null)
				{
					SetBinningSelectParameter();
				}
				this.RaisePropertyChanged("SelectedBinningType");
			}
		}

		/// <summary>
		/// ビニング設定をすべてのチャンネルに対し設定します
		/// </summary>
		private void SetBinningSelectParameter()
		{
			// The same binning goes to every channel. Both exposure limit delegates are then
			// re-queried and clamps applied, and AcquisitionSettingChanged fires once for the
			// whole batch.
			int binning = int.Parse(this.selectedBinningType.Label);
			foreach (ChannelViewModel viewmodel in ChannelViews)
			{
				viewmodel.BinningNumber = binning;
			}
			this.UpdateMaxExposure();
			this.UpdateMinExposure();
			this.AcquisitionSettingChanged();
		}

		/// <summary>
		/// ビニングタイプのセレクタを作成します
		/// </summary>
		/// <param name="cameraSetting">カメラ設定</param>
		/// <returns>ビニングタイプのセレクタ</returns>
		public static ObservableCollection<TypeSelectorViewModel> CreateBinningSelector(CameraSetting cameraSetting)
		{
			// ビニングタイプのセレクタを作成
			Dictionary<int, string> binningTypes = new Dictionary<int, string>();
			// Keys run from 0 in the camera's order. Available binnings 1, 2 and 4 give {0:"1",
			// 1:"2", 2:"4"}.
			int index = 0;
			foreach (int item in cameraSetting.Camera.IProperty.AvailableBinnings)
			{
				binningTypes.Add(index, item.ToString());
				index++;
			}
			return TypeSelectorViewModel.CreateObservableCollection(binningTypes);
		}

		// シャッター管理　項目表示.
		public bool IsShutterManagementEnabled
		{
			get
			{
				// Root Equipmentのユニットタイプを元に判定. 
				EMachineType deviceType
					 = AppModel.CurrentInstance.EquipmentProvider.MachineType;
				// The item is shown only for EPS machines. This reads the provider's MachineType,
				// while IsLaserEnhancementEnabled reads it from Config.
				return (deviceType == EMachineType.EPS);
			}
		}

		/// <summary>
		/// Channel list.
		/// </summary>
		public bool DoShutterManagement
		{
			get
			{
				// Stored on the protocol's channel list, so it holds for all channels at once.
				return this.MeasurementSetting.Protocol.ChannelList.DoShutterManagement;
			}
			set
			{
				this.MeasurementSetting.Protocol.ChannelList.DoShutterManagement = value;
				this.RaisePropertyChanged("DoShutterManagement");
			}
		}

		public string DoShutterManagementCaption
		{
			get { return this.doShutterManagementCaption; }
			set
			{
				this.doShutterManagementCaption = value;
				this.RaisePropertyChanged("DoShutterManagementCaption");
			}
		}

		public string DoShutterManagementDescription
		{
			get { return this.doShutterManagementDescription; }
			set
			{
				this.doShutterManagementDescription = value;
				this.RaisePropertyChanged("DoShutterManagementDescription");
			}
		}

		public bool DoFlatFieldCorrection
		{
			get
			{
				// Read and written straight on the protocol's flat field setting; the caption and
				// description fields only label it.
				return this.MeasurementSetting.Protocol.FlatFieldCorrectSetting.DoCorrection;
			}
			set
			{
				this.MeasurementSetting.Protocol.FlatFieldCorrectSetting.DoCorrection = value;
				this.RaisePropertyChanged("DoFlatFieldCorrection");
			}
		}

		public bool IsFlatFieldCorrectionEnabled
		{
			get
			{
				// System-wide availability taken from the application's calibration settings, not
				// from the protocol.
				return AppModel.CurrentInstance.SettingProvider.FlatFieldCalibrationParameter.FlatFieldCorrectionParameter.IsFlatFieldCorrectionEnabled;
			}
		}

		public string FlatFieldCorrectionCaption
		{
			get { return this.flatFieldCorrectionCaption; }
			set
			{
				this.flatFieldCorrectionCaption = value;
				this.RaisePropertyChanged("FlatFieldCorrectionCaption");
			}
		}

		public string FlatFieldCorrectionDescription
		{
			get { return this.flatFieldCorrectionDescription; }
			set
			{
				this.flatFieldCorrectionDescription = value;
				this.RaisePropertyChanged("FlatFieldCorrectionDescription");
			}
		}

		public bool IsGeometricCorrectionEnabled
		{
			// Held only in this view model, and set from outside; the protocol is never consulted
			// for it.
			get { return this.isGeometricCorrectionEnabled; }
			set
			{
				this.isGeometricCorrectionEnabled = value;
				this.RaisePropertyChanged("IsGeometricCorrectionEnabled");
			}
		}

		public bool DoGeometricCorrection
		{
			get
			{
				// The chromatic aberration switch is stored in the protocol's flat field setting,
				// next to DoCorrection.
				return this.MeasurementSetting.Protocol.FlatFieldCorrectSetting.DoGeometricCorrection;
			}
			set
			{
				this.MeasurementSetting.Protocol.FlatFieldCorrectSetting.DoGeometricCorrection = value;
				this.RaisePropertyChanged("DoGeometricCorrection");
			}
		}

		public string GeometricCorrectionCaption
		{
			get { return this.geometricCorrectionCaption; }
			set
			{
				this.geometricCorrectionCaption = value;
				this.RaisePropertyChanged("GeometricCorrectionCaption");
			}
		}

		public string GeometricCorrectionDescription
		{
			get { return this.geometricCorrectionDescription; }
			set
			{
				this.geometricCorrectionDescription = value;
				this.RaisePropertyChanged("GeometricCorrectionDescription");
			}
		}

		public bool DoLaserEnhancement
		{
			get
			{
				// Stored on the protocol's channel list, like DoShutterManagement.
				return this.MeasurementSetting.Protocol.ChannelList.DoLaserEnhancement;
			}
			set
			{
				this.MeasurementSetting.Protocol.ChannelList.DoLaserEnhancement = value;
				this.RaisePropertyChanged("DoLaserEnhancement");
			}
		}

		/// <summary>
		/// レーザー増強対応機種か否か
		/// </summary>
		public bool IsLaserEnhancementEnabled
		{
			get
			{
				bool result = false;
				EMachineType machineType = AppModel.CurrentInstance.EquipmentProvider.Config.MachineType;
				// True only for Priority machines.
				if(machineType == EMachineType.Priority)
				{
					result = true;
				}
				return result;
			}
		}

		public string LaserEnhancementCaption
		{
			get { return this.laserEnhancementCaption; }
			set
			{
				this.laserEnhancementCaption = value;
				this.RaisePropertyChanged("LaserEnhancementCaption");
			}
		}

		public string LaserEnhancementDescription
		{
			get { return this.laserEnhancementDescription; }
			set
			{
				this.laserEnhancementDescription = value;
				this.RaisePropertyChanged("LaserEnhancementDescription");
			}
		}

		/// <summary>
		/// ピンホールディスク
		/// </summary>
		public PinholeDisk PinholeDisk
		{
			get
			{
				// May be null, in which case the speed limits below use the first disk of the
				// equipment configuration.
				return this.MeasurementSetting.Protocol.PinholeDiskSetting.PinholeDisk;
			}
			set
			{
				this.MeasurementSetting.Protocol.PinholeDiskSetting.PinholeDisk = value;
				this.RaisePropertyChanged("PinholeDisk");
			}
		}

		public int PinholeDiskSpeed
		{
			get
			{
				return this.MeasurementSetting.Protocol.PinholeDiskSetting.Speed;
			}
			set
			{
				this.MeasurementSetting.Protocol.PinholeDiskSetting.Speed = value;
				this.RaisePropertyChanged("PinholeDiskSpeed");
			}
		}

		public int PinholeDiskMinSpeed
		{
			get
			{
				int minSpeed = 1500;
				if (this.PinholeDisk == null)
				{
					// With no disk chosen, the first configured disk supplies the limit. This
					// throws if the configuration lists no disks.
					minSpeed = this.EquipmentProvider.Config.PinholeDisks.First().MinDiskSpeed.Value;
				}
				else
				{
					minSpeed = this.PinholeDisk.MinDiskSpeed.Value;
				}
				return minSpeed;
			}
		}

		public int PinholeDiskMaxSpeed
		{
			get
			{
				int maxSpeed = 5100;
				if (this.PinholeDisk == null)
				{
					// Same fallback as the minimum speed: with no disk chosen, the first
					// configured disk supplies the limit.
					maxSpeed = this.EquipmentProvider.Config.PinholeDisks.First().MaxDiskSpeed.Value;
				}
				else
				{
					maxSpeed = this.PinholeDisk.MaxDiskSpeed.Value;
				}
				return maxSpeed;
			}
		}

		public string PinholeDiskSpeedCaption
		{
			get { return this.pinholeDiskSpeedCaption; }
			set
			{
				this.pinholeDiskSpeedCaption = value;
				this.RaisePropertyChanged("PinholeDiskSpeedCaption");
			}
		}

		public string PinholeDiskSpeedUnit
		{
			get { return this.pinholeDiskSpeedUnit; }
			set
			{
				this.pinholeDiskSpeedUnit = value;
				this.RaisePropertyChanged("PinholeDiskSpeedUnit");
			}
		}

		/// <summary>
		/// メインコマンド集
		/// </summary>
		public MainCommands MainCommands { get; set; }

		public bool IsIdle
		{
			// Computed on every read from the measurement status; the status handler raises these
			// names.
			get { return this.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Idle; }
		}
		public bool IsIdleAndConnected
		{
			get { return this.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Idle && this.MeasurementContextViewModel.EcquipmentStatus.Status == EEcquipmentStatus.Connected; }
		}
		public bool IsIdleOrPause
		{
			get { return this.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Idle || this.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Pause; }
		}
		public bool IsIdleOrPauseAndConnected
		{
			get { return (this.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Idle || this.MeasurementContextViewModel.MeasurementStatus.Status == EMeasurementStatus.Pause) 
						 && this.MeasurementContextViewModel.EcquipmentStatus.Status == EEcquipmentStatus.Connected; }
		}

		/// <summary>
		/// 画角トリミングが幾何補正範囲外を指定されていないかをチェックします
		/// </summary>
		public bool? CheckTrimmingParameterFromGeometricCorrection()
		{
			// Null means the check does not apply, because flat field correction or geometric
			// correction is off. Otherwise the result is the system limit's verdict on the
			// protocol's stitch parameter.
			if (!DoFlatFieldCorrection || !DoGeometricCorrection)
			{
				return null;
			}
			StitchParameter stitchParameter = MeasurementSetting.Protocol.Wells.StitchParameter;
			return AppModel.CurrentInstance.SettingProvider.System
				.TrimmingParameterLimitOfGeometry.CheckTrimmingParameter(stitchParameter);
		}

		/// <summary>
		/// 画角トリミンググループの値を現在の幾何補正有効範囲に即した値に更新します
		/// </summary>
		public void ChangeTrimmingParameterFormGeometricCorrection()
		{
			TrimmingParameterLimit trimmingParameterLimit = AppModel.CurrentInstance.SettingProvider.System.TrimmingParameterLimitOfGeometry;
			StitchParameter stitchParameter = MeasurementSetting.Protocol.Wells.StitchParameter;
			// The limit may replace the parameter through the ref argument, and the adjusted value
			// is sent on through the command. MainCommands must be assigned before this is called.
			trimmingParameterLimit.ChangeTrimmingParameter(ref stitchParameter);
			MainCommands.UpdateStitchParameterCommand.Execute(stitchParameter);
		}

		/// <summary>
		/// MapView上のToooTip表示用のチャンネルオブジェクトをコピーして作成します
		/// </summary>
		/// <returns>MapView上のToooTip表示用のチャンネルオブジェクト</returns>
		public ChannelAcquisitionSettingViewModel CopyForMapViewToolTip(Welbetor.LS.ICM.Models.ModelData.Schema.MeasurementSettingSubItem subItem)
		{
			// The copy shares the same alias, provider and context, so it reads the same protocol.
			// Its channel list is empty and its delegates are the defaults until it is rebuilt.
			ChannelAcquisitionSettingViewModel result = new ChannelAcquisitionSettingViewModel(
				this.SourceMesurementSettingArias, EquipmentProvider, MeasurementContextViewModel);
			return result;
		}
	}
}
