/*
 * Holds one node of an analysis workflow for display, which can be a source channel, a detection
 * result, an intermediate work step or one of two shared placeholder instances. Name, Caption and
 * ShortCaption are not stored. Each one looks up the current WorkType in a dictionary of lambdas
 * built by the constructor, and the lambda reads the instance's current properties, such as
 * SourceChannelNo, Index, OwnedObjectDetectSetting and OwnedMethodCaption. A static counter gives
 * every constructed instance a serial number, which ToString shows. Clone makes a shallow copy
 * with a serial number one above the source's.
 */
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using System.Collections.Generic;
using Welbetor.LS.ICM.Model.Models.Analysis;
using System;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{
    public class WorkingDataViewModel : ViewModelBase, ICloneable
    {
        /// <summary>
        /// Shared by all instances and bumped once per constructor call.
        /// </summary>
        private static int totalInstanceNewCount = 0;

        // 下位のViewへシリアル番号をBindingするためのプロパティ
        public int InstanceSerialNo { get; private set; }

        /// <summary>
        /// The three dictionaries must be built here, because every Name, Caption and ShortCaption
        /// read indexes into them.
        /// </summary>
        public WorkingDataViewModel()
        {
            InstanceSerialNo = ++totalInstanceNewCount;
            InitGetNameByWorkTypeDic();
            InitGetCaptionByWorkTypeDic();
            InitGetShortCaptionByWorkTypeDic();
        }
        private ObjectDetectSettingViewModel ownedObjectDetectSetting;

        public ObjectDetectSettingViewModel OwnedObjectDetectSetting
        {
            get { return ownedObjectDetectSetting; }
            set { ownedObjectDetectSetting = value; RaisePropertyChanged(); }
        }

        // 「影響無し」専用のインスタンスをStaticで用意
        public static readonly WorkingDataViewModel LostReference = new WorkingDataViewModel { WorkType = EWorkType.LostReference };
        /// <summary>
        /// Static initializers run in textual order after the counter is set to 0, so LostReference
        /// gets serial 1 and NotSpecified gets serial 2.
        /// </summary>
        public static readonly WorkingDataViewModel NotSpecified = new WorkingDataViewModel { WorkType = EWorkType.NotSpecified };

        /// <summary>
        /// No null check here. OwnedObjectDetectSetting must be set before this is read, and
        /// likewise for the Result and Work captions.
        /// </summary>
        public string OwnedDetectionsCaption { get { return OwnedObjectDetectSetting.Caption; } }
        private string ownedMethodsCaption;

        public string OwnedMethodCaption
        {
            get { return ownedMethodsCaption; }
            set { ownedMethodsCaption = value; RaisePropertyChanged(); }
        }

        public EAnalysisObjectType AnalysisObjectType { get; set; }

        public EWorkType WorkType { get; set; }

        /// <summary>
        /// These tests compare references, so only the two static instances match, not clones or
        /// other objects with the same WorkType.
        /// </summary>
        public bool IsLostReference { get { return this == LostReference; } }
        public bool DoseNotSpecified { get { return this == NotSpecified; } }

        #region プロパティ

        public int Index
        {
            get { return index; }
            // Caption is raised too, because the Work caption includes Index.
            set { index = value; RaisePropertyChanged("Index"); RaisePropertyChanged("Caption"); }
        }
        private int index;

        public string InstanceSerialNoStr
        {
            get
            {
                return "";
            }
        }

        #endregion プロパティ

        public int SourceChannelNo { get; set; }

        Dictionary<EWorkType, Func<string>> getNameByWorkTypeDic;
        private void InitGetNameByWorkTypeDic()
        {
            // For Work, a setting named A with Index 2 and method caption Blur gives "A[2]Blur".
            // This is the only entry that allows a null setting, in which case it gives "[2]Blur".
            getNameByWorkTypeDic = new Dictionary<EWorkType, Func<string>>()
            {
                {EWorkType.ChannelSource,              () => { return AnalysisProtocolNameManager.SRCCH+SourceChannelNo.ToString(); } },
                {EWorkType.Result,              () => { return OwnedObjectDetectSetting.Name; } },
                {EWorkType.Work,                () => { string a = OwnedObjectDetectSetting == null ? "" : OwnedObjectDetectSetting.Name; return a + "[" + Index + "]" + OwnedMethodCaption; } },
                {EWorkType.LostReference,       () => { return "Lost Reference"; }},
                {EWorkType.NotSpecified,        () => { return AnalysisProtocolNameManager.PREVIOUSOUTPUT; }}
            };
        }

        public string Name
        {
            // A WorkType outside the five keys throws KeyNotFoundException here and in Caption and
            // ShortCaption.
            get { return getNameByWorkTypeDic[WorkType](); }
        }

        Dictionary<EWorkType, Func<string>> getCaptionByWorkTypeDic;
        private void InitGetCaptionByWorkTypeDic()
        {
            // For ChannelSource with SourceChannelNo 3, this gives "Ch. 3 Source".
            getCaptionByWorkTypeDic = new Dictionary<EWorkType, Func<string>>()
            {
                {EWorkType.ChannelSource,              () => { return "Ch. " + SourceChannelNo.ToString() + " Source"; } },
                {EWorkType.Result,              () => { return OwnedObjectDetectSetting.Caption + " Result"; } },
                {EWorkType.Work,                () => { return OwnedObjectDetectSetting.Caption + " [" + Index +"] "+ OwnedMethodCaption; } },
                {EWorkType.LostReference,       () => { return "Lost Reference"; } },
                {EWorkType.NotSpecified,        () => { return "Previous Output"; } }
            };
        }

        public string Caption
        {
            get { return getCaptionByWorkTypeDic[WorkType](); }
        }

        Dictionary<EWorkType, Func<string>> getShortCaptionByWorkTypeDic;
        private void InitGetShortCaptionByWorkTypeDic()
        {
            getShortCaptionByWorkTypeDic = new Dictionary<EWorkType, Func<string>>()
            {
                {EWorkType.ChannelSource,              () => { return "Ch. " + SourceChannelNo.ToString(); } },
                {EWorkType.Result,              () => { return OwnedObjectDetectSetting.Caption + " Result"; } },
                {EWorkType.Work,                () => { return "[" + Index +"] "+ OwnedMethodCaption; } },
                {EWorkType.LostReference,       () => { return "Lost Reference"; } },
                {EWorkType.NotSpecified,        () => { return ""; } }
            };
        }

        public string ShortCaption
        {
            get { return getShortCaptionByWorkTypeDic[WorkType](); }
        }

        public override string ToString()
        {
            // LostReference prints as "#1, Lost Reference".
            return "#" + InstanceSerialNo.ToString() + ", " + Name;
        }


        public object Clone()
        {
            // MemberwiseClone copies the dictionary references, and their lambdas are bound to the
            // source. So the clone looks up its own WorkType, but the lambda reads the source's
            // Index, channel, setting and method caption.
            var cloned = (WorkingDataViewModel)MemberwiseClone();
            // The serial number comes from the source and not from the counter, so it may match
            // another instance's number.
            cloned.InstanceSerialNo = cloned.InstanceSerialNo + 1;

            return cloned;
        }
    }
}
