/*
 * Root of an XML-serializable tree of measurement metadata. MeasurementSetting holds the plate
 * size, a timelapse of timelines, the light sources and the channels. Each timeline nests its own
 * well, point and action sequences. Child objects and lists are created at construction, so a
 * freshly built tree has no null branches to check before filling it.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Welbetor.LS.BTS.Measurement.Data
{
    /// <summary>
    /// 測定設定(他装置の測定メタデータ形式)のルート要素.
    /// </summary>
    public class MeasurementSetting
    {
        /// <summary>
        /// Decimal rather than double keeps values such as 1.1 exact instead of a binary
        /// approximation; ExposureTime uses decimal for the same reason.
        /// </summary>
        public decimal Version { get; set; }

        public string ProductID { get; set; }

        public string Application { get; set; }

        public int Columns { get; set; }

        public int Rows { get; set; }

        public Timelapse Timelapse { get; set; } = new Timelapse();

        public LightSourceList LightSourceList { get; set; } = new LightSourceList();

        public ChannelList ChannelList { get; set; } = new ChannelList();
    }

    /// <summary>
    /// タイムラプス(タイムラインの並び).
    /// </summary>
    public class Timelapse
    {
        /// <summary>
        /// Each timeline becomes a repeated &lt;Timeline&gt; element directly inside
        /// &lt;Timelapse&gt;.
        /// </summary>
        [XmlElement]
        public List<Timeline> Timeline { get; } = new List<Timeline>();
    }

    /// <summary>
    /// タイムライン. 時間の単位は設定側で決まる.
    /// </summary>
    public class Timeline
    {
        public string Name { get; set; }

        public int InitialTime { get; set; }

        public int Period { get; set; }

        public int Interval { get; set; }

        public int ExpectedTime { get; set; }

        public bool OverrideExpectedTime { get; set; }

        public string Color { get; set; }

        public WellSequence WellSequence { get; set; } = new WellSequence();

        public PointSequence PointSequence { get; set; } = new PointSequence();

        public ActionList ActionList { get; set; } = new ActionList();
    }

    /// <summary>
    /// 光源リスト.
    /// </summary>
    public class LightSourceList
    {
        public bool UseCalibratedLaserPower { get; set; }

        [XmlElement]
        public List<LightSource> LightSource { get; } = new List<LightSource>();
    }

    /// <summary>
    /// 光源. 波長はレーザーのみ持つ.
    /// </summary>
    public class LightSource
    {
        public string Name { get; set; }

        public string Type { get; set; }

        /// <summary>
        /// Nullable, so a source without a wavelength carries no value instead of 0.
        /// </summary>
        public int? WaveLength { get; set; }

        public int Power { get; set; }
    }

    /// <summary>
    /// チャンネルリスト.
    /// </summary>
    public class ChannelList
    {
        [XmlElement]
        public List<Channel> Channel { get; } = new List<Channel>();
    }

    /// <summary>
    /// チャンネル. Ch は 1 始まりのチャンネル番号.
    /// </summary>
    public class Channel
    {
        /// <summary>
        /// ActionItem.Ch lists in the timelines refer to channels by this number.
        /// </summary>
        public int Ch { get; set; }

        public string Target { get; set; }

        public int ObjectiveID { get; set; }

        public string Objective { get; set; }

        public int Magnification { get; set; }

        public int MethodID { get; set; }

        public string Method { get; set; }

        public int FilterID { get; set; }

        public string Acquisition { get; set; }

        public decimal ExposureTime { get; set; }

        public int Binning { get; set; }

        public string Color { get; set; }

        public double MinLevel { get; set; }

        public double MaxLevel { get; set; }

        public string Kind { get; set; }

        public string CameraType { get; set; }

        /// <summary>
        /// Each name is written as its own &lt;LightSourceName&gt; element.
        /// </summary>
        [XmlElement]
        public List<string> LightSourceName { get; } = new List<string>();
    }
}
