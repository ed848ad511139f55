/*
 * Holds the options for a batch image calibration: two method flags and a checklist of objective
 * lens names. The constructor fills the checklist in sorted order. With automatic lens detection,
 * each entry is enabled and checked only if the lens has a revolver position. Check rebuilds
 * CheckMessages and passes only when at least one method and one lens are chosen.
 */
using System.Collections.Generic;
using System.Linq;
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM.Views;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    /// <summary>
    /// バッチ画像校正設定ビューモデル
    /// </summary>
    public class BatchImageCalibrationSettingViewModel : PropertyChangingViewModelBase
    {
        /// <summary>
        /// Both methods start selected, so Check's method rule passes by default.
        /// </summary>
        private bool doFlatFieldCorrection = true;

        private bool doAffineCaluculation = true;

        private CheckListViewModel objectiveLensSources = new CheckListViewModel();
        
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="equip">機器情報</param>
        public BatchImageCalibrationSettingViewModel(EquipmentProvider equip)
        {
            // Without automatic detection, every lens is added with the checklist's default
            // enabled and checked state.
            if (!equip.Config.ObjectiveLensAutomaticDetection)
            {
                foreach (var lens in SortObjectiveLens(equip.Config.ObjectiveLenses))
                {
                    ObjectiveLensSources.AddItem(lens.ProductInformation.Name);
                }
            }
            else
            {
                foreach (var lens in SortObjectiveLens(equip.Config.ObjectiveLenses))
                {
                    ObjectiveLensSources.AddItem(lens.ProductInformation.Name);
                    // Index Count - 1 addresses the item AddItem just appended.
                    ObjectiveLensSources.SelectableItems[ObjectiveLensSources.SelectableItems.Count - 1].IsEnable = lens.RevolverPosition.HasValue;
                    ObjectiveLensSources.SelectableItems[ObjectiveLensSources.SelectableItems.Count - 1].Checked = lens.RevolverPosition.HasValue;
                }
            }
        }

        /// <summary>
        /// フラットフィールド補正を行う
        /// </summary>
        public bool DoFlatFieldCorrection
        {
            get
            {
                return doFlatFieldCorrection;
            }

            set
            {
                doFlatFieldCorrection = value;
                // Notification is raised after the new value is stored.
                RaisePropertyChanging(nameof(DoFlatFieldCorrection));
            }
        }

        /// <summary>
        /// アフィン計算を行う
        /// </summary>
        public bool DoAffineCaluculation
        {
            get
            {
                return doAffineCaluculation;
            }

            set
            {
                doAffineCaluculation = value;
                RaisePropertyChanging(nameof(DoAffineCaluculation));
            }
        }

        /// <summary>
        /// ウィンドウを閉じるとバックグラウンド処理を開始する
        /// </summary>
        public bool CanRun { get; set; }

        /// <summary>
        /// チェックリストビューモデル
        /// </summary>
        public CheckListViewModel ObjectiveLensSources
        {
            get
            {
                return objectiveLensSources;
            }

            set
            {
                objectiveLensSources = value;
            }
        }

        /// <summary>
        /// エラーメッセージ
        /// </summary>
        public List<string> CheckMessages { get; set; }

        /// <summary>
        /// 入力チェック
        /// </summary>
        /// <returns>エラーが無い場合はtrue、それ以外はfalse</returns>
        public bool Check()
        {
            // A new list on each call, so messages from an earlier check do not accumulate.
            CheckMessages = new List<string>();

            if (!DoFlatFieldCorrection && !DoAffineCaluculation)
            {
                CheckMessages.Add("Need at least one method.");
            }

            // Reads Checked.Value, so every item's Checked must have a value here.
            if (!ObjectiveLensSources.SelectableItems.Any(item => item.Checked.Value))
            {
                CheckMessages.Add("Need at least one lens.");
            }

            // True only when neither rule added a message.
            return CheckMessages.Count() == 0;
        }

        /// <summary>
        /// 対物レンズを液浸、ロングレンズ、倍率の順で並び替える
        /// </summary>
        /// <param name="list">対物レンズリスト</param>
        public IEnumerable<ObjectiveLens> SortObjectiveLens(List<ObjectiveLens> list)
        {
            // Sorts by Immersion, then IsLongLens (false before true), then Magnification
            // ascending. For example, two non-long lenses with the same immersion at 10x and 4x
            // come out as 4x, then 10x. Ties keep list order.
            return list.OrderBy(lens => lens.Immersion).ThenBy(lens => lens.IsLongLens).ThenBy(lens => lens.Magnification);
        }

    }
}
