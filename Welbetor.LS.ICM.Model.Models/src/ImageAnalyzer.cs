using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Media.Media3D;
using Welbetor.LS.ICM.Analysis.DBManager;
using Welbetor.LS.ICM.Analysis.ImageProcessing;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Models.ModelData.Data;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Model.Models.Analysis
{
    /// <summary>
    /// The analysis of one field at one time point (its channels' Z stacks, the slices the analysis
    /// sequence's Z target picks). Each object detection runs its imaging methods in order through the
    /// image processing (a parameter the method does not hold takes the method catalogue's default;
    /// an empty input is the previous step's output, the first step's the reference channel); the
    /// link tree relates the objects of the detections; the objects, with the features the feature
    /// setting asks for, and the links go to the feature database, whose statistics of the well and
    /// time point are then calculated again, and each detection's outlines to its region file.
    /// A method the image processing does not hold fails with its name.
    /// </summary>
    public class ImageAnalyzer
    {
        /// <summary>The measurement number in the feature database (one measurement a database)</summary>
        public const int MeasurementID = 1;

        /// <summary>Feature types computed for a detected object (a link object: Count is the number of its objects, the others are its root object's)</summary>
        public const string Count_Feature = "Count";
        public const string Volume_Feature = "Volume";
        public const string CentroidZ_Feature = "CentroidZ";
        public const string MeanIntensity_Feature = "MeanIntensity";
        public const string SumIntensity_Feature = "SumIntensity";
        public const string MinIntensity_Feature = "MinIntensity";
        public const string MaxIntensity_Feature = "MaxIntensity";

        private readonly AnalysisProtocol protocol;
        private readonly ImagingProtocol imaging;
        private readonly FeatureDB featureDB;
        private readonly Dictionary<int, UnitConverter> unitConverters;
        private readonly Dictionary<int, SourceImageInfo> sourceImageInfoDic;
        private readonly ImageProcessor processor = new ImageProcessor();
        private readonly HashSet<string> unknownFeatures = new HashSet<string>();
        private DateTime? firstTime;

        /// <summary>
        /// An analyser writing to featureDB (null: nothing is written), which it first initializes
        /// with the protocol's tables when it has none. unitConverters give each channel's pixel size
        /// (features in um; without one, in pixels), sourceImageInfoDic each channel's dark level
        /// (taken off the intensities).
        /// </summary>
        public ImageAnalyzer(AnalysisProtocol protocol, ImagingProtocol imaging, FeatureDB featureDB,
            Dictionary<int, UnitConverter> unitConverters, Dictionary<int, SourceImageInfo> sourceImageInfoDic)
        {
            this.protocol = protocol;
            this.imaging = imaging;
            this.featureDB = featureDB;
            this.unitConverters = unitConverters ?? new Dictionary<int, UnitConverter>();
            this.sourceImageInfoDic = sourceImageInfoDic ?? new Dictionary<int, SourceImageInfo>();
            if (featureDB != null && !HasTables(featureDB))
            {
                Check(featureDB.Initialize(protocol), "initialize the feature database");
                Check(featureDB.SetFeatureDBInfo(new DBInfo { DBVersion = DBInfo.FeatureDBVersion, ProtocolName = protocol.Name, BeginAnalysisTime = DateTimeOffset.Now }), "write the feature database's information");
            }
        }

        /// <summary>Where each detection's region file goes (null: none is written)</summary>
        public RegionPathCreator RegionPathCreator { get; set; }

        /// <summary>Writes a region file</summary>
        public Action<RegionData> ResultToWriter { get; set; }

        /// <summary>Answers true when the analysis is to stop (checked before each method)</summary>
        public Func<bool> IsCancelled { get; set; }

        /// <summary>Called after each method of the previewed detection with its input and output</summary>
        public Action<MethodPreviewCallbackInfo> MethodExecuted { get; set; }

        /// <summary>
        /// Each channel's pixel size and Z step from the imaging protocol (the lens magnification
        /// corrected by the current calibration ratio).
        /// </summary>
        public static Dictionary<int, UnitConverter> CreateUnitConverters(ImagingProtocol imaging)
        {
            var ratio = AppModel.CurrentInstance?.MeasurementContextViewModel?.CurrentMagnificationRatio;
            var converters = new Dictionary<int, UnitConverter>();
            foreach (Channel ch in imaging.ChannelList.Where(ch => ch.CameraSetting?.Camera != null && ch.ObjectiveIndex < imaging.ObjectiveList.Count))
            {
                converters[ch.Number] = new UnitConverter
                {
                    LensMagnification = (double)imaging.ObjectiveList[ch.ObjectiveIndex].Magnification,
                    LensMagnificationCoefficient = ratio == null ? 1 : (double)ratio.Coefficient,
                    HorizontalBinning = ch.CameraSetting.Binning,
                    HorizontalCellSize = (double)ch.CameraSetting.Camera.HorizonalCellSize_um,
                    VerticalBinning = ch.CameraSetting.Binning,
                    VerticalCellSize = (double)ch.CameraSetting.Camera.VerticalCellSize_um,
                    ZRange = (double)imaging.ZSetting.StepHeight_um,
                };
            }
            return converters;
        }

        /// <summary>
        /// Analyses a field (stacks by channel number; the well, field and time point are read from
        /// the images' descriptions) and answers the well and time point whose statistics changed.
        /// </summary>
        public WellTableUpdateEventArg AnalyzeField(ChannelImageStack<YCVImage> stacks)
        {
            var description = stacks.Values.SelectMany(stack => stack.Values).FirstOrDefault()?.Description;
            if (description == null)
            {
                throw new InvalidOperationException("The field to analyse has no images.");
            }
            Well well = this.imaging.Wells.GetWell(description.WellNumber);
            if (well == null)
            {
                throw new InvalidOperationException("Well " + description.WellNumber + " of the images is not in the imaging protocol.");
            }
            var detected = Detect(stacks, null);
            ObjectLinkSetting link = this.protocol.ObjectLinkSetting;
            var rows = link?.Root != null && detected.ContainsKey(link.Root.TrgetNode) ? MakeLinkRows(link, detected) : null;
            long[] linkIDs = null;
            if (this.featureDB != null)
            {
                Area area = this.imaging.Wells.GetAreaFromFieldIndex(well, description.F);
                int areaIndex = area == null ? 1 : this.imaging.Wells.GetSettingWell(well).Areas.IndexOf(area) + 1;
                linkIDs = Write(detected, rows, stacks, well, description.F, areaIndex, description.T, GetTime(description));
            }
            if (this.RegionPathCreator != null && this.ResultToWriter != null)
            {
                LinkTrees trees = MakeLinkTrees(link, rows, detected, linkIDs);
                foreach (var objects in detected.Values)
                {
                    YRegions regions = MakeRegions(objects.Setting, objects.Labels, objects.IDs, objects.Linked);
                    regions.LinkTrees = trees;
                    this.ResultToWriter(new RegionData
                    {
                        FilePath = this.RegionPathCreator.CreateFilePath(well.Number, description.F, description.T, objects.Setting.Name),
                        Regions = regions,
                    });
                }
            }
            return new WellTableUpdateEventArg { RowIndex = well.Row, ColIndex = well.Column, TimePoint = description.T };
        }

        /// <summary>
        /// Runs the detections up to objectName on the field, MethodExecuted telling each of its
        /// methods' input and output images; nothing is written.
        /// </summary>
        public void DetectForPreview(string objectName, ChannelImageStack<YCVImage> stacks)
        {
            if (!this.protocol.ObjectDetectSettingList.Any(setting => setting.Name == objectName))
            {
                throw new ArgumentException("The analysis protocol has no object " + objectName + ".", nameof(objectName));
            }
            Detect(stacks, objectName);
        }

        #region Detection

        /// <summary>A method's input or output: an image, detected pixels (a mask) or objects (a label image)</summary>
        private class Work
        {
            public EAnalysisObjectType Type;
            public IImageData Image;
        }

        /// <summary>The objects of a detection with what the features and the links are made of (arrays in object order)</summary>
        private class Detected
        {
            public ObjectDetectSetting Setting;
            public IImageData Labels;
            public int[] ObjectIndexImage;
            public double[] Voxels;
            public Point3D[] Centroids;
            public int[] ZIndex;
            public long[] IDs;
            public bool[] Linked;
            public Dictionary<int, double[][]> Intensities = new Dictionary<int, double[][]>();

            public int Count => this.Voxels.Length;
        }

        private Dictionary<string, Detected> Detect(ChannelImageStack<YCVImage> stacks, string previewObject)
        {
            var sources = new Dictionary<int, IImageData>();
            Func<int, IImageData> source = ch => sources.TryGetValue(ch, out IImageData image)
                ? image : (sources[ch] = this.processor.ConvertYCVImageToIImageData(SelectZ(stacks, ch)));
            var works = new Dictionary<string, Work>();
            var detected = new Dictionary<string, Detected>();
            foreach (ObjectDetectSetting setting in this.protocol.ObjectDetectSettingList)
            {
                var previous = new Work { Type = EAnalysisObjectType.Image, Image = source(setting.ReferenceChannel) };
                int index = 1;
                foreach (ImagingMethod method in setting.ImagingAlgorithm)
                {
                    if (this.IsCancelled?.Invoke() == true)
                    {
                        throw new OperationCanceledException();
                    }
                    var watch = Stopwatch.StartNew();
                    Work input = GetInput(method, previous, works, source);
                    Work previousOutput = previous;
                    Func<IImageData> input2 = () => GetInput(method, previousOutput, works, source, ImagingMethodInfoProvider.Input2_Name).Image;
                    var output = new Work { Type = GetOutputType(method), Image = Execute(setting, method, input.Image, input2) };
                    works[setting.Name + "[" + index++ + "]" + method.MethodName] = output;
                    if (setting.Name == previewObject)
                    {
                        this.MethodExecuted?.Invoke(new MethodPreviewCallbackInfo { Method = method, InputImage = ToFilteredImages(input, setting), OutputImage = ToFilteredImages(output, setting), ElapsedTime = watch.Elapsed });
                    }
                    previous = output;
                }
                if (previous.Type == EAnalysisObjectType.Image)
                {
                    throw new InvalidOperationException("The detection " + setting.Name + " detects no objects: its methods end with an image.");
                }
                // Detected pixels are read as objects, one a connected part.
                IImageData labels = previous.Type == EAnalysisObjectType.DetectionXY ? previous.Image : this.processor.DivideEachRegion(previous.Image);
                works[setting.Name] = new Work { Type = EAnalysisObjectType.DetectionXY, Image = labels };
                detected[setting.Name] = Measure(setting, labels);
                if (setting.Name == previewObject)
                {
                    break;
                }
            }
            return detected;
        }

        /// <summary>The slices of a channel the Z target picks: the stack, its MIP or sum image, or its centre slice</summary>
        private ImageStack<YCVImage> SelectZ(ChannelImageStack<YCVImage> stacks, int channel)
        {
            if (!stacks.TryGetValue(channel, out ImageStack<YCVImage> stack) || stack.Count == 0)
            {
                throw new InvalidOperationException("The field has no image of channel " + channel + ".");
            }
            switch (this.protocol.AnalysisSequenceSetting.ZTarget)
            {
                case ZTargetType.MIP:
                    return new ImageStack<YCVImage> { { 1, stack.MIPImage ?? Project(stack, Math.Max) } };
                case ZTargetType.Sum:
                    return new ImageStack<YCVImage> { { 1, stack.SumImage ?? Project(stack, (a, b) => Math.Min(ushort.MaxValue, a + b)) } };
                case ZTargetType.CenterOne:
                    return new ImageStack<YCVImage> { { 1, stack.Values.ElementAt((stack.Count - 1) / 2) } };
                default:
                    return stack;
            }
        }

        private static YCVImage Project(ImageStack<YCVImage> stack, Func<int, int, int> combine)
        {
            YCVImage first = stack.Values.First();
            var projection = new YCVImage(first.Width, first.Height);
            for (int i = 0; i < projection.data.Length; i++)
            {
                projection.data[i] = (ushort)stack.Values.Aggregate(0, (value, image) => combine(value, image.data[i]));
            }
            return projection;
        }

        private Work GetInput(ImagingMethod method, Work previous, Dictionary<string, Work> works, Func<int, IImageData> source, string parameter = ImagingMethodInfoProvider.Input_Name)
        {
            string name = GetParameter(method, parameter) as string;
            if (string.IsNullOrEmpty(name) || name == AnalysisProtocolNameManager.PREVIOUSOUTPUT)
            {
                return previous;
            }
            if (name.StartsWith(AnalysisProtocolNameManager.SRCCH, StringComparison.Ordinal) && int.TryParse(name.Substring(AnalysisProtocolNameManager.SRCCH.Length), out int channel))
            {
                return new Work { Type = EAnalysisObjectType.Image, Image = source(channel) };
            }
            if (works.TryGetValue(name, out Work work))
            {
                return work;
            }
            throw new InvalidOperationException("The input " + name + " of the analysis method " + method.MethodName + " is not found.");
        }

        private static EAnalysisObjectType GetOutputType(ImagingMethod method)
        {
            return ImagingMethodInfoProvider.MethodInfoDic.TryGetValue(method.MethodName, out ImagingMethodInfo info) ? info.OutputInfo.ObjectType : EAnalysisObjectType.Image;
        }

        /// <summary>One method on the image processing</summary>
        private IImageData Execute(ObjectDetectSetting setting, ImagingMethod method, IImageData input, Func<IImageData> input2)
        {
            switch (method.MethodName)
            {
                case "BackgroundSubtraction":
                    return this.processor.BackgroundSubtraction(input, (int)GetNumber(method, "Radius"));
                case "GaussianFilter":
                    return this.processor.GaussianFilter(input, GetNumber(method, "Sigma"));
                case "And":
                    return this.processor.And(input, input2());
                case "Or":
                    return this.processor.Or(input, input2());
                case "Threshold":
                    return this.processor.Threshold(input, GetNumber(method, "Threshold"));
                case "Labeling":
                    return this.processor.DivideEachRegion(input);
                case "FillUp":
                    return this.processor.FillUp(input);
                case "ExcludeEdge":
                    return this.processor.ExcludeEdge(input);
                case "AreaFilter":
                    // The image processing filters the objects in place: the input named by an
                    // earlier step's name is the filtered one from here on.
                    Tuple<double, double> range = GetRange(method, "Area");
                    this.processor.FilterByFeature(input, this.processor.GetVolume(input), range.Item1, range.Item2);
                    return input;
                default:
                    throw new NotSupportedException("The analysis method " + method.MethodName + " of the object " + setting.Name + " cannot run: the image processing has no " + method.MethodName + ".");
            }
        }

        private static object GetParameter(ImagingMethod method, string name)
        {
            IValueData value = method.ParameterList.FirstOrDefault(p => p.Name == name);
            if (value == null && ImagingMethodInfoProvider.MethodInfoDic.TryGetValue(method.MethodName, out ImagingMethodInfo info))
            {
                value = info.ParamValueAndInfos.FirstOrDefault(p => p.ParametaName == name)?.ValueData;
            }
            return value?.ValueObj;
        }

        private static double GetNumber(ImagingMethod method, string name)
        {
            return Convert.ToDouble(GetParameter(method, name), CultureInfo.InvariantCulture);
        }

        /// <summary>A MinMax parameter (of decimal, double or int) as (min, max)</summary>
        private static Tuple<double, double> GetRange(ImagingMethod method, string name)
        {
            object range = GetParameter(method, name);
            Func<string, double> bound = member => Convert.ToDouble(range.GetType().GetProperty(member).GetValue(range), CultureInfo.InvariantCulture);
            return Tuple.Create(bound("Min"), bound("Max"));
        }

        private Detected Measure(ObjectDetectSetting setting, IImageData labels)
        {
            double[] voxels = this.processor.GetVolume(labels);
            return new Detected
            {
                Setting = setting,
                Labels = labels,
                ObjectIndexImage = this.processor.GetObjectIndexImage(labels),
                Voxels = voxels,
                Centroids = this.processor.GetCentroidXYZ(labels),
                ZIndex = this.processor.GetMinZ(labels).Select(z => (int)z + 1).ToArray(),
                Linked = new bool[voxels.Length],
            };
        }

        #endregion

        #region Links

        /// <summary>
        /// The link object's rows: one a root object, repeated for each object a one-to-many node
        /// links to it; each row gives a node's object (its position in the detection, -1: none).
        /// The objects in a row are marked linked.
        /// </summary>
        private List<Dictionary<string, int>> MakeLinkRows(ObjectLinkSetting link, Dictionary<string, Detected> detected)
        {
            var rows = Enumerable.Range(0, detected[link.Root.TrgetNode].Count).Select(i => new Dictionary<string, int> { { link.Root.Name, i } }).ToList();
            var targets = link.GetNodes().ToDictionary(node => node.Name, node => node.TrgetNode);
            foreach (SubLinkSetting sub in link.SubLinkList)
            {
                detected.TryGetValue(targets.TryGetValue(sub.ParentNode ?? "", out string parentTarget) ? parentTarget : "", out Detected parent);
                detected.TryGetValue(sub.TrgetNode, out Detected child);
                string method = sub.ImagingMethod?.MethodName ?? "";
                bool toMany = method.EndsWith("ToMany", StringComparison.Ordinal);
                rows = rows.SelectMany(row =>
                {
                    int p = row.TryGetValue(sub.ParentNode ?? "", out int index) ? index : -1;
                    var children = p < 0 || parent == null || child == null ? new List<int>() : GetLinkedObjects(sub, parent, p, child);
                    return (toMany ? children : children.Take(1)).DefaultIfEmpty(-1).Select(c => new Dictionary<string, int>(row) { [sub.Name] = c });
                }).ToList();
            }
            foreach (var node in rows.SelectMany(row => row).Where(node => node.Value >= 0))
            {
                detected[targets[node.Key]].Linked[node.Value] = true;
            }
            return rows;
        }

        /// <summary>The child objects the node's method links to parent object p, the nearest first</summary>
        private List<int> GetLinkedObjects(SubLinkSetting sub, Detected parent, int p, Detected child)
        {
            IEnumerable<int> linked;
            switch (sub.ImagingMethod.MethodName)
            {
                case "Include":
                case "IncludeToMany":
                    if (parent.ObjectIndexImage.Length != child.ObjectIndexImage.Length)
                    {
                        throw new InvalidOperationException("The link " + sub.Name + " relates objects of images of different sizes.");
                    }
                    int width = parent.Labels.Width, plane = width * parent.Labels.Height;
                    linked = Enumerable.Range(0, child.Count).Where(c => parent.ObjectIndexImage[
                        (int)Math.Round(child.Centroids[c].Z) * plane + (int)Math.Round(child.Centroids[c].Y) * width + (int)Math.Round(child.Centroids[c].X)] == p + 1);
                    break;
                case "Neighbor":
                case "NeighborToMany":
                    double distance = GetNumber(sub.ImagingMethod, "Distance");
                    linked = Enumerable.Range(0, child.Count).Where(c => Distance(child.Centroids[c], parent.Centroids[p]) <= distance);
                    break;
                default:
                    throw new NotSupportedException("The link method " + sub.ImagingMethod.MethodName + " of the link " + sub.Name + " cannot run.");
            }
            return linked.OrderBy(c => Distance(child.Centroids[c], parent.Centroids[p])).ToList();
        }

        /// <summary>
        /// The link trees every region file of the field carries (empty without links): a tree a root
        /// object, its nodes holding their objects' region labels and feature IDs (their positions + 1
        /// without a database), found by the root object's number (its region label, the ObjectNumber of it
        /// and of its link objects), by its link objects' IDs and by each node's region labels; a node is
        /// found by its child positions from the root.
        /// </summary>
        private static LinkTrees MakeLinkTrees(ObjectLinkSetting link, List<Dictionary<string, int>> rows, Dictionary<string, Detected> detected, long[] linkIDs)
        {
            var trees = new LinkTrees();
            if (rows == null)
            {
                return trees;
            }
            trees.LinkNameToDetectNameDic = link.GetNodes().ToDictionary(node => node.Name, node => node.TrgetNode);
            trees.TreeFromNodeOIDDic = link.GetNodes().ToDictionary(node => node.Name, node => new Dictionary<int, LinkTree>());
            trees.NodePath[link.Root.Name] = new List<int>();
            foreach (SubLinkSetting sub in link.SubLinkList)
            {
                trees.NodePath[sub.Name] = trees.NodePath[sub.ParentNode].Concat(new[] { link.SubLinkList.TakeWhile(s => s != sub).Count(s => s.ParentNode == sub.ParentNode) }).ToList();
            }
            Func<string, int, int> objectID = (name, index) => (int)(detected[trees.LinkNameToDetectNameDic[name]].IDs?[index] ?? index + 1);
            foreach (var root in Enumerable.Range(0, rows.Count).GroupBy(row => rows[row][link.Root.Name]))
            {
                var tree = new LinkTree { UniqueID = (int)(linkIDs?[root.First()] ?? root.First() + 1), Name = link.Name, ObjectID = root.Key + 1 };
                Func<string, LinkTreeNode> makeNode = null;
                makeNode = name =>
                {
                    List<int> objects = root.Select(row => rows[row][name]).Where(index => index >= 0).Distinct().ToList();
                    objects.ForEach(index => trees.TreeFromNodeOIDDic[name][index + 1] = tree);
                    return new LinkTreeNode
                    {
                        ObjectIndices = objects.Select(index => index + 1).ToList(),
                        UniqueIndices = objects.Select(index => objectID(name, index)).ToList(),
                        Children = link.SubLinkList.Where(sub => sub.ParentNode == name).Select(sub => makeNode(sub.Name)).ToList(),
                    };
                };
                tree.Root = makeNode(link.Root.Name);
                trees.TreeFromLinkOIDDic[tree.ObjectID] = tree;
                foreach (int row in root)
                {
                    trees.TreeFromLinkUIDDic[(int)(linkIDs?[row] ?? row + 1)] = tree;
                }
            }
            return trees;
        }

        private static double Distance(Point3D a, Point3D b)
        {
            return Math.Sqrt(((a.X - b.X) * (a.X - b.X)) + ((a.Y - b.Y) * (a.Y - b.Y)) + ((a.Z - b.Z) * (a.Z - b.Z)));
        }

        #endregion

        #region Feature database

        /// <summary>Writes the field's objects, links and the well's statistics; answers the link objects' IDs (null without links)</summary>
        private long[] Write(Dictionary<string, Detected> detected, List<Dictionary<string, int>> rows, ChannelImageStack<YCVImage> stacks, Well well, int field, int areaIndex, int timePoint, DateTime time)
        {
            int wellID = this.featureDB.GetWellID(MeasurementID, well.Column, well.Row);
            if (wellID < 0)
            {
                string caption = well.Row <= 26 ? (char)('A' + well.Row - 1) + well.Column.ToString(CultureInfo.InvariantCulture) : well.Row + "-" + well.Column;
                wellID = (int)Check(this.featureDB.InsertWellInfo(MeasurementID, well.Column, well.Row, caption, 0, null, null), "add the well").AutoSetID.Value;
            }
            var place = new Dictionary<string, object> { { "WellID", wellID }, { "TimePoint", timePoint }, { "FieldIndex", field }, { "AreaIndex", areaIndex } };
            // An object's number in the field is the label of its region (a link object's, its root object's).
            Func<string, int[], int[], Func<FeatureTarget, int, double?>, long[]> insert = (name, zIndex, number, feature) =>
            {
                var values = GetTargets(name).ToDictionary(target => GetColumnName(target), target => (Array)Enumerable.Range(0, zIndex.Length).Select(i => feature(target, i)).ToArray());
                values["ZIndex"] = zIndex;
                values["ObjectNumber"] = number;
                return Insert(name, place, values, well, field, timePoint);
            };
            foreach (Detected objects in detected.Values)
            {
                objects.IDs = insert(objects.Setting.Name, objects.ZIndex, Enumerable.Range(1, objects.Count).ToArray(), (target, i) => GetFeature(objects, i, target, stacks));
            }

            ObjectLinkSetting link = this.protocol.ObjectLinkSetting;
            long[] ids = null;
            if (rows != null)
            {
                Detected root = detected[link.Root.TrgetNode];
                ids = insert(link.Name, rows.Select(row => root.ZIndex[row[link.Root.Name]]).ToArray(), rows.Select(row => row[link.Root.Name] + 1).ToArray(), (target, i) => target.FeatureType == Count_Feature
                    ? rows[i].Values.Count(index => index >= 0) : GetFeature(root, rows[i][link.Root.Name], target, stacks));
                if (ids.Length > 0)
                {
                    // The link table (<link>LinkData) shares its rows' IDs with the link object table and
                    // has a column <detection>ID a node's detection, -1 where the row has no object of it.
                    var values = new Dictionary<string, Array> { { "ID", ids } };
                    foreach (var column in link.GetNodes().GroupBy(node => node.TrgetNode))
                    {
                        values[column.Key + "ID"] = rows.Select(row => column.Select(node => row.TryGetValue(node.Name, out int index) && index >= 0 ? detected[column.Key].IDs[index] : -1L).Max()).ToArray();
                    }
                    Check(this.featureDB.InsertData(link.Name + "LinkData", null, values), "write the links of " + link.Name);
                }
            }

            DateTime first = this.firstTime ?? (this.firstTime = time).Value;
            Check(this.featureDB.CalcTimeSTAData(MeasurementID, well.Column, well.Row, timePoint, new DateTimeOffset(time), (int)(time - first).TotalSeconds), "calculate the statistics of the well");
            return ids;
        }

        /// <summary>Writes the objects of a table of the field and answers their IDs, in order</summary>
        private long[] Insert(string objectName, Dictionary<string, object> place, Dictionary<string, Array> values, Well well, int field, int timePoint)
        {
            int count = values["ZIndex"].Length;
            if (count == 0)
            {
                return new long[0];
            }
            Check(this.featureDB.InsertData(objectName + ObjectData.Suffix_Table_Name, place, values), "write the objects of " + objectName);
            var ids = this.featureDB.SelectObjectInField(objectName, MeasurementID, well.Column, well.Row, field, timePoint, null).Select(item => item.ID).OrderBy(id => id).ToList();
            return ids.Skip(ids.Count - count).ToArray();
        }

        private IEnumerable<FeatureTarget> GetTargets(string objectName)
        {
            return (this.protocol.FeatureSetting?.FeatureTargetList ?? new List<FeatureTarget>()).Where(target => target.TargetNode == objectName);
        }

        /// <summary>A feature's column in its object table (with the channel when it has one)</summary>
        private static string GetColumnName(FeatureTarget target)
        {
            return target.TargetChannel.HasValue ? target.FeatureType + "_Ch" + target.TargetChannel.Value : target.FeatureType;
        }

        /// <summary>A feature of object i (null: a feature type the analysis does not compute)</summary>
        private double? GetFeature(Detected objects, int i, FeatureTarget target, ChannelImageStack<YCVImage> stacks)
        {
            int channel = target.TargetChannel ?? objects.Setting.ReferenceChannel;
            this.unitConverters.TryGetValue(objects.Setting.ReferenceChannel, out UnitConverter converter);
            double magnification = converter == null ? 0 : converter.LensMagnification * (converter.LensMagnificationCoefficient > 0 ? converter.LensMagnificationCoefficient : 1);
            double pixel = magnification > 0 ? converter.HorizontalCellSize * converter.HorizontalBinning / magnification : 1;
            double step = converter != null && converter.ZRange > 0 ? converter.ZRange : 1;
            switch (target.FeatureType)
            {
                case Count_Feature:
                    return 1;
                case TargetAreaMaker.Size_Feature:
                    return objects.Voxels[i] * pixel * pixel;
                case Volume_Feature:
                    return objects.Voxels[i] * pixel * pixel * step;
                case TargetAreaMaker.CentroidX_Feature:
                    return objects.Centroids[i].X * pixel;
                case TargetAreaMaker.CentroidY_Feature:
                    return objects.Centroids[i].Y * pixel;
                case CentroidZ_Feature:
                    return objects.Centroids[i].Z * step;
                case SumIntensity_Feature:
                    return GetIntensities(objects, channel, stacks)[0][i];
                case MeanIntensity_Feature:
                    return GetIntensities(objects, channel, stacks)[0][i] / objects.Voxels[i];
                case MinIntensity_Feature:
                    return GetIntensities(objects, channel, stacks)[1][i];
                case MaxIntensity_Feature:
                    return GetIntensities(objects, channel, stacks)[2][i];
                default:
                    if (this.unknownFeatures.Add(target.FeatureType))
                    {
                        Provider.Current.WriteLog(new TraceLog { ClassName = GetType().ToString(), MethodName = "GetFeature()", Information = "The feature " + target.FeatureType + " is not computed by the analysis: its column stays empty." });
                    }
                    return null;
            }
        }

        /// <summary>The sum, minimum and maximum of each object's intensities in the channel, less the channel's dark level</summary>
        private double[][] GetIntensities(Detected objects, int channel, ChannelImageStack<YCVImage> stacks)
        {
            if (!objects.Intensities.TryGetValue(channel, out double[][] result))
            {
                ushort[] voxels = SelectZ(stacks, channel).Values.SelectMany(image => image.data).ToArray();
                if (voxels.Length != objects.ObjectIndexImage.Length)
                {
                    throw new InvalidOperationException("The images of channel " + channel + " differ in size from those of the object " + objects.Setting.Name + ".");
                }
                double dark = this.sourceImageInfoDic.TryGetValue(channel, out SourceImageInfo info) ? info.DarkOffset : 0;
                result = new[] { new double[objects.Count], Enumerable.Repeat(double.MaxValue, objects.Count).ToArray(), Enumerable.Repeat(double.MinValue, objects.Count).ToArray() };
                for (int v = 0; v < voxels.Length; v++)
                {
                    int n = objects.ObjectIndexImage[v] - 1;
                    if (n >= 0)
                    {
                        double value = voxels[v] - dark;
                        result[0][n] += value;
                        result[1][n] = Math.Min(result[1][n], value);
                        result[2][n] = Math.Max(result[2][n], value);
                    }
                }
                objects.Intensities[channel] = result;
            }
            return result;
        }

        private DateTime GetTime(ImageDescription description)
        {
            if (description.TimeStamp != default(DateTime))
            {
                return description.TimeStamp;
            }
            return description.FileNameFullPath != null && File.Exists(description.FileNameFullPath) ? File.GetLastWriteTime(description.FileNameFullPath) : DateTime.Now;
        }

        private static bool HasTables(FeatureDB featureDB)
        {
            try
            {
                return featureDB.GetTableInfo().Count > 0;
            }
            catch (Exception)
            {
                // A new database has no table of tables yet.
                return false;
            }
        }

        private static ResultObj Check(ResultObj result, string what)
        {
            if (!result.Result)
            {
                throw new InvalidOperationException("The analysis could not " + what + ".", result.Exception);
            }
            return result;
        }

        #endregion

        #region Images of the results

        /// <summary>
        /// The objects' outlines (an object's largest piece on each slice) as regions, each with its
        /// object's ID in the feature database (without IDs, its number) and whether the link tree
        /// holds it (the viewer shows those).
        /// </summary>
        private YRegions MakeRegions(ObjectDetectSetting setting, IImageData labels, long[] ids, bool[] linked)
        {
            var regions = new YRegions
            {
                ObjectName = setting.Name,
                ObjectDataName = setting.Name,
                TableName = setting.Name + ObjectData.Suffix_Table_Name,
                Width = labels.Width,
                Height = labels.Height,
                NumImages = labels.NumImages,
                Type = labels.NumImages > 1 ? RegionType.Region3D : RegionType.Region2D,
                Ch = setting.ReferenceChannel,
                ZTarget = this.protocol.AnalysisSequenceSetting.ZTarget,
            };
            var contours = this.processor.GetContours(labels);
            for (int i = 0; i < contours.Count; i++)
            {
                var slices = contours[i].Where(points => points.Count > 0).GroupBy(points => (int)points[0].Z)
                    .ToDictionary(slice => slice.Key, slice => slice.OrderByDescending(points => points.Count).First());
                int minZ = slices.Count == 0 ? 0 : slices.Keys.Min(), maxZ = slices.Count == 0 ? 0 : slices.Keys.Max();
                var outlines = Enumerable.Range(minZ, maxZ - minZ + 1).Select(z => slices.TryGetValue(z, out List<Point3D> points) ? ToOutline(points) : new Outline()).ToList();
                int minX = outlines.Min(o => o.LocationBaseX), minY = outlines.Min(o => o.LocationBaseY);
                regions.Add(new YRegion
                {
                    Label = (uint)(i + 1),
                    ObjectDataID = ids != null && i < ids.Length ? (int)ids[i] : i + 1,
                    IsLinked = linked != null && linked[i],
                    LocationBaseX = minX,
                    LocationBaseY = minY,
                    LocationBaseZ = minZ,
                    Width = outlines.Max(o => o.LocationBaseX + o.Width) - minX,
                    Height = outlines.Max(o => o.LocationBaseY + o.Height) - minY,
                    Depth = outlines.Count,
                    ObjectOutline = outlines,
                });
            }
            return regions;
        }

        private static Outline ToOutline(List<Point3D> points)
        {
            int minX = (int)points.Min(p => p.X), minY = (int)points.Min(p => p.Y);
            return new Outline
            {
                LocationBaseX = minX,
                LocationBaseY = minY,
                Width = (int)points.Max(p => p.X) - minX + 1,
                Height = (int)points.Max(p => p.Y) - minY + 1,
                OutlinePoints = points.Select(p => new System.Windows.Point(p.X - minX, p.Y - minY)).ToList(),
            };
        }

        /// <summary>A method's input or output for the preview: an image a slice (intensities, or 0/1 for detected pixels), or the objects' regions</summary>
        private IEnumerable<FilteredImage> ToFilteredImages(Work work, ObjectDetectSetting setting)
        {
            IImageData image = work.Image;
            if (work.Type == EAnalysisObjectType.DetectionXY)
            {
                return new[] { new FilteredImage { Width = image.Width, Height = image.Height, Description = new ImageDescription(), LabelData = MakeRegions(setting, image, null, null) } };
            }
            float[] values = this.processor.GetVoxelValues(image);
            int plane = image.Width * image.Height;
            return Enumerable.Range(0, image.NumImages).Select(z =>
            {
                float[] slice = new float[plane];
                Array.Copy(values, z * plane, slice, 0, plane);
                var filtered = new FilteredImage { Width = image.Width, Height = image.Height, Description = new ImageDescription { Z = z + 1, MinIntensity = (int)slice.Min(), MaxIntensity = (int)slice.Max() } };
                if (work.Type == EAnalysisObjectType.Image)
                {
                    filtered.FloatData = slice;
                }
                else
                {
                    filtered.BinaryData = slice.Select(value => value != 0 ? (byte)1 : (byte)0).ToArray();
                }
                return filtered;
            }).ToList();
        }

        #endregion
    }
}
