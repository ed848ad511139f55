/*
 * Tracks where acquisition currently is across six 1-based positions, together with each
 * position's count and the channel, well, area, field and Z objects being imaged there. Callers
 * move it themselves: the methods only reset positions, step the time point or copy state, and
 * none of them checks a position against its count. CopyCommonItem and Clone differ in what they
 * carry. CopyCommonItem leaves the target's T, T_Count and its image-update and live flags
 * untouched, while Clone copies every property and shares rather than duplicates the referenced
 * objects.
 */
using System;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// 撮像の現在位置(ウェル W、エリア A、フィールド F、タイムポイント T、Z スライス Z、チャネル C、いずれも 1 始まり)
    /// と、その各次元の数を持つカーソル。
    /// </summary>
    public class FootPrintCursor : ICloneable
    {
        /// <summary>ウェル位置</summary>
        public int W { get; set; } = 1;

        /// <summary>エリア位置</summary>
        public int A { get; set; } = 1;

        /// <summary>フィールド位置</summary>
        public int F { get; set; } = 1;

        /// <summary>タイムポイント</summary>
        public int T { get; set; } = 1;

        /// <summary>Z スライス位置</summary>
        public int Z { get; set; } = 1;

        /// <summary>チャネル位置</summary>
        public int C { get; set; } = 1;

        /// <summary>ウェル数</summary>
        public int W_Count { get; set; } = 1;

        /// <summary>エリア数</summary>
        public int A_Count { get; set; } = 1;

        /// <summary>フィールド数</summary>
        public int F_Count { get; set; } = 1;

        /// <summary>タイムポイント数</summary>
        public int T_Count { get; set; } = 1;

        /// <summary>Z スライス数</summary>
        public int Z_Count { get; set; } = 1;

        /// <summary>チャネル数</summary>
        public int C_Count { get; set; } = 1;

        /// <summary>撮像するチャネルの取得のしかた(一回の取得で一緒に撮るチャネルの組。C は組を代表するチャネルの番号まで進む)</summary>
        public AcquisitionSetting AcqSetting { get; set; }

        /// <summary>撮像中のチャネル</summary>
        public Channel CurrentChannel { get; set; }

        /// <summary>撮像中のウェル</summary>
        public Well CurrentWell { get; set; }

        /// <summary>撮像中のウェルの行</summary>
        public int? Row { get; set; }

        /// <summary>撮像中のウェルの列</summary>
        public int? Col { get; set; }

        /// <summary>撮像中のエリア</summary>
        public Area CurrentArea { get; set; }

        /// <summary>撮像中のフィールド</summary>
        public Field CurrentField { get; set; }

        /// <summary>撮像中の Z 位置(フィールドのボトムからの位置)</summary>
        public ZPosition CurrentZPosition { get; set; }

        /// <summary>撮像中のフィールドの撮影条件(無ければ null: プロトコル全体の条件)</summary>
        public MeasurementSettingSubItem CurrentMeasurementSettingSubItem { get; set; }

        /// <summary>ソフトフォーカス(Z を振った合焦用の撮像)中か</summary>
        public bool IsSoftFocus { get; set; }

        /// <summary>表示画像を必ず更新するか</summary>
        public bool IsForceImageUpdate { get; set; }

        /// <summary>ライブ画像の取得か</summary>
        public bool IsLiveAcquisition { get; set; }

        /// <summary>
        /// タイムポイントを最初(1)に戻す。
        /// </summary>
        public void InitTToFirst()
        {
            // Only T resets; the other positions and every count stay as they are.
            T = 1;
        }

        /// <summary>
        /// すべての位置(W, A, F, T, Z, C)を最初(1)に戻す。
        /// </summary>
        public void InitToFirst()
        {
            // Counts, the current objects and the flags keep their values, so they may describe
            // another position until they are reassigned.
            W = A = F = T = Z = C = 1;
        }

        /// <summary>
        /// 次のタイムポイントに進める。
        /// </summary>
        public void IncT()
        {
            // Not limited by T_Count, so T can go past it.
            T++;
        }

        /// <summary>
        /// 記録モードによらない項目(撮像位置、各次元の数、撮像中のチャネル・ウェル・エリア・フィールド)を target に写す。
        /// タイムポイントと画像更新の状態は写さない。
        /// </summary>
        public void CopyCommonItem(FootPrintCursor target)
        {
            // T and T_Count are not copied, so the target keeps its own time point;
            // IsForceImageUpdate and IsLiveAcquisition also stay as the target had them.
            target.W = W;
            target.A = A;
            target.F = F;
            target.Z = Z;
            target.C = C;
            target.W_Count = W_Count;
            target.A_Count = A_Count;
            target.F_Count = F_Count;
            target.Z_Count = Z_Count;
            target.C_Count = C_Count;
            // These are reference assignments: the target points at the same channel, well, area,
            // field and Z position objects, not at copies.
            target.CurrentChannel = CurrentChannel;
            target.CurrentWell = CurrentWell;
            target.Row = Row;
            target.Col = Col;
            target.CurrentArea = CurrentArea;
            target.CurrentField = CurrentField;
            target.CurrentZPosition = CurrentZPosition;
            target.CurrentMeasurementSettingSubItem = CurrentMeasurementSettingSubItem;
            target.IsSoftFocus = IsSoftFocus;
            target.AcqSetting = AcqSetting;
        }

        /// <summary>
        /// 値をすべて写した別のカーソルを返す(チャネルは同じものを指す)。
        /// </summary>
        public object Clone()
        {
            // MemberwiseClone copies every property, T and the flags included, while referenced
            // objects such as AcqSetting and CurrentWell stay shared with the original.
            return MemberwiseClone();
        }
    }
}
