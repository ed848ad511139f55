/*
 * XML-serializable classes for the actions a timeline runs. ActionList keeps a mixed list of
 * action subclasses, each taking X/Y offsets and channel numbers from ActionItem. Two interfaces
 * let code treat fluorescence and bright-field acquisitions alike, one for 2D and one for 3D.
 * Lists marked [XmlElement] are written as repeated elements with no wrapper. They have no setter,
 * so XmlSerializer adds read items to the existing list.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Welbetor.LS.BTS.Measurement.Data
{
    /// <summary>
    /// タイムライン内で実行するActionの並び.
    /// </summary>
    public class ActionList
    {
        public string RunMode { get; set; }

        /// <summary>
        /// Each item is written as an element named after its concrete class, such as
        /// &lt;ActionAcquire&gt;. A subclass not listed here cannot be serialized in this list.
        /// </summary>
        [XmlElement(typeof(ActionSoftFocus))]
        [XmlElement(typeof(ActionAcquire))]
        [XmlElement(typeof(ActionAcquireBF))]
        [XmlElement(typeof(ActionAcquire3D))]
        [XmlElement(typeof(ActionAcquireBF3D))]
        public List<ActionItem> ActionItem { get; } = new List<ActionItem>();
    }

    /// <summary>
    /// Actionの基底. Ch は対象チャンネル番号.
    /// </summary>
    public abstract class ActionItem
    {
        public double XOffset { get; set; }

        public double YOffset { get; set; }

        [XmlElement]
        public List<int> Ch { get; } = new List<int>();
    }

    /// <summary>
    /// 2D撮像Action.
    /// </summary>
    public interface IActionAcquire
    {
        /// <summary>
        /// The implementing classes do not redeclare XOffset, YOffset or Ch; they satisfy these
        /// members through the ActionItem base.
        /// </summary>
        double XOffset { get; set; }

        double YOffset { get; set; }

        double ZOffset { get; set; }

        List<int> Ch { get; }

        /// <summary>
        /// Each 2D class declares its own LiveOption list. IgnoreSoftFocus exists only on
        /// ActionAcquire, so code working through this interface cannot see it.
        /// </summary>
        List<LiveOption> LiveOption { get; }
    }

    /// <summary>
    /// 3D(Zスタック)撮像Action.
    /// </summary>
    public interface IActionAcquire3D
    {
        double XOffset { get; set; }

        double YOffset { get; set; }

        /// <summary>
        /// Unlike IActionAcquire, this interface has no ZOffset or LiveOption, and UseSoftFocus
        /// exists only on ActionAcquire3D.
        /// </summary>
        double AFShiftBase { get; set; }

        double TopDistance { get; set; }

        double BottomDistance { get; set; }

        double SliceLength { get; set; }

        string ImageProcessing { get; set; }

        List<int> Ch { get; }
    }

    /// <summary>
    /// ライブ撮像の条件(単位:msec).
    /// </summary>
    public class LiveOption
    {
        public int Interval { get; set; }

        public int Period { get; set; }

        /// <summary>
        /// Nullable, so an absent element is read as null rather than false; IgnoreSoftFocus
        /// behaves the same way.
        /// </summary>
        public bool? PerformAF { get; set; }
    }

    /// <summary>
    /// SoftFocus(画像AF)Action.
    /// </summary>
    public class ActionSoftFocus : ActionItem
    {
        public double AFShiftBase { get; set; }

        public double TopDistance { get; set; }

        public double BottomDistance { get; set; }

        public double SliceLength { get; set; }
    }

    /// <summary>
    /// 蛍光2D撮像Action.
    /// </summary>
    public class ActionAcquire : ActionItem, IActionAcquire
    {
        public double ZOffset { get; set; }

        public bool? IgnoreSoftFocus { get; set; }

        [XmlElement]
        public List<LiveOption> LiveOption { get; } = new List<LiveOption>();
    }

    /// <summary>
    /// 明視野2D撮像Action.
    /// </summary>
    public class ActionAcquireBF : ActionItem, IActionAcquire
    {
        public double ZOffset { get; set; }

        [XmlElement]
        public List<LiveOption> LiveOption { get; } = new List<LiveOption>();
    }

    /// <summary>
    /// 蛍光3D撮像Action.
    /// </summary>
    public class ActionAcquire3D : ActionItem, IActionAcquire3D
    {
        public double AFShiftBase { get; set; }

        public double TopDistance { get; set; }

        public double BottomDistance { get; set; }

        public double SliceLength { get; set; }

        public string ImageProcessing { get; set; }

        /// <summary>
        /// A plain bool, so it is always written and reads as false when the element is missing.
        /// </summary>
        public bool UseSoftFocus { get; set; }
    }

    /// <summary>
    /// 明視野3D撮像Action.
    /// </summary>
    public class ActionAcquireBF3D : ActionItem, IActionAcquire3D
    {
        public double AFShiftBase { get; set; }

        public double TopDistance { get; set; }

        public double BottomDistance { get; set; }

        public double SliceLength { get; set; }

        public string ImageProcessing { get; set; }
    }
}
