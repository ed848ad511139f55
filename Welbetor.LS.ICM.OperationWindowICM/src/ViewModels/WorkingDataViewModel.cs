/*
 * Describes one data item in an analysis protocol, such as a channel source, a detection result or
 * an intermediate work item, and builds its name, caption and short caption from its EWorkType.
 * Each instance builds three dictionaries keyed by work type whose lambdas are evaluated on every
 * read, so the text follows the current SourceChannelNo, Index, OwnedMethodCaption and owned
 * detection setting. A static counter numbers instances for ToString, and the two static sentinels
 * LostReference and NotSpecified are recognised by reference.
 */
using GalaSoft.MvvmLight;
using System;
using System.Collections.Generic;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Primitive;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class WorkingDataViewModel : ViewModelBase, ICloneable
    {
        /// <summary>
        /// Assigned from the static counter in the constructor; Clone gives the copy the source's
        /// number plus one.
        /// </summary>
        public int InstanceSerialNo { get; private set; }

        // 新しいインスタンスが生成される度に生成順インデックスの値を覚えておく用変数。
        private static int totalInstanceNewCount = 0;

        private ObjectDetectSettingViewModel ownedObjectDetectSetting;
        public ObjectDetectSettingViewModel OwnedObjectDetectSetting
        {
            get { return ownedObjectDetectSetting; }
            set
            {
                ownedObjectDetectSetting = value;
                RaisePropertyChanged(nameof(OwnedObjectDetectSetting));
            }
        }
        /// <summary>
        /// Requires OwnedObjectDetectSetting to be set.
        /// </summary>
        public string OwnedDetectionsCaption { get { return OwnedObjectDetectSetting.Caption; } }


        private string ownedMethodsCaption;
        public string OwnedMethodCaption
        {
            get { return ownedMethodsCaption; }
            set
            {
                ownedMethodsCaption = value;
                RaisePropertyChanged(nameof(OwnedMethodCaption));
            }
        }

        public EAnalysisObjectType AnalysisObjectType { get; set; }

        public EWorkType WorkType { get; set; }

        /// <summary>
        /// Reference comparison with the shared sentinel, so a clone of it does not count as the
        /// sentinel.
        /// </summary>
        public bool IsLostReference { get { return this == LostReference; } }

        public bool DoseNotSpecified { get { return this == NotSpecified; } }

        private int index;
        public int Index
        {
            get { return index; }
            set
            {
                index = value;
                RaisePropertyChanged(nameof(Index));
                // Caption is raised because Work captions embed the index; Name and ShortCaption
                // also embed it but are not raised here.
                RaisePropertyChanged(nameof(Caption));
            }
        }

        public String InstanceSerialNoStr { get { return ""; } }

        public int SourceChannelNo { get; set; }

        public WorkingDataViewModel()
        {
            // Pre-increment starts numbering at 1.
            this.InstanceSerialNo = ++totalInstanceNewCount;
            InitGetNameByWorkTypeDic();
            InitGetCaptionByWorkTypeDic();
            InitGetShortCaptionByWorkTypeDic();
        }

        // リソース名リソース名取得用Func<>辞書。
        private Dictionary<EWorkType, Func<String>> getNameByWorkTypeDic;

        /// <summary>
        /// Static initializers run in textual order after the counter is set to zero, so this
        /// sentinel and NotSpecified take serial numbers 1 and 2.
        /// </summary>
        public static readonly WorkingDataViewModel LostReference = new WorkingDataViewModel() { WorkType = EWorkType.LostReference };

        public static readonly WorkingDataViewModel NotSpecified = new WorkingDataViewModel() { WorkType = EWorkType.NotSpecified };

        private void InitGetNameByWorkTypeDic()
        {
            // The lambdas capture this instance and run on each read of Name.
            getNameByWorkTypeDic = new Dictionary<EWorkType, Func<String>>
            {
                {
                    EWorkType.ChannelSource,
                    () => AnalysisProtocolNameManager.SRCCH + SourceChannelNo.ToString() },
                {
                    EWorkType.Result,
                    () => OwnedObjectDetectSetting.Name },
                {
                    EWorkType.Work,
                    () =>
                    {
                        // Only the Work entry tolerates a missing detection setting; the Result
                        // entry needs it set.
                        var OwnedDetectionsName = OwnedObjectDetectSetting != null ? OwnedObjectDetectSetting.Name : "";
                        return OwnedDetectionsName + "[" + Index.ToString() + "]" + OwnedMethodCaption;
                    }
                },
                {
                    EWorkType.LostReference,
                    () => "Lost Reference"
                },
                {
                    EWorkType.NotSpecified,
                    () => AnalysisProtocolNameManager.PREVIOUSOUTPUT
                }
            };
        }
        /// <summary>
        /// A work type that is not among the five keys throws KeyNotFoundException. Example: a Work
        /// item with no detection setting, Index 2 and method caption "X" gives "[2]X".
        /// </summary>
        public String Name { get { return getNameByWorkTypeDic[WorkType](); } }

        // キャプション取得用Func<>辞書。
        private Dictionary<EWorkType, Func<String>> getCaptionByWorkTypeDic;

        private void InitGetCaptionByWorkTypeDic()
        {
            // For example, ChannelSource with SourceChannelNo 3 gives "Ch. 3 Source"; both the
            // Result and Work captions need OwnedObjectDetectSetting set.
            getCaptionByWorkTypeDic = new Dictionary<EWorkType, Func<String>>
            {
                {
                    EWorkType.ChannelSource,
                    () => "Ch. " + SourceChannelNo.ToString() + " Source"
                },
                {
                    EWorkType.Result,
                    () => OwnedObjectDetectSetting.Caption + " Result"
                },
                {
                    EWorkType.Work,
                    () => OwnedObjectDetectSetting.Caption + " [" + Index.ToString() + "] " + OwnedMethodCaption
                },
                {
                    EWorkType.LostReference,
                    () => "Lost Reference"
                },
                {
                    EWorkType.NotSpecified,
                    () => "Previous Output"
                }
            };
        }
        public String Caption { get { return getCaptionByWorkTypeDic[WorkType](); } }

        // ショートキャプション取得用Func<>辞書。
        private Dictionary<EWorkType, Func<String>> getShortCaptionByWorkTypeDic;

        private void InitGetShortCaptionByWorkTypeDic()
        {
            // Same keys as the caption dictionary, but without the " Source" suffix and the
            // detection caption for Work, and empty for NotSpecified.
            getShortCaptionByWorkTypeDic = new Dictionary<EWorkType, Func<String>>
            {
                {
                    EWorkType.ChannelSource,
                    () => "Ch. " + SourceChannelNo.ToString()
                },
                {
                    EWorkType.Result,
                    () => OwnedObjectDetectSetting.Caption + " Result"
                },
                {
                    EWorkType.Work,
                    () => "[" + Index.ToString() + "] " + OwnedMethodCaption
                },
                {
                    EWorkType.LostReference,
                    () => "Lost Reference"
                },
                {
                    EWorkType.NotSpecified,
                    () => ""
                }
            };
        }
        /// <summary>
        /// A work type missing from the dictionary throws KeyNotFoundException here as well.
        /// </summary>
        public String ShortCaption { get { return getShortCaptionByWorkTypeDic[WorkType](); } }

        // 注意：例外時に、出力ウィンドウにそのまま表示するためにToString()を上書きしている。変更しないで動作確認願います。
        public override String ToString()
        {
            return "#" + InstanceSerialNo.ToString() + ", " + Name;
        }

        public Object Clone()
        {
            // The copy is shallow, so it shares the owned detection setting and the caption
            // dictionaries with the source.
            var result = (WorkingDataViewModel)MemberwiseClone();
            // Only the copy's number changes; the static counter is not advanced.
            result.InstanceSerialNo = ++result.InstanceSerialNo;
            return result;
        }
    }
}
