/*
 * Builds and links the two action protocols of a target-search protocol, the first pass and the
 * second pass, and keeps them consistent. Initialize takes the provider's Source, turns each
 * MeasurementJobSetting into a chained ActionProtocolViewModel, and adopts them only when there
 * are exactly two. Selecting a protocol in either pass triggers cross-updates. The first pass
 * refreshes the second pass's analyzed area, and the second pass pushes its wells as an ignore
 * filter onto the first pass's container. Both then revalidate through the provider. The
 * array-based setters map index 0 to the first pass and index 1 to the second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Collections.ObjectModel;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using GalaSoft.MvvmLight;
using System.Windows.Threading;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    #region TargetSearchModeSettingViewModel
    /// <summary>
    /// TargetSearchモードの測定設定入力画面の左側に表示される測定プロトコル選択するビューモデル
    /// </summary>
    public class TargetSearchModeSettingViewModel : ViewModelBase
    {
        private TargetSearchProtocolProvider protocolProvider;
        /// <summary>
        /// Must be set before ValidationProtocol runs, since validation dereferences it without a
        /// null check.
        /// </summary>
        public TargetSearchProtocolProvider ProtocolProvider {
            get { return protocolProvider; }
            set {
                protocolProvider = value;
                RaisePropertyChanged( "ProtocolProvider" );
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

        /// <summary>
        /// 設定データに検証でエラーがある場合 true
        /// </summary>
        public bool HasError {
            get {
                // A null pass is treated as having no error.
                if ( this.FirstPassProtocol != null && this.FirstPassProtocol.HasError )
                    return true;
                if ( this.SecondPassProtocol != null && this.SecondPassProtocol.HasError )
                    return true;

                return false;
            }
        }

        /// <summary>
        /// The field initializer bypasses the setter, so this default instance has no
        /// ProtocolSelected handler; only instances assigned through FirstPassProtocol are wired.
        /// </summary>
        private ActionProtocolViewModel firstPassProtocol = new ActionProtocolViewModel();
        public ActionProtocolViewModel FirstPassProtocol {
            get { return this.firstPassProtocol; }
            set {
                // Detaching from the old instance keeps a replaced view model from still
                // triggering this class's handlers.
                if ( this.firstPassProtocol != null ) {
                    this.firstPassProtocol.ProtocolSelected -= this.FirstPassProtocol_ProtocolSelected;
                }

                this.firstPassProtocol = value;

                if ( this.firstPassProtocol != null ) {
                    this.firstPassProtocol.ProtocolSelected += this.FirstPassProtocol_ProtocolSelected;
                }

                this.RaisePropertyChanged( nameof(this.FirstPassProtocol) );
            }
        }

        /// <summary>
        /// Same wiring rule as the first pass: the default instance here is not subscribed to
        /// ProtocolSelected.
        /// </summary>
        private ActionProtocolViewModel secondPassProtocol = new ActionProtocolViewModel();
        public ActionProtocolViewModel SecondPassProtocol {
            get { return this.secondPassProtocol; }
            set {
                if ( this.secondPassProtocol != null ) {
                    this.secondPassProtocol.ProtocolSelected -= this.SecondPassProtocol_ProtocolSelected;
                }

                this.secondPassProtocol = value;

                if ( this.secondPassProtocol != null ) {
                    this.secondPassProtocol.ProtocolSelected += this.SecondPassProtocol_ProtocolSelected;
                }

                this.RaisePropertyChanged( nameof(this.SecondPassProtocol) );
            }
        }



        /// <summary>
        /// Read from MainViewModel.Current on every access; a missing SystemSetting or UserSetting
        /// makes the derived flags below false.
        /// </summary>
        private SystemSetting SystemSetting => MainViewModel.Current.SystemSetting;
        private bool CancelChannelRestrictionOfObjectiveLens => ( this.SystemSetting != null ) && ( this.SystemSetting.OtherSystemParameters.CancelChannelRestrictionOfObjectiveLens );
        private UserSetting UserSetting => MainViewModel.Current.UserSetting;
        private bool IsUsingCEBrightFieldEnabled => ( this.UserSetting != null ) && ( this.UserSetting.OtherUserParameters.IsUsingCEBrightFieldEnabled );
        private EquipmentProvider EquipmentProvider => MainViewModel.Current.EquipmentProvider;

        /// <summary>
        /// Defaults to an empty action so it can be invoked before Initialize supplies one.
        /// </summary>
        private Action<ActionProtocolViewModel> editProtocolAction = ( target ) => { };
        public Action<ActionProtocolViewModel> EditProtocolAction
        {
            get { return this.editProtocolAction; }
            set {
                this.editProtocolAction = value;
                RaisePropertyChanged( nameof(this.EditProtocolAction) );
            }
        }

        /// <summary>
        ///  初期化
        /// </summary>
        public void Initialize( TargetSearchProtocolProvider provider, ObservableCollection<MeasurementProtocolItemViewModel> allSelectionProtocolList, Action<ActionProtocolViewModel> editProtocolAction )
        {
            this.ProtocolProvider = provider;
            // Source must be assigned before CreateActionProtocolList, which reads the field; a
            // null Source yields a null list and both passes keep their previous instances.
            this.Source = this.ProtocolProvider.Source;
            this.EditProtocolAction = editProtocolAction;

            var protocolList = CreateActionProtocolList(allSelectionProtocolList);

            // Only a two-job protocol is adopted; with one or three job settings the existing
            // passes stay as they were.
            if ( protocolList != null && protocolList.Count == 2 )
            {
                this.FirstPassProtocol = protocolList[ 0 ];
                this.SecondPassProtocol = protocolList[ 1 ];
            }
        }

        private List<ActionProtocolViewModel> CreateActionProtocolList(ObservableCollection<MeasurementProtocolItemViewModel> allSelectionProtocolList)
        {
            if ( this.source == null ) {
                return null;
            }

            var result = new List<ActionProtocolViewModel>();
            ActionProtocolViewModel previousPage = null;
            // Each job setting becomes a view model numbered from 1, doubly linked through
            // PreviousSetting and NextSetting to its neighbours.
            for ( var i = 0; i < this.source.MeasurementJobSettingList.Count; i++ ) {
                var item = this.source.MeasurementJobSettingList[ i ];

                var target = new ActionProtocolViewModel {
                        Number = i + 1,
                        AllSelectionProtocolList = allSelectionProtocolList,
                        EquipmentProvider = this.EquipmentProvider,
                        CancelChannelRestrictionOfObjectiveLens = this.CancelChannelRestrictionOfObjectiveLens,
                        IsUsingCEBrightFieldEnabled = this.IsUsingCEBrightFieldEnabled,
                        PreviousSetting = previousPage
                };

                if ( previousPage != null ) {
                    previousPage.NextSetting = target;
                }

                // ValidationProtocol is handed over as a callback, so each pass can request
                // revalidation of both passes.
                target.Initialize( this.ProtocolProvider, item, ValidationProtocol );
                result.Add( target );

                previousPage = target;
            }

            return result;
        }

        /// <summary>
        /// 登録されているプロトコルリストを更新する
        /// </summary>
        public void UpdateSelectionProtocolList( ObservableCollection<MeasurementProtocolItemViewModel> allSelectionProtocolList )
        {
            this.FirstPassProtocol.UpdateSelectionProtocolList( allSelectionProtocolList );
            this.SecondPassProtocol.UpdateSelectionProtocolList( allSelectionProtocolList );
        }

        /// <summary>
        /// 選択されているプロトコルに存在し、己のプロトコルリストに登録されていないプロトコルを更新されていれば上書き保存する
        /// </summary>
        public void UpdateSelectedProtocolToSource()
        {
            this.FirstPassProtocol.UpdateSelectedProtocolToSource();
            this.SecondPassProtocol.UpdateSelectedProtocolToSource();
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
            // A forced update overwrites both passes; otherwise only a pass whose
            // ExperimentFolderPath is still null or empty gets the new save settings, so a
            // user-chosen folder survives.
            if ( isForceUpdate ) {
                this.FirstPassProtocol.UpdateSaveSetting( saveFolder, folderSuffix, plateName );
                this.SecondPassProtocol.UpdateSaveSetting( saveFolder, folderSuffix, plateName );
            }
            else {
                if ( string.IsNullOrEmpty( this.FirstPassProtocol.SaveMeasurementDataParameter.ExperimentFolderPath ) ) {
                    this.FirstPassProtocol.UpdateSaveSetting( saveFolder, folderSuffix, plateName );
                }

                if ( string.IsNullOrEmpty( this.SecondPassProtocol.SaveMeasurementDataParameter.ExperimentFolderPath ) ) {
                    this.SecondPassProtocol.UpdateSaveSetting( saveFolder, folderSuffix, plateName );
                }
            }
        }

        private void FirstPassProtocol_ProtocolSelected( ActionProtocolViewModel obj )
        {
            // A first-pass selection can change what the second pass analyzes, so the second pass
            // recomputes its analyzed area before validation.
            this.SecondPassProtocol.UpdateAnalyzedAreaParameter();
            ValidationProtocol();
        }

        private void SecondPassProtocol_ProtocolSelected( ActionProtocolViewModel obj )
        {
            // Null when the second pass has no container or no wells; SetWellStatus then restores
            // the first pass's base status if a filter had been applied.
            var filter = obj?.SampleContainerViewModel?.BaseWells;

            this.FirstPassProtocol.SampleContainerViewModel?.SetWellStatus( filter );
            ValidationProtocol();
        }

        /// <summary>
        /// 設定データの正当性チェック
        /// </summary>
        public void ValidationProtocol()
        {
            // The provider returns one entry per job setting with its set of validation codes;
            // each pass is matched to its entry by reference to its Source.
            var validateResult = this.ProtocolProvider.ValidateAllError();
            UpdateValidationResult( validateResult, this.FirstPassProtocol );
            UpdateValidationResult( validateResult, this.SecondPassProtocol );
        }

        private void UpdateValidationResult( List<Tuple<MeasurementJobSetting, HashSet<TargetSearchProtocolValidator.ValidationCode>>> list, ActionProtocolViewModel target )
        {
            // SingleOrDefault throws if two entries share the same Source; when no entry matches,
            // the pass's displayed result is left unchanged.
            var result = list.SingleOrDefault( ( item ) => item.Item1 == target.Source );
            if ( result != null ) {
                target.ViewValidationResult( result.Item2 );
            }
        }

        public void SetOutputFolderPath( string[] path )
        {
            // Null or empty entries are skipped, so that pass keeps its current folder; a
            // one-element array updates only the first pass.
            if ( path.Length > 0 && !string.IsNullOrEmpty( path[ 0 ] ) ) {
                SetOutputFolderPath( this.FirstPassProtocol.SaveMeasurementDataParameter, path[ 0 ] );
            }

            if ( path.Length > 1 && !string.IsNullOrEmpty( path[ 1 ] ) ) {
                SetOutputFolderPath( this.SecondPassProtocol.SaveMeasurementDataParameter, path[ 1 ] );
            }
        }

        private void SetOutputFolderPath( SaveMeasurementDataParameterControlViewModel target, string path, bool isCreateFolder = false )
        {
            // FullName makes the stored path absolute, resolving a relative path against the
            // current directory; the folder is created only when isCreateFolder is set and it does
            // not exist.
            var directory = new DirectoryInfo( path );

            if ( isCreateFolder && !directory.Exists ) {
                directory.Create();
            }

            target.ExperimentFolderPath = directory.FullName;
        }

        public void SetFolderSuffix( string[] suffix )
        {
            // Unlike folder paths, an empty suffix is applied; a null entry is stored as an empty
            // string.
            if ( suffix.Length > 0 ) {
                this.FirstPassProtocol.SaveMeasurementDataParameter.SaveFolderSuffix = suffix[ 0 ] ?? "";
            }

            if ( suffix.Length > 1 ) {
                this.SecondPassProtocol.SaveMeasurementDataParameter.SaveFolderSuffix = suffix[ 1 ] ?? "";
            }
        }

        public void SetPlateID( string[] basePath, string[] plateID, bool isAddOutputFolder )
        {
            if ( plateID.Length > 0 && !string.IsNullOrEmpty( plateID[ 0 ] ) ) {
                // Stays null when folders are not being added or the matching base path entry is
                // null or empty.
                string path = null;
                if ( isAddOutputFolder ) {
                    if ( basePath.Length > 0 && !string.IsNullOrEmpty( basePath[ 0 ] ) ) {
                        path = basePath[ 0 ];
                    }
                }
                SetPlateID( this.FirstPassProtocol.SaveMeasurementDataParameter, path, plateID[ 0 ], isAddOutputFolder );
            }

            if ( plateID.Length > 1 && !string.IsNullOrEmpty( plateID[ 1 ] ) ) {
                string path = null;
                if ( isAddOutputFolder ) {
                    if ( basePath.Length > 1 && !string.IsNullOrEmpty( basePath[ 1 ] ) ) {
                        path = basePath[ 1 ];
                    }
                }
                SetPlateID( this.SecondPassProtocol.SaveMeasurementDataParameter, path, plateID[ 1 ], isAddOutputFolder );
            }
        }

        private void SetPlateID( SaveMeasurementDataParameterControlViewModel target, string basePath, string plateID, bool isAddOutputFolder )
        {
            target.PlateID = plateID;

            if ( isAddOutputFolder ) {
                // Path.Combine throws ArgumentNullException for a null basePath, which happens
                // when isAddOutputFolder is true but the base entry was empty; "Data" and "P01"
                // give "Data\P01", then made absolute.
                var path = Path.Combine( basePath, plateID );
                SetOutputFolderPath( target, path );
            }
        }

        public string[] GetOutputFolderList( string defaultFolder )
        {
            // Always two entries, first pass then second, each falling back to defaultFolder when
            // unset.
            var result = new string[] {
                    GetOutputFolder( this.FirstPassProtocol.SaveMeasurementDataParameter, defaultFolder ),
                    GetOutputFolder( this.SecondPassProtocol.SaveMeasurementDataParameter, defaultFolder )
            };

            return result;
        }

        private string GetOutputFolder( SaveMeasurementDataParameterControlViewModel target, string defaultFolder )
        {
            if ( !string.IsNullOrEmpty( target.ExperimentFolderPath ) ) {
                return target.ExperimentFolderPath;
            }

            return defaultFolder;
        }
    }
    #endregion
}
