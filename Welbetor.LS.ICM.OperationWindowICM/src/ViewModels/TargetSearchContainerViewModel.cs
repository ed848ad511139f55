/*
 * Displays a plate's wells for target search. It keeps a cloned well list in Wells, while
 * BaseWells reads and writes the protocol's own wells. InitializeControl must run before
 * SetWellStatus, because it builds the number-to-button lookup that the status update indexes
 * into. SetWellStatus resets every button from BaseWells and, when given a filter whose count
 * matches the buttons, adds that filter's ignore flags on top. isUpdateWells records whether a
 * filter is in effect, so the next unusable filter restores the base state once and later ones do
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.OperationWindowICM.Controls;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// TargetSearchModeにおけるコンテナ（Well）の表示画面管理クラス
    /// </summary>
    public class TargetSearchContainerViewModel : WellPlateViewModel
    {
        public TargetSearchContainerViewModel()
        {
            this.WellPlateMode = WellPlateMode.ControlPannel;
        }

        /// <summary>
        /// True while a filter's ignore flags are applied to the buttons; a later call without a
        /// usable filter restores the base flags and clears this.
        /// </summary>
        private bool isUpdateWells = false;
        /// <summary>
        /// Maps well number to its button; built in InitializeControl, so Add throws on a duplicate
        /// well number and lookups throw KeyNotFoundException for a number with no button.
        /// </summary>
        private Dictionary<int, WellBtnViewModel> wellVMAccessDic;

        private MeasurementViewModel _measurementViewModel;
        /// <summary>
        /// TargetSearch機能を実行するMeasurementViewModel
        /// </summary>
        public override MeasurementViewModel MeasurementViewModel {
            get {
                return this._measurementViewModel;
            }
            set {
                this._measurementViewModel = value;
            }
        }
        private MeasurementContextViewModel measurementContextViewModel;
        /// <summary>
        /// TargetSearchModeのMeasurementContextViewModel
        /// </summary>
        public override MeasurementContextViewModel MeasurementContextViewModel {
            get {
                return measurementContextViewModel;
            }
            set {
                measurementContextViewModel = value;
            }
        }
        private ImagingProtocol _measuremtneSetting = null;
        /// <summary>
        /// TargetSearch機能を実行するための測定プロトコル
        /// </summary>
        public override ImagingProtocol MeasurementSetting {
            get {
                return this._measuremtneSetting;
            }
            set {
                this._measuremtneSetting = value;
            }
        }

        /// <summary>
        /// オリジナルのプロトコルと連動するWell情報
        /// </summary>
        public Wells BaseWells {
            get { return this.MeasurementSetting?.Wells; }
            set {
                if ( this.MeasurementSetting != null ) {
                    this.MeasurementSetting.Wells = value;
                }
            }
        }

        private Wells wells;
        /// <summary>
        /// Targetが存在するWell情報
        /// </summary>
        public override Wells Wells {
            get {
                return this.wells;
            }
            set {
                this.wells = value;
            }
        }




        public override void InitializeControl( SampleContainer sampleContainer, AttachmentProvider attachment )
        {
            // Wells gets the result of Clone() rather than the protocol's reference, while
            // BaseWells keeps pointing at the protocol's list; when MeasurementSetting is null,
            // Wells becomes null.
            this.Wells = this.MeasurementSetting?.Wells.Clone() as Wells;
            base.InitializeControl( sampleContainer, attachment );

            // Built after base.InitializeControl, which fills WellBtnViewModels; rebuilt from
            // scratch on every initialization.
            wellVMAccessDic = new Dictionary<int, WellBtnViewModel>();
            foreach ( var item in this.WellBtnViewModels ) {
                wellVMAccessDic.Add( item.Well.Number, item );
            }
        }

        /// <summary>
        /// 前段の測定プロトコルの情報から有効、無効かと測定除外の対象を設定する
        /// </summary>
        /// <param name="wells"></param>
        public void SetWellStatus( Wells wells )
        {
            // A filter is usable only when it has exactly one entry per button, e.g. 96 buttons
            // and 96 wells; null or a 24-well list counts as no filter.
            if ( wells == null || wells.Count != this.WellBtnViewModels.Count ) {
                // プロトコルのWellが更新されていない場合は、対象Wellが更新されていた場合のみ、元のプラーク情報に設定する
                if ( this.isUpdateWells ) {
                    SetWellStatus_Main( this.BaseWells, null );
                    this.isUpdateWells = false;
                }
            }
            else {
                SetWellStatus_Main( this.BaseWells, wells );
                this.isUpdateWells = true;
            }
        }

        /// <summary>
        /// The base pass overwrites both flags; the filter pass only ORs IsIgnored. A filter can
        /// therefore add an ignore but never clear one and never changes IsEnabled: base false with
        /// filter true gives ignored, base true with filter false stays ignored.
        /// </summary>
        private void SetWellStatus_Main( Wells baseWells, Wells filterdWells )
        {
            foreach ( var item in baseWells ) {
                var vm = this.wellVMAccessDic[ item.Number ];
                vm.IsIgnored = item.IsIgnore;
                vm.IsEnabled = item.IsEnabled;
            }

            if ( filterdWells != null ) {
                foreach ( var item in filterdWells ) {
                    var vm = this.wellVMAccessDic[ item.Number ];
                    vm.IsIgnored |= item.IsIgnore;
                }
            }
        }





        public override void RaiseCanExecute()
        {
            // NOP
        }
    }
}
