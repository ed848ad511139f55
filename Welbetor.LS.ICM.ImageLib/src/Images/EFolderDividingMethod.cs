using System.Xml.Serialization;

namespace Welbetor.LS.ICM.ImageLib.Images
{
    /// <summary>
    /// 画像保存フォルダの分割方法(測定結果には XmlEnum の名前で書き、ICE 出力の ICMReader がそれを読む)
    /// </summary>
    public enum EFolderDividingMethod
    {
#pragma warning disable 1591
        None,
#pragma warning restore 1591
        /// <summary>タイムポイントごとのフォルダに分ける</summary>
        [XmlEnum("ByTimePoint")]
        Serial,
        /// <summary>フィールドごとのフォルダに分ける</summary>
        [XmlEnum("ByField")]
        Separate,
        /// <summary>ウェルごとのフォルダに分ける</summary>
        [XmlEnum("ByWell")]
        WellSeparate,
    }
}
