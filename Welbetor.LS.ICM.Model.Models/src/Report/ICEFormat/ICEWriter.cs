/*
 * Builds an ICE-format XML document that describes image-analysis results, and writes the binary
 * mask and per-object feature-value files it references. A caller first calls Init, which creates
 * the document and empty definition containers. It then calls the Generate methods to build
 * channel, plate, well, sitemap, feature-definition, composite-image and data-set elements, and
 * ends with Finish, which attaches the non-empty containers to the root and saves the file. A
 * static map from int and double to element name, bit depth and binary writer ties feature
 * definitions to the values written later, and GenerateGlobalFeatureDefinitions must register each
 * object table before its values are written. While the exporter reports that it is estimating, no
 * files are written but byte counts are still reported.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using Welbetor.LS.ICM.Analysis.DBManager;
using Welbetor.LS.ICM.Models.ModelData.Data;

namespace Welbetor.LS.ICM.Model.Models.Report.ICEFormat
{
    /// <summary>
    /// Instances keep state between calls: the document, its containers, the table-to-class
    /// numbering and the reusable mask buffers. One instance therefore serves one ICE file.
    /// </summary>
    public class ICEWriter
    {
        public const string XMLNS_PREFIX = "ice";
        public const string XMLNS_URI = "http://www.isac-net.org/std/ICEFormat/1.1/ice";
        
        public const string XMLNS_STR_PREFIX = "icestr";
        public const string XMLNS_STR_URI = "http://www.isac-net.org/std/ICEFormat/1.1/iceStrValues";

        public const string XMLNS_XSI = "xsi";
        public const string XMLNS_XSI_URI = "http://www.w3.org/2001/XMLSchema-instnace";

        public const string XMLNS_ICM = "icm";
        public const string XMLNS_ICM_URI = "http://www.icm-vendor.example/LSC/ICMSchema/1.0/ice";

        public const string XMLNS_SCHEMALOCATION = "schemaLocation";
        public const string XMLNS_SCHEMALOCATION_URI = "http://flowcyt.sf.net/ice/ICE.xsd";
        public const string XMLNS_SCHEMALOCATION_STR_URI = "http://flowcyt.sf.net/ice/ICEStrValues.xsd";

        /// <summary>
        /// Prefixed to tag names with the + operator to form the qualified element names used
        /// throughout.
        /// </summary>
        public static readonly XNamespace NS = XMLNS_URI;
        public static readonly XNamespace NS_STR = XMLNS_STR_URI;
        public static readonly XNamespace NS_ICM = XMLNS_ICM_URI;

        /// <summary>
        /// Format template for a lookup relative to a FeatureDefinitions element. {0} is replaced
        /// by a feature ID, and the template matches any child of a FeatureDefinition whose ID
        /// child equals it. The "ice" prefix resolves through _NS_MGR.
        /// </summary>
        public const string XPATH_FEATUREDEFINITION_ID = "./ice:FeatureDefinition/ice:*[ice:ID=\"{0}\"]";

        public const string TAG_ICEFORMAT = "ICEFormat";
        public const string TAG_CHANNELDEFINITIONS = "ChannelDefinitions";
        public const string TAG_CHANNEL = "Channel";
        public const string TAG_SEGMENTATIONDEFINITIONS = "SegmentationDefinitions";
        public const string TAG_SEGMENTATION = "Segmentation";
        public const string TAG_FEATUREDEFINITIONS = "FeatureDefinitions";
        public const string TAG_FEATUREDEFINITION = "FeatureDefinition";
        public const string TAG_FEATUREVALUES = "FeatureValues";
        public const string TAG_FEATUREVALUE = "FeatureValue";
        public const string TAG_PRIMITIVE = "Primitive";
        public const string TAG_FEATUREID = "FeatureID";
        public const string TAG_URL = "URL";
        public const string TAG_DESCRIPTION = "Description";
        public const string TAG_ID = "ID";
        public const string TAG_BITDEPTH = "BitDepth";
        public const string TAG_INFOINT = "InfoInt";
        public const string TAG_INFOFLOAT = "InfoFloat";
        public const string TAG_INFOSTRING = "InfoString";
        public const string TAG_INFOCOMPOSITEIMAGE = "InfoCompositeImage";
        public const string TAG_INFOCLASSIFICATION = "InfoClassification";
        public const string TAG_INFOASSOCIATION = "InfoInt";
        public const string TAG_CHANNELID = "ChannelID";
        public const string TAG_IMAGEID = "ImageID";
        public const string TAG_MASKID = "MaskID";
        public const string TAG_PLATE = "Plate";
        public const string TAG_LAYOUT = "Layout";
        public const string TAG_STANDARD = "Standard";
        public const string TAG_CUSTOM = "Custom";
        public const string TAG_ROWS = "Rows";
        public const string TAG_COLUMNS = "Columns";
        public const string TAG_WELL = "Well";
        public const string TAG_ROWID = "RowID";
        public const string TAG_COLUMNID = "ColumnID";
        public const string TAG_SITEMAP = "Sitemap";
        public const string TAG_POSITION = "Position";
        public const string TAG_UNITS = "Units";
        public const string TAG_WIDTH = "Width";
        public const string TAG_HEIGHT = "Height";
        public const string TAG_SITE = "Site";
        public const string TAG_COMPOSITEIMAGES = "CompositeImages";
        public const string TAG_COMPOSITEIMAGE = "CompositeImage";
        public const string TAG_IMAGE = "Image";
        public const string TAG_MASKS = "Masks";
        public const string TAG_MASK = "Mask";
        public const string TAG_DATASET = "DataSet";
        public const string TAG_METADATA = "MetaData";
        public const string TAG_TIMESTAMP = "Timestamp";
        public const string TAG_RELATIVE = "Relative";
        public const string TAG_ZPOSITION = "Z-Position";
        public const string TAG_NUMBEROFOBJECTS = "NumberOfObjects";
        public const string TAG_STRINGFEATUREVALUES = "StringFeatureValues";
        public const string TAG_FEATURE = "Feature";
        public const string TAG_VALUE = "Value";
        public const string TAG_CLASS = "Class";

        public const string ATTR_VERSION = "Version";
        public const string ATTR_ID = "Id";
        public const string ATTR_ID_UPPERCASE = "ID";
        public const string ATTR_DESCRIPTION = "Description";
        public const string ATTR_NUMBER = "Number";
        public const string ATTR_LEFT = "Left";
        public const string ATTR_TOP = "Top";
        public const string ATTR_SITEREF = "SiteRef";
        public const string ATTR_URL = "url";

        public const string IDPREFIX_CHANNEL = "Ch";
        public const string IDPREFIX_PLATE = "Plate";
        public const string IDPREFIX_SITE = "Site";

        public const string ICE_VERSION = "1.1";

        public const string WELLPLATE_6 = "6 well plate";
        public const string WELLPLATE_12 = "12 well plate";
        public const string WELLPLATE_24 = "24 well plate";
        public const string WELLPLATE_48 = "48 well plate";
        public const string WELLPLATE_96 = "96 well plate";
        public const string WELLPLATE_384 = "384 well plate";
        public const string WELLPLATE_1536 = "1536 well plate";

        public const string UNIT_PIXEL = "pixel";
        public const string UNIT_UM = "um";

        public const string FEATURE_DESC_CLASSIFICATION = "Object Classification";
        public const string FEATURE_ID_CLASSIFICATION = "ICM_Classification";
        public const string FEATURE_DESC_ASSOCIATION = "Associations among Objects";
        public const string FEATURE_ID_ASSOCIATION = "ICM_ObjectLink";

        public const string DIR_ICEFORMAT = "ICE";
        public const string EXT_ICEFORMAT = ".ice";
        public const string FILE_ICEFORMAT_NAME = "DataDirectoryFile";

        /// <summary>
        /// The well ID, field and time are zero-padded to four digits. For example, well 5, field
        /// 1, time 0 and caption "Nuclei" give "W0005F0001T0000Nuclei.celldata".
        /// </summary>
        public const string FILE_FEATURE_BIN_FORMAT = "W{0:d4}F{1:d4}T{2:d4}{3}.celldata";
        public const string FILE_FEATURE_STR_FORMAT = "W{0:d4}F{1:d4}T{2:d4}{3}.xml";
        /// <summary>
        /// The Z index is padded to three digits, giving for example "W0005F0001T0000Z003C2.tif".
        /// The projection variants that follow take Z as a string such as "000" or "SUM".
        /// </summary>
        public const string FILE_IMAGE_FORMAT = "W{0:d4}F{1:d4}T{2:d4}Z{3:d3}C{4}.tif";
        public const string FILE_PROJECTION_IMAGE_FORMAT = "W{0:d4}F{1:d4}T{2:d4}Z{3}C{4}.tif";
        public const string FILE_MASK_FORMAT = "W{0:d4}F{1:d4}T{2:d4}Z{3:d3}{4}.mask";
        public const string FILE_PROJECTION_MASK_FORMAT = "W{0:d4}F{1:d4}T{2:d4}Z{3}{4}.mask";
        

        /// <summary>
        /// Both the empty prefix and "ice" map to the ICE namespace, so the XPath templates can use
        /// "ice:" while the elements themselves carry no prefix.
        /// </summary>
        private static XmlNamespaceManager _NS_MGR;
        private static XmlNamespaceManager _NS_STR_MGR;
        private static XmlAccessor _XmlAccessor;

        private ICEXporter exporter;

        /// <summary>
        /// Holds one object number per pixel of the whole mask, row-major with maskWidth as stride,
        /// where 0 means background. It is reallocated only when a larger area is needed, and the
        /// object numbers are written to the mask files.
        /// </summary>
        private uint[] maskBuffer;
        private int maskWidth;
        private int maskHeight;
        /// <summary>
        /// Scratch surface and pixel copy used to rasterize one object outline at a time. Both are
        /// sized to the full mask.
        /// </summary>
        private RenderTargetBitmap maskTempBitmap;
        private uint[] maskTempPixels;

        private DirectoryInfo _ICEDirectoryInfo;
        private FileInfo _ICEFileInfo;

        /// <summary>
        /// Created by Init and filled by the Generate methods. The containers are attached to the
        /// document root only in Finish.
        /// </summary>
        private XDocument _XICE;
        private XElement _ChannelDefinitionsElement;
        private XElement _SegmengtationDefinitionsElement;
        private XElement _FeatureDefinitionsElement;
        private List<XElement> _PlateElementList;
        private XElement _SitemapElement;

        /// <summary>
        /// Describes how one numeric column type is declared and serialized. It holds the
        /// definition element name, the declared bit depth and the writer that emits every object's
        /// value.
        /// </summary>
        internal class BinaryValuesInfo
        {
            internal string elementName;
            internal int bitDepth;
            internal WriteBinaryValuesDelegate writeBinaryValues;
        }

        /// <summary>
        /// Writes the named value of every object, in enumeration order, and returns the number of
        /// bytes written.
        /// </summary>
        internal delegate long WriteBinaryValuesDelegate(BinaryWriter writer, string name, IEnumerable<ObjectData> featureValues);
        private static Dictionary<Type, BinaryValuesInfo> numberFeatureTypeMap = new Dictionary<Type, BinaryValuesInfo>();

        /// <summary>
        /// Used as the bit depth of int features and of masks holding 65536 or more objects.
        /// </summary>
        public const int BITDEPTH_MASK = 32;

        /// <summary>
        /// Only int and double are registered, so any other column type makes definition and value
        /// generation throw InvalidOperationException. Int is declared with 32 bits and double with
        /// 64.
        /// </summary>
        static ICEWriter()
        {
            _NS_MGR = new XmlNamespaceManager(new NameTable());
            _NS_MGR.AddNamespace(string.Empty, XMLNS_URI);
            _NS_MGR.AddNamespace(XMLNS_PREFIX, XMLNS_URI);
            _NS_STR_MGR = new XmlNamespaceManager(new NameTable());
            _NS_STR_MGR.AddNamespace(string.Empty, XMLNS_STR_URI);
            _NS_STR_MGR.AddNamespace(XMLNS_STR_PREFIX, XMLNS_STR_URI);
            _XmlAccessor = new XmlAccessor(_NS_MGR, NS);

            numberFeatureTypeMap[typeof(int)] = new BinaryValuesInfo
            {
                elementName = TAG_INFOINT,
                bitDepth = BITDEPTH_MASK,
                writeBinaryValues = WriteBinaryValuesInt,
            };
            numberFeatureTypeMap[typeof(double)] = new BinaryValuesInfo
            {
                elementName = TAG_INFOFLOAT,
                bitDepth = 64,
                writeBinaryValues = WriteBinaryValuesDouble,
            };
        }

        /// <summary>
        /// Maps each object table to a 1-based class number in the order tables are first
        /// registered. For example, the first table gets 1 and the second gets 2. This mapping is
        /// not cleared by Init.
        /// </summary>
        private Dictionary<TableInfo, int> classificationMap = new Dictionary<TableInfo, int>();

        /// <summary>
        /// The exporter supplies progress reporting, the estimating flag and the reader that
        /// provides image size and folder layout.
        /// </summary>
        internal ICEWriter(ICEXporter exporter)
        {
            this.exporter = exporter;
        }

        public DirectoryInfo ICEDirectoryInfo { get { return _ICEDirectoryInfo; } }
        public FileInfo ICEFileInfo { get { return _ICEFileInfo; } }

        public XDocument XICE { get { return _XICE; } }
        public XElement ChannelDefinitionsElement { get { return _ChannelDefinitionsElement; } }
        public XElement SegmengtationDefinitionsElement { get { return _SegmengtationDefinitionsElement; } }
        public XElement FeatureDefinitionsElement { get { return _FeatureDefinitionsElement; } }
        public List<XElement> PlateElementList { get { return _PlateElementList; } }
        public XElement SitemapElement { get { return _SitemapElement; } }

        /// <summary>
        /// With the default name, the output file is "DataDirectoryFile.ice" inside the given
        /// directory.
        /// </summary>
        public void Init(string iceDirPath)
        {
            Init(iceDirPath, FILE_ICEFORMAT_NAME);
        }

        /// <summary>
        /// Must run before any Generate method, because those methods add to the fields created
        /// here. Calling Init again replaces the document, containers and plate list, but keeps the
        /// sitemap, classification numbers and mask buffers.
        /// </summary>
        public void Init(string iceDirPath, string fileName)
        {
            _ICEDirectoryInfo = new DirectoryInfo(iceDirPath);
            _ICEFileInfo = new FileInfo(Util.MakeFullPath(_ICEDirectoryInfo.FullName, fileName + EXT_ICEFORMAT));
            // The root carries the format version and the xmlns declarations for the xsi, icm and
            // schemaLocation prefixes.
            _XICE = new XDocument(
                new XElement(NS + TAG_ICEFORMAT,
                    new XAttribute(ATTR_VERSION, ICE_VERSION),
                    new XAttribute(XNamespace.Xmlns + XMLNS_XSI, XMLNS_XSI_URI),
                    new XAttribute(XNamespace.Xmlns + XMLNS_ICM, XMLNS_ICM_URI),
                    new XAttribute(XNamespace.Xmlns + XMLNS_SCHEMALOCATION, XMLNS_SCHEMALOCATION_URI)
                )
            );
            _ChannelDefinitionsElement = new XElement(NS + TAG_CHANNELDEFINITIONS);
            _SegmengtationDefinitionsElement = new XElement(NS + TAG_SEGMENTATIONDEFINITIONS);
            _FeatureDefinitionsElement = new XElement(NS + TAG_FEATUREDEFINITIONS);
            _PlateElementList = new List<XElement>();
        }

        /// <summary>
        /// Each tuple is (channel number, name). Channel 3 named "DAPI", for example, becomes a
        /// Channel element with Id "Ch00000003", Description "DAPI" and icm:Number 3.
        /// </summary>
        public void GenerateChannelDescriptions(IEnumerable<Tuple<int, string>> icmChannels)
        {
            exporter.Progress("Generating channel descriptions");
            foreach (Tuple<int, string> chInfo in icmChannels)
            {
                var ch = chInfo.Item1;
                var chName = chInfo.Item2;
                ChannelDefinitionsElement.Add(
                    new XElement(NS + TAG_CHANNEL,
                        MakeIdAttribute(IDPREFIX_CHANNEL, ch),
                        new XAttribute(ATTR_DESCRIPTION, chName),
                        new XAttribute(NS_ICM + ATTR_NUMBER, ch)
                    )
                );
            }
        }

        /// <summary>
        /// Writes pixel-unit site positions. From each tuple only the site ID (Item4) is read, and
        /// every site is written with Left and Top of 1, so a site ID "7" yields ID "Site7".
        /// </summary>
        public void GenerateSitemap_pixel(double width, double height, IEnumerable<Tuple<int, double, double, string>> sites)
        {
            exporter.Progress("Generating site map");
            
            var positionElement = new XElement(NS + TAG_POSITION,
                new XElement(NS + TAG_UNITS, UNIT_PIXEL),
                new XElement(NS + TAG_WIDTH, width),
                new XElement(NS + TAG_HEIGHT, height));
            foreach (Tuple<int, double, double, string> site in sites)
            {
                double top = 1;
                double left = 1;
                var siteID = site.Item4;
                positionElement.Add(new XElement(NS + "Site", new XAttribute("ID", "Site" + siteID), new XAttribute(ATTR_LEFT, left), new XAttribute(ATTR_TOP, top)));
            }
            _SitemapElement = new XElement(NS + TAG_SITEMAP, positionElement);
        }

        /// <summary>
        /// Writes micrometre positions shifted so that the smallest Left and Top become 1. The
        /// sites sequence is enumerated twice, so it must be re-enumerable.
        /// </summary>
        public void GenerateSitemap_um(double width, double height, IEnumerable<Tuple<int, double, double, string>> sites)
        {
            exporter.Progress("Generating site map");

            var positionElement = new XElement(NS + TAG_POSITION,
                new XElement(NS + TAG_UNITS, UNIT_UM),
                new XElement(NS + TAG_WIDTH, width),
                new XElement(NS + TAG_HEIGHT, height));

            // First pass: finds the minimum left (Item2) and top (Item3) over all sites. With no
            // sites, both stay at MaxValue and no Site element is added.
            double minX = double.MaxValue;
            double minY = double.MaxValue;
            foreach (Tuple<int, double, double, string> site in sites)
            {
                var left = site.Item2;
                if (minX > left)
                {
                    minX = left;
                }
                var top = site.Item3;
                if (minY > top)
                {
                    minY = top;
                }
            }

            // Second pass: for example, lefts 100.5 and 250 with tops 40 and 90 become Left 1 and
            // 150.5, Top 1 and 51.
            foreach (Tuple<int, double, double, string> site in sites)
            {
                var left = site.Item2;
                var top = site.Item3;
                var siteID = site.Item4;
                positionElement.Add(new XElement(NS + TAG_SITE, new XAttribute("ID", "Site" + siteID), new XAttribute(ATTR_LEFT, left - minX + 1), new XAttribute(ATTR_TOP, top - minY + 1)));
            }
            _SitemapElement = new XElement(NS + TAG_SITEMAP, positionElement);
        }

        /// <summary>
        /// The layout depends only on the well count rows*cols. An 8x12 plate gives the standard
        /// "96 well plate", while 5x5 = 25 gives a Custom layout with Rows 5 and Columns 5. 2x3 and
        /// 3x2 both map to the 6-well standard.
        /// </summary>
        public XElement GeneratePlate(int plateID, int rows, int cols)
        {
            exporter.Progress("Generating plate");
            XElement plateLayoutElement;
            switch (rows * cols)
            {
                case 6:
                    plateLayoutElement = new XElement(NS + TAG_STANDARD, WELLPLATE_6);
                    break;
                case 12:
                    plateLayoutElement = new XElement(NS + TAG_STANDARD, WELLPLATE_12);
                    break;
                case 24:
                    plateLayoutElement = new XElement(NS + TAG_STANDARD, WELLPLATE_24);
                    break;
                case 48:
                    plateLayoutElement = new XElement(NS + TAG_STANDARD, WELLPLATE_48);
                    break;
                case 96:
                    plateLayoutElement = new XElement(NS + TAG_STANDARD, WELLPLATE_96);
                    break;
                case 384:
                    plateLayoutElement = new XElement(NS + TAG_STANDARD, WELLPLATE_384);
                    break;
                case 1536:
                    plateLayoutElement = new XElement(NS + TAG_STANDARD, WELLPLATE_1536);
                    break;
                default:
                    plateLayoutElement = new XElement(NS + TAG_CUSTOM,
                        new XElement(NS + TAG_ROWS, rows),
                        new XElement(NS + TAG_COLUMNS, cols));
                    break;
            }

            // For plateID 1, the Id is "Plate00000001" and icm:Id is the raw number 1.
            var plateElement = new XElement(NS + TAG_PLATE,
                MakeIdAttribute(IDPREFIX_PLATE, plateID),
                new XAttribute(NS_ICM + ATTR_ID, plateID),
                new XElement(NS + TAG_LAYOUT, plateLayoutElement)
            );

            // Plates are kept in the list so that Finish can attach them when no data-set list is
            // given.
            PlateElementList.Add(plateElement);
            return plateElement;
        }

        /// <summary>
        /// Appends a Well with the row and column IDs produced by Util to the given plate, and
        /// returns it so the caller can add content under it.
        /// </summary>
        public XElement GenerateWell(XElement plateElement, int row, int col)
        {
            var rowID = Util.MakeRowID(row);
            var colID = Util.MakeColumnID(col);
 
            exporter.Progress("Generating " + rowID + colID + " well");

            var wellElement = new XElement(NS + TAG_WELL,
                new XElement(NS + TAG_ROWID, rowID),
                new XElement(NS + TAG_COLUMNID, colID)
            );
            plateElement.Add(wellElement);

            return wellElement;
        }

        /// <summary>
        /// Adds one definition per column unless a definition with the same ID already exists in
        /// featureDefinitionsElement. Calling this for several tables therefore merges shared
        /// columns into one definition. Columns processed before an unsupported type remain added
        /// when the exception is thrown.
        /// </summary>
        public void GenerateGlobalFeatureDefinitions(XElement featureDefinitionsElement, TableInfo tableInfo, IEnumerable<ColumnInfo> features)
        {
            foreach (ColumnInfo columnInfo in features)
            {
                if (_XmlAccessor.GetElement(featureDefinitionsElement, string.Format(XPATH_FEATUREDEFINITION_ID, columnInfo.Name)) == null)
                {
                    // A unit is appended in brackets. For example, caption "Area" with unit "um2"
                    // gives "Area [um2]", and an empty or null unit leaves the caption alone.
                    var description = string.IsNullOrEmpty(columnInfo.Unit) ? columnInfo.Caption : columnInfo.Caption + " [" + columnInfo.Unit + "]";
                    XElement fdEle;
                    if (numberFeatureTypeMap.ContainsKey(columnInfo.Type))
                    {
                        BinaryValuesInfo bvInfo = numberFeatureTypeMap[columnInfo.Type];
                        fdEle = new XElement(NS + bvInfo.elementName,
                            new XElement(NS + TAG_DESCRIPTION, description),
                            new XElement(NS + TAG_ID, columnInfo.Name),
                            new XElement(NS + TAG_BITDEPTH, bvInfo.bitDepth)
                        );
                    }
                    else
                    {
                        throw new InvalidOperationException("Unknown feature type: " + columnInfo.Type.FullName);
                    }
                    featureDefinitionsElement.Add(
                        new XElement(NS + TAG_FEATUREDEFINITION, fdEle)
                        );
                }
            }

            // The classification definition is created once. Each newly seen table then appends a
            // Class element with its SourceName.
            var classificationElement = _XmlAccessor.GetElement(featureDefinitionsElement, string.Format(XPATH_FEATUREDEFINITION_ID, FEATURE_ID_CLASSIFICATION));
            if (classificationElement == null)
            {
                var bvInfo = numberFeatureTypeMap[typeof(int)];
                classificationElement = new XElement(NS + TAG_INFOCLASSIFICATION,
                    new XElement(NS + TAG_DESCRIPTION, FEATURE_DESC_CLASSIFICATION),
                    new XElement(NS + TAG_ID, FEATURE_ID_CLASSIFICATION),
                    new XElement(NS + TAG_BITDEPTH, bvInfo.bitDepth)
                );
                featureDefinitionsElement.Add(new XElement(NS + TAG_FEATUREDEFINITION, classificationElement));
            }
            // The number is assigned as Count + 1 before insertion, so Class elements appear in
            // the same order as their numbers: the first table's Class is number 1.
            if (!classificationMap.ContainsKey(tableInfo))
            {
                classificationMap[tableInfo] = classificationMap.Count + 1;
                classificationElement.Add(new XElement(NS + TAG_CLASS, tableInfo.SourceName));
            }

            // The association definition is created once as a 32-bit int feature.
            // GenerateNumericFeatureValues later writes one value per object for it.
            var assocElement = _XmlAccessor.GetElement(featureDefinitionsElement, string.Format(XPATH_FEATUREDEFINITION_ID, FEATURE_ID_ASSOCIATION));
            if (assocElement == null)
            {
                var bvInfo = numberFeatureTypeMap[typeof(int)];
                assocElement = new XElement(NS + TAG_INFOINT,
                    new XElement(NS + TAG_DESCRIPTION, FEATURE_DESC_ASSOCIATION),
                    new XElement(NS + TAG_ID, FEATURE_ID_ASSOCIATION),
                    new XElement(NS + TAG_BITDEPTH, bvInfo.bitDepth)
                );
                featureDefinitionsElement.Add(new XElement(NS + TAG_FEATUREDEFINITION, assocElement));
            }
        }

        /// <summary>
        /// For every region set and every z entry, this builds the image path and mask name,
        /// renders the mask, and adds matching Image, Mask and InfoCompositeImage entries. A zSet
        /// tuple is (z index used in file names, 1-based outline index, z position in um, method
        /// type). The returned mask names equal the IDs of the InfoCompositeImage definitions.
        /// </summary>
        public List<string> GenerateCompositeImages(
            TableInfo objectTable,
            IList<ObjectData> featureValues,
            ICEXIndices indices,
            IEnumerable<Tuple<int, int, double, string>> zSet,
            IEnumerable<Tuple<YRegions, Dictionary<long, YRegion>, string>> regionsSet,
            string imageRelPath, string subDir,
            bool generateMaskFiles,
            out XElement privateFeatureDefinitionsElement,
            out XElement compositeImages,
            out XElement masksElement,
            Action<string> optActSp)
        {
            privateFeatureDefinitionsElement = new XElement(NS + TAG_FEATUREDEFINITIONS);
            compositeImages = new XElement(NS + TAG_COMPOSITEIMAGES);
            masksElement = new XElement(NS + TAG_MASKS);
            int imageWidth;
            int imageHeight;
            int subImageWidth;
            int subImageHeight;

            // Sizes are read once. imageWidth and imageHeight are passed by ref to
            // GenerateMaskData, which replaces zero values with the region size, and that
            // replacement carries over to later iterations. The last two values are passed on as
            // the X and Y offsets for drawing outlines.
            exporter.ICMReader.GetImageSizeAndStitchOffset(
                out imageWidth,
                out imageHeight,
                out subImageWidth,
                out subImageHeight
            );
            var maskFilePaths = new List<string>();
            foreach (Tuple<YRegions, Dictionary<long, YRegion>, string> regions in regionsSet)
            {
                YRegions yRegions = regions.Item1;
                Dictionary<long, YRegion> regionMap = regions.Item2;
                var regionName = regions.Item3;
                // Channel numbers start at 1, and a region set with a smaller channel stops the
                // whole call.
                if (yRegions.Ch < 1)
                {
                    throw new InvalidOperationException("Channel ID in region file is invalid.");
                }
                foreach (Tuple<int, int, double, string> z in zSet)
                {
                    int zIndex = z.Item1;
                    int zIndexInMask = z.Item2;
                    double zPos = z.Item3;
                    string methodType = z.Item4;

                    var wellID = Util.MakeWellID(indices.cols, indices.row, indices.col);
                    string imgRelPath = null;
                    string maskFileName = null;
                    // "AllData" and "CenterOne" name files per z slice. "MIP" and "Projection" use
                    // "000" in place of Z, and any other method uses "SUM". For example, well 5,
                    // field 1, time 0, z 3 and channel 2 give "W0005F0001T0000Z003C2.tif", under
                    // the reader's subfolder if one is configured.
                    if(methodType == "AllData" || methodType == "CenterOne") 
                    {
                        imgRelPath = this.CreateRelativePathFromImage(wellID, indices, zIndex, yRegions.Ch);
                        maskFileName = string.Format(FILE_MASK_FORMAT, wellID, indices.fieldIndex, indices.timeIndex, zIndex, yRegions.ObjectName);
                    }
                    else if(methodType == "MIP" || methodType == "Projection")
                    {
                        imgRelPath = this.CreateRelativePathFromProjection(wellID, indices, "000", yRegions.Ch);
                        maskFileName = string.Format(FILE_PROJECTION_MASK_FORMAT, wellID, indices.fieldIndex, indices.timeIndex, "000", yRegions.ObjectName);
                    }
                    else
                    {
                        imgRelPath = this.CreateRelativePathFromProjection(wellID, indices, "SUM", yRegions.Ch);
                        maskFileName = string.Format(FILE_PROJECTION_MASK_FORMAT, wellID, indices.fieldIndex, indices.timeIndex, "SUM", yRegions.ObjectName);
                    }

                    // The callback receives only projection-style image paths, so it must be
                    // non-null whenever such a method type occurs.
                    if(!(methodType == "AllData" || methodType == "CenterOne"))
                    {
                        optActSp(imgRelPath);
                    }

                    string imgFileNameRelPath = Path.Combine(imageRelPath, imgRelPath);
                    // The subfolder is prepended only to the mask name, while the image path is
                    // rooted at imageRelPath.
                    if (subDir != null) 
                        {
                            maskFileName = Path.Combine(subDir, maskFileName);
                        }
                    // Must run before the elements below are built, because it may fill in
                    // imageWidth and imageHeight and it supplies the bit depth for the Mask entry.
                    var bitDepth = this.GenerateMaskData(objectTable, featureValues, yRegions, regionMap, zIndexInMask, imgFileNameRelPath, maskFileName, generateMaskFiles, ref imageWidth, ref imageHeight, subImageWidth, subImageHeight);

                    compositeImages.Add(new XElement(NS + TAG_IMAGE,
                        new XElement(NS + TAG_ID, imgRelPath),
                        new XElement(NS + TAG_URL, new XAttribute(ATTR_URL, Util.URLFromFilePath(imgFileNameRelPath))),
                        new XElement(NS + TAG_WIDTH, imageWidth),
                        new XElement(NS + TAG_HEIGHT, imageHeight)
                    ));

                    masksElement.Add(new XElement(NS + TAG_MASK,
                        new XElement(NS + TAG_ID, maskFileName),
                        new XElement(NS + TAG_URL, Util.URLFromFilePath(maskFileName)),
                        new XElement(NS + TAG_WIDTH, imageWidth),
                        new XElement(NS + TAG_HEIGHT, imageHeight),
                        new XElement(NS + TAG_BITDEPTH, bitDepth)
                    ));
                    // Produces text of the form "{regionName} Z={zPos}um
                    // ({rowID}{columnID}_F0001_T0000)", with field and time zero-padded to four
                    // digits.
                    var description = string.Format("{5} Z={4}um ({0}{1}_F{2:d4}_T{3:d4})", Util.MakeRowID(indices.row), Util.MakeColumnID(indices.col), indices.fieldIndex, indices.timeIndex, zPos, regionName);
                    XElement compositeImageElement = new XElement(NS + TAG_INFOCOMPOSITEIMAGE,
                        new XElement(NS + TAG_DESCRIPTION, description),
                        new XElement(NS + TAG_ID, maskFileName),
                        new XElement(NS + TAG_CHANNELID, this.MakeId(IDPREFIX_CHANNEL, yRegions.Ch)),
                        new XElement(NS + TAG_IMAGEID, imgRelPath),
                        new XElement(NS + TAG_MASKID, maskFileName)
                    );
                    privateFeatureDefinitionsElement.Add(new XElement(NS + TAG_FEATUREDEFINITION, compositeImageElement));

                    maskFilePaths.Add(maskFileName);
                }
            }
            return maskFilePaths;
        }

        /// <summary>
        /// Wraps the numeric primitive in a first FeatureValue element. A second FeatureValue
        /// listing the composite-image feature IDs is added only when at least one ID is given.
        /// </summary>
        public XElement GenerateFeatureValues(
            TableInfo objectTable,
            ICEXIndices indices, 
            IEnumerable<ColumnInfo> features, 
            IList<ObjectData> featureValues,
            Dictionary<int, int> assocIDs,
            IList<string> imageFeatureIDs,
            string subDir,
            bool generateBinaryFiles
        )
        {
            XElement numerics = GenerateNumericFeatureValues(objectTable, indices, features, featureValues, assocIDs, subDir, generateBinaryFiles);
            XElement featureValuesElement = new XElement(NS + TAG_FEATUREVALUES, new XElement(NS + TAG_FEATUREVALUE, numerics));
            if (imageFeatureIDs != null && imageFeatureIDs.Count > 0)
            {
                var compositeElement = new XElement(NS + TAG_COMPOSITEIMAGE);
                foreach (string id in imageFeatureIDs)
                {
                    compositeElement.Add(new XElement(NS + TAG_FEATUREID, id));
                }
                featureValuesElement.Add(new XElement(NS + TAG_FEATUREVALUE, compositeElement));
            }
            return featureValuesElement;
        }

        /// <summary>
        /// Children appear in this order: MetaData, definitions, composite images, masks, feature
        /// values. The SiteRef value "Site" + siteID matches the IDs written by the sitemap
        /// methods.
        /// </summary>
        public XElement GenerateDataSet(ICEXIndices indices,
            int numberOfObjects,
            XElement featureDefinitionsElement,
            XElement compositeImagesElement,
            XElement masksElement,
            XElement featureValuesElement)
        {
            XElement timestampElement = new XElement(NS + TAG_TIMESTAMP,
                new XElement(NS + TAG_RELATIVE, indices.timeIndex)
                );
            XElement metaDataElement = new XElement(NS + TAG_METADATA,
                new XElement(NS + TAG_NUMBEROFOBJECTS, numberOfObjects),
                timestampElement
            );
            var datasetElement = new XElement(NS + TAG_DATASET, metaDataElement, featureDefinitionsElement, compositeImagesElement, masksElement, featureValuesElement);
            if (!string.IsNullOrEmpty(indices.siteID))
            {
                datasetElement.Add(new XAttribute(ATTR_SITEREF, "Site" + indices.siteID));
            }
            return datasetElement;
        }

        /// <summary>
        /// Without a data-set list, the collected plate elements are written instead.
        /// </summary>
        public void Finish()
        {
            Finish(null);
        }

        /// <summary>
        /// Appends the containers in a fixed order and skips any that have no child elements.
        /// Either the given data sets or the plates are added, never both, and the sitemap comes
        /// last. The reported size is the UTF-8 byte length of the document text, and it is
        /// reported even while estimating.
        /// </summary>
        public void Finish(IList<XElement> dataSetList)
        {
            // SAVE ICE FILE
            exporter.Progress("saving ICEFormat file: " + System.IO.Path.GetFileName(ICEFileInfo.FullName));
            if (ChannelDefinitionsElement != null && ChannelDefinitionsElement.HasElements)
            {
                XICE.Root.Add(ChannelDefinitionsElement);
            }
            if (SegmengtationDefinitionsElement != null && SegmengtationDefinitionsElement.HasElements)
            {
                XICE.Root.Add(SegmengtationDefinitionsElement);
            }
            if (FeatureDefinitionsElement != null && FeatureDefinitionsElement.HasElements)
            {
                XICE.Root.Add(FeatureDefinitionsElement);
            }
            if (dataSetList != null)
            {
                foreach (XElement element in dataSetList)
                {
                    XICE.Root.Add(element);
                }
            }
            else
            {
                foreach (XElement plateElement in PlateElementList)
                {
                    XICE.Root.Add(plateElement);
                }
            }
            if (SitemapElement != null && SitemapElement.HasElements)
            {
                XICE.Root.Add(SitemapElement);
            }
            if (!exporter.IsEstimating)
            {
                XmlUtil.SaveDocument(XICE, ICEFileInfo.FullName);
            }
            exporter.ProgressFileSize(Encoding.UTF8.GetBytes(XICE.ToString()).Length);

        }

        /// <summary>
        /// Zero-pads the index to eight digits, so ("Ch", 12) gives "Ch00000012".
        /// </summary>
        private string MakeId(string prefix, int index)
        {
            return prefix + string.Format("{0:d8}", index);
        }

        private XAttribute MakeIdAttribute(string prefix, int index)
        {
            return new XAttribute(ATTR_ID, MakeId(prefix, index));
        }

        private XAttribute MakeIDAttribute(string prefix, int index)
        {
            return new XAttribute(ATTR_ID_UPPERCASE, MakeId(prefix, index));
        }

        /// <summary>
        /// Rasterizes the outlines of the objects in featureValues into maskBuffer, numbering them
        /// 1..n in list order. Objects without a region in regionMap keep their number but draw
        /// nothing. Returns the bit depth chosen for the mask file.
        /// </summary>
        private int GenerateMaskData(
            TableInfo objectTable,
            IList<ObjectData> featureValues,
            YRegions regions,
            Dictionary<long, YRegion> regionMap,
            int zIndex,
            string imgFileNameRelPath,
            string maskFileName,
            bool generateMaskFiles,
            ref int width,
            ref int height,
            int offsetX,
            int offsetY)
        {
            this.exporter.Progress("Generating mask data: " + maskFileName);
            // A zero width or height means the reader gave no size, so the region file's size is
            // used and passed back to the caller.
            if (width == 0 || height == 0)
            {
                width = regions.Width;
                height = regions.Height;
            }
            var maskFilePath = Util.MakeFullPath(_ICEDirectoryInfo.FullName, maskFileName);
            // Buffers grow only when the new area is larger than the current one. The bitmap is
            // created inside DispatchSync, the same way FillRegionInMask later uses it, because
            // WPF objects may only be used on the thread that created them.
            if (width * height > maskWidth * maskHeight)
            {
                maskBuffer = new uint[width * height];
                maskWidth = width;
                maskHeight = height;
                Util.DispatchSync(() =>
                {
                    maskTempBitmap = new RenderTargetBitmap(maskWidth, maskHeight, 96, 96, PixelFormats.Pbgra32);
                });
                maskTempPixels = new uint[width * height];
            }
            // Clears the entire buffer so that pixels from the previous mask do not carry over.
            System.Array.Clear(maskBuffer, 0, maskWidth * maskHeight);
            if (!exporter.IsEstimating)
            {
                var index = (uint)0;
                foreach (ObjectData feature in featureValues)
                {
                    index++;
                    if (regionMap.ContainsKey(feature.ObjectNumber))
                    {
                        this.FillRegionInMask(regionMap[feature.ObjectNumber], zIndex, index, offsetX, offsetY);
                    }
                }
            }

            // Object numbers start at 1 and 0 is background, so fewer than 256 objects fit in a
            // byte. For example, 300 objects give 16 bits, and each pixel is then written as a
            // ushort.
            int bitDepth;
            if (featureValues.Count < 256)
            {
                bitDepth = 8;
            }
            else if (featureValues.Count < 65536)
            {
                bitDepth = 16;
            }
            else
            {
                bitDepth = BITDEPTH_MASK;
            }

            if (generateMaskFiles)
            {
                // Reports bytes per pixel times the buffer length. This happens even while
                // estimating, but only when mask files are requested.
                exporter.ProgressFileSize((bitDepth>>3) * maskBuffer.Length);
                if (!exporter.IsEstimating)
                {
                    //Write the mask data to file
                    FileStream stream = null;
                    BinaryWriter writer = null;
                    try
                    {
                        // FileMode.Create overwrites an existing file. Pixels are written
                        // row-major with BinaryWriter's little-endian encoding. Only IOException
                        // is wrapped here, and other exceptions pass through after the finally
                        // block closes the writer and stream.
                        stream = new FileStream(maskFilePath, FileMode.Create, FileAccess.Write, FileShare.Read);
                        writer = new BinaryWriter(stream);
                        if (featureValues.Count < 256)
                        {
                            foreach (var index in maskBuffer)
                            {
                                writer.Write((byte)index);
                            }
                        }
                        else if (featureValues.Count < 65536)
                        {
                            foreach (var index in maskBuffer)
                            {
                                writer.Write((ushort)index);
                            }
                        }
                        else
                        {
                            foreach (var index in maskBuffer)
                            {
                                writer.Write(index);
                            }
                        }
                    }
                    catch (IOException e)
                    {
                        throw new InvalidOperationException("Failed to create the mask data file: " + e.Message);
                    }
                    finally
                    {
                        if (writer != null)
                        {
                            writer.Close();
                            writer = null;
                        }
                        if (stream != null)
                        {
                            stream.Close();
                            stream = null;
                        }
                    }
                }
            }

            return bitDepth;
        }

        /// <summary>
        /// Draws one object's outline for the given 1-based z slice, setting the covered pixels to
        /// index. A zIndex above the outline count throws here, while a zIndex of 0 passes this
        /// check and fails at the list lookup.
        /// </summary>
        private void FillRegionInMask(YRegion region, int zIndex, uint index, int offsetX, int offsetY)
        {
            if (zIndex > region.ObjectOutline.Count)
            {
                throw new InvalidOperationException("Internal error occured. Z index is out of range.");
            }
            var outline = region.ObjectOutline[zIndex - 1];
            // An outline with no points leaves the mask untouched.
            if (outline.OutlinePoints.Count < 1) return;

            // Renders the outline geometry, filled white, into the scratch bitmap at its origin.
            // Pbgra32 uses 4 bytes per pixel, which is why the stride is Width * 4. Any non-zero
            // pixel then counts as inside the object.
            Util.DispatchSync(() =>
            {
                //make binary mask from ObjectOutLine
                this.maskTempBitmap.Clear();
                System.Array.Clear(this.maskTempPixels, 0, outline.Width * outline.Height);

                var outlineElement = new System.Windows.Shapes.Path
                {
                    Data = outline.ObjectOutline,
                    Fill = Brushes.White,
                    Margin = new Thickness(0),
                };
                var size = new Size(outline.Width, outline.Height);
                outlineElement.Measure(size);
                outlineElement.Arrange(new Rect(size));
                outlineElement.UpdateLayout();

                this.maskTempBitmap.Render(outlineElement);
            
                maskTempBitmap.CopyPixels(new Int32Rect(0, 0, outline.Width, outline.Height), maskTempPixels, outline.Width * 4, 0);

            });

            // Index in maskBuffer of the outline's top-left corner. For example, maskWidth 1000,
            // LocationBaseY 10, offsetY 0, LocationBaseX 20 and offsetX 5 give 10*1000 + 25 =
            // 10025. Each row then advances by maskWidth, and a later object overwrites earlier
            // ones where they overlap.
            var drawBasePos = maskWidth * (outline.LocationBaseY + offsetY) + outline.LocationBaseX + offsetX;
            var pixelIndex = 0;
            for (int h = 0; h < outline.Height; h++)
            {
                var writePos = drawBasePos;
                for (int w = 0; w < outline.Width; w++)
                {
                    if (maskTempPixels[pixelIndex++] != 0)
                    {
                        maskBuffer[writePos] = index;
                    }
                    writePos++;
                }
                drawBasePos += maskWidth;
            }
        }

        /// <summary>
        /// Writes one binary file in column-major order. First come all objects' values for each
        /// feature column (4 bytes for int, 8 for double), then one class number per object, then
        /// one association value per object, with -1 when there is none. For example, 10 objects
        /// with one int and one double column give 40 + 80 + 40 + 40 = 200 bytes. The FeatureID
        /// list follows the same order.
        /// </summary>
        private XElement GenerateNumericFeatureValues(
            TableInfo objectTable,
            ICEXIndices indices, 
            IEnumerable<ColumnInfo> features, 
            IList<ObjectData> featureValues,
            Dictionary<int, int> assocIDs,
            string subDir,
            bool generateBinaryFiles)
        {
            string binFileName = string.Format(FILE_FEATURE_BIN_FORMAT, 
                Util.MakeWellID(indices.cols, indices.row, indices.col),
                indices.fieldIndex,
                indices.timeIndex,
                objectTable.Caption);
            if (subDir != null)
            {
                binFileName = Path.Combine(subDir, binFileName);
            }
            var primitiveElement = new XElement(NS + TAG_PRIMITIVE);
            exporter.Progress("Generating feature value data: " + binFileName);
            long totalSize = 0;
            if (generateBinaryFiles)
            {
                string binFilePath = Util.MakeFullPath(_ICEDirectoryInfo.FullName, binFileName);
                FileStream stream = null;
                BinaryWriter writer = null;
                try
                {
                    // While estimating, no file is opened and writer stays null. Sizes are then
                    // computed from the declared bit depths instead of being written.
                    if (!exporter.IsEstimating)
                    {
                        stream = new FileStream(binFilePath, FileMode.Create, FileAccess.Write, FileShare.Read);
                        writer = new BinaryWriter(stream);
                    }

                    foreach (ColumnInfo columnInfo in features)
                    {
                        if (!numberFeatureTypeMap.ContainsKey(columnInfo.Type))
                        {
                            throw new InvalidOperationException("Unknown feature type: " + columnInfo.Type.FullName);
                        }

                        if (!exporter.IsEstimating)
                        {
                            totalSize += numberFeatureTypeMap[columnInfo.Type].writeBinaryValues(writer, columnInfo.Name, featureValues);
                        }
                        else
                        {
                            long bitDepth = numberFeatureTypeMap[columnInfo.Type].bitDepth >> 3;
                            totalSize += bitDepth * featureValues.Count;
                        }
                        primitiveElement.Add(
                            new XElement(NS + TAG_FEATUREID, columnInfo.Name)
                        );
                    }
                    // Throws KeyNotFoundException if GenerateGlobalFeatureDefinitions was not
                    // called for this table first.
                    var objClassificationID = this.classificationMap[objectTable];
                    if (!exporter.IsEstimating)
                    {
                        foreach (ObjectData valueRow in featureValues)
                        {
                            writer.Write(objClassificationID);
                            totalSize += 4;
                        }
                    }
                    else
                    {
                        totalSize += 4 * featureValues.Count;
                    }
                    primitiveElement.Add(
                        new XElement(NS + TAG_FEATUREID, FEATURE_ID_CLASSIFICATION)
                    );
                    if (!exporter.IsEstimating)
                    {
                        foreach (ObjectData valueRow in featureValues)
                        {
                            // The association map is keyed by int, so IDs above int.MaxValue
                            // cannot be looked up and stop the export.
                            if (valueRow.ID > 2147483647)
                            {
                                throw new InvalidOperationException("Object ID exceeds maximum value of integer.");
                            }
                            if (assocIDs.ContainsKey((int)valueRow.ID))
                            {
                                writer.Write(assocIDs[(int)valueRow.ID]);
                            }
                            else
                            {
                                writer.Write(-1);
                            }
                            totalSize += 4;
                        }
                    }
                    else
                    {
                        totalSize += 4 * featureValues.Count;
                    }
                    primitiveElement.Add(
                        new XElement(NS + TAG_FEATUREID, FEATURE_ID_ASSOCIATION)
                    );
                }
                catch (IOException e)
                {
                    throw new InvalidOperationException("Failed to create the primitive data file: " + e.Message);
                }
                finally
                {
                    if (writer != null)
                    {
                        writer.Close();
                        writer = null;
                    }
                    if (stream != null)
                    {
                        stream.Close();
                        stream = null;
                    }
                }
            }
            else
            {
                // Without binary files, the primitive still lists the same feature IDs and the URL
                // of the file name, but nothing is written and the reported size stays 0.
                foreach (ColumnInfo columnInfo in features)
                {
                    primitiveElement.Add(
                        new XElement(NS + TAG_FEATUREID, columnInfo.Name)
                    );
                }
                primitiveElement.Add(
                        new XElement(NS + TAG_FEATUREID, FEATURE_ID_CLASSIFICATION)
                );
                primitiveElement.Add(
                        new XElement(NS + TAG_FEATUREID, FEATURE_ID_ASSOCIATION)
                );
            }

            exporter.ProgressFileSize(totalSize);
            primitiveElement.Add(
                new XElement(NS + TAG_URL, Util.URLFromFilePath(binFileName))
                );
            return primitiveElement;
        }

        // == HELPER METHODS =============================================================
        private static long WriteBinaryValuesInt(BinaryWriter writer, string name, IEnumerable<ObjectData> featureValues)
        {
            long totalSize = 0;
            foreach (ObjectData valueRow in featureValues)
            {
                writer.Write((int)valueRow.DataDic[name]);
                totalSize += 4;
            }
            return totalSize;
        }

        /// <summary>
        /// Writes one 8-byte double per object and returns 8 times the object count.
        /// </summary>
        private static long WriteBinaryValuesDouble(BinaryWriter writer, string name, IEnumerable<ObjectData> featureValues)
        {
            long totalSize = 0;
            foreach (ObjectData valueRow in featureValues)
            {
                writer.Write((double)valueRow.DataDic[name]);
                totalSize += 8;
            }
            return totalSize;
        }

        /// <summary>
        /// Adds a subfolder according to the reader's dividing method. For example, "ByField" with
        /// field 2 gives "Field0002" plus the directory separator in front of the file name. Any
        /// other method leaves the file in the image root.
        /// </summary>
        private string CreateRelativePathFromImage(int wellID, ICEXIndices indices, int zIndex, int ch)
        {
            string fileName = string.Format(FILE_IMAGE_FORMAT, wellID, indices.fieldIndex, indices.timeIndex, zIndex, ch);
            var subDir = "";
            switch (this.exporter.ICMReader.ImageFolderDividingMethod)
            {
                case "ByField":
                    subDir = "Field" + indices.fieldIndex.ToString("0000") + System.IO.Path.DirectorySeparatorChar;
                    break;
                case "ByWell":
                    subDir = "Well" + wellID.ToString("0000") + System.IO.Path.DirectorySeparatorChar;
                    break;
                case "ByTimePoint":
                    subDir = "TimePoint" + indices.timeIndex.ToString("0000") + System.IO.Path.DirectorySeparatorChar;
                    break;
            }

            return subDir + fileName;
        }
        
        /// <summary>
        /// Projection images have no subfolder. zStr is inserted unpadded, for example "000" or
        /// "SUM".
        /// </summary>
        private string CreateRelativePathFromProjection(int wellID, ICEXIndices indices, string zStr, int ch)
        {
            string fileName = string.Format(FILE_PROJECTION_IMAGE_FORMAT, wellID, indices.fieldIndex, indices.timeIndex, zStr, ch);
            return fileName;
        }
    }
}
