/*
 * Groups four optional parts of a measurement target, three PathData entries and an
 * EnvironmentSetting, and maps them to and from a MeasurementTarget XML element. Each part may be
 * null throughout. GetElement adds a child only for a set part, SetValuesFromXElement sets a part
 * only when its child element is found, and Clone copies each part through its own Clone while
 * keeping nulls. An empty element therefore loads to an object with all four parts null, and such
 * an object writes back as an empty element.
 */
using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.Models.ModelData.Primitive;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    ///　測定対象　（モデルクラス）
    /// </summary>
    [Serializable]
    public class MeasurementTarget : ICloneable
    {
        /// <summary>
        /// Element Name.
        /// </summary>
        public const string Element_Name = "MeasurementTarget";

        #region メンバ定義

        #region フィールド

        private PathData attachmentPath;
        private PathData additionalAttachmentPath;
        private PathData containerPath;
        private EnvironmentSetting environmentSetting;

        #endregion フィールド

        #region プロパティ

        public PathData AttachmentPath
        {
            get { return attachmentPath; }
            set { attachmentPath = value; }
        }
        public PathData AdditionalAttachmentPath
        {
            get { return additionalAttachmentPath; }
            set { additionalAttachmentPath = value; }
        }
        public PathData ContainerPath
        {
            get { return containerPath; }
            set { containerPath = value; }
        }
        public EnvironmentSetting EnvironmentSetting
        {
            get { return environmentSetting; }
            set { environmentSetting = value; }
        }

        #endregion プロパティ

        #endregion メンバ定義

        public static MeasurementTarget GetInstance(XElement element) {
            MeasurementTarget data = new MeasurementTarget();

            data.SetValuesFromXElement(element, ICMSchemaUtil.NS);

            return data;
        }

        public XElement GetElement() {
            // The names passed to PathData.GetElement are the same strings SetValuesFromXElement
            // looks up. A change on one side must be made on the other as well, or that part loads
            // as null.
            XElement element = new XElement(ICMSchemaUtil.NS + Element_Name);

            if (this.AttachmentPath != null)
            {
                element.Add(this.AttachmentPath.GetElement("AttachmentPath"));
            }

            if (this.AdditionalAttachmentPath != null)
            {
                element.Add(this.AdditionalAttachmentPath.GetElement("AdditionalAttachmentPath"));
            }

            if (this.ContainerPath != null)
            {
                element.Add(this.ContainerPath.GetElement("ContainerPath"));
            }

            if (this.EnvironmentSetting != null)
            {
                element.Add(this.EnvironmentSetting.GetElement());
            }

            return element;
        }

        private void SetValuesFromXElement(XElement element, XNamespace ns)
        {
            // Children are looked up by name, not by position, so their order in the file does not
            // matter. A missing child leaves its property null instead of throwing.
            XElement e = element.Element(ns + "AttachmentPath");
            if (e != null)
            {
                this.AttachmentPath = PathData.GetInstance(e);
            }

            XElement additional = element.Element(ns + "AdditionalAttachmentPath");
            if (additional != null)
            {
                this.AdditionalAttachmentPath = PathData.GetInstance(additional);
            }

            XElement container = element.Element(ns + "ContainerPath");
            if (container != null)
            {
                this.ContainerPath = PathData.GetInstance(container);
            }

            XElement envSetting = element.Element(ns + "EnvironmentSetting");
            if (envSetting != null)
            {
                this.EnvironmentSetting = Schema.EnvironmentSetting.GetInstance(envSetting);
            }
        }

        /// <summary>
        /// クローンを作る。
        /// </summary>
        /// <returns></returns>
        public object Clone()
        {
            // Each non-null part is replaced by the result of its own Clone, so the new object
            // does not share these four references with this one. A null part stays null.
            MeasurementTarget instance = new MeasurementTarget()
            {
                AttachmentPath = this.AttachmentPath == null ? null : this.AttachmentPath.Clone() as PathData,
                AdditionalAttachmentPath = this.AdditionalAttachmentPath == null ? null : this.AdditionalAttachmentPath.Clone() as PathData,
                ContainerPath = this.ContainerPath == null ? null : this.ContainerPath.Clone() as PathData,
                EnvironmentSetting = this.EnvironmentSetting == null ? null : this.EnvironmentSetting.Clone() as EnvironmentSetting,
            };

            return instance;
        }
    }
}
