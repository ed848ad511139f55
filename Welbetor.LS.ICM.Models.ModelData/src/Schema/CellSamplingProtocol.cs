using System;
using System.Xml.Linq;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// セルサンプリングのプロトコル: 採取する細胞を選ぶチャートの表示と、チャートから細胞を取り出す範囲。
    /// 測定プロトコルと一緒に保存し(S50 の装置で保存したとき)、セルサーチの解析の後にチャートへ戻す。
    /// </summary>
    [Serializable]
    public class CellSamplingProtocol : ICloneable
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "CellSamplingProtocol";

        /// <summary> 細胞を選ぶチャートの表示 </summary>
        public ChartViewParameter ChartViewParameter { get; set; } = new ChartViewParameter();

        /// <summary> チャートから細胞を取り出す範囲 </summary>
        public ExtractionParameter ExtractionParameter { get; set; } = new ExtractionParameter();

        /// <summary> チャートの選択も範囲も無い既定値 </summary>
        public static CellSamplingProtocol GenDefault()
        {
            return new CellSamplingProtocol();
        }

        /// <summary> xmlからインスタンスを生成する(要素に無い項目は既定値) </summary>
        public static CellSamplingProtocol GetInstance(XElement element)
        {
            return (CellSamplingProtocol)SchemaObjectIO.FromElement(element, typeof(CellSamplingProtocol));
        }

        /// <summary> XElementを取得する </summary>
        public XElement GetElement()
        {
            return SchemaObjectIO.ToElement(this, Element_Name, typeof(CellSamplingProtocol));
        }

        /// <summary> 複製(保存する項目をすべて写す) </summary>
        public object Clone()
        {
            return GetInstance(GetElement());
        }
    }

    /// <summary>
    /// サムネイルチャートの表示: 表(オブジェクトの種類)、X と Y の特徴量の列、チャートの種類、対数軸。
    /// 名前が null の項目は、チャートが今選んでいるものを変えない。
    /// </summary>
    [Serializable]
    public class ChartViewParameter
    {
        /// <summary> チャートの種類の名前(Scatter, Pie, Histogram) </summary>
        public string ThumbnailMode { get; set; }

        /// <summary> 表の名前 </summary>
        public string TableName { get; set; }

        /// <summary> X 軸の列の名前 </summary>
        public string XColumnName { get; set; }

        /// <summary> Y 軸の列の名前 </summary>
        public string YColumnName { get; set; }

        public bool IsLogScaleX { get; set; }

        public bool IsLogScaleY { get; set; }
    }

    /// <summary>
    /// チャートから取り出す(採取する)細胞の範囲: X と Y の特徴量の値の下限と上限(null は制限なし)。
    /// </summary>
    [Serializable]
    public class ExtractionParameter
    {
        public double? MinX { get; set; }

        public double? MaxX { get; set; }

        public double? MinY { get; set; }

        public double? MaxY { get; set; }
    }
}
