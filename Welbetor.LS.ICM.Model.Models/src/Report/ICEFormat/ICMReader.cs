/*
 * Reads one analysis result folder and answers questions about its plate layout, channels, fields,
 * time points, Z slices, object regions and feature rows. Init must run first: it resolves the
 * analysis, measurement, image and projection directories, loads the three XML documents and the
 * feature database, and builds the object caption and channel maps. Every other method reads those
 * fields, mostly through XPath queries on the shared static XmlAccessor. Most enumerators are
 * iterators, so nothing is read and nothing is thrown until the caller enumerates them.
 */
namespace Welbetor.LS.ICM.Model.Models.Report.ICEFormat
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    using System.Xml;
    using System.Xml.Linq;

    using Welbetor.LS.ICM.Analysis.DBManager;
    using Welbetor.LS.ICM.Models.ModelData.Data;

    /// <summary>
    /// Provides functions to read-in iC-measure's results.
    /// </summary>
    public class ICMReader
    {
        #region public field

        #region XNamespace

        /// <summary>
        /// Every XPath constant below uses this prefix, so the queries only resolve through the
        /// namespace manager that the static constructor binds to this prefix and URI.
        /// </summary>
        public const string XMLNS_PREFIX = "icm";
        public const string XMLNS_URI = "http://www.welbetor.co.jp/LSC/ICMSchema/1.0";

        /// <summary>
        /// Implicit conversion from the URI string; passed to XmlAccessor along with the namespace
        /// manager.
        /// </summary>
        public readonly static XNamespace NS = XMLNS_URI;

        /// <summary>
        /// An xmlns:icm declaration attribute; adding it to an element makes LINQ to XML serialize
        /// that namespace with the icm prefix instead of a generated one.
        /// </summary>
        public readonly static XAttribute XATTR_XMLNS = 
            new XAttribute(XNamespace.Xmlns + XMLNS_PREFIX, NS);

        #endregion XNamespace

        #region File/Folder

        public const string XML_ANALYSIS_RESULT = "AnalysisResult.xml";
        public const string XML_IMAGING_RESULT = "ImagingResult.xml";
        public const string XML_MEASUREMENT_PROTOCOL = "MeasurementProtocol.xml";
        public const string FDB_FEATURE = "Feature.fdb";
        public const string DIR_REGION = "Region";
        /// <summary>
        /// Relative to the analysis data directory: two levels up is the measurement data
        /// directory, which holds ImagingResult.xml and the Image and Projection subfolders.
        /// Backslash separators are written in directly.
        /// </summary>
        public const string DIR_MEASUREMENTDATA_REL = @"..\..";
        public const string DIR_IMAGE_REL = DIR_MEASUREMENTDATA_REL + @"\Image";
        public const string DIR_PROJECTION_IMAGE_REL = DIR_MEASUREMENTDATA_REL + @"\Projection";

        /// <summary>
        /// pattern = "W{0:d4}F{1:d4}T{2:d4}*"
        /// - 1st arg : Well number
        /// - 2nd arg : Field number
        /// - 3rd arg : Time point number
        /// </summary>
        public const string FILE_PATTERN_REGION_FORMAT = "W{0:d4}F{1:d4}T{2:d4}*.rgn";

        #endregion File/Folder

        #region XPath

        /// <summary>
        /// All XPath constants are relative to the root element of the document they are queried
        /// against.
        /// </summary>
        public const string XPATH_CHANNEL = "icm:ImagingProtocol/icm:ChannelList/icm:Channel";

        public const string XPATH_WELLS = "icm:ImagingProtocol/icm:Wells";
        public const string XPATH_WELL = "icm:ImagingProtocol/icm:Wells/icm:Well";
        /// <summary>
        /// XPath compares the attribute as a string, so only the exact text "true" selects a well.
        /// </summary>
        public const string XPATH_WELL_ENABLED = "icm:ImagingProtocol/icm:Wells/icm:Well" + @"[@icm:IsEnabled=""true""]";
        public const string XPATH_COMMON_FIELD = "icm:ImagingProtocol/icm:Wells/icm:SameSettingWell/icm:Areas/icm:Area/icm:Fields/icm:Field";
        /// <summary>
        /// {0} is the well row and {1} the well column; GetFields_pixel and GetFields_um fill them
        /// with string.Format.
        /// </summary>
        public const string XPATH_FIELD_FORMAT = "icm:ImagingProtocol/icm:Wells/icm:Well" + @"[@icm:Row=""{0}"" and @icm:Column=""{1}""]" + "/icm:Areas/icm:Area/icm:Fields/icm:Field";

        /// <summary>
        /// for image info
        /// </summary>
        public const string XPATH_IMAGEDATAINFO = "icm:ImageDataInfo";
        /// <summary>
        /// Queried against the ImagingResult root, not the measurement protocol.
        /// </summary>
        public const string XPATH_CHANNELINFO = "icm:ChannelInfoList/icm:ChannelInfo";
        public const string XPATH_STITCHPARAMETER = "icm:CameraApertureResults/icm:StitchParameter";
        public const string XPATH_CAMERAAPERTURERESULT = "icm:CameraApertureResults/icm:CameraApertureResult";
        /// <summary>
        /// T and Z carry Min and Max attributes that bound the time point and slice enumerations.
        /// </summary>
        public const string XPATH_T = XPATH_IMAGEDATAINFO + "/icm:DimensionsInfo/icm:T";
        public const string XPATH_Z = XPATH_IMAGEDATAINFO + "/icm:DimensionsInfo/icm:Z";

        public const string XPATH_ZSETTING = "icm:ImagingProtocol/icm:ZSetting";

        /// <summary>
        /// LinkTree
        /// </summary>
        public const string XPATH_SUBLINKSETTING_ONE2ONE_FORMAT = "icm:AnalysisProtocol/icm:ObjectLinkSetting/icm:SubLinkSetting" + @"[@icm:LinkNode=""{0}"" and @icm:Relationship=""OneToOne""]";
        /// <summary>
        /// {0} takes a link node name. EnumRegions uses the OneToOne form with a region's object
        /// name; GetAssociationIDs uses this OneToMany form with a table's source name.
        /// </summary>
        public const string XPATH_SUBLINKSETTING_ONE2MANY_FORMAT = "icm:AnalysisProtocol/icm:ObjectLinkSetting/icm:SubLinkSetting" + @"[@icm:LinkNode=""{0}"" and @icm:Relationship=""OneToMany""]";

        /// <summary>
        /// ObjectDetectSettingList / ObjectDetectSetting
        /// </summary>
        public const string XPATH_OBJECTDETECTSETTING = "icm:AnalysisProtocol/icm:ObjectDetectSettingList/icm:ObjectDetectSetting";

        #endregion XPath

        #region Attr

        /// <summary>
        /// Read once in Init into _UsesSameSettingPerWell, which switches every field query between
        /// the shared field list and per-well lists.
        /// </summary>
        public const string ATTR_USESSAMESETTINGPARWELL = "UsesSameSettingParWell";
        public const string ATTR_HORIZONTALPIXELSIZE = "HorizontalPixelSize";
        public const string ATTR_VERTICALPIXELSIZE = "VerticalPixelSize";
        public const string ATTR_FOLDERDIVIDINGMETHOD = "FolderDividingMethod";
        public const string ATTR_PIXELWIDTH = "PixelWidth";
        public const string ATTR_PIXELHEIGHT = "PixelHeight";
        public const string ATTR_STITCHROILEFTX = "StitchROITopLeftX";
        public const string ATTR_STITCHROILEFTY = "StitchROITopLeftY";
        public const string ATTR_STITCHROIWIDTH = "StitchROIWidth";
        public const string ATTR_STITCHROIHEIGHT = "StitchROIHeight";
        public const string ATTR_ISSTITCHENABLED = "IsStitchEnabled";
        public const string ATTR_ISWRITINGSTITCHEDIMAGEENABLED = "IsWritingStitchedImageEnabled";

        /// <summary>
        /// Values the FolderDividingMethod attribute may hold; Init stores the raw string and does
        /// not check it against these.
        /// </summary>
        public const string FOLDERDIVIDING_NONE = "None";
        public const string FOLDERDIVIDING_WELL = "ByWell";
        public const string FOLDERDIVIDING_FIELD = "ByField";
        public const string FOLDERDIVIDING_TIMEPOINT = "ByTimePoint";

        /// <summary>
        /// Fallback field size used by GetFieldSize_pixel when ChannelInfo gives a zero width or
        /// height.
        /// </summary>
        public const string ATTR_APERTUREHORIZONTALPIXELS = "ApertureHorizontalPixels";
        public const string ATTR_APERTUREVERTICALPIXELS = "ApertureVerticalPixels";

        public const string ATTR_X = "X";
        public const string ATTR_Y = "Y";

        public const string ATTR_NUMBER = "Number";
        public const string ATTR_NAME = "Name";

        public const string ATTR_ROW = "Row";
        public const string ATTR_COLUMN = "Column";

        public const string ATTR_MIN = "Min";
        public const string ATTR_MAX = "Max";

        public const string ATTR_RANGE = "Range";
        public const string ATTR_SLICES = "Slices";
        public const string ATTR_BOTTOMABS = "BottomAbs_um";

        public const string ATTR_CAPTION = "Caption";
        public const string ATTR_REFERENCECHANNEL = "ReferenceChannel";

        /// <summary>
        /// AnalysisSequenceSettingÅ@/ SeriesSetting
        /// </summary>
        public const string XPATH_ZANALYSISMODE = "icm:AnalysisProtocol/icm:AnalysisSequenceSetting";

        public const string ATTR_ZTARGET = "ZTarget";

        /// <summary>
        /// EnumAnalysisZ compares the mode with ==, so case matters; that is why both "Sum" and
        /// "SUM" are listed. Any mode not listed here makes EnumAnalysisZ yield nothing.
        /// </summary>
        public const string ZTARGET_AllData = "AllData";
        public const string ZTARGET_CenterOne = "CenterOne";
        public const string ZTARGET_MIP = "MIP";
        public const string ZTARGET_Projection = "Projection";
        public const string ZTARGET_Sum = "Sum";
        public const string ZTARGET_SUM = "SUM";

        /// <summary>
        /// A SeriesSetting whose Name is Z_SERIES_NAME carries Items, a comma-separated list of
        /// slice numbers that EnumAnalysisZ parses.
        /// </summary>
        public const string XPATH_SERIESSETTING = "icm:AnalysisProtocol/icm:AnalysisSequenceSetting/icm:SeriesSetting";
        public const string ATTR_SERIES_NAME = "Name";
        public const string ATTR_SERIES_ITEMS = "Items";
        public const string Z_SERIES_NAME = "Z";
        public const string T_SERIES_NAME = "T";

        #endregion Attr

        #endregion public field

        /// <summary>
        /// Static and shared by every reader instance; both are built once in the static
        /// constructor and only read afterwards.
        /// </summary>
        private static XmlNamespaceManager _NS_MGR;
        private static XmlAccessor _XmlAccessor;

        /// <summary>
        /// Source of AnalysisDataDirectoryPath, from which every path is built, and of the Progress
        /// callback used while loading.
        /// </summary>
        private ICEXporter exporter;

        private DirectoryInfo _AnalysisDataDirectoryInfo;
        private DirectoryInfo _MeasurementDataDirectoryInfo;
        private DirectoryInfo _ImageDirectoryInfo;
        private DirectoryInfo _ProjectionDirectoryInfo;

        /// <summary>
        /// Null until Init loads them; every query method dereferences these roots.
        /// </summary>
        private XDocument _XAnalysisResult;
        private XDocument _XImagingResult;
        private XDocument _XMeasurementProtocol;
        private FeatureDB _FeatureDB;

        /// <summary>
        /// All three are rebuilt by each Init call. The two maps are keyed by object detect setting
        /// name, and EnumRegions indexes them directly, so a region whose object name is absent
        /// throws KeyNotFoundException.
        /// </summary>
        private List<TableInfo> _ObjectDataList;
        private Dictionary<string, string> _ObjectCaptionMap;
        private Dictionary<string, int> _ObjectChannelMap;

        private bool _UsesSameSettingPerWell;
        /// <summary>
        /// Raw FolderDividingMethod text from ImagingResult.xml.
        /// </summary>
        private string _ImageFolderDividingMethod;

        static ICMReader()
        {
            // The namespace manager needs its own NameTable; registering the prefix here lets
            // every icm: path resolve.
            _NS_MGR = new XmlNamespaceManager(new NameTable());
            _NS_MGR.AddNamespace(XMLNS_PREFIX, XMLNS_URI);
            _XmlAccessor = new XmlAccessor(_NS_MGR, NS);
        }

        /// <summary>
        /// Only stores the exporter; no disk access happens until Init.
        /// </summary>
        internal ICMReader(ICEXporter exporter)
        {
            this.exporter = exporter;
        }

        /// <summary>
        /// These getters return the fields Init fills, so they hold null or false before Init runs.
        /// </summary>
        public DirectoryInfo AnalysisDataDirectoryInfo
        {
            get { return _AnalysisDataDirectoryInfo; }
        }

        public DirectoryInfo MeasurementDataDirectoryInfo
        {
            get { return _MeasurementDataDirectoryInfo; }
        }

        public DirectoryInfo ImageDirectoryInfo
        {
            get { return _ImageDirectoryInfo; }
        }

        public DirectoryInfo ProjectionDirectoryInfo
        {
            get { return _ProjectionDirectoryInfo; }
        }

        public XDocument XAnalysisResult
        {
            get { return _XAnalysisResult; }
        }

        public XDocument XImagingResult
        {
            get { return _XImagingResult; }
        }

        public XDocument XMeasurementProtocol
        {
            get { return _XMeasurementProtocol; }
        }

        public FeatureDB FeatureDB
        {
            get { return _FeatureDB; }
        }

        /// <summary>
        /// Returns the reader's own list and dictionaries, not copies, so changes made through them
        /// are seen by EnumRegions.
        /// </summary>
        public List<TableInfo> ObjectDataList
        {
            get { return _ObjectDataList; }
        }

        public Dictionary<string, string> ObjectCaptionMap
        {
            get { return _ObjectCaptionMap; }
        }

        public Dictionary<string, int> ObjectChannelMap
        {
            get { return _ObjectChannelMap; }
        }

        public bool UsesSameSettingPerWell
        {
            get { return _UsesSameSettingPerWell; }
        }

        public string ImageFolderDividingMethod
        {
            get { return _ImageFolderDividingMethod; }
        }

        #region Init

        /// <summary>
        /// Order matters: the measurement directory must be resolved before ImagingResult.xml is
        /// loaded from it. A missing required directory or a load failure raises
        /// InvalidOperationException and leaves the later fields unset.
        /// </summary>
        public void Init()
        {
            _AnalysisDataDirectoryInfo = MakeDirectoryInfo(exporter.AnalysisDataDirectoryPath);
            _MeasurementDataDirectoryInfo = MakeDirectoryInfo(Util.MakeFullPath(exporter.AnalysisDataDirectoryPath, DIR_MEASUREMENTDATA_REL));
            _ImageDirectoryInfo = MakeDirectoryInfo(Util.MakeFullPath(exporter.AnalysisDataDirectoryPath, DIR_IMAGE_REL));
            // The projection folder may be absent; the returned DirectoryInfo then has Exists
            // false, and callers must check it.
            _ProjectionDirectoryInfo = MakeDirectoryInfo(Util.MakeFullPath(exporter.AnalysisDataDirectoryPath, DIR_PROJECTION_IMAGE_REL), skipExistsFolder: true);

            _XAnalysisResult = LoadXML(Util.MakeFullPath(exporter.AnalysisDataDirectoryPath, XML_ANALYSIS_RESULT));
            _XMeasurementProtocol = LoadXML(Util.MakeFullPath(exporter.AnalysisDataDirectoryPath, XML_MEASUREMENT_PROTOCOL));
            // Unlike the other two XML documents, this one lives in the measurement directory two
            // levels above the analysis data.
            _XImagingResult = LoadXML(Util.MakeFullPath(_MeasurementDataDirectoryInfo.FullName, XML_IMAGING_RESULT));
            // The feature database is opened last; its table list is needed below.
            _FeatureDB = LoadDB(Util.MakeFullPath(exporter.AnalysisDataDirectoryPath, FDB_FEATURE));

            // iCM側の仕様として、Well.xMaxIndexとyMaxIndexが共通の場合Well.IsEnableがfalseになりWellsにWellが入りません。
            // 全てのWellが共通の時、SameSettingWellの情報がMeasurementProtocol.xmlに格納されます。
            _XmlAccessor.GetAttributeValue(XMeasurementProtocol.Root, XPATH_WELLS, ATTR_USESSAMESETTINGPARWELL, out _UsesSameSettingPerWell);

            // Only tables whose original type is object data are kept; other table types in the
            // database are skipped.
            _ObjectDataList = new List<TableInfo>();
            foreach (var t in FeatureDB.GetTableInfo().Where(t => t.OriginalType == EOriginalTableType.ObjectData))
            {
                _ObjectDataList.Add(t);
            }

            _ObjectCaptionMap = new Dictionary<string, string>();
            _ObjectChannelMap = new Dictionary<string, int>();

            // One entry per ObjectDetectSetting element; a repeated Name overwrites the earlier
            // caption and channel.
            foreach (var e in _XmlAccessor.GetElements(XMeasurementProtocol.Root, XPATH_OBJECTDETECTSETTING))
            {
                string objectName;
                _XmlAccessor.GetAttributeValue(e, ".", ATTR_NAME, out objectName);

                string caption;
                _XmlAccessor.GetAttributeValue(e, ".", ATTR_CAPTION, out caption);

                int channel;
                _XmlAccessor.GetAttributeValue(e, ".", ATTR_REFERENCECHANNEL, out channel);

                _ObjectCaptionMap[objectName] = caption;
                _ObjectChannelMap[objectName] = channel;
            }

            // Stored as found; a missing attribute leaves whatever XmlAccessor writes to the out
            // parameter.
            _XmlAccessor.GetAttributeValue(XImagingResult.Root, XPATH_IMAGEDATAINFO, ATTR_FOLDERDIVIDINGMETHOD, out _ImageFolderDividingMethod);
        }

        #endregion Init

        #region Get all ids

        /// <summary>
        /// Gets channels. Returned tuple is (channel_number, channel_name)
        /// </summary>
        /// <returns>channels</returns>
        public IEnumerable<Tuple<int, string>> GetChannels()
        {
            // Lazy: each Channel element in the protocol yields its Number and Name in document
            // order, and the protocol is queried again on every enumeration.
            foreach (var e in _XmlAccessor.GetElements(XMeasurementProtocol.Root, XPATH_CHANNEL))
            {
                int channel;
                _XmlAccessor.GetAttributeValue(e, ".", ATTR_NUMBER, out channel);

                string channelName;
                _XmlAccessor.GetAttributeValue(e, ".", ATTR_NAME, out channelName);

                yield return Tuple.Create(channel, channelName);
            }
        }

        /// <summary>
        /// Gets field size in pixel.
        /// </summary>
        /// <param name="width">field width</param>
        /// <param name="height">field height</param>
        public void GetFieldSize_pixel(out double width, out double height)
        {
            double tmpWidth;
            double tmpHeight;
            // ChannelInfo is the preferred source of the field size.
            _XmlAccessor.GetAttributeValue(XImagingResult.Root, XPATH_CHANNELINFO, ATTR_PIXELWIDTH, out tmpWidth);
            _XmlAccessor.GetAttributeValue(XImagingResult.Root, XPATH_CHANNELINFO, ATTR_PIXELHEIGHT, out tmpHeight);

            // If either dimension is zero, both are replaced from the camera aperture result, so a
            // width of 2048 with a height of 0 yields the two aperture values rather than a mix.
            if (tmpWidth == 0 || tmpHeight == 0)
            {
                _XmlAccessor.GetAttributeValue(XImagingResult.Root, XPATH_CAMERAAPERTURERESULT, ATTR_APERTUREHORIZONTALPIXELS, out tmpWidth);
                _XmlAccessor.GetAttributeValue(XImagingResult.Root, XPATH_CAMERAAPERTURERESULT, ATTR_APERTUREVERTICALPIXELS, out tmpHeight);
            }

            width = tmpWidth;
            height = tmpHeight;
        }

        /// <summary>
        /// Gets plates.
        /// Returned values are (plate_id, number_of_rows, number_of_cols)
        /// </summary>
        /// <returns>plates</returns>
        public IEnumerable<Tuple<int, int, int>> GetPlates()
        {
            // The plate size is the largest Row and Column seen across every Well element, enabled
            // or not. Wells at rows 1..8 and columns 1..12 give (1, 8, 12); with no Well elements
            // the result is (1, 0, 0).
            var rows = 0;
            var cols = 0;

            foreach (var e in _XmlAccessor.GetElements(XMeasurementProtocol.Root, XPATH_WELL))
            {
                int rowIndex;
                int colIndex;
                _XmlAccessor.GetAttributeValue(e, ".", ATTR_ROW, out rowIndex);
                _XmlAccessor.GetAttributeValue(e, ".", ATTR_COLUMN, out colIndex);

                if (rows < rowIndex)
                {
                    rows = rowIndex;
                }

                if (cols < colIndex)
                {
                    cols = colIndex;
                }
            }

            // Always exactly one plate, with id 1.
            yield return Tuple.Create(1, rows, cols);
        }

        /// <summary>
        /// Gets wells. Returnd values are (well_row, well_col).
        /// </summary>
        /// <param name="plateID">plate id</param>
        /// <returns>wells</returns>
        public IEnumerable<Tuple<int, int>> GetWells(int plateID)
        {
            // plateID is not used; every enabled well is returned in document order.
            foreach (var e in _XmlAccessor.GetElements(XMeasurementProtocol.Root, XPATH_WELL_ENABLED))
            {
                int row;
                int col;
                _XmlAccessor.GetAttributeValue(e, ".", ATTR_ROW, out row);
                _XmlAccessor.GetAttributeValue(e, ".", ATTR_COLUMN, out col);

                yield return Tuple.Create(row, col);
            }
        }

        /// <summary>
        /// Gets fields in the same setting well.
        /// </summary>
        /// <returns>field coordinates, (field index, x[pixel], y[pixel], fieldName)</returns>
        public IEnumerable<Tuple<int, double, double, string>> GetFields_pixel()
        {
            // With shared settings the fields are listed once, under well 0,0. Otherwise they are
            // listed for each enabled well of the single plate, so a field index restarts at 1 in
            // each well.
            if (UsesSameSettingPerWell)
            {
                foreach (var t in GetFields_pixel(0, 0))
                {
                    yield return t;
                }
            }
            else
            {
                foreach (var plate in GetPlates())
                {
                    foreach (var well in GetWells(plate.Item1))
                    {
                        foreach (var t in GetFields_pixel(well.Item1, well.Item2))
                        {
                            yield return t;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets fields in field coordinates.
        /// </summary>
        /// <param name="row">well row position</param>
        /// <param name="col">well col position</param>
        /// <returns>field coordinates, (field index, x[pixel], y[pixel], fieldName)</returns>
        public IEnumerable<Tuple<int, double, double, string>> GetFields_pixel(int row, int col)
        {
            // With shared settings, row and col are ignored and the common field list is read.
            var path = UsesSameSettingPerWell
                ? XPATH_COMMON_FIELD
                : string.Format(XPATH_FIELD_FORMAT, row, col);

            // Shared settings name every field as well 0,0, so names start with R00C00.
            var _row = UsesSameSettingPerWell ? 0 : row;
            var _col = UsesSameSettingPerWell ? 0 : col;

            // Collects all positions first because a grid index depends on every field's
            // coordinate.
            List<double> tmpX = new List<double>();
            List<double> tmpY = new List<double>();
            foreach (var e in _XmlAccessor.GetElements(XMeasurementProtocol.Root, path))
            {
                double tmpXval;
                double tmpYval;
                _XmlAccessor.GetAttributeValue(e, ".", ATTR_X, out tmpXval);
                _XmlAccessor.GetAttributeValue(e, ".", ATTR_Y, out tmpYval);
                tmpX.Add(tmpXval);
                tmpY.Add(tmpYval);
            }
            var fieldCount = tmpX.Count;
            // Distinct X values sorted ascending give column indices; distinct Y values sorted
            // descending give row indices, so the largest Y is row 0.
            List<double> tmpX_distinct = tmpX.Distinct().ToList();
            List<double> tmpY_distinct = tmpY.Distinct().ToList();
            tmpX_distinct.Sort();
            tmpY_distinct.Sort();
            tmpY_distinct.Reverse();
            // Example: fields at (-100, 50), (100, 50), (-100, -50), (100, -50) give X [-100, 100]
            // and Y [50, -50], so the last field becomes column 1, row 1. The returned x and y are
            // these grid indices as doubles, not pixel offsets.
            for (var f = 0; f < fieldCount; f++)
            {
                // Exact double equality works because each value is looked up in a list built from
                // the same parsed values.
                var columnIndex = tmpX_distinct.FindIndex(a => a == tmpX[f]);
                var rowIndex = tmpY_distinct.FindIndex(a => a == tmpY[f]);
                var tmpFieldIndex = f + 1;
                // Row 3, column 5, field 12 gives "R03C05F0012".
                string fieldName = string.Format("R{0:d2}C{1:d2}F{2:d4}", _row, _col, tmpFieldIndex);
                yield return Tuple.Create(tmpFieldIndex, columnIndex * 1.0, rowIndex * 1.0, fieldName);
            }
        }

        /// <summary>
        /// Gets fields in field coordinates.
        /// </summary>
        /// <returns>field coordinates, (field index, x, y, fieldName)</returns>
        public IEnumerable<Tuple<int, double, double, string>> GetFields_um()
        {
            // Same well selection as the parameterless GetFields_pixel, but it yields the raw X
            // and Y attribute values.
            if (UsesSameSettingPerWell)
            {
                foreach (var t in GetFields_um(0, 0))
                {
                    yield return t;
                }
            }
            else
            {
                foreach (var plate in GetPlates())
                {
                    foreach (var well in GetWells(plate.Item1))
                    {
                        foreach (var t in GetFields_um(well.Item1, well.Item2))
                        {
                            yield return t;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets fields in field coordinates.
        /// </summary>
        /// <param name="row">well row position</param>
        /// <param name="col">well col position</param>
        /// <returns>field coordinates, (field index, x [um], y [um], fieldName)</returns>
        public IEnumerable<Tuple<int, double, double, string>> GetFields_um(int row, int col)
        {
            // Same path and naming rules as GetFields_pixel(row, col).
            var path = UsesSameSettingPerWell
                ? XPATH_COMMON_FIELD
                : string.Format(XPATH_FIELD_FORMAT, row, col);

            var _row = UsesSameSettingPerWell ? 0 : row;
            var _col = UsesSameSettingPerWell ? 0 : col;

            // Field indexes are 1-based and follow the document order of Field elements.
            var fieldIndex = 1;
            foreach (var e in _XmlAccessor.GetElements(XMeasurementProtocol.Root, path))
            {
                double x;
                double y;
                _XmlAccessor.GetAttributeValue(e, ".", ATTR_X, out x);
                _XmlAccessor.GetAttributeValue(e, ".", ATTR_Y, out y);

                string fieldName = string.Format("R{0:d2}C{1:d2}F{2:d4}", _row, _col, fieldIndex);

                // X and Y are yielded as read, with no sorting or grid conversion.
                yield return Tuple.Create(fieldIndex, x, y, fieldName);

                fieldIndex++;
            }
        }

        /// <summary>
        /// Enumrates T.
        /// </summary>
        /// <returns>time points</returns>
        public IEnumerable<int> EnumTimePoint()
        {
            // Both bounds come from ImagingResult's DimensionsInfo/T.
            int minT;
            _XmlAccessor.GetAttributeValue(XImagingResult.Root, XPATH_T, ATTR_MIN, out minT);

            int maxT;
            _XmlAccessor.GetAttributeValue(XImagingResult.Root, XPATH_T, ATTR_MAX, out maxT);

            // Inclusive range; Min 1 and Max 3 yields 1, 2, 3, and Min greater than Max yields
            // nothing.
            for (var t = minT; t <= maxT; ++t)
            {
                yield return t;
            }
        }

        /// <summary>
        /// Enumerate Z slices
        /// </summary>
        /// <returns>Z slices, (Z, zPosition [um])</returns>
        public IEnumerable<Tuple<int, double>> EnumZ()
        {
            // Slice numbers come from ImagingResult, while spacing and start height come from the
            // protocol's ZSetting.
            int minZ;
            _XmlAccessor.GetAttributeValue(XImagingResult.Root, XPATH_Z, ATTR_MIN, out minZ);

            int maxZ;
            _XmlAccessor.GetAttributeValue(XImagingResult.Root, XPATH_Z, ATTR_MAX, out maxZ);

            double range;
            _XmlAccessor.GetAttributeValue(XMeasurementProtocol.Root, XPATH_ZSETTING, ATTR_RANGE, out range);

            double slices;
            _XmlAccessor.GetAttributeValue(XMeasurementProtocol.Root, XPATH_ZSETTING, ATTR_SLICES, out slices);

            double bottomAbs;
            _XmlAccessor.GetAttributeValue(XMeasurementProtocol.Root, XPATH_ZSETTING, ATTR_BOTTOMABS, out bottomAbs);

            // Example: Range 20 and Slices 5 give dz 5, so slices yield BottomAbs, +5, +10 and so
            // on. Slices of 1 makes this a double division by zero, which throws nothing and
            // yields an infinite or NaN step. The first slice is placed at BottomAbs whatever Min
            // is.
            var dz = range / (slices - 1);
            var z = bottomAbs;

            for (int i = minZ; i <= maxZ; ++i)
            {
                yield return Tuple.Create(i, z);
                z += dz;
            }
        }

        /// <summary>
        /// Yields the given slice numbers in list order, placed at BottomAbs and then evenly spaced
        /// by the series step, not at heights derived from each number.
        /// </summary>
        public IEnumerable<Tuple<int, double>> EnumZ(List<int> zSeriesValues)
        {
            double bottomAbs;
            _XmlAccessor.GetAttributeValue(XMeasurementProtocol.Root, XPATH_ZSETTING, ATTR_BOTTOMABS, out bottomAbs);
            var z = bottomAbs;
            var seriesStepHeight = GetSeriesStepHeight(zSeriesValues);
            foreach (int i in zSeriesValues)
            {
                yield return Tuple.Create(i, z);
                z += seriesStepHeight;
            }
        }

        /// <summary>
        /// Spacing between consecutive series slices: the protocol step (Range over Slices minus 1,
        /// or 0 when Slices is 1 or less) times the gap between the first two series values.
        /// </summary>
        private double GetSeriesStepHeight(List<int> zSeriesValues)
        {
            double range;
            _XmlAccessor.GetAttributeValue(XMeasurementProtocol.Root, XPATH_ZSETTING, ATTR_RANGE, out range);

            double slices;
            _XmlAccessor.GetAttributeValue(XMeasurementProtocol.Root, XPATH_ZSETTING, ATTR_SLICES, out slices);

            // The guard makes one slice, or none, give a step of 0 instead of dividing by zero.
            Func<double, double, double> CalcStepHeight = (rg, sl) =>
                {
                    var step = 0d;
                    if (sl > 1)
                    {
                        step = rg / (sl - 1);
                    }
                    return step;
                };

            var defaultStep = CalcStepHeight.Invoke(range, slices);
            var seriesStepHeight = 0d;
            // A series with fewer than two values gets step 0, so every yielded slice sits at
            // BottomAbs.
            var count = zSeriesValues.Count();
            if (count > 1)
            {
                // The span passed in is divided back by count - 1, so the result is defaultStep
                // times the first gap. Range 20 and Slices 11 give a default step of 2; series [1,
                // 3, 5, 7] gives a span of 2 * 2 * 3 = 12 and a step of 12 / 3 = 4. Only the first
                // two values set the spacing.
                seriesStepHeight = CalcStepHeight.Invoke(defaultStep * (zSeriesValues[1] - zSeriesValues[0]) * (count - 1), count);
            }
            return seriesStepHeight;
        }

        /// <summary>
        /// Enumerate Z slices for analysis
        /// </summary>
        /// <returns>Z slices, (Z, index of Z, zPosition [um], analysis mode)</returns>
        public IEnumerable<Tuple<int, int, double, string>> EnumAnalysisZ()
        {
            List<int> zSeriesList = new List<int>();
            // Only a SeriesSetting named Z is used; if several have Items, the last one read wins.
            foreach (var e in _XmlAccessor.GetElements(XMeasurementProtocol.Root, XPATH_SERIESSETTING))
            {
                string name = string.Empty;
                _XmlAccessor.GetAttributeValue(e, ".", ATTR_NAME, out name);
                if (name == Z_SERIES_NAME)
                {
                    string items = string.Empty;
                    _XmlAccessor.GetAttributeValue(e, ".", ATTR_SERIES_ITEMS, out items);
                    if (!string.IsNullOrEmpty(items))
                    {
                        // int.Parse throws FormatException on an empty or non-numeric item, such
                        // as the empty entry in "1,,3". The values are sorted ascending, so
                        // "5,1,3" becomes [1, 3, 5].
                        zSeriesList = (from val in items.Split(',')
                                       let num = int.Parse(val)
                                       orderby num
                                       select num).ToList();
                    }
                }
            }

            string mode = GetZAnalysisMode();

            // A series is in use only when it yielded at least one value.
            bool isZSeriesEnable = zSeriesList.Count() > 0;
            if (mode == ZTARGET_AllData)
            {
                var zEnumurator = EnumZ();
                if (isZSeriesEnable)
                {
                    zEnumurator = EnumZ(zSeriesList);
                }
                // With a series, the second tuple item is a 1-based position in the sorted series;
                // without one, it equals the slice number. Series [1, 3, 5] yields (1, 1, ...),
                // (3, 2, ...), (5, 3, ...).
                int counter = 1;

                foreach (var item in zEnumurator)
                {
                    int enumZ = item.Item1;
                    int z = isZSeriesEnable ? counter++ : item.Item1;
                    yield return Tuple.Create(enumZ, z, item.Item2, mode);
                }
            }
            else if (mode == ZTARGET_CenterOne)
            {
                // The iterator is deferred, so this exception reaches the caller only when
                // enumeration begins, not when EnumAnalysisZ is called.
                throw new NotSupportedException();
            }
            else if (mode == ZTARGET_MIP || mode == ZTARGET_Sum || mode == ZTARGET_SUM || mode == ZTARGET_Projection)
            {
                // Projection modes yield one tuple with slice 1 and index 1, placed at the middle
                // of the stack.
                double range;
                _XmlAccessor.GetAttributeValue(XMeasurementProtocol.Root, XPATH_ZSETTING, ATTR_RANGE, out range);

                double slices;
                _XmlAccessor.GetAttributeValue(XMeasurementProtocol.Root, XPATH_ZSETTING, ATTR_SLICES, out slices);

                double bottomAbs;
                _XmlAccessor.GetAttributeValue(XMeasurementProtocol.Root, XPATH_ZSETTING, ATTR_BOTTOMABS, out bottomAbs);

                var dz = range / (slices - 1);
                if (isZSeriesEnable)
                {
                    dz = GetSeriesStepHeight(zSeriesList);
                    slices = zSeriesList.Count();
                }
                // Range 20 and Slices 5 give dz 5 and a centre of BottomAbs + 10. With a series,
                // dz is the series step and the slice count is the series length: a step of 4 over
                // 4 values gives BottomAbs + 6.
                var z = bottomAbs + dz * (slices - 1) / 2;
                yield return Tuple.Create(1, 1, z, mode);
            }
        }

        /// <summary>
        /// Returns the raw ZTarget text, to be matched exactly against the ZTARGET_ constants.
        /// </summary>
        public string GetZAnalysisMode()
        {
            string mode;
            _XmlAccessor.GetAttributeValue(XMeasurementProtocol.Root, XPATH_ZANALYSISMODE, ATTR_ZTARGET, out mode);

            return mode;
        }

        /// <summary>
        /// Gets image size and stitching offset.
        /// </summary>
        /// <param name="width">image width</param>
        /// <param name="height">image height</param>
        /// <param name="offsetX">offsetX</param>
        /// <param name="offsetY">offsetY</param>
        public void GetImageSizeAndStitchOffset(out int width, out int height, out int offsetX, out int offsetY)
        {
            // Size is read only from ChannelInfo; unlike GetFieldSize_pixel there is no aperture
            // fallback when it is zero.
            _XmlAccessor.GetAttributeValue(XImagingResult.Root, XPATH_CHANNELINFO, ATTR_PIXELWIDTH, out width);
            _XmlAccessor.GetAttributeValue(XImagingResult.Root, XPATH_CHANNELINFO, ATTR_PIXELHEIGHT, out height);

            var stitchEnabled = false;
            var stitchOutputEnabled = false;

            _XmlAccessor.GetAttributeValue(
                XImagingResult.Root, XPATH_STITCHPARAMETER, ATTR_ISSTITCHENABLED, out stitchEnabled);
            _XmlAccessor.GetAttributeValue(
                XImagingResult.Root, XPATH_STITCHPARAMETER, ATTR_ISWRITINGSTITCHEDIMAGEENABLED, out stitchOutputEnabled);

            // The StitchROI top-left is used as the offset only when stitching is on and the
            // stitched image is not written out; in every other case both offsets are 0.
            if (stitchEnabled && !stitchOutputEnabled)
            {
                _XmlAccessor.GetAttributeValue(XImagingResult.Root, XPATH_CHANNELINFO, ATTR_STITCHROILEFTX, out offsetX);
                _XmlAccessor.GetAttributeValue(XImagingResult.Root, XPATH_CHANNELINFO, ATTR_STITCHROILEFTY, out offsetY);
                return;
            }

            offsetX = 0;
            offsetY = 0;
        }

        #endregion Get all ids

        #region Grouping

        /// <summary>
        /// Enumerates object regions.
        /// </summary>
        /// <param name="tableInfo">If the parent of this object has a constraint, selects only appropriate objects.</param>
        /// <returns>object regions, (YRegions, linked objects, caption)</returns>
        public IEnumerable<Tuple<YRegions, Dictionary<long, YRegion>, string>> EnumRegions(TableInfo tableInfo, ICEXIndices indices)
        {
            // Region files are searched recursively under the Region folder. The time index fills
            // the pattern's third slot, and a trailing wildcard is followed by the .rgn extension.
            var dir = new DirectoryInfo(Util.MakeFullPath(exporter.AnalysisDataDirectoryPath, DIR_REGION));
            var filePattern = string.Format(
                FILE_PATTERN_REGION_FORMAT,
                Util.MakeWellID(indices.cols, indices.row, indices.col),
                indices.fieldIndex,
                indices.timeIndex);

            foreach (var file in dir.GetFiles(filePattern, SearchOption.AllDirectories))
            {
                // Each matching file is fully loaded before its table name is checked; files for
                // other tables are skipped.
                var regions = YRegions.Load(file.FullName);

                if (regions.TableName != tableInfo.Name)
                {
                    continue;
                }

                // Gets a linked object's node path.
                var paths = new List<List<int>>();
                // Collects tree node paths for each OneToOne sub-link on this object; a link name
                // missing from the region's NodePath is skipped.
                foreach (var e in _XmlAccessor.GetElements(XMeasurementProtocol.Root, string.Format(XPATH_SUBLINKSETTING_ONE2ONE_FORMAT, regions.ObjectName)))
                {
                    string linkName;
                    _XmlAccessor.GetAttributeValue(e, ".", ATTR_NAME, out linkName);

                    if (!regions.LinkTrees.NodePath.ContainsKey(linkName))
                    {
                        continue;
                    }

                    paths.Add(regions.LinkTrees.NodePath[linkName]);
                }

                // All Objects
                var regionDic = new Dictionary<long, YRegion>();
                foreach (var region in regions)
                {
                    regionDic[region.Label] = region;
                }

                Dictionary<long, YRegion> linkedObjectDictionary;
                // With no one-to-one links the result is keyed by region label; otherwise it is
                // keyed by feature object number.
                if (paths.Count == 0)
                {
                    // registed node object.
                    linkedObjectDictionary = regionDic;
                }
                else
                {
                    // linked object
                    linkedObjectDictionary = new Dictionary<long, YRegion>();
                    // Runs a feature database query for each matching region file. Object numbers
                    // without a link tree are skipped.
                    foreach (var sib in this.GetFeatureValues(tableInfo, indices))
                    {
                        if (!regions.LinkTrees.TreeFromLinkOIDDic.ContainsKey((int)sib.ObjectNumber))
                        {
                            continue;
                        }

                        var linkTree = regions.LinkTrees.TreeFromLinkOIDDic[(int)sib.ObjectNumber];

                        // For each linked node, only its first object index is used. With several
                        // paths, a later path overwrites an earlier match for the same object
                        // number.
                        foreach (var nodePath in paths)
                        {
                            var node = linkTree.GetNode(nodePath);

                            if (node.ObjectIndices.Count < 1)
                            {
                                continue;
                            }

                            var index = node.ObjectIndices[0];
                            if (regionDic.ContainsKey(index))
                            {
                                linkedObjectDictionary[sib.ObjectNumber] = regionDic[index];
                            }
                        }
                    }
                }
                // A channel below 1 is replaced from the protocol's ReferenceChannel for the
                // object; the loaded YRegions instance itself is changed.
                if (regions.Ch < 1)
                {
                    regions.Ch = ObjectChannelMap[regions.ObjectName];
                }
                // The caption lookup throws KeyNotFoundException if Init found no
                // ObjectDetectSetting with this object name.
                yield return Tuple.Create(regions, linkedObjectDictionary, ObjectCaptionMap[regions.ObjectName]);
            }
        }

        /// <summary>
        /// key : object id, value : association id
        /// </summary>
        /// <param name="tableInfo"></param>
        /// <param name="indices"></param>
        /// <returns></returns>
        public Dictionary<int, int> GetAssociationIDs(TableInfo tableInfo, ICEXIndices indices)
        {
            // Maps each object to the UniqueID of the link tree that contains it.
            Dictionary<int, int> ret = new Dictionary<int, int>();
            var nodeDir = new DirectoryInfo(Util.MakeFullPath(exporter.AnalysisDataDirectoryPath, DIR_REGION));
            var filePattern = string.Format(
                FILE_PATTERN_REGION_FORMAT,
                Util.MakeWellID(indices.cols, indices.row, indices.col),
                indices.fieldIndex,
                indices.timeIndex);

            YRegions nodeRegions = null;
            // Only the first file GetFiles returns is loaded, whatever table it belongs to; with
            // no match the result is empty.
            foreach (var file in nodeDir.GetFiles(filePattern, SearchOption.AllDirectories))
            {
                nodeRegions = YRegions.Load(file.FullName);
                break;
            }
            if (nodeRegions == null)
            {
                return ret;
            }

            // Gets a parent object's node path.
            var paths = new List<List<int>>();
            // Parent node paths come from OneToMany sub-links whose LinkNode is the table's source
            // name.
            foreach (var e in _XmlAccessor.GetElements(XMeasurementProtocol.Root, string.Format(XPATH_SUBLINKSETTING_ONE2MANY_FORMAT, tableInfo.SourceName)))
            {
                string parentName;
                _XmlAccessor.GetAttributeValue(e, ".", ATTR_NAME, out parentName);

                if (!nodeRegions.LinkTrees.NodePath.ContainsKey(parentName))
                {
                    continue;
                }

                paths.Add(nodeRegions.LinkTrees.NodePath[parentName]);
            }

            // With no parent links, each tree's link UID key maps to the tree's own UniqueID.
            if (paths.Count == 0)
            {
                foreach (var linkDic in nodeRegions.LinkTrees.TreeFromLinkUIDDic)
                {
                    var linkUid = linkDic.Key;
                    var linkTree = linkDic.Value;
                    ret[linkUid] = linkTree.UniqueID; // Unique ID is Association ID.
                }
            }
            else
            {
                // Otherwise every unique index under each parent node maps to its tree's UniqueID;
                // an object found in several trees keeps the last one.
                foreach (var linkDic in nodeRegions.LinkTrees.TreeFromLinkUIDDic)
                {
                    var linkTree = linkDic.Value;
                    foreach (var nodePath in paths)
                    {
                        foreach (var linkedObject in linkTree.GetNode(nodePath).UniqueIndices)
                        {
                            ret[linkedObject] = linkTree.UniqueID;
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Gets feature columns.
        /// </summary>
        /// <param name="tableInfo">object table information</param>
        /// <returns>feature columns</returns>
        public IEnumerable<ColumnInfo> GetFeatureColumns(TableInfo tableInfo)
        {
            // Columns of the object's own table name, unlike GetFeatureValues, which queries by
            // source name.
            return this.FeatureDB.GetColumnInfo(tableInfo.Name, true);
        }

        /// <summary>
        /// Gets all objects in the field.
        /// </summary>
        /// <param name="tableInfo">object table information</param>
        /// <param name="indices">index data</param>
        /// <returns>feature values, sorted by ID</returns>
        public IList<ObjectData> GetFeatureValues(TableInfo tableInfo, ICEXIndices indices)
        {
            // Plate is fixed at 1, and the column is passed before the row.
            var ret = FeatureDB.SelectObjectInField(
            tableInfo.SourceName,
            1,
            indices.col,
            indices.row,
            indices.fieldIndex,
            indices.timeIndex,
            null);
            // The explicit three-way comparison avoids subtraction, so very large IDs cannot
            // overflow the ordering.
            ret.Sort((x, y) => x.ID < y.ID ? -1 : x.ID == y.ID ? 0 : 1);

            return ret;
        }

        #endregion Grouping

        #region Load files

        /// <summary>
        /// With skipExistsFolder set, a missing directory is returned rather than rejected;
        /// otherwise it throws InvalidOperationException naming the path.
        /// </summary>
        private DirectoryInfo MakeDirectoryInfo(string dirPath, bool skipExistsFolder = false)
        {
            var dirInfo = new DirectoryInfo(dirPath);

            if (!dirInfo.Exists && !skipExistsFolder)
            {
                throw new InvalidOperationException(dirPath + " is not found.");
            }

            return dirInfo;
        }

        /// <summary>
        /// Throws InvalidOperationException naming the path when the file does not exist.
        /// </summary>
        private FileInfo MakeFileInfo(string filePath)
        {
            var fileInfo = new FileInfo(filePath);

            if (!fileInfo.Exists)
            {
                throw new InvalidOperationException(filePath + " is not found.");
            }

            return fileInfo;
        }

        private XDocument LoadXML(string filePath)
        {
            try
            {
                // Progress is reported before the load attempt, so the last message names the file
                // that failed.
                exporter.Progress("load " + filePath);
                return XmlUtil.LoadDocument(filePath);
            }
            catch (Exception)
            {
                // Any load error becomes an InvalidOperationException carrying only the path; the
                // original exception is not attached as the inner exception.
                throw new InvalidOperationException("Failed to load " + filePath);
            }
        }

        private FeatureDB LoadDB(string filePath)
        {
            try
            {
                // Same reporting and error wrapping as LoadXML, for the feature database.
                exporter.Progress("load " + filePath);
                return FeatureDB.Open(filePath);
            }
            catch (Exception)
            {
                throw new InvalidOperationException("Failed to load " + filePath);
            }
        }

        #endregion Load files
    }
}
