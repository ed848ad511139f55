using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Linq;
using System.Xml.Serialization;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 試料容器定義の基底クラス。ウェル配置(<see cref="IWellHandling"/> のメンバ)、底面ガラスの厚さ・屈折率と、
    /// 定義ファイルの入出力・同一性判定(ハッシュ)を持つ。
    /// </summary>
    [Serializable]
    public abstract class SampleContainer : DefinitionFileBase, ICloneable
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "SampleContainer";

        /// <summary> AF で補正したカバーガラス厚(未補正なら null) </summary>
        private decimal? afCorrectedCoverGlassThickness_mm;

        /// <summary> 製造元 </summary>
        public string Manufacturer { get; set; }

        /// <summary> 製品番号 </summary>
        public string ProductID { get; set; }

        /// <summary> 識別番号 </summary>
        public string ID_Number { get; set; }

        /// <summary> 出荷時の定義か(ユーザーが登録した定義は false で、編集・削除できる) </summary>
        public bool IsOriginalData { get; set; }

        /// <summary> 容器種別の表示名 </summary>
        [XmlIgnore]
        public abstract string ContainerTypeName { get; }

        /// <summary> 容器種別 </summary>
        [XmlIgnore]
        public abstract ESampleContainerType ContainerType { get; }

        #region ウェル配置(IWellHandling)

        /// <summary> ウェル数 </summary>
        [XmlIgnore]
        public int WellCount { get { return this.RowCount * this.ColumnCount; } }

        /// <summary> 行数 </summary>
        public int RowCount { get; set; } = 1;

        /// <summary> 列数 </summary>
        public int ColumnCount { get; set; } = 1;

        /// <summary> 容器の幅[mm] </summary>
        public decimal Width_mm { get; set; }

        /// <summary> 容器の高さ(奥行方向)[mm] </summary>
        public decimal Height_mm { get; set; }

        /// <summary> 容器の深さ[mm] </summary>
        public decimal Depth_mm { get; set; }

        /// <summary> 列ピッチ[mm] </summary>
        public decimal ColumnPitch_mm { get; set; }

        /// <summary> 行ピッチ[mm] </summary>
        public decimal RowPitch_mm { get; set; }

        /// <summary> 左端ウェル中心の左端からの距離[mm] </summary>
        public decimal LeftMargin_mm { get; set; }

        /// <summary> 左端ウェル中心の補正値[mm] </summary>
        public decimal LeftMarginOffset_mm { get; set; }

        /// <summary> 上端ウェル中心の上端からの距離[mm] </summary>
        public decimal TopMargin_mm { get; set; }

        /// <summary> 上端ウェル中心の補正値[mm] </summary>
        public decimal TopMarginOffset_mm { get; set; }

        /// <summary> ウェル開口部の幅[mm] </summary>
        public decimal WellTopWidth_mm { get; set; }

        /// <summary> ウェル開口部の高さ[mm] </summary>
        public decimal WellTopHeight_mm { get; set; }

        /// <summary> ウェル底面の幅[mm] </summary>
        public decimal WellBottomWidth_mm { get; set; }

        /// <summary> ウェル底面の高さ[mm] </summary>
        public decimal WellBottomHeight_mm { get; set; }

        /// <summary> ウェル形状 </summary>
        public ShapeType WellShape { get; set; }

        /// <summary> ウェル内液量[μl] </summary>
        public decimal WellVolume_ul { get; set; }

        #endregion

        #region 底面・光学

        /// <summary> 容器の設置面から底面下側までの高さ(スカート高)[mm] </summary>
        public decimal BottomHeight_mm { get; set; }

        /// <summary> 観察する底面(試料側ガラス)の厚さ[mm] </summary>
        public decimal SampleThickness_mm { get; set; }

        /// <summary> カバーガラス厚[mm] </summary>
        public decimal CoverGlassThickness_mm { get; set; }

        /// <summary> カバーガラス厚の下限[mm](無ければ null) </summary>
        public decimal? CoverGlassThicknessMin_mm { get; set; }

        /// <summary> カバーガラスの材質 </summary>
        public MaterialType CoverGlassMaterial { get; set; }

        /// <summary> カバーガラスの屈折率(0 は未設定でガラスの標準値を使う) </summary>
        public decimal CoverGlassRefractiveIndex { get; set; }

        /// <summary> 培地の屈折率 </summary>
        public decimal MediumRefractiveIndex { get; set; } = RefractiveIndexes.Water;

        /// <summary> 材質 </summary>
        public MaterialType Material { get; set; }

        /// <summary>
        /// AF で補正したカバーガラス厚[mm]。補正前はカバーガラス厚を返す(保存しない)。
        /// </summary>
        [XmlIgnore]
        public decimal AFCrrectedCoverGlassThickness_mm
        {
            get { return this.afCorrectedCoverGlassThickness_mm ?? this.CoverGlassThickness_mm; }
            set { this.afCorrectedCoverGlassThickness_mm = value; }
        }

        /// <summary>
        /// 一般ディッシュの底面を基準とした、この容器の観察面の高さ[mm]。
        /// </summary>
        [XmlIgnore]
        public virtual decimal OffsetFromObservOrigin_mm
        {
            get { return -Dish.GeneralDishesBottomOffset_mm + this.BottomHeight_mm + this.SampleThickness_mm; }
        }

        /// <summary>ステージ中心の補正を行う容器か</summary>
        public bool DoStageCenterCorrection { get; set; }

        /// <summary>レーザー AF の検出対象(Nothing なら AF しない)</summary>
        public LaserAFDetectType LaserAFDetectType { get; set; }

        /// <summary>
        /// AF の2ピーク目(底面ガラスの上下面)を検出できる容器かどうか。ガラス底面の容器で true。
        /// </summary>
        [XmlIgnore]
        public virtual bool IsAF2ndPeekDetectable
        {
            get { return this.Material == MaterialType.Glass; }
        }

        /// <summary>
        /// 装着した容器の底面のオフセットを AF で測ったか(保存しない。AF で補正した値を破棄すると false)
        /// </summary>
        [XmlIgnore]
        public bool IsBottomOffsetMeasured { get; set; }

        /// <summary>
        /// レーザー AF で底面を検出するか(<see cref="LaserAFDetectType"/> の別表現: null は Default、true は Bottom、false は Nothing)
        /// </summary>
        [XmlIgnore]
        public bool? IsBottomDetect
        {
            get { return this.LaserAFDetectType == LaserAFDetectType.Default ? (bool?)null : this.LaserAFDetectType == LaserAFDetectType.Bottom; }
            set { this.LaserAFDetectType = value == null ? LaserAFDetectType.Default : value.Value ? LaserAFDetectType.Bottom : LaserAFDetectType.Nothing; }
        }

        #endregion

        /// <summary>
        /// AF で補正した値を破棄する。
        /// </summary>
        public void ClearAFCorrectedItems()
        {
            this.afCorrectedCoverGlassThickness_mm = null;
            this.IsBottomOffsetMeasured = false;
        }

        /// <summary>
        /// ファイル名(FileInformation.Name)を容器種別と製品番号による最新の名前にする。
        /// </summary>
        public void UpdateFilename()
        {
            this.FileInformation.Name = MakeFileName(this.ContainerType, this.ProductID);
        }

        /// <summary>
        /// 容器種別と製品番号からファイル名(拡張子なし)を作る。
        /// </summary>
        protected static string MakeFileName(ESampleContainerType type, string productID)
        {
            var name = new StringBuilder(type + "_" + productID);
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                name.Replace(c, '_');
            }

            return name.ToString();
        }

        protected override string RootElementName { get { return Element_Name; } }

        protected override Type RootType { get { return typeof(SampleContainer); } }

        /// <summary>
        /// xmlからインスタンスを生成する(要素の Type 属性の型で生成)
        /// </summary>
        public static SampleContainer GetInstance(XElement element)
        {
            return (SampleContainer)SchemaObjectIO.FromElement(element, typeof(SampleContainer));
        }

        /// <summary>
        /// ファイルから読み込み、読込パスを記録する。
        /// </summary>
        public static SampleContainer Load(string path)
        {
            return Load(path, true);
        }

        /// <summary>
        /// ファイルから読み込む。
        /// </summary>
        /// <param name="path">パス</param>
        /// <param name="setReadPath">読込パス(<see cref="ReadPath"/>)を記録するか</param>
        public static SampleContainer Load(string path, bool setReadPath)
        {
            return Load<SampleContainer>(path, setReadPath);
        }

        /// <summary>
        /// 複製する(ファイル情報と旧ハッシュ一覧も複製する)。
        /// </summary>
        public virtual object Clone()
        {
            var clone = (SampleContainer)this.MemberwiseClone();
            clone.FileInformation = (FileInformation)this.FileInformation?.Clone();
            clone.LegacyHashList = this.LegacyHashList == null ? null : new List<string>(this.LegacyHashList);
            return clone;
        }

        public override string ToString()
        {
            return this.ContainerTypeName + "#" + this.ID_Number + ", " + this.Manufacturer + ", " + this.ProductID;
        }

        /// <summary>
        /// 一覧に添える容器の説明(例: "Dish, ibidi 81158")
        /// </summary>
        public string ToInformation()
        {
            return this.ContainerTypeName + ", " + this.Manufacturer + " " + this.ProductID;
        }

        /// <summary>
        /// 既定定義の共通項目を設定する。
        /// </summary>
        protected static T Create<T>(string manufacturer, string productID, string version) where T : SampleContainer, new()
        {
            var item = new T { Manufacturer = manufacturer, ProductID = productID, IsOriginalData = true };
            item.FileInformation = CreateFileInformation(MakeFileName(item.ContainerType, productID), version);
            return item;
        }

        /// <summary>
        /// ウェル配置を設定する。
        /// </summary>
        protected void SetGrid(int rows, int columns, decimal pitch_mm, decimal leftMargin_mm, decimal topMargin_mm, decimal wellSize_mm, ShapeType shape)
        {
            this.RowCount = rows;
            this.ColumnCount = columns;
            this.ColumnPitch_mm = pitch_mm;
            this.RowPitch_mm = pitch_mm;
            this.LeftMargin_mm = leftMargin_mm;
            this.TopMargin_mm = topMargin_mm;
            this.WellTopWidth_mm = this.WellTopHeight_mm = this.WellBottomWidth_mm = this.WellBottomHeight_mm = wellSize_mm;
            this.WellShape = shape;
        }
    }
}
