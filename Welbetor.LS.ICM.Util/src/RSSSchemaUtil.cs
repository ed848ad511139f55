using System.Xml.Linq;

namespace Welbetor.LS.ICM.Util
{
    /// <summary>
    /// 自己診断・簡易診断の結果 XML (RSS スキーマ) の読み書きを行うクラス。
    /// 読み込みは <see cref="XMLUtil"/> のものを使う。
    /// </summary>
    public class RSSSchemaUtil : XMLUtil
    {
        /// <summary>RSS スキーマの名前空間接頭辞</summary>
        public const string NS_Prefix = "rss";

        /// <summary>RSS スキーマの名前空間 URI</summary>
        public const string NS_URI = "http://www.welbetor.co.jp/LSC/RSSSchema/1.0";

        /// <summary>RSS スキーマの名前空間</summary>
        public static readonly XNamespace NS = NS_URI;

        /// <summary>
        /// 要素をファイルに保存する。
        /// </summary>
        /// <param name="path">保存先のパス</param>
        /// <param name="element">ルート要素</param>
        /// <param name="schemaName">スキーマ名(アプリケーションのフォルダに "スキーマ名.xsd" があれば検証する)</param>
        public static void Save(string path, XElement element, string schemaName)
        {
            ICMSchemaUtil.SaveDocument(path, element, schemaName, NS_Prefix, NS_URI);
        }
    }
}
