/*
 * Defines the post-processes that hand a finished measurement to the CellPathfinder analysis, plus
 * the field layout used by the cell search variant. Each class chains to its base in three places:
 * it writes the base attributes and then its own to XML, reads the base values and then its own,
 * and copies the base values and then its own into a target in SetValue. Clone makes a new object
 * of the class's own type and passes it to SetValue, so the casts in SetValue always receive the
 * matching type. Child elements or attributes that are missing fall back to defaults, except
 * inside CellSearchMeasureParameter.
 */
using System;
using System.Xml.Linq;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// Post-process that hands the recorded measurement to the CellPathfinder analysis with the
    /// analysis protocol ProtocolPath names.
    /// </summary>
    [Serializable]
    public class CellPathfinderPostProcess : PostProcess
    {
        /// <summary>
        /// This hides the base constant. GetElement names the element by its runtime type, and each
        /// Element_Name here is written to equal its class name.
        /// </summary>
        public new const string Element_Name = "CellPathfinderPostProcess";
        public const string ProtocolPath_Element_Name = "ProtocolPath";

        /// <summary> The CellPathfinder analysis protocol (an empty path names none) </summary>
        public PathData ProtocolPath { get; set; } = GenDefaultPathData();

        /// <summary> A path that names no protocol, in the user folder </summary>
        public static PathData GenDefaultPathData()
        {
            // An empty Value means no protocol is named, and CellPathfinderSetting.GetPath returns
            // null for such a path.
            return new PathData { Name = "", Target = ETargetFolder.User, Value = "" };
        }

        /// <summary> Off until the user turns the analysis on </summary>
        public static CellPathfinderPostProcess GenDefault()
        {
            return new CellPathfinderPostProcess { IsValid = false };
        }

        /// <summary> The analysis reads the measurement data, so it is closed first while the process is on </summary>
        public override bool IsCloseMeasurementData()
        {
            return IsValid;
        }

        public override string ToJobStartMessage()
        {
            // A null path or a null name still gives "Protocol:". A protocol named P gives
            // "Protocol:P".
            return "Protocol:" + (ProtocolPath?.Name ?? "");
        }

        public override void UpdateOfPastMode()
        {
            // The analysis is always switched off in past mode, whatever it was before.
            IsValid = false;
        }

        public override XElement GetElement()
        {
            // Because the element is named with GetType().Name, a CellSearchPostProcess gets its
            // own element name without overriding this method.
            XElement element = new XElement(ICMSchemaUtil.NS + GetType().Name);
            SetValuesToXElement(element, ICMSchemaUtil.NS);
            return element;
        }

        protected override void SetValuesToXElement(XElement element, XNamespace ns)
        {
            base.SetValuesToXElement(element, ns);
            // The protocol path is written as a child element, after the base class has added its
            // attributes.
            element.Add(ProtocolPath.GetElement(ProtocolPath_Element_Name));
        }

        protected override void SetValuesFromXElement(XElement element, XNamespace ns)
        {
            base.SetValuesFromXElement(element, ns);
            XElement path = element.Element(ns + ProtocolPath_Element_Name);
            // An element with no ProtocolPath child still loads, and gets the empty default path.
            ProtocolPath = path != null ? PathData.GetInstance(path) : GenDefaultPathData();
        }

        protected override void SetValue(PostProcess process)
        {
            base.SetValue(process);
            ((CellPathfinderPostProcess)process).ProtocolPath = (PathData)ProtocolPath.Clone();
        }

        public override object Clone()
        {
            // Every subclass must override Clone in the same way. Otherwise the subclass's
            // SetValue would get an instance of this type and its cast would fail.
            var clone = new CellPathfinderPostProcess();
            SetValue(clone);
            return clone;
        }
    }

    /// <summary>
    /// How the cell search lays out its fields: automatically over the well, or within a limit of
    /// columns and rows.
    /// </summary>
    [Serializable]
    public class CellSearchMeasureParameter : ICloneable
    {
        public const string Element_Name = "CellSearchMeasureParameter";

        public bool IsAutoField { get; set; } = true;
        public bool UsingLimitOfField { get; set; }
        public int ColumnLimit { get; set; } = 10;
        public int RowLimit { get; set; } = 10;

        public override bool Equals(object obj)
        {
            // Two parameters are equal only when all four properties match.
            return obj is CellSearchMeasureParameter other && IsAutoField == other.IsAutoField && UsingLimitOfField == other.UsingLimitOfField
                && ColumnLimit == other.ColumnLimit && RowLimit == other.RowLimit;
        }

        public override int GetHashCode()
        {
            // Each property lands in its own bit range. For example, the defaults (auto field on,
            // limit off, 10 columns, 10 rows) give 1 ^ 0 ^ 40 ^ 40960 = 41001.
            return (IsAutoField ? 1 : 0) ^ (UsingLimitOfField ? 2 : 0) ^ (ColumnLimit << 2) ^ (RowLimit << 12);
        }

        public static CellSearchMeasureParameter GetInstance(XElement element, XNamespace ns)
        {
            // The explicit casts throw when an attribute is missing, so an element must carry all
            // four values.
            return new CellSearchMeasureParameter
            {
                IsAutoField = (bool)element.Attribute(ns + nameof(IsAutoField)),
                UsingLimitOfField = (bool)element.Attribute(ns + nameof(UsingLimitOfField)),
                ColumnLimit = (int)element.Attribute(ns + nameof(ColumnLimit)),
                RowLimit = (int)element.Attribute(ns + nameof(RowLimit)),
            };
        }

        public XElement GetElement(XNamespace ns)
        {
            XElement element = new XElement(ns + Element_Name);
            element.SetAttributeValue(ns + nameof(IsAutoField), IsAutoField);
            element.SetAttributeValue(ns + nameof(UsingLimitOfField), UsingLimitOfField);
            element.SetAttributeValue(ns + nameof(ColumnLimit), ColumnLimit);
            element.SetAttributeValue(ns + nameof(RowLimit), RowLimit);
            return element;
        }

        public object Clone()
        {
            // A shallow copy is enough here, because all four properties are value types.
            return MemberwiseClone();
        }
    }

    /// <summary>
    /// Post-process of the cell search: CellPathfinder finds the cells with the protocol, the
    /// object link (LinkName) and the gate (GateName) that pick the targets.
    /// </summary>
    [Serializable]
    public class CellSearchPostProcess : CellPathfinderPostProcess
    {
        public new const string Element_Name = "CellSearchPostProcess";

        public string LinkName { get; set; } = "";
        public string LinkCaption { get; set; } = "";
        public string GateName { get; set; } = "";
        public string GateCaption { get; set; } = "";
        public CellSearchMeasureParameter MeasureParameter { get; set; } = new CellSearchMeasureParameter();

        /// <summary> Off until a cell search turns it on for its run </summary>
        public static new CellSearchPostProcess GenDefault()
        {
            return new CellSearchPostProcess { IsValid = false };
        }

        /// <summary> A channel takes part in the cell search when it is enabled for acquisition. </summary>
        public static bool IsCellSearchExecutable(Channel channel)
        {
            // A null channel counts as not executable, and nothing is thrown.
            return channel != null && channel.IsEnabled;
        }

        public override string ToJobStartMessage()
        {
            // For example, protocol P, link L and gate G give "Protocol:P, Link:L, Gate:G".
            return base.ToJobStartMessage() + ", Link:" + LinkName + ", Gate:" + GateName;
        }

        protected override void SetValuesToXElement(XElement element, XNamespace ns)
        {
            base.SetValuesToXElement(element, ns);
            element.SetAttributeValue(ns + nameof(LinkName), LinkName);
            element.SetAttributeValue(ns + nameof(LinkCaption), LinkCaption);
            element.SetAttributeValue(ns + nameof(GateName), GateName);
            element.SetAttributeValue(ns + nameof(GateCaption), GateCaption);
            element.Add(MeasureParameter.GetElement(ns));
        }

        protected override void SetValuesFromXElement(XElement element, XNamespace ns)
        {
            base.SetValuesFromXElement(element, ns);
            LinkName = (string)element.Attribute(ns + nameof(LinkName)) ?? "";
            LinkCaption = (string)element.Attribute(ns + nameof(LinkCaption)) ?? "";
            GateName = (string)element.Attribute(ns + nameof(GateName)) ?? "";
            GateCaption = (string)element.Attribute(ns + nameof(GateCaption)) ?? "";
            XElement parameter = element.Element(ns + CellSearchMeasureParameter.Element_Name);
            // A missing parameter element falls back to the defaults. A parameter element that is
            // present must hold all four attributes.
            MeasureParameter = parameter != null ? CellSearchMeasureParameter.GetInstance(parameter, ns) : new CellSearchMeasureParameter();
        }

        protected override void SetValue(PostProcess process)
        {
            base.SetValue(process);
            // The cast throws if the target is not a CellSearchPostProcess. Clone always passes
            // one.
            var target = (CellSearchPostProcess)process;
            target.LinkName = LinkName;
            target.LinkCaption = LinkCaption;
            target.GateName = GateName;
            target.GateCaption = GateCaption;
            // The measure parameter is cloned so that later edits to the copy do not reach the
            // original.
            target.MeasureParameter = (CellSearchMeasureParameter)MeasureParameter.Clone();
        }

        public override object Clone()
        {
            var clone = new CellSearchPostProcess();
            SetValue(clone);
            return clone;
        }
    }
}
