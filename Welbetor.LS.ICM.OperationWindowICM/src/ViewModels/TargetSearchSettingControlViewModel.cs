/*
 * Hosts the target-search settings screen. It subscribes to protocol-provider updates,
 * loaded-protocol changes, measurement status and operation mode, and forwards the settings work
 * to a TargetSearchModeSettingViewModel. Initialize sets the provider, builds the mode view model
 * from the provider's Source, and only then marks itself initialized; before that, refreshing the
 * selectable protocol list does nothing. When the provider reports a new protocol, the passes are
 * rebuilt and the selected protocols are written back. The selectable list is updated in place,
 * sorted by name, and shared by reference with both passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using System.Windows.Threading;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.OperationWindowICM.Controls;
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.Models;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// 測定モードの入力メイン画面のViewModel
    /// </summary>
    public class TargetSearchSettingControlViewModel : ViewModelBase
    {
        /// <summary>
        /// Starts with an empty handler, so raising it needs no null check.
        /// </summary>
        public event Action<ActionProtocolViewModel> SelectedEditItem = (item) => { };

        /// <summary>
        /// Set at the end of Initialize; guards the protocol-list refresh against running before
        /// the passes exist.
        /// </summary>
        private bool isInitialized;

        #region Property

        private TargetSearchProtocolProvider protocolProvider;
        public TargetSearchProtocolProvider ProtocolProvider {
            get { return protocolProvider; }
            set {
                // Moves the update subscription from the old provider to the new one, so only the
                // current provider can trigger a rebuild.
                if ( this.protocolProvider != null ) {
                    this.protocolProvider.UpdateTargetSearchProtocolEvent -= this.ProtocolProvider_UpdateTargetSearchProtocolEvent;
                }

                this.protocolProvider = value;

                if ( this.protocolProvider != null ) {
                    this.protocolProvider.UpdateTargetSearchProtocolEvent += this.ProtocolProvider_UpdateTargetSearchProtocolEvent;
                }

                RaisePropertyChanged( "Source" );
            }
        }
        private TargetSearchProtocol source;
        public TargetSearchProtocol Source {
            get { return source; }
            set {
                source = value;
                RaisePropertyChanged( "Source" );
            }
        }

        // プロトコル取得用のViewModel
        private ProtocolLoadViewModel protocolLoadViewModel;
        public ProtocolLoadViewModel ProtocolLoadViewModel {
            get { return protocolLoadViewModel; }
            set {
                if ( this.protocolLoadViewModel != null ) {
                    // The event only triggers a refresh; the refresh itself reads
                    // MainViewModel.Current.ProtocolLoadViewModel, not this property.
                    this.protocolLoadViewModel.UpdateCollectedProtocols -= this.ProtocolLoadViewModel_UpdateCollectedProtocols;
                }

                protocolLoadViewModel = value;

                if ( this.protocolLoadViewModel != null ) {
                    this.protocolLoadViewModel.UpdateCollectedProtocols += this.ProtocolLoadViewModel_UpdateCollectedProtocols;
                }

                RaisePropertyChanged( "ProtocolLoadViewModel" ); 
            }
        }

        //選択可能なプロトコルのリスト
        private ObservableCollection<MeasurementProtocolItemViewModel> allSelectionProtocolList = new ObservableCollection<MeasurementProtocolItemViewModel>();
        /// <summary>
        /// The passes hold the instance they were given; assigning a new collection here reaches
        /// them only through a later UpdateAllSelectionProtocolList.
        /// </summary>
        public ObservableCollection<MeasurementProtocolItemViewModel> AllSelectionProtocolList {
            get { return allSelectionProtocolList; }
            set {
                allSelectionProtocolList = value;
                RaisePropertyChanged( "AllSelectionProtocolList" );
            }
        }

        private MeasurementViewModel measurementViewModel;
        public MeasurementViewModel MeasurementViewModel {
            get {
                return measurementViewModel;
            }
            set {
                if ( this.measurementViewModel != null ) {
                    this.measurementViewModel.MeasurementStatusChanged -= measurementViewModel_MeasurementStatusChanged;
                }

                this.measurementViewModel = value;

                if ( this.measurementViewModel != null ) {
                    this.measurementViewModel.MeasurementStatusChanged += measurementViewModel_MeasurementStatusChanged;
                }
            }
        }

        private MeasurementContextViewModel measurementContextViewModel;
        public MeasurementContextViewModel MeasurementContextViewModel {
            get {
                return measurementContextViewModel;
            }
            set {
                if ( this.measurementContextViewModel != null ) {
                    // Handlers are attached to the context's OperationMode, so the context and its
                    // OperationMode must be non-null when assigned.
                    this.measurementContextViewModel.OperationMode.SatusChanged -= OperationMode_SatusChanged;
                }

                this.measurementContextViewModel = value;

                if ( this.measurementContextViewModel != null ) {
                    this.measurementContextViewModel.OperationMode.SatusChanged += OperationMode_SatusChanged;
                }
            }
        }

        /// <summary>
        /// True only when measurement is idle and the mode is Manual; throws if
        /// MeasurementViewModel was never set. Both status handlers below re-raise it.
        /// </summary>
        public bool IsEnable => this.measurementViewModel.IsIdle && this.OperationMode == EOperationMode.Manual;

        /// <summary>
        /// A missing context counts as EOperationMode.Manual.
        /// </summary>
        public EOperationMode OperationMode => this.MeasurementContextViewModel?.OperationMode.Status ?? EOperationMode.Manual;


        /// <summary>
        /// Targetモード設定データに検証でエラーがある場合 true
        /// </summary>
        public bool HasError {
            get {
                if ( this.targetSearchModeVM != null && this.targetSearchModeVM.HasError ) {
                    return true;
                }

                return false;
            }
        }

        //TargetSearchモードの測定設定ビューモデル
        private TargetSearchModeSettingViewModel targetSearchModeVM = new TargetSearchModeSettingViewModel();
        public TargetSearchModeSettingViewModel TargetSearchModeVM {
            get { return targetSearchModeVM; }
            set {
                targetSearchModeVM = value;
                RaisePropertyChanged( "TargetSearchModeVM" );
            }
        }

        #endregion

        #region Initialize

        /// <summary>
        /// モード入力画面のViewModelの初期化
        /// </summary>
        /// <param name="provider"></param>
        public void Initialize( TargetSearchProtocolProvider provider )
        {
            this.ProtocolProvider = provider;

            InitializeFromProvider();

            isInitialized = true;
        }

        private void InitializeFromProvider()
        {
            this.Source = ProtocolProvider.Source;
            // The same collection instance goes to both passes, so in-place edits from the refresh
            // become visible to them; EditSelectedProtocol becomes their edit callback.
            TargetSearchModeVM.Initialize( ProtocolProvider, allSelectionProtocolList, EditSelectedProtocol );
        }

        ~TargetSearchSettingControlViewModel()
        {
            // Detaches from the load view model's collected-protocols event when this object is
            // finalized.
            if ( this.protocolLoadViewModel != null ) {
                this.protocolLoadViewModel.UpdateCollectedProtocols -= ProtocolLoadViewModel_UpdateCollectedProtocols;
            }
        }

        /// <summary>
        /// 取得プロトコルの表示リストの更新
        /// </summary>
        public void UpdateAllSelectionProtocolList()
        {
            UpdateAllSelectionProtocolList( ref allSelectionProtocolList );

            this.TargetSearchModeVM.UpdateSelectionProtocolList( allSelectionProtocolList );
        }

        /// <summary>
        /// 取得プロトコルの表示リストの更新
        /// </summary>
        /// <param name="updateTargetList">更新対象リスト</param>
        private void UpdateAllSelectionProtocolList( ref ObservableCollection<MeasurementProtocolItemViewModel> updateTargetList )
        {
            if ( !this.isInitialized ) {
                return;
            }

            // The snapshot is sorted by Name; items that are not MeasurementProtocolFileInfo turn
            // into entries with a null ProtocolFileInfo.
            var items = MainViewModel.Current.ProtocolLoadViewModel.CollectedProtocols.ToList().OrderBy( ( protocol ) => protocol.Name );
            // Starts as every current entry; each one matched below is removed, leaving only
            // entries with no loaded counterpart.
            var unusedItemList = updateTargetList.ToList();

            var index = 0;
            foreach ( var item in items ) {
                var temp = new MeasurementProtocolItemViewModel {
                        ProtocolFileInfo = item as MeasurementProtocolFileInfo
                };

                // The lookup relies on MeasurementProtocolItemViewModel equality, so an existing
                // entry is reused and updated rather than replaced.
                var targetIndex = updateTargetList.IndexOf( temp );
                if ( targetIndex > -1 ) {
                    updateTargetList[ targetIndex ].ProtocolFileInfo = item as MeasurementProtocolFileInfo;
                    unusedItemList.Remove( updateTargetList[ targetIndex ] );
                }
                else {
                    // Inserting at the running index keeps name order: list [B] with loaded A, B
                    // inserts A at 0 giving [A, B], then B is found at 1 and updated.
                    updateTargetList.Insert( index, temp );
                }

                index++;
            }

            foreach ( var unUsed in unusedItemList ) {
                updateTargetList.Remove( unUsed );
            }
        }

        private void ProtocolLoadViewModel_UpdateCollectedProtocols( ProtocolLoadViewModel obj )
        {
            UpdateAllSelectionProtocolList();
        }

        private void ProtocolProvider_UpdateTargetSearchProtocolEvent()
        {
            // Rebuilds both passes from the provider's new Source, then writes the selected
            // protocols back into it.
            InitializeFromProvider();
            this.TargetSearchModeVM.UpdateSelectedProtocolToSource();
        }

        private void measurementViewModel_MeasurementStatusChanged( object sender, EventArgs e )
        {
            RaisePropertyChanged( nameof(this.IsEnable) );
        }

        private void OperationMode_SatusChanged( object sender, Model.Primitive.SatusChangedEventArg<EOperationMode> e )
        {
            RaisePropertyChanged( nameof( this.IsEnable ) );
        }

        /// <summary>
        /// プロトコルに登録されているファイル保存用の設定を更新する
        /// </summary>
        /// <param name="saveFolder"></param>
        /// <param name="folderSuffix"></param>
        /// <param name="plateName"></param>
        /// <param name="isForceUpdate"></param>
        public void UpdateSaveSetting( string saveFolder, string folderSuffix, string plateName, bool isForceUpdate = false )
        {
            // Without a protocol there are no passes to update.
            if ( this.source == null ) {
                return;
            }

            this.TargetSearchModeVM.UpdateSaveSetting( saveFolder, folderSuffix, plateName, isForceUpdate );
        }

        public void UpdateLanguage()
        {
            this.TargetSearchModeVM.FirstPassProtocol.UpdateLanguage();
            this.TargetSearchModeVM.SecondPassProtocol.UpdateLanguage();
        }

        public void EditSelectedProtocol( ActionProtocolViewModel target )
        {
            // A null target is ignored, so subscribers never receive null.
            if ( target != null ) {
                this.SelectedEditItem( target );
            }
        }
        #endregion

        public void SetOutputFolderPath( string[] path )
        {
            this.TargetSearchModeVM.SetOutputFolderPath( path );
        }

        public void SetFolderSuffix( string[] suffix )
        {
            this.TargetSearchModeVM.SetFolderSuffix( suffix );
        }

        public void SetPlateID( string[] path, string[] plateID, bool isAddOutputFolder )
        {
            this.TargetSearchModeVM.SetPlateID( path, plateID, isAddOutputFolder );
        }

        public string[] GetOutputFolderList( string defaultFolder )
        {
            return this.TargetSearchModeVM.GetOutputFolderList( defaultFolder );
        }
    }
}
