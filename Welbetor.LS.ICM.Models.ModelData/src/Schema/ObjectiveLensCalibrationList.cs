/*
 * Keeps magnification calibration coefficients for objective lenses as a list and reads or writes
 * them as one XML file: the root element holds one child element per coefficient. A lookup matches
 * on both ID and name. If nothing matches it falls back to a coefficient of 1, so callers always
 * get a usable value. GenDefault returns an empty list, so every lookup on it falls back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 対物レンズの倍率校正値の一覧(校正フォルダの ObjectiveLensCalibrationList.xml)
    /// </summary>
    [Serializable]
    public class ObjectiveLensCalibrationList : List<LensMagnificationCoefficient>
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "ObjectiveLensCalibrationList";

        /// <summary>
        /// レンズ ID と名前が一致する校正値を返す。無ければ係数 1(名目値どおり)の校正値を返す。
        /// </summary>
        public LensMagnificationCoefficient GetMagnificationRatio(string id, string name)
        {
            // A lens that matches by ID alone still gets the fallback. The fallback is a new
            // object that is not added to the list, so changing it does not change what Save
            // writes. When several entries match, the first one wins.
            return this.FirstOrDefault(c => c.ID == id && c.Name == name)
                ?? new LensMagnificationCoefficient { ID = id, Name = name, Coefficient = 1m };
        }

        /// <summary>
        /// ファイルから読み込みます。
        /// </summary>
        public static ObjectiveLensCalibrationList Load(string path)
        {
            var list = new ObjectiveLensCalibrationList();
            // Only direct children of the loaded root that carry the namespaced coefficient
            // element name are read. Any other child is ignored.
            list.AddRange(ICMSchemaUtil.Load(path).Elements(ICMSchemaUtil.NS + LensMagnificationCoefficient.Element_Name)
                .Select(LensMagnificationCoefficient.GetInstance));
            return list;
        }

        /// <summary>
        /// ファイルに保存します。
        /// </summary>
        public void Save(string path)
        {
            ICMSchemaUtil.Save(path, new XElement(ICMSchemaUtil.NS + Element_Name, this.Select(c => c.GetElement())));
        }

        /// <summary>
        /// 校正値の無い一覧(すべてのレンズが名目倍率)
        /// </summary>
        public static ObjectiveLensCalibrationList GenDefault()
        {
            return new ObjectiveLensCalibrationList();
        }
    }
}
