/*
 * XML-serializable description of where to image. WellSequence lists plate wells with a flag each,
 * and PointSequence gives the positions inside a well as fixed points, tiled rectangles or
 * cell-count search settings. These are held as three parallel lists beside a Method string, and
 * each list is written as repeated elements without a wrapper.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Welbetor.LS.BTS.Measurement.Data
{
    /// <summary>
    /// 撮像対象Wellの並び.
    /// </summary>
    public class WellSequence
    {
        public bool IsSelected { get; set; }

        [XmlElement]
        public List<TargetWell> TargetWell { get; } = new List<TargetWell>();
    }

    /// <summary>
    /// 撮像対象Well.
    /// </summary>
    public class TargetWell
    {
        public int Column { get; set; }

        public int Row { get; set; }

        public bool Value { get; set; }
    }

    /// <summary>
    /// Well内の撮像位置の決め方. Method に応じて FixedPosition, PartialTiledPosition, CellCount の
    /// いずれかを持つ.
    /// </summary>
    public class PointSequence
    {
        /// <summary>
        /// Nothing here ties Method to the lists: all three always exist and are empty by default.
        /// An empty list adds no elements, so keeping only the list Method names falls to the code
        /// that fills them.
        /// </summary>
        public string Method { get; set; }

        [XmlElement]
        public List<FixedPosition> FixedPosition { get; } = new List<FixedPosition>();

        [XmlElement]
        public List<PartialTiledPosition> PartialTiledPosition { get; } = new List<PartialTiledPosition>();

        [XmlElement]
        public List<CellCount> CellCount { get; } = new List<CellCount>();
    }

    /// <summary>
    /// 固定位置指定.
    /// </summary>
    public class FixedPosition
    {
        public bool IsProportional { get; set; }

        [XmlElement]
        public List<Point> Point { get; } = new List<Point>();
    }

    /// <summary>
    /// 撮像位置(単位:um).
    /// </summary>
    public class Point
    {
        public double X { get; set; }

        public double Y { get; set; }
    }

    /// <summary>
    /// タイル化撮像指定.
    /// </summary>
    public class PartialTiledPosition
    {
        public string ScanMethod { get; set; }

        public string Fill { get; set; }

        public int OverlappingPixels { get; set; }

        [XmlElement]
        public List<TiledArea> TiledArea { get; } = new List<TiledArea>();
    }

    /// <summary>
    /// タイル化する領域(単位:um).
    /// </summary>
    public class TiledArea
    {
        /// <summary>
        /// Start and end corners are stored as given; nothing requires the start to be smaller than
        /// the end.
        /// </summary>
        public double StartPointX { get; set; }

        public double StartPointY { get; set; }

        public double EndPointX { get; set; }

        public double EndPointY { get; set; }
    }

    /// <summary>
    /// 細胞数による撮像位置指定.
    /// </summary>
    public class CellCount
    {
        public bool SearchEveryTime { get; set; }

        public int CellNumber { get; set; }

        public int RepeatNumber { get; set; }

        /// <summary>
        /// Created with each CellCount, so a new instance never has null recognition settings.
        /// </summary>
        public CellRecognition CellRecognition { get; set; } = new CellRecognition();
    }

    /// <summary>
    /// 細胞認識条件.
    /// </summary>
    public class CellRecognition
    {
        public string Algorithm { get; set; }

        public int Threshold { get; set; }

        public int Diameter { get; set; }

        public bool RemoveOutside { get; set; }

        public double MinDiameterRatio { get; set; }

        public double MaxDiameterRatio { get; set; }
    }
}
