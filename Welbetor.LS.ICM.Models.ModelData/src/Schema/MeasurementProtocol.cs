/*
 * Models a measurement protocol as a tree of schema objects and converts it to and from one
 * namespaced XML element: Load goes through GetInstance, and Save goes through GetElement. Most
 * parts are optional in the file. GetInstance leaves an absent part null or fills a default, and
 * GetElement skips null parts. The cell sampling target lives in a private field that, on first
 * read, becomes a copy of the measurement target. Clone gives the copy its own measurement target,
 * imaging, analysis, post-process, cell sampling and file information objects, while ReferClone
 * shares every reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 測定プロトコル(測定対象と撮影プロトコル)
    /// </summary>
    [Serializable]
    public class MeasurementProtocol : ICloneable
    {
        /// <summary> 構造バージョン </summary>
        public const string Struct_Version = "4.0";

        /// <summary> XML要素名 </summary>
        public const string Element_Name = "MeasurementProtocol";

        /// <summary> ファイル名 </summary>
        public const string File_Name = "MeasurementProtocol.xml";

        /// <summary>
        /// インスタンスを初期化します。
        /// </summary>
        public MeasurementProtocol()
        {
            // The object initializer in GetInstance runs after this constructor and overwrites
            // this value with the file's attribute, so a file without StructVersion gives null
            // rather than the current version.
            this.StructVersion = Struct_Version;
        }

        /// <summary> 構造バージョン </summary>
        public string StructVersion { get; set; }

        /// <summary> 測定対象(無ければ null) </summary>
        public MeasurementTarget MeasurementTarget { get; set; }

        /// <summary> XML要素名(セルサンプリングの対象) </summary>
        public const string CellSamplingTarget_Element_Name = "CellSamplingTarget";

        /// <summary>
        /// GetElement and Clone read this field directly, so unlike the property they never create
        /// the copy. A cell sampling target that was never read or set is saved without a
        /// CellSamplingTarget element.
        /// </summary>
        private MeasurementTarget cellSamplingTarget;

        /// <summary>
        /// セルサンプリングの対象(回収側の容器、アタッチメントと環境制御)。
        /// 無ければ測定対象の複製から始める(測定対象も無ければ null)。
        /// </summary>
        public MeasurementTarget CellSamplingTarget
        {
            // When the field is null, the first read stores a clone of MeasurementTarget, so later
            // edits to either target do not reach the other. If MeasurementTarget is also null,
            // the field stays null and the next read tries again. Setting null brings back this
            // copy-on-read behaviour.
            get { return this.cellSamplingTarget ?? (this.cellSamplingTarget = (MeasurementTarget)this.MeasurementTarget?.Clone()); }
            set { this.cellSamplingTarget = value; }
        }

        /// <summary> 撮影プロトコル(無ければ null) </summary>
        public ImagingProtocol ImagingProtocol { get; set; }

        /// <summary> 解析プロトコル </summary>
        public AnalysisProtocol AnalysisProtocol { get; set; }

        /// <summary> ゲート解析のプロトコル </summary>
        public GateAnalysisProtocol GateAnalysisProtocol { get; set; } = new GateAnalysisProtocol();

        /// <summary> 撮像後の処理 </summary>
        public PostProcessList PostProcessList { get; set; }

        /// <summary> セルサンプリングのプロトコル(ファイルに無ければ既定値) </summary>
        public CellSamplingProtocol CellSamplingProtocol { get; set; } = CellSamplingProtocol.GenDefault();

        /// <summary> 使えるプロトコルか </summary>
        public bool IsValid { get; set; }

        /// <summary> プロトコルのファイル情報(名前など) </summary>
        public FileInformation ProtocolInformation { get; set; } = new FileInformation { Version = "1.0" };

        /// <summary>
        /// CellPathfinder で解析する、有効な後処理(後処理の並び順。無ければ空)
        /// </summary>
        public List<CellPathfinderPostProcess> GetCellPathfinderAnalysisWithProcess()
        {
            // OfType keeps only CellPathfinderPostProcess items, in list order, and the IsValid
            // filter drops disabled ones. A null PostProcessList gives a new empty list, so
            // callers can iterate without a null check.
            return this.PostProcessList?.OfType<CellPathfinderPostProcess>().Where(process => process.IsValid).ToList() ?? new List<CellPathfinderPostProcess>();
        }

        /// <summary>
        /// CV の後処理(後処理の並び順。無ければ空)
        /// </summary>
        public List<CVPPPostProcess> GetCVPPPostProcess()
        {
            // Unlike GetCellPathfinderAnalysisWithProcess, no IsValid filter is applied.
            return this.PostProcessList?.OfType<CVPPPostProcess>().ToList() ?? new List<CVPPPostProcess>();
        }

        /// <summary>
        /// 中身を共有する複製(各プロトコルは同じインスタンスを指す)
        /// </summary>
        public object ReferClone()
        {
            // Only references are copied, so editing a sub-protocol through the copy changes this
            // instance too. A cell sampling target that does not exist yet is not shared: each
            // instance later makes its own.
            return this.MemberwiseClone();
        }

        /// <summary>
        /// プロトコル名から作る保存ファイル名(名前が無ければ空)。ファイル名に使えない文字は '_' にする。
        /// withExtension なら ".xml" を付ける。truncateForUserTemplate なら、名前に付いた
        /// フォルダと拡張子を除く(利用者のテンプレート名の既定値にする)。
        /// </summary>
        public string GetFileNameFromProtocolInformation(bool withExtension, bool truncateForUserTemplate)
        {
            // A null ProtocolInformation or Name is treated as an empty name, which stays empty
            // through every step.
            string name = this.ProtocolInformation?.Name ?? string.Empty;
            if (truncateForUserTemplate)
            {
                // Both separators become '/' so either folder style is cut off. For example,
                // "Plates\Cells A.xml" gives "Cells A.xml", then "Cells A".
                string[] parts = name.Replace('\\', '/').Split('/');
                name = Path.GetFileNameWithoutExtension(parts[parts.Length - 1]);
            }
            // Each character reported by Path.GetInvalidFileNameChars for the running platform is
            // replaced. For example, "A/B" without truncation becomes "A_B", or "A_B.xml" with
            // withExtension.
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            // The extension is added only to a non-empty name, so a missing name never turns into
            // a bare ".xml".
            return withExtension && name.Length > 0 ? name + ".xml" : name;
        }

        /// <summary>
        /// プロトコル名を消す(保存した時の名前ではなくなった時)
        /// </summary>
        public void ResetProtocolName()
        {
            // Name becomes an empty string, not null, so GetFileNameFromProtocolInformation then
            // returns "". A null ProtocolInformation is left as is.
            if (this.ProtocolInformation != null)
            {
                this.ProtocolInformation.Name = "";
            }
        }

        /// <summary>
        /// ファイルから読み込み、updater があればそれで現在の形式に更新したものを返します。
        /// </summary>
        /// <param name="path">ファイルパス</param>
        /// <param name="updater">読み込んだプロトコルを更新する処理(null なら更新しない)</param>
        public static MeasurementProtocol Load(string path, Func<MeasurementProtocol, MeasurementProtocol> updater = null)
        {
            // GetInstance throws FormatException when the loaded root is not a MeasurementProtocol
            // element. The updater's return value replaces the loaded instance, so it may hand
            // back the same object or a new one.
            MeasurementProtocol protocol = GetInstance(ICMSchemaUtil.Load(path));
            return updater == null ? protocol : updater(protocol);
        }

        /// <summary>
        /// ファイルに保存します。
        /// </summary>
        public void Save(string path)
        {
            ICMSchemaUtil.Save(path, this.GetElement(), Element_Name);
        }

        /// <summary>
        /// xmlからインスタンスを生成する(測定対象、撮影プロトコルは省略可)
        /// </summary>
        /// <summary>
        /// ファイルから測定対象(試料容器とアタッチメントの参照)だけを読む(無ければ null)。
        /// </summary>
        public static MeasurementTarget LoadMeasurementTargetOnly(string path)
        {
            // Only this one direct child is parsed; the rest of the file is not turned into
            // objects.
            XElement target = ICMSchemaUtil.Load(path).Element(ICMSchemaUtil.NS + MeasurementTarget.Element_Name);
            return target == null ? null : MeasurementTarget.GetInstance(target);
        }

        /// <summary>
        /// The name check comes first, so a wrong element fails before any part is parsed. Children
        /// are looked up by namespaced name, so their order in the file does not matter.
        /// </summary>
        public static MeasurementProtocol GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            if (element.Name != ns + Element_Name)
            {
                throw new FormatException(element.Name + " is no " + Element_Name);
            }
            XElement target = element.Element(ns + MeasurementTarget.Element_Name);
            XElement cellSampling = element.Element(ns + CellSamplingTarget_Element_Name);
            XElement imaging = element.Element(ns + ImagingProtocol.Element_Name);
            XElement analysis = element.Element(ns + AnalysisProtocol.Element_Name);
            XElement postProcess = element.Element(ns + PostProcessList.Element_Name);
            XElement cellSamplingProtocol = element.Element(ns + CellSamplingProtocol.Element_Name);
            XElement information = element.Element(ns + nameof(ProtocolInformation));
            // Absent children give null, except CellSamplingProtocol, which falls back to
            // GenDefault. IsValid is true when its attribute is missing. ProtocolInformation is
            // null when absent, unlike the constructor default.
            return new MeasurementProtocol
            {
                StructVersion = (string)element.Attribute(ns + "StructVersion"),
                MeasurementTarget = target == null ? null : MeasurementTarget.GetInstance(target),
                CellSamplingTarget = cellSampling == null ? null : MeasurementTarget.GetInstance(cellSampling),
                ImagingProtocol = imaging == null ? null : ImagingProtocol.GetInstance(imaging),
                AnalysisProtocol = analysis == null ? null : AnalysisProtocol.GetInstance(analysis),
                GateAnalysisProtocol = new GateAnalysisProtocol(),
                PostProcessList = postProcess == null ? null : PostProcessList.GetInstance(postProcess),
                CellSamplingProtocol = cellSamplingProtocol == null ? CellSamplingProtocol.GenDefault() : CellSamplingProtocol.GetInstance(cellSamplingProtocol),
                IsValid = (bool?)element.Attribute(ns + nameof(IsValid)) ?? true,
                ProtocolInformation = information == null ? null : FileInformation.GetInstance(information),
            };
        }

        /// <summary>
        /// XElementを取得する(null の部分は書かない)
        /// </summary>
        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            // SetAttributeValue adds nothing for a null value, so a null StructVersion is not
            // written and reads back as null.
            element.SetAttributeValue(ns + "StructVersion", this.StructVersion);
            if (this.MeasurementTarget != null)
            {
                element.Add(this.MeasurementTarget.GetElement());
            }

            if (this.cellSamplingTarget != null)
            {
                XElement cellSampling = this.cellSamplingTarget.GetElement();
                // The target is serialized as a MeasurementTarget and then renamed, so GetInstance
                // finds it under CellSamplingTarget_Element_Name and parses it with
                // MeasurementTarget.GetInstance.
                cellSampling.Name = ns + CellSamplingTarget_Element_Name;
                element.Add(cellSampling);
            }

            if (this.ImagingProtocol != null)
            {
                element.Add(this.ImagingProtocol.GetElement());
            }

            // IsValid is always written, so a saved file never relies on GetInstance's default of
            // true.
            element.SetAttributeValue(ns + nameof(IsValid), this.IsValid);
            if (this.AnalysisProtocol != null)
            {
                element.Add(this.AnalysisProtocol.GetElement());
            }

            if (this.GateAnalysisProtocol != null)
            {
                element.Add(new XElement(ns + GateAnalysisProtocol.Element_Name));
            }

            if (this.PostProcessList != null)
            {
                element.Add(this.PostProcessList.GetElement());
            }

            if (this.CellSamplingProtocol != null)
            {
                element.Add(this.CellSamplingProtocol.GetElement());
            }

            if (this.ProtocolInformation != null)
            {
                element.Add(this.ProtocolInformation.GetElement(nameof(ProtocolInformation)));
            }

            return element;
        }

        /// <summary>
        /// 測定対象と撮影プロトコルも複製する
        /// </summary>
        public object Clone()
        {
            // MemberwiseClone first copies every field; the lines below replace each listed
            // sub-object with its own clone, keeping null where the source is null.
            var clone = (MeasurementProtocol)this.MemberwiseClone();
            clone.MeasurementTarget = (MeasurementTarget)this.MeasurementTarget?.Clone();
            // Because the field is cloned rather than the property, a target not yet made stays
            // null in the copy and is later copied from the copy's own measurement target.
            clone.cellSamplingTarget = (MeasurementTarget)this.cellSamplingTarget?.Clone();
            clone.ImagingProtocol = (ImagingProtocol)this.ImagingProtocol?.Clone();
            clone.AnalysisProtocol = this.AnalysisProtocol?.Clone();
            clone.PostProcessList = (PostProcessList)this.PostProcessList?.Clone();
            clone.CellSamplingProtocol = (CellSamplingProtocol)this.CellSamplingProtocol?.Clone();
            clone.ProtocolInformation = (FileInformation)this.ProtocolInformation?.Clone();
            return clone;
        }
    }
}
