/*
 * Builds the text written into an image's description: an OME-XML document for one image, or a
 * flat XML element holding the image's simple metadata values. GenOMEDescriptionForEachImage picks
 * a set UUID from the current measurement by projection type and hands the single description to
 * the static MakeOME, which also serves whole sets of images. MakeOME groups descriptions by
 * position, emits one OME Image per group, and numbers its IDs in group order. All numbers written
 * into OME-XML pass through Text, so they use the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// 画像と一緒に書く説明(TIFF の ImageDescription タグ 270)を作る。システム設定が求めるときは
    /// その画像 1 枚の OME-XML(測定の画像の組の UUID、スライス・MIP・SUM で別の組)、それ以外は画像の付帯情報の XML。
    /// 画像の組の OME-XML(画像ファイルを位置ごとに束ねる)も作る。
    /// </summary>
    public class OMEImageDescriptionMaker
    {
        /// <summary>OME-XML の名前空間(stubs/OME の OME.OME と同じ版)</summary>
        public const string OME_Namespace = "http://www.openmicroscopy.org/Schemas/OME/2012-06";

        /// <summary>
        /// Every element MakeOME creates is qualified with this namespace, while its attributes
        /// stay unqualified.
        /// </summary>
        private static readonly XNamespace ns = OME_Namespace;

        /// <summary>
        /// CurrentMeasurement is read on each call, not at construction, so the UUIDs and plate ID
        /// come from whichever measurement is current at call time.
        /// </summary>
        private readonly Experiment experiment;
        private readonly MeasurementContextViewModel context;
        /// <summary>
        /// When false, GenOMEDescriptionForEachImage returns null without touching the image.
        /// </summary>
        private readonly bool writesOMEXML;

        /// <summary>
        /// system は OME の設定を持つシステム設定で、その各画像に書くかどうかを writesOMEXML で受け取る。
        /// </summary>
        public OMEImageDescriptionMaker(Experiment experiment, MeasurementContextViewModel context, SystemSetting system, bool writesOMEXML)
        {
            this.experiment = experiment;
            this.context = context;
            this.writesOMEXML = writesOMEXML;
        }

        /// <summary>
        /// 画像 1 枚の OME-XML(各画像に書かない設定なら null)
        /// </summary>
        public string GenOMEDescriptionForEachImage(YCVImage image)
        {
            // Returns null rather than an empty string, so callers can tell that no OME-XML is
            // wanted.
            if (!this.writesOMEXML)
            {
                return null;
            }
            ImageDescription description = image.Description;
            Measurement measurement = this.experiment.CurrentMeasurement;
            // MIP is tested before Sum, so a description with both flags set gets the MIP UUID; a
            // description with neither gets the measurement's plain UUID.
            Guid setUUID = description.Mip ? measurement.MeasurementUUID_OmeMip : description.Sum ? measurement.MeasurementUUID_OmeSum : measurement.MeasurementUUID;
            // With a single description, MakeOME yields one Image whose SizeZ, SizeC and SizeT are
            // all 1, holding one TiffData and one Plane.
            return MakeOME(setUUID, measurement.PlateID, new[] { description }, image.Width, image.Height, this.context.ProductID, this.context.SerialNumber)
                .ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// 画像の付帯情報の XML(値を持つ単純な項目を属性に、撮像したチャネルと絶対パスは除く)
        /// </summary>
        public string GenImageDescriptionXMLForEachImage(YCVImage image)
        {
            XNamespace icm = ICMSchemaUtil.NS;
            var element = new XElement(icm + nameof(ImageDescription), new XAttribute(XNamespace.Xmlns + ICMSchemaUtil.NS_Prefix, ICMSchemaUtil.NS_URI));
            foreach (PropertyInfo property in typeof(ImageDescription).GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                Type type = property.PropertyType;
                // Nullable value types fail this test because they are neither primitive nor enum,
                // so such properties are skipped along with collections and nested objects.
                bool isSimple = type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(Guid);
                object value = property.GetValue(image.Description, null);
                // Null values are skipped, so the attribute is left out rather than written empty.
                if (isSimple && value != null && property.Name != nameof(ImageDescription.FileNameFullPath))
                {
                    // RoundtripKind keeps the DateTime's kind, so a UTC time ends in Z.
                    // IFormattable values, including enums and Guids, use the invariant culture,
                    // so 0.5 is always written as "0.5". Bools and strings fall through to
                    // ToString, and a bool appears as "True" or "False".
                    element.SetAttributeValue(icm + property.Name, value is DateTime time ? XmlConvert.ToString(time, XmlDateTimeSerializationMode.RoundtripKind)
                        : value is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) : value.ToString());
                }
            }
            return element.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// 画像の組の OME-XML。位置(ウェル、フィールド、投影の種類)ごとに 1 つの Image にし、その Z・チャネル・
        /// タイムポイントの各面をファイル(FileNameRelativePath、無ければ FileNameFullPath のファイル名)に結ぶ。
        /// </summary>
        public static XElement MakeOME(Guid setUUID, string plateID, IEnumerable<ImageDescription> images, int width, int height, string productID, string serialNumber)
        {
            // A single Instrument with this fixed ID; every Image refers back to it through
            // InstrumentRef.
            var instrument = new XElement(ns + "Instrument", new XAttribute("ID", "Instrument:0"));
            var microscope = new XElement(ns + "Microscope", new XAttribute("Type", "Inverted"));
            if (!string.IsNullOrEmpty(productID))
            {
                microscope.SetAttributeValue("Model", productID);
            }
            if (!string.IsNullOrEmpty(serialNumber))
            {
                microscope.SetAttributeValue("SerialNumber", serialNumber);
            }
            instrument.Add(microscope);
            // Distinct positive magnifications in ascending order. The index of each value becomes
            // its objective ID: inputs 20, 10, 20 and 0 give [10, 20], so Objective:0:0 is 10 and
            // Objective:0:1 is 20. A magnification of 0 gets no objective.
            List<double> magnifications = images.Select(d => d.Magnification).Where(m => m > 0).Distinct().OrderBy(m => m).ToList();
            instrument.Add(magnifications.Select((m, i) => new XElement(ns + "Objective", new XAttribute("ID", "Objective:0:" + i), new XAttribute("NominalMagnification", Text(m)))));

            var ome = new XElement(ns + "OME", new XAttribute("UUID", "urn:uuid:" + setUUID), instrument);
            // The key holds both WellNumber and W. Groups that differ only in Mip or Sum keep
            // their relative order from GroupBy, because OrderBy is stable.
            var positions = images.GroupBy(d => new { d.WellNumber, d.W, d.F, d.Mip, d.Sum }).OrderBy(g => g.Key.WellNumber).ThenBy(g => g.Key.W).ThenBy(g => g.Key.F);
            // Shared by the Image, Pixels and Channel IDs of one group, and incremented once per
            // group.
            int imageIndex = 0;
            foreach (var position in positions)
            {
                // Each sorted list maps an acquired value to its 0-based OME index. For example, Z
                // values 3, 5 and 7 give SizeZ 3, and Z=5 maps to 1. Gaps in the values create no
                // empty planes.
                List<int> zs = position.Select(d => d.Z).Distinct().OrderBy(z => z).ToList();
                List<int> channels = position.Select(d => d.ChannelNumber).Distinct().OrderBy(c => c).ToList();
                List<int> timePoints = position.Select(d => d.T).Distinct().OrderBy(t => t).ToList();
                // The earliest description supplies the name, resolutions, magnification and
                // acquisition date, and it is the zero point for DeltaT.
                ImageDescription first = position.OrderBy(d => d.TimeStamp).First();
                int well = first.WellNumber != 0 ? first.WellNumber : first.W;
                // For example, plate "P1", well 12, field 3 and MIP give "P1_W0012F003_MIP". An
                // empty plate ID drops both the prefix and its underscore.
                string name = (string.IsNullOrEmpty(plateID) ? "" : plateID + "_") + "W" + well.ToString("0000") + "F" + first.F.ToString("000") + (first.Mip ? "_MIP" : first.Sum ? "_SUM" : "");

                // Type is always uint16, and one width and height apply to every group.
                var pixels = new XElement(ns + "Pixels",
                    new XAttribute("ID", "Pixels:" + imageIndex), new XAttribute("DimensionOrder", "XYZCT"), new XAttribute("Type", "uint16"),
                    new XAttribute("SizeX", width), new XAttribute("SizeY", height),
                    new XAttribute("SizeZ", zs.Count), new XAttribute("SizeC", channels.Count), new XAttribute("SizeT", timePoints.Count));
                if (first.XYResolution_um > 0)
                {
                    pixels.SetAttributeValue("PhysicalSizeX", Text(first.XYResolution_um));
                    pixels.SetAttributeValue("PhysicalSizeY", Text(first.XYResolution_um));
                }
                // PhysicalSizeZ is written only for a real stack; a single plane has no Z spacing
                // to state.
                if (first.ZResolution_um > 0 && zs.Count > 1)
                {
                    pixels.SetAttributeValue("PhysicalSizeZ", Text(first.ZResolution_um));
                }
                // The channel name comes from the group's first description of that channel in
                // group order, not time order. It falls back to "Ch" plus the number, such as
                // "Ch2".
                foreach (int channel in channels)
                {
                    ImageDescription ofChannel = position.First(d => d.ChannelNumber == channel);
                    pixels.Add(new XElement(ns + "Channel", new XAttribute("ID", "Channel:" + imageIndex + ":" + channels.IndexOf(channel)),
                        new XAttribute("Name", string.IsNullOrEmpty(ofChannel.LightSource) ? "Ch" + channel : ofChannel.LightSource), new XAttribute("SamplesPerPixel", 1)));
                }
                // Ordered by T, then channel, then Z, which matches DimensionOrder XYZCT with Z
                // varying fastest.
                var planes = position.OrderBy(d => d.T).ThenBy(d => d.ChannelNumber).ThenBy(d => d.Z).ToList();
                foreach (ImageDescription plane in planes)
                {
                    // The relative path is preferred. Otherwise the file name is taken from the
                    // full path, or an empty string when both are null.
                    string file = plane.FileNameRelativePath ?? System.IO.Path.GetFileName(plane.FileNameFullPath ?? "");
                    // Each file is treated as holding one plane in its first IFD, and the plane's
                    // own UUID ties the entry to that file.
                    pixels.Add(new XElement(ns + "TiffData",
                        new XAttribute("FirstZ", zs.IndexOf(plane.Z)), new XAttribute("FirstC", channels.IndexOf(plane.ChannelNumber)), new XAttribute("FirstT", timePoints.IndexOf(plane.T)),
                        new XAttribute("IFD", 0), new XAttribute("PlaneCount", 1),
                        new XElement(ns + "UUID", new XAttribute("FileName", file.Replace('\\', '/')), "urn:uuid:" + plane.UUID)));
                }
                // A second pass over the planes, so that all TiffData elements precede all Plane
                // elements as the OME Pixels sequence requires.
                foreach (ImageDescription plane in planes)
                {
                    // DeltaT is in seconds from the earliest plane. ExposureTime is converted from
                    // ms to s as a decimal, so 150 ms becomes "0.15". Positions are written
                    // without unit conversion.
                    pixels.Add(new XElement(ns + "Plane",
                        new XAttribute("TheZ", zs.IndexOf(plane.Z)), new XAttribute("TheT", timePoints.IndexOf(plane.T)), new XAttribute("TheC", channels.IndexOf(plane.ChannelNumber)),
                        new XAttribute("DeltaT", Text((plane.TimeStamp - first.TimeStamp).TotalSeconds)),
                        new XAttribute("ExposureTime", Text(plane.ExpotureTime_ms / 1000m)),
                        new XAttribute("PositionX", Text(plane.CenterPositionX)), new XAttribute("PositionY", Text(plane.CenterPositionY)), new XAttribute("PositionZ", Text(plane.PositionZ))));
                }

                // Unspecified mode writes the time without any zone designator.
                var image = new XElement(ns + "Image", new XAttribute("ID", "Image:" + imageIndex), new XAttribute("Name", name),
                    new XElement(ns + "AcquisitionDate", XmlConvert.ToString(first.TimeStamp, XmlDateTimeSerializationMode.Unspecified)),
                    new XElement(ns + "InstrumentRef", new XAttribute("ID", "Instrument:0")));
                // Because Magnification is positive here, it is in the magnifications list, and
                // IndexOf finds its objective ID.
                if (first.Magnification > 0)
                {
                    image.Add(new XElement(ns + "ObjectiveSettings", new XAttribute("ID", "Objective:0:" + magnifications.IndexOf(first.Magnification))));
                }
                image.Add(pixels);
                ome.Add(image);
                imageIndex++;
            }
            return ome;
        }

        /// <summary>
        /// The null format means general formatting, and the invariant culture keeps '.' as the
        /// decimal separator, so 0.65 is written as "0.65".
        /// </summary>
        private static string Text(IFormattable value)
        {
            return value.ToString(null, CultureInfo.InvariantCulture);
        }
    }
}
