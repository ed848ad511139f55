/*
 * Builds and keeps the channel groups of an imaging protocol: which channels are taken together in
 * one acquisition, and the order in which the groups are taken. The constructor and the static
 * RegenerateSetting pick a builder by mode. MakeSimultaneousList packs channels that
 * AvailableSimultaneous pairs, up to the camera count. KeepGroups keeps the surviving groups of an
 * earlier setting and appends new channels singly, and MakeSequentialList gives one channel per
 * group. RegenerateSetting then calls Sort, so groups and their members follow the channel list
 * order. IsValid checks a setting against a channel list, and GetInstance/GetElement map both
 * classes to attributes and child elements in the ICMSchemaUtil namespace.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// チャネルの取得のしかた
    /// </summary>
    public enum AcquisitionMode
    {
        /// <summary>チャネルを一つずつ順に撮る</summary>
        SEQUENTIAL,
        /// <summary>同時に撮れるチャネルをカメラの数まで組にして撮る</summary>
        SIMULTANEOUS,
        /// <summary>利用者が組を決める</summary>
        CUSTOM,
        /// <summary>Z シリーズ取得(組はそのまま、Z を連続して撮る)</summary>
        ZSeriesAcquisition,
        /// <summary>チャネルごとに複数フレームを撮る(組はチャネル一つずつ)</summary>
        MultiFrameAcquisition,
        /// <summary>ウェルを替えながら撮る(組は一つだけ)</summary>
        WellChanger,
    }

    /// <summary>
    /// 一回の取得で一緒に撮るチャネルの組。CurrentNumber は組を代表するチャネルで、ChannelNumberList にも入る。
    /// </summary>
    [Serializable]
    public class AcquisitionItem : ICloneable
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "AcquisitionItem";

        /// <summary> 組を代表するチャネルの番号 </summary>
        public int CurrentNumber { get; set; }

        /// <summary> 一緒に撮るチャネルの番号(撮る順) </summary>
        public List<int> ChannelNumberList { get; set; } = new List<int>();

        /// <summary>
        /// Reads one group from its attributes. CurrentNumber is required: the explicit int cast of
        /// a missing attribute throws. A missing ChannelNumberList gives an empty list, and empty
        /// entries are dropped, so "1,,3" reads as [1, 3]. int.Parse throws on any entry that is
        /// not an integer.
        /// </summary>
        public static AcquisitionItem GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            // Falling back to an empty string lets Split run when the attribute is absent, which
            // yields an empty list.
            string numbers = (string)element.Attribute(ns + nameof(ChannelNumberList)) ?? string.Empty;
            return new AcquisitionItem
            {
                CurrentNumber = (int)element.Attribute(ns + nameof(CurrentNumber)),
                ChannelNumberList = numbers.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList(),
            };
        }

        /// <summary>
        /// Writes the numbers comma-joined, the same format GetInstance splits. An empty list is
        /// written as an empty attribute and reads back as an empty list.
        /// </summary>
        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            XElement element = new XElement(ns + Element_Name);
            element.SetAttributeValue(ns + nameof(CurrentNumber), this.CurrentNumber);
            element.SetAttributeValue(ns + nameof(ChannelNumberList), string.Join(",", this.ChannelNumberList));
            return element;
        }

        public object Clone()
        {
            // The number list is copied, so editing the clone's list leaves this group unchanged.
            return new AcquisitionItem { CurrentNumber = this.CurrentNumber, ChannelNumberList = new List<int>(this.ChannelNumberList) };
        }

        public override string ToString()
        {
            // For example, a group led by 2 with members 2 and 3 prints "2:[2,3]".
            // AcquisitionSetting.ToString joins these texts.
            return this.CurrentNumber + ":[" + string.Join(",", this.ChannelNumberList) + "]";
        }
    }

    /// <summary>
    /// 撮影プロトコルのチャネルの取得設定(同時取得の組と、組を撮る順)
    /// </summary>
    [Serializable]
    public class AcquisitionSetting : ICloneable
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "AcquisitionSetting";

        /// <summary>
        /// Leaves CameraCount at 1 and the group list empty. GetInstance and RegenerateSetting fill
        /// the members through object initializers.
        /// </summary>
        public AcquisitionSetting()
        {
        }

        /// <summary>
        /// チャネルの並びから、mode の組を作る(SIMULTANEOUS ならカメラの数まで組にする、他はチャネル一つずつ)。
        /// </summary>
        public AcquisitionSetting(AcquisitionMode mode, List<Channel> channels, int cameraCount)
        {
            this.AcquisitionMode = mode;
            this.CameraCount = cameraCount;
            // Only SIMULTANEOUS packs channels; every other mode, CUSTOM included, starts with one
            // channel per group. Sort is not called here, so groups follow the order in which they
            // were built.
            this.AcquisitionList = mode == AcquisitionMode.SIMULTANEOUS ? MakeSimultaneousList(channels, cameraCount) : MakeSequentialList(channels);
        }

        /// <summary> 取得のしかた </summary>
        public AcquisitionMode AcquisitionMode { get; set; }

        /// <summary> 同時に使えるカメラの数 </summary>
        public int CameraCount { get; set; } = 1;

        /// <summary> 組(撮る順) </summary>
        public List<AcquisitionItem> AcquisitionList { get; set; } = new List<AcquisitionItem>();

        /// <summary>
        /// 二つのチャネルを別々のカメラで同時に撮れるか: 別のチャネルで、観察方法が同じで、
        /// 蛍光フィルタの波長が違う(光を分けて別のカメラに入れられる)こと。
        /// </summary>
        public static bool AvailableSimultaneous(Channel channel, Channel other)
        {
            // A channel never pairs with itself. MakeSimultaneousList relies on this, because its
            // inner loop also visits the lead channel.
            if (channel == null || other == null || channel.Number == other.Number)
            {
                return false;
            }
            // For example, two channels with the same Method and emission wavelengths of 520 and
            // 600 pair, while the same wavelength on both does not. If either channel has no
            // Emission, the pair is refused.
            return channel.Method == other.Method
                && channel.Emission != null && other.Emission != null
                && channel.Emission.WaveLength != other.Emission.WaveLength;
        }

        /// <summary>
        /// チャネルの並びに合っているか: どのチャネルもちょうど一つの組に入り、他の番号が無く、
        /// 組の大きさがカメラの数以下であること。
        /// </summary>
        public bool IsValid(List<Channel> channels)
        {
            if (channels == null || this.AcquisitionList == null)
            {
                return false;
            }
            // Flattens every group into one list, keeping duplicates so that the checks below can
            // find them.
            var numbers = this.AcquisitionList.SelectMany(item => item.ChannelNumberList).ToList();
            // Equal counts, no duplicates and every channel present together mean the numbers are
            // exactly the channel numbers. A group must hold 1 to Max(1, CameraCount) members, so
            // a CameraCount of 0 or less acts as 1. Empty channels with an empty list passes.
            return numbers.Count == channels.Count
                && numbers.Distinct().Count() == numbers.Count
                && channels.All(ch => numbers.Contains(ch.Number))
                && this.AcquisitionList.All(item => item.ChannelNumberList.Count >= 1 && item.ChannelNumberList.Count <= Math.Max(1, this.CameraCount) && item.ChannelNumberList.Contains(item.CurrentNumber));
        }

        /// <summary>
        /// 今のチャネルに合わせて設定を作り直す。取得のしかたは元の設定のもの(無ければ SEQUENTIAL)を使い、
        /// CUSTOM、Z シリーズ、ウェル替えでは、まだあるチャネルの組を残して、新しいチャネルを一つずつ足す。
        /// </summary>
        public static AcquisitionSetting RegenerateSetting(AcquisitionSetting source, List<Channel> channels, int cameraCount)
        {
            // A null source falls back to SEQUENTIAL. The camera count always comes from the
            // argument, never from the source.
            AcquisitionMode mode = source?.AcquisitionMode ?? AcquisitionMode.SEQUENTIAL;
            var setting = new AcquisitionSetting { AcquisitionMode = mode, CameraCount = cameraCount };
            switch (mode)
            {
                case AcquisitionMode.SIMULTANEOUS:
                    setting.AcquisitionList = MakeSimultaneousList(channels, cameraCount);
                    break;
                case AcquisitionMode.CUSTOM:
                case AcquisitionMode.ZSeriesAcquisition:
                case AcquisitionMode.WellChanger:
                    // These three modes keep the user's existing groups where their channels still
                    // exist.
                    setting.AcquisitionList = KeepGroups(source, channels, cameraCount);
                    break;
                // SEQUENTIAL and MultiFrameAcquisition land here: one group per channel.
                default:
                    setting.AcquisitionList = MakeSequentialList(channels);
                    break;
            }
            // Sort resets each CurrentNumber to the group's first channel in channel order, so
            // kept groups are normalised the same way as newly built ones.
            setting.Sort(channels);
            return setting;
        }

        /// <summary>
        /// 今の取得のしかたのまま、このチャネルに合わせて組を作り直す。
        /// </summary>
        public void RegenerateSetting(List<Channel> channels)
        {
            // Goes through the static path with this setting as the source. Only AcquisitionList
            // is replaced; AcquisitionMode and CameraCount stay as they are.
            AcquisitionSetting regenerated = RegenerateSetting(this, channels, this.CameraCount);
            this.AcquisitionList = regenerated.AcquisitionList;
        }

        /// <summary>
        /// 組と組の中のチャネルを、チャネルの並びの順にする(照射の順)。組の代表は組の最初のチャネル。
        /// </summary>
        public void Sort(List<Channel> channels)
        {
            // Maps each channel number to its position in the list. ToDictionary throws if two
            // channels share a number.
            var order = channels.Select((ch, index) => new { ch.Number, index }).ToDictionary(x => x.Number, x => x.index);
            // Numbers that are not in the channel list sort after all known ones.
            Func<int, int> position = number => order.ContainsKey(number) ? order[number] : int.MaxValue;
            foreach (AcquisitionItem item in this.AcquisitionList)
            {
                item.ChannelNumberList = item.ChannelNumberList.OrderBy(position).ToList();
                // FirstOrDefault gives 0 for an empty group; such groups are removed on the next
                // step.
                item.CurrentNumber = item.ChannelNumberList.FirstOrDefault();
            }
            // Example: channels in the order 3, 1, 2 with groups {1,3} and {2}. The first becomes
            // [3,1] led by 3; ordering the groups by lead position gives {3,1} then {2}.
            this.AcquisitionList = this.AcquisitionList.Where(item => item.ChannelNumberList.Count > 0).OrderBy(item => position(item.CurrentNumber)).ToList();
        }

        private static List<AcquisitionItem> MakeSequentialList(List<Channel> channels)
        {
            // One group per channel, in channel list order, each led by its only channel.
            return channels.Select(ch => new AcquisitionItem { CurrentNumber = ch.Number, ChannelNumberList = new List<int> { ch.Number } }).ToList();
        }

        /// <summary>
        /// 並びの順に、まだ組に入っていないチャネルを先頭にして、同時に撮れるチャネルをカメラの数まで足す。
        /// </summary>
        private static List<AcquisitionItem> MakeSimultaneousList(List<Channel> channels, int cameraCount)
        {
            var list = new List<AcquisitionItem>();
            var used = new HashSet<int>();
            // Each channel that is not yet in a group leads a new one, so groups come out in
            // channel order.
            foreach (Channel lead in channels)
            {
                if (used.Contains(lead.Number))
                {
                    continue;
                }
                var group = new List<Channel> { lead };
                foreach (Channel other in channels)
                {
                    // The cap is Max(1, cameraCount), so one camera or fewer gives single-channel
                    // groups.
                    if (group.Count >= Math.Max(1, cameraCount))
                    {
                        break;
                    }
                    // A candidate joins only if it pairs with every member already in the group,
                    // not just the lead.
                    if (!used.Contains(other.Number) && group.All(member => AvailableSimultaneous(member, other)))
                    {
                        group.Add(other);
                    }
                }
                // Channels are marked used only after the group is closed; later leads then skip
                // them. Example with two cameras: channels 1 (520), 2 (600) and 3 (520), all with
                // the same Method, give {1,2} and {3}.
                group.ForEach(ch => used.Add(ch.Number));
                list.Add(new AcquisitionItem { CurrentNumber = lead.Number, ChannelNumberList = group.Select(ch => ch.Number).ToList() });
            }
            return list;
        }

        /// <summary>
        /// Pairing is not rechecked here, so kept groups stay as the source had them even if
        /// AvailableSimultaneous would now refuse them.
        /// </summary>
        private static List<AcquisitionItem> KeepGroups(AcquisitionSetting source, List<Channel> channels, int cameraCount)
        {
            // Numbers of the channels that still exist.
            var numbers = new HashSet<int>(channels.Select(ch => ch.Number));
            var list = new List<AcquisitionItem>();
            var used = new HashSet<int>();
            foreach (AcquisitionItem item in source?.AcquisitionList ?? new List<AcquisitionItem>())
            {
                // Drops deleted channels and channels already kept by an earlier group. The
                // remainder is cut to Max(1, cameraCount), taking the first members in the old
                // order. Cut members become single groups in the loop below.
                var kept = item.ChannelNumberList.Where(n => numbers.Contains(n) && !used.Contains(n)).Take(Math.Max(1, cameraCount)).ToList();
                // A group whose channels are all gone is dropped.
                if (kept.Count > 0)
                {
                    kept.ForEach(n => used.Add(n));
                    list.Add(new AcquisitionItem { CurrentNumber = kept[0], ChannelNumberList = kept });
                }
            }
            // New channels, and any cut or unmatched ones, each get their own group in channel
            // list order.
            foreach (Channel ch in channels.Where(ch => !used.Contains(ch.Number)))
            {
                list.Add(new AcquisitionItem { CurrentNumber = ch.Number, ChannelNumberList = new List<int> { ch.Number } });
            }
            return list;
        }

        /// <summary>
        /// The mode is parsed by its name and throws on a missing or unknown name. CameraCount is
        /// required. Groups keep their file order; Sort is not applied.
        /// </summary>
        public static AcquisitionSetting GetInstance(XElement element)
        {
            XNamespace ns = ICMSchemaUtil.NS;
            return new AcquisitionSetting
            {
                AcquisitionMode = (AcquisitionMode)Enum.Parse(typeof(AcquisitionMode), (string)element.Attribute(ns + nameof(AcquisitionMode))),
                CameraCount = (int)element.Attribute(ns + nameof(CameraCount)),
                AcquisitionList = element.Elements(ns + AcquisitionItem.Element_Name).Select(AcquisitionItem.GetInstance).ToList(),
            };
        }

        public XElement GetElement()
        {
            XNamespace ns = ICMSchemaUtil.NS;
            // Groups become child elements in list order, and the mode is written as its enum
            // name, which Enum.Parse reads back.
            XElement element = new XElement(ns + Element_Name, this.AcquisitionList.Select(item => item.GetElement()));
            element.SetAttributeValue(ns + nameof(AcquisitionMode), this.AcquisitionMode);
            element.SetAttributeValue(ns + nameof(CameraCount), this.CameraCount);
            return element;
        }

        public object Clone()
        {
            // The groups are cloned too, so the copy shares no group objects with this setting.
            return new AcquisitionSetting
            {
                AcquisitionMode = this.AcquisitionMode,
                CameraCount = this.CameraCount,
                AcquisitionList = this.AcquisitionList.Select(item => (AcquisitionItem)item.Clone()).ToList(),
            };
        }

        public override string ToString()
        {
            // Example: "SIMULTANEOUS 1:[1,2] 3:[3]".
            return this.AcquisitionMode + " " + string.Join(" ", this.AcquisitionList);
        }
    }
}
