/*
 * Gathers the outcome of a self-diagnosis run, device and software identification plus one list
 * per diagnosis kind, and writes it out as XML in the RSSSchemaUtil namespace; nothing here reads
 * it back. SelfDiagnosisResult.GetElement writes the identity attributes, then asks each list for
 * its element. Each list writes its items and a Message attribute. Each item writes Number, Name
 * and Caption, followed by the name/value pairs its subclass yields from Values. An item's element
 * name comes from its runtime type, so renaming a subclass changes the XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// 自己診断の結果(装置の情報と診断項目ごとの一覧)。SelfDiagnosisResult.xml に保存する。
    /// </summary>
    public class SelfDiagnosisResult
    {
        public const string Element_Name = "SelfDiagnosisResult";

        /// <summary>
        /// DateTime values go through XAttribute's XML date-time conversion, which keeps their
        /// Kind.
        /// </summary>
        public DateTime CreateTime { get; set; }
        public DateTime EndTime { get; set; }
        /// <summary>
        /// A null string leaves its attribute out, because SetAttributeValue adds nothing for null.
        /// </summary>
        public string MachineType { get; set; }
        public string SerialNumber { get; set; }
        public string SoftwareVersion { get; set; }
        public string FirmwareVersion { get; set; }
        public string WindowsVersion { get; set; }

        // 診断に失敗した項目は、この空の一覧に失敗の説明(Message)が入る
        public LaserDiagnosisList LaserDiagnosisList { get; set; } = new LaserDiagnosisList();
        /// <summary>
        /// Every list starts as an empty instance because GetElement calls GetElement on each list
        /// without a null check; a list set to null makes it throw NullReferenceException.
        /// </summary>
        public CSUDiskDiagnosisList CSUDiskDiagnosisList { get; set; } = new CSUDiskDiagnosisList();
        public CameraDiagnosisList CameraDiagnosisList { get; set; } = new CameraDiagnosisList();
        public MapImageDiagnosisList MapImageDiagnosisList { get; set; } = new MapImageDiagnosisList();
        public DustImageDiagnosisList DustImageDiagnosisList { get; set; } = new DustImageDiagnosisList();
        public TemperatureDiagnosisList TemperatureDiagnosisList { get; set; } = new TemperatureDiagnosisList();
        public CameraShiftDiagnosisList CameraShiftDiagnosisList { get; set; } = new CameraShiftDiagnosisList();
        public AutoFocusWaveDiagnosisList AutoFocusWaveDiagnosisList { get; set; } = new AutoFocusWaveDiagnosisList();

        public XElement GetElement()
        {
            XNamespace ns = RSSSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            element.SetAttributeValue(ns + "CreateTime", CreateTime);
            element.SetAttributeValue(ns + "EndTime", EndTime);
            element.SetAttributeValue(ns + "MachineType", MachineType);
            element.SetAttributeValue(ns + "SerialNumber", SerialNumber);
            element.SetAttributeValue(ns + "SoftwareVersion", SoftwareVersion);
            element.SetAttributeValue(ns + "FirmwareVersion", FirmwareVersion);
            element.SetAttributeValue(ns + "WindowsVersion", WindowsVersion);
            // The lists are written in this fixed order whether or not they hold items, and an
            // empty list still writes its element and Message.
            element.Add(
                LaserDiagnosisList.GetElement(),
                CSUDiskDiagnosisList.GetElement(),
                CameraDiagnosisList.GetElement(),
                MapImageDiagnosisList.GetElement(),
                DustImageDiagnosisList.GetElement(),
                TemperatureDiagnosisList.GetElement(),
                CameraShiftDiagnosisList.GetElement(),
                AutoFocusWaveDiagnosisList.GetElement());
            return element;
        }

        public void Save(string fileName)
        {
            // Replaces any existing file at fileName; IO errors propagate to the caller.
            new XDocument(GetElement()).Save(fileName);
        }
    }

    /// <summary>
    /// 自己診断の 1 項目の結果の一覧
    /// </summary>
    public abstract class SelfDiagnosisItemList<T> : List<T>, ISelfDiagnosisItem where T : SelfDiagnosisItemBase
    {
        /// <summary>
        /// Fixed by each concrete list's constructor, which passes its own class name through
        /// nameof.
        /// </summary>
        private readonly string elementName;

        protected SelfDiagnosisItemList(string elementName)
        {
            this.elementName = elementName;
        }

        /// <summary>
        /// Defaults to "" so the Message attribute is always written; SetAttributeValue omits it
        /// only when the value is null.
        /// </summary>
        public string Message { get; set; } = "";

        public XElement GetElement()
        {
            XNamespace ns = RSSSchemaUtil.NS;
            // The items become child elements in list order, and the Message attribute follows
            // them.
            XElement element = new XElement(ns + elementName, this.Select(item => item.GetElement()));
            element.SetAttributeValue(ns + "Message", Message);
            return element;
        }
    }

    /// <summary>
    /// 自己診断の結果の 1 件(番号、名前、表示名と項目ごとの値)
    /// </summary>
    public abstract class SelfDiagnosisItemBase
    {
        /// <summary>
        /// Written before the subclass values; a null Name or Caption is left out of the element.
        /// </summary>
        public int Number { get; set; }
        public string Name { get; set; }
        public string Caption { get; set; }

        /// <summary>項目ごとの値(属性名と値)</summary>
        protected abstract IEnumerable<Tuple<string, object>> Values { get; }

        public XElement GetElement()
        {
            XNamespace ns = RSSSchemaUtil.NS;
            // GetType().Name gives the concrete subclass name, for example CSUDiskDiagnosis, not
            // SelfDiagnosisItemBase.
            XElement element = new XElement(ns + GetType().Name);
            element.SetAttributeValue(ns + "Number", Number);
            element.SetAttributeValue(ns + "Name", Name);
            element.SetAttributeValue(ns + "Caption", Caption);
            // Values builds a new sequence on each read; Item1 becomes the name of an attribute or
            // a child element, in the order the pairs come.
            foreach (var value in Values)
            {
                // A ContrastInfo becomes a child element named by Item1, and its Min and Max
                // attributes carry no namespace, unlike the attributes of the item itself.
                if (value.Item2 is ContrastInfo contrast)
                {
                    element.Add(new XElement(ns + value.Item1, new XAttribute("Min", contrast.Min), new XAttribute("Max", contrast.Max)));
                }
                else if (value.Item2 is CameraShiftResult shift)
                {
                    // A CameraShiftResult becomes a child element in the same way, with ShiftX,
                    // ShiftY and Correlation as attributes without a namespace.
                    element.Add(new XElement(ns + value.Item1, new XAttribute("ShiftX", shift.ShiftX), new XAttribute("ShiftY", shift.ShiftY), new XAttribute("Correlation", shift.Correlation)));
                }
                else
                {
                    // Every other value becomes an attribute. A null value, including a null
                    // ContrastInfo or CameraShiftResult, fails both type tests above and ends up
                    // here, where it adds no attribute.
                    element.SetAttributeValue(ns + value.Item1, value.Item2);
                }
            }
            return element;
        }
    }

    /// <summary>画像の表示の最小値と最大値</summary>
    public class ContrastInfo
    {
        /// <summary>
        /// Written as attributes without a namespace on a child element by
        /// SelfDiagnosisItemBase.GetElement.
        /// </summary>
        public int Min { get; set; }
        public int Max { get; set; }
    }

    /// <summary>ピンホールディスクの回転数の診断</summary>
    public class CSUDiskDiagnosis : SelfDiagnosisItemBase
    {
        /// <summary>
        /// Only the two values are recorded; no comparison is made here.
        /// </summary>
        public int SetDiskRotationNumber { get; set; }
        public int ActualDiskRotationNumber { get; set; }

        /// <summary>
        /// The order of the pairs here is the order of the attributes in the output.
        /// </summary>
        protected override IEnumerable<Tuple<string, object>> Values => new[]
        {
            Tuple.Create<string, object>(nameof(SetDiskRotationNumber), SetDiskRotationNumber),
            Tuple.Create<string, object>(nameof(ActualDiskRotationNumber), ActualDiskRotationNumber),
        };
    }

    /// <summary>
    /// nameof keeps the element name equal to the class name.
    /// </summary>
    public class CSUDiskDiagnosisList : SelfDiagnosisItemList<CSUDiskDiagnosis>
    {
        public CSUDiskDiagnosisList() : base(nameof(CSUDiskDiagnosisList)) { }
    }

    /// <summary>カメラのシリアル番号と冷却温度の診断</summary>
    public class CameraDiagnosis : SelfDiagnosisItemBase
    {
        public string SerialNumber { get; set; }
        /// <summary>
        /// Written through XAttribute's XML number conversion, so the current culture does not
        /// change the decimal separator.
        /// </summary>
        public double CoolingTemperature { get; set; }

        protected override IEnumerable<Tuple<string, object>> Values => new[]
        {
            Tuple.Create<string, object>(nameof(SerialNumber), SerialNumber),
            Tuple.Create<string, object>(nameof(CoolingTemperature), CoolingTemperature),
        };
    }

    public class CameraDiagnosisList : SelfDiagnosisItemList<CameraDiagnosis>
    {
        public CameraDiagnosisList() : base(nameof(CameraDiagnosisList)) { }
    }

    /// <summary>中心の周りを撮ったマップ画像(タイル)の診断</summary>
    public class MapImageDiagnosis : SelfDiagnosisItemBase
    {
        public int CameraNumber { get; set; }
        public string CameraName { get; set; }
        public string TileFileName8bit { get; set; }
        /// <summary>
        /// When null, no child element is written for it.
        /// </summary>
        public ContrastInfo TileImageContrastInfo { get; set; }

        protected override IEnumerable<Tuple<string, object>> Values => new[]
        {
            Tuple.Create<string, object>(nameof(CameraNumber), CameraNumber),
            Tuple.Create<string, object>(nameof(CameraName), CameraName),
            Tuple.Create<string, object>(nameof(TileFileName8bit), TileFileName8bit),
            Tuple.Create<string, object>(nameof(TileImageContrastInfo), TileImageContrastInfo),
        };
    }

    public class MapImageDiagnosisList : SelfDiagnosisItemList<MapImageDiagnosis>
    {
        public MapImageDiagnosisList() : base(nameof(MapImageDiagnosisList)) { }
    }

    /// <summary>光源ごとのごみ(ダスト)画像の診断</summary>
    public class DustImageDiagnosis : SelfDiagnosisItemBase
    {
        public int CameraNumber { get; set; }
        public string CameraName { get; set; }
        public string LaserName { get; set; }
        public string DichroicMirrorName { get; set; }
        public string FilterName { get; set; }
        public string Description { get; set; }
        public string FileName { get; set; }
        public string FileName8bit { get; set; }
        /// <summary>
        /// The child element gets the property name, which here is also ContrastInfo.
        /// </summary>
        public ContrastInfo ContrastInfo { get; set; }

        protected override IEnumerable<Tuple<string, object>> Values => new[]
        {
            Tuple.Create<string, object>(nameof(CameraNumber), CameraNumber),
            Tuple.Create<string, object>(nameof(CameraName), CameraName),
            Tuple.Create<string, object>(nameof(LaserName), LaserName),
            Tuple.Create<string, object>(nameof(DichroicMirrorName), DichroicMirrorName),
            Tuple.Create<string, object>(nameof(FilterName), FilterName),
            Tuple.Create<string, object>(nameof(Description), Description),
            Tuple.Create<string, object>(nameof(FileName), FileName),
            Tuple.Create<string, object>(nameof(FileName8bit), FileName8bit),
            Tuple.Create<string, object>(nameof(ContrastInfo), ContrastInfo),
        };
    }

    public class DustImageDiagnosisList : SelfDiagnosisItemList<DustImageDiagnosis>
    {
        public DustImageDiagnosisList() : base(nameof(DustImageDiagnosisList)) { }
    }

    /// <summary>
    /// 2 台のカメラのずれ(2 枚目の画像を 1 枚目に重ねるための移動量[画素])と、
    /// そのずれで重ねたときの相関係数
    /// </summary>
    public class CameraShiftResult
    {
        public int ShiftX { get; set; }
        public int ShiftY { get; set; }
        /// <summary>
        /// Written as an XML double attribute on the CameraShiftResult child element.
        /// </summary>
        public double Correlation { get; set; }
    }

    /// <summary>カメラ間のずれの診断</summary>
    public class CameraShiftDiagnosis : SelfDiagnosisItemBase
    {
        public string MergedOriginalImageName { get; set; }
        public string MergedRecordingImageName { get; set; }
        /// <summary>
        /// When null, no child element is written for it.
        /// </summary>
        public CameraShiftResult CameraShiftResult { get; set; }

        protected override IEnumerable<Tuple<string, object>> Values => new[]
        {
            Tuple.Create<string, object>(nameof(MergedOriginalImageName), MergedOriginalImageName),
            Tuple.Create<string, object>(nameof(MergedRecordingImageName), MergedRecordingImageName),
            Tuple.Create<string, object>(nameof(CameraShiftResult), CameraShiftResult),
        };
    }

    public class CameraShiftDiagnosisList : SelfDiagnosisItemList<CameraShiftDiagnosis>
    {
        public CameraShiftDiagnosisList() : base(nameof(CameraShiftDiagnosisList)) { }
    }

    /// <summary>
    /// マップ画像のタイルの継ぎ目から切り出したサムネイルの位置(シート上の行と列、継ぎ目の座標と画像番号の表示)
    /// </summary>
    public class ThumbnailPosition
    {
        public int Row { get; set; }
        public int Column { get; set; }
        public string CoordinateCaption { get; set; }
        public string ImageNumberCaption { get; set; }
    }

    public class ThumbnailPositionList : List<ThumbnailPosition>
    {
    }
}
