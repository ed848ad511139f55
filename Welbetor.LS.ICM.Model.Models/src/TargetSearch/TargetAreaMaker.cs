using System;
using System.Collections.Generic;
using System.Linq;
using Welbetor.LS.ICM.Analysis.DBManager;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// Places the areas of a target search pass on the objects (targets) the analysis of the pass
    /// before it found. A target's position is its centroid feature (um from the top left of its
    /// field image) moved to the well: right is +X, down is -Y, the field's centre at its X and Y.
    /// </summary>
    public static class TargetAreaMaker
    {
        /// <summary>Feature types of the target's centroid and of its size</summary>
        public const string CentroidX_Feature = "CentroidX";
        public const string CentroidY_Feature = "CentroidY";
        public const string Size_Feature = "Area";

        /// <summary>The object table and the feature columns the targets are read from</summary>
        public class TargetFeatures
        {
            public string ObjectName { get; set; }
            public string XColumn { get; set; }
            public string YColumn { get; set; }
            /// <summary>Column the targets are ordered by, the largest first (null: no order)</summary>
            public string SortColumn { get; set; }
        }

        /// <summary>A target, at its place in the well (um from the well centre)</summary>
        public class Target
        {
            public Well Well { get; set; }
            public Area SourceArea { get; set; }
            public Field SourceField { get; set; }
            public decimal X { get; set; }
            public decimal Y { get; set; }
            public double SortValue { get; set; }
        }

        /// <summary>
        /// The object the program's own analysis gives a centroid for, with the columns the
        /// parameter needs; null when one is missing. Size sorts by the "Area" feature, Intensity by
        /// an intensity feature of the object.
        /// </summary>
        public static TargetFeatures GetTargetFeatures(AnalysisProtocol analysis, AnalyzedAreaParameter parameter)
        {
            var targets = analysis?.FeatureSetting?.FeatureTargetList ?? new List<FeatureTarget>();
            return targets.Where(t => t.FeatureType == CentroidX_Feature).Select(x => x.TargetNode).Distinct()
                .Select(node => MakeFeatures(node, targets.Where(t => t.TargetNode == node).Select(t => Tuple.Create(t.FeatureType, GetColumnName(t))).ToList(), parameter))
                .FirstOrDefault(features => features != null);
        }

        /// <summary>
        /// The same from the object tables of an analysis's feature database (the program's own or
        /// CellPathfinder's): the first of the preferred objects that has the columns, else the
        /// first object that has them.
        /// </summary>
        public static TargetFeatures GetTargetFeatures(FeatureDB featureDB, AnalyzedAreaParameter parameter, IList<string> preferredObjects)
        {
            return featureDB.GetTableInfo().Where(table => table.OriginalType == EOriginalTableType.ObjectData)
                .OrderBy(table => preferredObjects.Contains(table.SourceName) ? preferredObjects.IndexOf(table.SourceName) : preferredObjects.Count)
                .Select(table => MakeFeatures(table.SourceName, featureDB.GetColumnInfo(table.Name, true).Select(c => Tuple.Create(c.FeatureType ?? c.Name, c.Name)).ToList(), parameter))
                .FirstOrDefault(features => features != null);
        }

        /// <param name="columns">(feature type, column) of the object's features</param>
        private static TargetFeatures MakeFeatures(string objectName, List<Tuple<string, string>> columns, AnalyzedAreaParameter parameter)
        {
            var x = columns.FirstOrDefault(c => c.Item1 == CentroidX_Feature);
            var y = columns.FirstOrDefault(c => c.Item1 == CentroidY_Feature);
            if (x == null || y == null)
            {
                return null;
            }
            var features = new TargetFeatures { ObjectName = objectName, XColumn = x.Item2, YColumn = y.Item2 };
            if (parameter.AreaDeterminationMethod == AreaDeterminationMethod.TargetCenter && parameter.ObjectCenterParameter.TargetSort != TargetSortType.Random)
            {
                var sort = parameter.ObjectCenterParameter.TargetSort == TargetSortType.Size
                    ? columns.FirstOrDefault(c => c.Item1 == Size_Feature)
                    : columns.FirstOrDefault(c => c.Item1 != null && c.Item1.IndexOf("Intensity", StringComparison.OrdinalIgnoreCase) >= 0);
                if (sort == null)
                {
                    return null;
                }
                features.SortColumn = sort.Item2;
            }
            return features;
        }

        /// <summary>Column of a feature in the object table (with the channel when it has one)</summary>
        private static string GetColumnName(FeatureTarget target)
        {
            return target.TargetChannel.HasValue ? target.FeatureType + "_Ch" + target.TargetChannel.Value : target.FeatureType;
        }

        /// <summary>
        /// The targets of the imaged wells of a pass, read from its feature database at a time point.
        /// Objects without a centroid are left out.
        /// </summary>
        public static List<Target> CollectTargets(ImagingProtocol imaging, FeatureDB featureDB, TargetFeatures features, decimal fieldWidth_um, decimal fieldHeight_um, int timePoint)
        {
            var targets = new List<Target>();
            foreach (var well in imaging.Wells.GetTargetWells())
            {
                int fieldIndex = 0;
                foreach (var area in imaging.Wells.GetSettingWell(well).Areas)
                {
                    foreach (var field in area.Fields)
                    {
                        fieldIndex++;
                        foreach (var item in featureDB.SelectObjectInField(features.ObjectName, 1, well.Column, well.Row, fieldIndex, timePoint, null))
                        {
                            double? x = GetValue(item, features.XColumn);
                            double? y = GetValue(item, features.YColumn);
                            if (x == null || y == null)
                            {
                                continue;
                            }
                            targets.Add(new Target
                            {
                                Well = well,
                                SourceArea = area,
                                SourceField = field,
                                X = field.X + (decimal)x.Value - fieldWidth_um / 2,
                                Y = field.Y - ((decimal)y.Value - fieldHeight_um / 2),
                                SortValue = (features.SortColumn == null ? null : GetValue(item, features.SortColumn)) ?? 0,
                            });
                        }
                    }
                }
            }
            return targets;
        }

        private static double? GetValue(ObjectData item, string column)
        {
            return item.DataDic.TryGetValue(column, out var value) && value != null ? Convert.ToDouble(value) : (double?)null;
        }

        /// <summary>
        /// Puts the areas on the targets into the wells of the next pass: a well with targets gets
        /// them as its areas, a well without is left out (ignored). The fields have the next pass's
        /// size. Returns the number of areas made.
        /// </summary>
        /// <param name="wells">the next pass's wells (changed)</param>
        /// <param name="container">the sample container, for the well edge (null: not checked)</param>
        public static int MakeAreas(Wells wells, List<Target> targets, AnalyzedAreaParameter parameter, decimal fieldWidth_um, decimal fieldHeight_um, SampleContainer container)
        {
            var grid = wells.ToDictionary(well => well.Number, well => wells.GetSettingWell(well).Areas.Select(area => (Area)area.Clone()).ToList());
            int count = 0;
            foreach (var well in wells)
            {
                var wellTargets = targets.Where(t => t.Well.Number == well.Number).ToList();
                var areas = parameter.AreaDeterminationMethod == AreaDeterminationMethod.TargetCenter
                    ? MakeTargetCenterAreas(wellTargets, parameter, fieldWidth_um, fieldHeight_um, container, new Random(well.Number))
                    : MakeGridPatternAreas(wellTargets, grid[well.Number], parameter, fieldWidth_um, fieldHeight_um, container);
                well.Areas = areas;
                if (areas.Count == 0)
                {
                    well.IsIgnore = true;
                }
                count += areas.Count;
            }
            wells.UsesSameSettingParWell = false;
            return count;
        }

        /// <summary>
        /// One area a target, centred on it: one field, or 3 x 3 fields for large objects. A
        /// target is passed over when its fields would cross the well edge or another area's fields
        /// (unless allowed), or when the limit of areas is reached.
        /// </summary>
        private static List<Area> MakeTargetCenterAreas(List<Target> targets, AnalyzedAreaParameter parameter, decimal width, decimal height, SampleContainer container, Random random)
        {
            var center = parameter.ObjectCenterParameter;
            var ordered = center.TargetSort == TargetSortType.Random
                ? targets.OrderBy(t => random.Next()).ToList()
                : targets.OrderByDescending(t => t.SortValue).ToList();
            var areas = new List<Area>();
            foreach (var target in ordered)
            {
                if (center.IsLimitMaxNumAreas && areas.Count >= center.LimitMaxNumAreasCount)
                {
                    break;
                }
                int side = center.IsLargeObjects ? 3 : 1;
                var fields = new List<Field>();
                for (int row = 0; row < side; row++)
                {
                    for (int col = 0; col < side; col++)
                    {
                        var bottom = target.SourceField.BottomOffset;
                        if (center.IsOptimizedZCalculation)
                        {
                            bottom.Value_um += center.ZBottomOffset;
                        }
                        fields.Add(new Field { X = target.X + (col - (side - 1) / 2) * width, Y = target.Y - (row - (side - 1) / 2) * height, BottomOffset = bottom });
                    }
                }
                if (!parameter.IsAllowIntersectingWellEdge && fields.Any(field => !IsInWell(field, width, height, container)))
                {
                    continue;
                }
                if (!center.IsAllowIntersectingFields && fields.Any(field => areas.SelectMany(area => area.Fields).Any(other => Math.Abs(other.X - field.X) < width && Math.Abs(other.Y - field.Y) < height)))
                {
                    continue;
                }
                areas.Add(new Area { Fields = fields, ZBottomOffset = target.SourceArea.ZBottomOffset, BottomAbs_um = fields[0].BottomOffset.Value_um, Label = "Target" + (areas.Count + 1) });
            }
            return areas;
        }

        /// <summary>
        /// The well's own grid of fields, when the well holds enough targets (the number between
        /// the thresholds, or at least the minimum): every field, or the fields holding the most
        /// targets, up to the maximum.
        /// </summary>
        private static List<Area> MakeGridPatternAreas(List<Target> targets, List<Area> grid, AnalyzedAreaParameter parameter, decimal width, decimal height, SampleContainer container)
        {
            var pattern = parameter.GridPatternParameter;
            bool isEnough = pattern.IsThresholdObjectNumber
                ? targets.Count >= pattern.MinThresholdObjectNumber && targets.Count <= pattern.MaxThresholdObjectNumber
                : targets.Count >= Math.Max(1, pattern.MinObjectNumberInWell);
            if (!isEnough)
            {
                return new List<Area>();
            }
            var fields = grid.SelectMany(area => area.Fields.Select(field => new { Area = area, Field = field, Count = targets.Count(t => Math.Abs(t.X - field.X) <= width / 2 && Math.Abs(t.Y - field.Y) <= height / 2) }))
                .Where(item => parameter.IsAllowIntersectingWellEdge || IsInWell(item.Field, width, height, container))
                .ToList();
            if (pattern.FieldSelectMode == GridPatternFieldSelectMode.Number)
            {
                fields = fields.Where(item => item.Count > 0).OrderByDescending(item => item.Count).Take(pattern.MaxFieldNumber).ToList();
            }
            return fields.GroupBy(item => item.Area)
                .Select(group => new Area { Fields = group.Select(item => item.Field).ToList(), ZBottomOffset = group.Key.ZBottomOffset, Label = group.Key.Label })
                .ToList();
        }

        /// <summary>Whether the whole field lies in the well (its bottom size; a round or a square well)</summary>
        private static bool IsInWell(Field field, decimal width, decimal height, SampleContainer container)
        {
            if (container == null || container.WellBottomWidth_mm <= 0)
            {
                return true;
            }
            decimal halfWidth = container.WellBottomWidth_mm * 1000 / 2;
            decimal halfHeight = (container.WellBottomHeight_mm > 0 ? container.WellBottomHeight_mm : container.WellBottomWidth_mm) * 1000 / 2;
            decimal x = Math.Abs(field.X) + width / 2;
            decimal y = Math.Abs(field.Y) + height / 2;
            if (container.WellShape == ShapeType.Round)
            {
                return x * x + y * y <= halfWidth * halfWidth;
            }
            return x <= halfWidth && y <= halfHeight;
        }
    }
}
