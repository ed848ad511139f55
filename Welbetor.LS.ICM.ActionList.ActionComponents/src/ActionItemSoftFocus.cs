/*
 * Runs a soft-focus pass for the current field before imaging. It chooses a soft-focus Z range
 * clipped to the lens top and Z bottom limits, shifts the start Z so that stack sits centred in
 * the measurement Z range, runs the sequence from MakeSequenceSFFunc and waits for its images. The
 * standard deviation of each target-channel slice is fed to the simple or advanced analyser to
 * find a peak Z. If the focused range stays under the lens top limit, the result becomes the
 * field's bottom offset, and also the area's unless IsEveryField. Otherwise the start position is
 * restored. The data is then logged and handed to the view model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.ImageLib.ImageProcessingLib;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Models.R104;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.Models.ModelData;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using static Welbetor.LS.ICM.Model.Models.ImageDeliverer;

namespace Welbetor.LS.ICM.ActionList.ActionComponents
{
    /// <summary>撮影前にsoftFocus実施</summary>
    public class ActionItemSoftFocus : ActionItem
    {
        /// <summary>
        /// The analysers are reused across runs and cleared at the start of each Exec.
        /// </summary>
        private SoftFocusAnalysisAdvance softFocusAnalysisAdvance = new SoftFocusAnalysisAdvance();
        private SoftFocusAnalysisSimple softFocusAnalysisSimple = new SoftFocusAnalysisSimple();
        /// <summary>
        /// Filled in WriteLog_SFResult from the chosen analyser and passed to GetSFData.
        /// </summary>
        private List<Point> points = new List<Point>();
        private List<Point> cutOffPoints = new List<Point>();

        private StageModel stageModel;

        /// <summary>
        /// Must return the current WAFSi; SetZBottomCenterOfArea writes the area-wide offset into
        /// its Area.Fields.
        /// </summary>
        public Func<WAFSi> GetCurrentWAFSi;

        #region プロパティ
        /// <summary>撮影フィールドサイズ分のソフトフォーカスを実施するのか確認</summary>
        public bool IsEveryField { get; set; }

        /// <summary>
        /// Supplies SFRange and SFSlices for the soft-focus stack. The target channel is read from
        /// MeasurementSetting.FocusSetting.SFParameter instead.
        /// </summary>
        public SFParameter SFParameter { get; set; }
        
        /// <summary>ソフトフォーカス用のシーケンスを生成</summary>
        public Func<ZSetting, ActionComposite> MakeSequenceSFFunc { get; set; }

        /// <summary>撮影した画像</summary>
        public ImageAcquisition ImageAcquistion { get; set; }

        /// <summary>撮影開始するために、計測情報を設定</summary>
        public MeasurementContextViewModel MeasurementContextViewModel { get; set; }

        /// <summary>計測プレビューデータ</summary>
        public MeasurementPrevirewData MeasurementPreviewData { get; set; }

        /// <summary>撮影情報</summary>
        public ImagingProtocol MeasurementSetting { get; set; }

        /// <summary>システム設定</summary>
        public SystemSetting SystemSetting { get; set; }

        /// <summary>機器構成情報</summary>
        public EquipmentProvider EquipmentProvider { get; set; }

        /// <summary>ソフトフォーカス計算アルゴリズム</summary>
        public int SoftFocusMethod { get; set; }

        /// <summary>ソフトフォーカスのスライス</summary>
        private ZSetting SoftFocusZRange { get; set; }

        /// <summary>本露光スライス</summary>
        public ZSetting MeasureFocusZRange { get; set; }

        /// <summary>
        /// Read through the property in Exec, but through the backing field in
        /// GetRecordingZPosition.
        /// </summary>
        public StageModel StageModel { get { return stageModel; } set { stageModel = value; } }

    
    /// <summary>足場を示す</summary>
    public FootPrintCursor FootPrintCursor { get; set; }
    #endregion

    /// <summary> アクションを開始する処理
    ///           アクションアイテムごとに具体的な処理を記述します。
    ///           </summary>
    public override ExecResult Exec(int index)
        {
            // The index is ignored.
            return Exec();
        }

        /// <summary> アクションを開始する処理
        /// 1. softFocusの座標を計算
        /// 2. シーケンス実行
        /// 3. 次のアクションアイテムを実行する
        /// </summary>
        public override ExecResult Exec()
        {
            //オフセットはソフトフォーカス処理開始時に決まる

            var stageKey = new Coord<int>
            {
                X = FieldStageWrap.GetStageX_pulse(this.StageModel.CurrentField),
                Y = FieldStageWrap.GetStageY_pulse(this.StageModel.CurrentField)
            };

            // Must run before the sequence is built and before GetImageAFStartZPosition, since
            // both read SoftFocusZRange.
            UpdateSoftFocusZRange();

            var shootingSeq = MakeSequenceSFFunc(SoftFocusZRange);

            /// Z位置はここで計算
            ZPosition previousBottomOffset;
            // previousBottomOffset comes back as the offset remembered for this stage coordinate
            // in Pattern mode, or otherwise as the recording start position.
            ZPosition imageAFStartZPosition = GetImageAFStartZPosition(stageKey, out previousBottomOffset);

            /// シーケンス開始したらこのz位置で移動
            StageModel.CurrentField.BottomOffset = imageAFStartZPosition;
            // The motor wrap's offset is updated together with the model so the sequence moves
            // relative to the shifted start Z.
            ZPositionMotorWrap.CurrentFieldsZBottomOffset_um = imageAFStartZPosition.Value_um;

            /// 足場も初期化していまのZ位置を示す
            FootPrintCursor.Z_Count = SoftFocusZRange.Slices;
            // Z_Count holds soft-focus slices only during the pass; it is set back to the
            // measurement slice count before returning.
            FootPrintCursor.IsSoftFocus = true;
            /// ソフトフォーカス用のシーケンスを生成して、アクションアイテムを実行
            shootingSeq.Exec();

            /// シーケンス終了待ち
            ImageAcquistion.WaitTaskCompletionForSoftFocus(EWaitTaskMode.UIOnly/*画像が来るまで待つ*/);


            // Slices of this channel are read from MeasurementPreviewData, which is expected to
            // hold the images waited for above.
            int targetChan = this.MeasurementSetting.FocusSetting.SFParameter.TargetCh;
            /// 現在のフィールドのソフトフォーカス用画像のコントラストを計算する
            //1. 指定chのスタックを取り出す
            //2. 各zスライスについて統計値(最大・最小・平均・標準偏差)を求める
            //3. zと統計値のlistを求める
            var imgStdvs = MeasurementPreviewData.ChannelImageStacks[targetChan].Values.ToList()
                .Select((YCVImage img) => {
                    // One entry per slice, pairing its intensity statistics with the slice's Z
                    // position.
                    return new
                    {
                        MaxMinAveStdv = MaxMinAveStdv.GetMaxMinAveStdv(img.data),
                        ZPos = img.Description.PositionZ,
                    };
                }).ToList();

            //ソフトフォーカスの計算方式を |簡易計算]|と|新方式]| とで切り替える
            softFocusAnalysisAdvance.Clear();
            // Both analysers are cleared, but only the one chosen by SoftFocusMethod receives
            // points.
            softFocusAnalysisSimple.Clear();
            // These stay empty or null unless the advanced analyser fills them.
            string inverseMatrixDebugLog = "";
            double inverseMatrixCoffLog = default;
            double[] inverseMatrix = null;
            Point center;
            // A SoftFocusMethod of 1 selects the simple analyser; any other value selects the
            // advanced one.
            if (this.SoftFocusMethod == 1)
            {
                foreach (var item in imgStdvs)
                {
                    softFocusAnalysisSimple.Add(new Point((double)item.ZPos, (double)item.MaxMinAveStdv.StDv));
                }

                // Uses only the highest standard deviation as the centre.
                center = softFocusAnalysisSimple.GetCenterSimpleMaxValue();//最高値のみ
            }
            else
            {
                foreach (var item in imgStdvs)
                {
                    softFocusAnalysisAdvance.Add(new Point((double)item.ZPos, (double)item.MaxMinAveStdv.StDv));
                }

                // The advanced analyser also returns its inverse matrix, a debug text and a
                // coefficient through the ref arguments.
                center = softFocusAnalysisAdvance.GetCenter(
                    ref inverseMatrix,
                    ref inverseMatrixDebugLog,
                    ref inverseMatrixCoffLog);
            }

            // Starts as true so that every path that does not accept a result falls back to the
            // start position.
            bool isOverTopLimit = true;
            decimal diffB = default(decimal);

            // A NaN in either coordinate means no centre could be computed, and the event is
            // logged.
            if (!double.IsNaN(center.X) && !double.IsNaN(center.Y))
            {
                // 補正Zに移動する距離(Z-Range * 0.1)
                decimal downSlide = MeasureFocusZRange.Range / 10m;

                // Peak Z minus a tenth of the measurement range. For example, a peak of 120 with
                // Range 50 gives 120 - 5 = 115.
                decimal answer = (decimal)center.X - downSlide;

                // 補正Zへの移動距離
                diffB = answer - imageAFStartZPosition.Value_um;

                // レンズ上限位置
                var lensTopLinit_mu = MeasurementContextViewModel.GetLensTopLimitMOrg.Invoke().Micron;
                // The start position expressed relative to the motor origin.
                var motorTop_mu = ZPositionMotorWrap.GetMotorOrgValue(imageAFStartZPosition).Micron;

                // Rejects the result if the start position plus the measurement range plus the
                // shift would pass the lens top limit. For example, 900 + 50 + 60 = 1010 against a
                // limit of 1000 is rejected.
                if (motorTop_mu + MeasureFocusZRange.Range + diffB > lensTopLinit_mu)
                {
                    // softFocusの結果Zが上位置リミットを超えるので、上書きしない
                    isOverTopLimit = true;
                    Provider.Current.WriteLog(new TraceLog
                    {
                        ClassName = this.GetType().ToString(),
                        Information =
                        "StageX=" + StageModel.CurrentX_Pulse.ToString()
                        + ",StageY=" + StageModel.CurrentY_Pulse.ToString()
                        + ",SoftFocusError_OverLensTopLimit",
                    });
                }
                else
                {
                    isOverTopLimit = false;

                    // The accepted Z is written into the offset returned by
                    // GetImageAFStartZPosition, then applied to the footprint, the model and the
                    // motor wrap.
                    previousBottomOffset.Value_um = answer;
                    /// 足場と、モデル
                    this.FootPrintCursor.CurrentField.BottomOffset = previousBottomOffset;
                    StageModel.CurrentField.BottomOffset = previousBottomOffset;
                    ZPositionMotorWrap.CurrentFieldsZBottomOffset_um = StageModel.CurrentField.BottomOffset.Value_um;
                    if (MeasurementContextViewModel.RecordingMode.Status == ERecordingMode.Pattern)
                    {
                        // In Pattern mode the result is remembered per stage coordinate, so the
                        // next pass at that coordinate starts from it.
                        StageModel.CoordSoftFocusOffsetDic[stageKey] = previousBottomOffset;
                    }

                    //撮影エリア全体へ中心位置のZ位置を代入する
                    if (!IsEveryField)
                    {
                        SetZBottomCenterOfArea();
                    }
                }
            }
            else
            {
                // Falls through to the restore block below.
                isOverTopLimit = true;
                Provider.Current.WriteLog(new TraceLog
                {
                    ClassName = this.GetType().ToString(),
                    Information =
                        "StageX=" + StageModel.CurrentX_Pulse.ToString()
                        + ",StageY=" + StageModel.CurrentY_Pulse.ToString()
                        + ",SoftFocusError_Impossible_Calculation",
                });
            }

            if (isOverTopLimit)
            {
                // Restores the shifted start position on the model and motor wrap only; the
                // footprint's field offset is not touched here.
                previousBottomOffset = imageAFStartZPosition;
                /// 足場と、モデル
                StageModel.CurrentField.BottomOffset = previousBottomOffset;
                ZPositionMotorWrap.CurrentFieldsZBottomOffset_um = StageModel.CurrentField.BottomOffset.Value_um;
            }

            // Logs the offset actually in effect, whether it is the accepted result or the
            // restored start.
            WriteLog_SFResult(inverseMatrixDebugLog, inverseMatrix, center, diffB, previousBottomOffset);

            // The footprint is reset to the first slice of the measurement stack.
            this.FootPrintCursor.Z = 1;
            this.FootPrintCursor.Z_Count = MeasureFocusZRange.Slices;

            return base.Exec();
        }
        /// <summary>現在のフィールドのZ位置を、エリア内のすべてのフィールドに設定する</summary>
        private void SetZBottomCenterOfArea()
        {
            // The accepted offset was just written to the current field, so every field in the
            // area receives the same value.
            var newBottomOffset = StageModel.CurrentField.BottomOffset;

            FootPrintCursor.CurrentArea.Fields.ForEach(f =>
            {
                f.BottomOffset = newBottomOffset;
            });
            // Both the footprint's area and the current WAFSi's area are updated.
            GetCurrentWAFSi().Area.Fields.ForEach(f =>
            {
                f.BottomOffset = newBottomOffset;
            });
        }

        /// <summary>撮影開始のZ位置を取得する</summary>
        private ZPosition GetRecordingZPosition()
        {
            // Keeps the current field's BottomOffset but replaces its Value_um with the area's
            // absolute bottom, or with the protocol's bottom when the area has none.
            ZPosition zp = stageModel.CurrentField.BottomOffset;
            zp.Value_um = FootPrintCursor.CurrentArea.BottomAbs_um ?? MeasurementSetting.ZSetting.BottomAbs_um;
            return zp;
        }

        /// <summary>ソフトフォーカスの撮影範囲を決める</summary>
        private void UpdateSoftFocusZRange()
        {
            // Centre of the measurement stack: the protocol's relative centre added to the
            // recording bottom.
            var zAreaCenter = MeasurementSetting.ZSetting.CenterRel_um + GetRecordingZPosition().Value_um;

            // Lens top limit measured from the Z0 position.
            var lensTopLimit_rel = MeasurementContextViewModel.GetLensTopLimitMOrg.Invoke().Micron - MeasurementContextViewModel.GetZ0PosMOrg.Invoke().Micron;
            // The bottom limit is negated to get the lowest allowed relative Z.
            var bottomAbs_rel_um = -this.EquipmentProvider.GetZBottomLimit().Micron;
            // Keeps SFRange if half of it above the centre fits under the top limit; otherwise
            // uses twice the room to the top. For example, centre 100, SFRange 40 and top 110
            // gives 120 ≥ 110, so the range becomes 20.
            var softFocusZRange = zAreaCenter + SFParameter.SFRange / 2 < lensTopLimit_rel ? SFParameter.SFRange : (lensTopLimit_rel - zAreaCenter) * 2;
            // Applies the same clip at the bottom: with centre 100, range 20 and a bottom of 95,
            // 90 is not above 95, so the range becomes (100 - 95) * 2 = 10.
            softFocusZRange = zAreaCenter - softFocusZRange / 2 > bottomAbs_rel_um ? softFocusZRange : (zAreaCenter - bottomAbs_rel_um) * 2;

            // A negative range, which occurs when the centre already lies beyond a limit, becomes
            // 0.
            SoftFocusZRange = new ZSetting()
            {
                Range = softFocusZRange >= 0 ? softFocusZRange : 0,
                Slices = SFParameter.SFSlices
            };
        }

        /// <summary>
        /// Returns the recording position shifted so the soft-focus stack sits in the middle of the
        /// measurement stack.
        /// </summary>
        private ZPosition GetImageAFStartZPosition(Coord<int> stageKey, out ZPosition previousBottomOffset)
        {
            var beginningZPostion = GetRecordingZPosition();

            if (MeasurementContextViewModel.RecordingMode.Status == ERecordingMode.Pattern &&
                StageModel.CoordSoftFocusOffsetDic.ContainsKey(stageKey))
            {
                // Only Pattern mode with a stored entry for this coordinate uses the remembered
                // offset.
                previousBottomOffset = StageModel.CoordSoftFocusOffsetDic[stageKey];
            }
            else
            {
                previousBottomOffset = beginningZPostion;
            }

            // Half the difference between the two ranges: a measurement Range of 50 and a
            // soft-focus Range of 20 shift the start up by 15.
            var offset = (MeasureFocusZRange.Range - SoftFocusZRange.Range) / 2.0m;
            beginningZPostion.Value_um = beginningZPostion.Value_um + offset;
            return beginningZPostion;
        }

        /// <summary>
        /// Writes one trace line per analysed point, the computed centre, and a summary line, then
        /// copies the points and cut-off points for GetSFData.
        /// </summary>
        private void WriteLog_SFResult(string debugLUSolve, double[] a_Matrix, Point center, decimal diffB, ZPosition bottomOffset)
        {
            // Reads the same analyser that Exec chose through SoftFocusMethod.
            if (SoftFocusMethod == 1)
            {
                foreach (var point in softFocusAnalysisSimple)
                {
                    Provider.Current.WriteLog(new TraceLog
                    {
                        ClassName = this.GetType().ToString(),
                        Information = "SoftFocusDetailData,Z=" + point.X.ToString() + ",Value=" + point.Y.ToString(),
                    });
                }
            }
            else
            {
                foreach (var point in softFocusAnalysisAdvance)
                {
                    Provider.Current.WriteLog(new TraceLog
                    {
                        ClassName = this.GetType().ToString(),
                        Information = "SoftFocusDetailData,Z=" + point.X.ToString() + ",Value=" + point.Y.ToString(),
                    });
                }
            }
            Provider.Current.WriteLog(new TraceLog
            {
                ClassName = this.GetType().ToString(),
                Information = "SoftFocusAnswer,Z=" + center.X.ToString() + ",Value=" + center.Y.ToString(),
            });
            // Z is cast to int before being multiplied by 10, so it loses its fraction. diff is
            // multiplied before the cast and keeps one decimal place.
            Provider.Current.WriteLog(new TraceLog
            {
                ClassName = this.GetType().ToString(),
                Information =
                    "StageX=" + StageModel.CurrentX_Pulse.ToString()
                    + ",StageY=" + StageModel.CurrentY_Pulse.ToString()
                    + ",Z=" + ((int)ZPositionMotorWrap.GetMotorOrgValue(bottomOffset).Micron * 10).ToString()
                    + ",diff=" + ((int)(diffB * 10)).ToString(),
            });

            // Cleared so that the lists sent to the view model hold only this run's data.
            points.Clear();
            cutOffPoints.Clear();
            if (SoftFocusMethod == 1)
            {
                foreach (var item in softFocusAnalysisSimple)
                {
                    points.Add(item);
                }
                foreach (var item in softFocusAnalysisSimple.CutOFFData)
                {
                    cutOffPoints.Add(item);
                }
            }
            else
            {
                foreach (var item in softFocusAnalysisAdvance)
                {
                    points.Add(item);
                }
                foreach (var item in softFocusAnalysisAdvance.CutOFFData)
                {
                    cutOffPoints.Add(item);
                }
            }

            // ソフトフォーカス計算をシミュレートするためのデータ
            this.MeasurementContextViewModel.GetSFData(points, cutOffPoints, center.X, a_Matrix, debugLUSolve);
        }
    }
}
