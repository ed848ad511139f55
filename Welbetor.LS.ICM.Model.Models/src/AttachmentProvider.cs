/*
 * Combines a base Attachment with an optional AdditionalAttachment and answers holder, depth,
 * well-count and stage-position questions for that pair. SetAttachment, or the two property
 * setters, stores the pair. The holder list, depth, holder thickness, well-count method and usable
 * container list then prefer the additional attachment and fall back to the base one. Type, ID,
 * name, incubation mode, gaskets and the restriction values always come from the base. Several
 * members read AppModel.CurrentInstance for the gasket choice, system parameters and test points,
 * so that shared instance must be ready before they run.
 */
namespace Welbetor.LS.ICM.Model.Models
{
	using Welbetor.LS.ICM.Models.ModelData.Schema;
	using Welbetor.LS.ICM.Models.ModelData.Primitive;
	using System.Data;
	using System.Windows.Resources;
	using Welbetor.LS.ICM.Models.ModelData;
	using System;
	using System.Collections.Generic;
	using System.Linq;

	/// <summary>
	/// Measurement Attachment data provider
	/// </summary>
    [Serializable]
    public class AttachmentProvider : IDisposable
    {
		/// <summary>Serialize Guard Event for EmittableObservableCollection</summary>
		[field: NonSerialized]
		public event Action AttachedAttachmentAndAddtionalAttachment = () => { };
		/// <summary>Serialize Guard Event for EmittableObservableCollection</summary>
		[field: NonSerialized]
		public event Action<AdditionalAttachment> AttachedAdditionalAttachment = (item) => { };

        /// <summary>
        /// Base attachment; many getters below dereference it unchecked, so it must be set before
        /// they are read.
        /// </summary>
        private Attachment attachment = null;
        /// <summary>
        /// Optional second attachment; null means the base attachment alone describes the holders.
        /// </summary>
        private AdditionalAttachment additionalAttachment = null;

        public Attachment Attachment
        {
            get { return attachment; }
            set { this.attachment = value; }
        }
        public AdditionalAttachment AdditionalAttachment
        {
            get { return additionalAttachment; }
            set { this.additionalAttachment = value; }
        }

        /// <summary>
        /// Computed properties from here on carry XmlIgnore, so only Attachment and
        /// AdditionalAttachment hold state in XML; this one needs Attachment to be non-null.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore()]
        public EAttachmentType AttachmentType { get { return this.Attachment.AttachmentType; } }
        [System.Xml.Serialization.XmlIgnore()]
        public string ID { get { return this.Attachment.ID; } }
        [System.Xml.Serialization.XmlIgnore()]
        public List<HolderInfo> HolderInfoList
        {
            get
            {
                // The additional list is used only when a base attachment is also present; an
                // additional attachment with no base yields null.
                if ((this.AdditionalAttachment != null) && (this.Attachment != null))
                    return this.AdditionalAttachment.HolderInfoList;
                else if (this.Attachment != null)
                    return this.Attachment.HolderInfoList;
                else
                    return null;
            }
        }
        [System.Xml.Serialization.XmlIgnore()]
        /// <summary>
        /// Depth in millimeter.
        /// depth means the distance from the top of the mounting jig to the acquisition plane. 
        /// The depth is set as attachment data in the management software, 
        /// and it is acquired as required at the time of LiveVideo or measurement. 
        /// </summary>
        public decimal Depth_mm
        {
            get
            {

                // Unlike HolderInfoList this getter does not check Attachment, so with no
                // additional attachment the base must be set.
                if (this.AdditionalAttachment != null)
                    return this.AdditionalAttachment.TechingPlaneOffset;
                else
                    return this.Attachment.TechingPlaneOffset;
            }
        }
        [System.Xml.Serialization.XmlIgnore()]
        public decimal SampleHoldingSurfaceFromBottom_mm
        {
            get
            {
                if (this.AdditionalAttachment != null)
                    return this.AdditionalAttachment.HolderBottomThickness;
                else
                    return this.Attachment.HolderBottomThickness;
            }
        }
        [System.Xml.Serialization.XmlIgnore()]
        public decimal BottomFromJigObsOrg_mm
        {
            // Negated depth: a Depth_mm of 12 gives -12.
            get { return -Depth_mm; }
        }
        [System.Xml.Serialization.XmlIgnore()]
        public EIncubationMode IncubationMode
        {
            get { return this.Attachment.IncubationMode; }
        }
        [System.Xml.Serialization.XmlIgnore()]
        public string Name
        {
            get { return this.Attachment.ProductInformation.Name; }
        }
        [System.Xml.Serialization.XmlIgnore()]
        public string Description
        {
            get { return this.Attachment.ProductInformation.Description; }
        }

        [System.Xml.Serialization.XmlIgnore()]
        public EWellCountMethod WellCountMethod
        {
            // Additional attachment's method when present, otherwise the base one; GetWellsCount
            // and GetColRowCount branch on this value.
            get { return this.AdditionalAttachment == null ? this.Attachment.WellCountMethod : this.AdditionalAttachment.WellCountMethod; }
        }

        [System.Xml.Serialization.XmlIgnore()]
        public List<HolderItemType> UsableContainerTypeList
        {
            get
            {
                if ((this.AdditionalAttachment != null) && (this.Attachment != null))
                    return this.AdditionalAttachment.UsableContainerTypeList;
                else if (this.Attachment != null)
                    return this.Attachment.UsableContainerTypeList;
                else
                    return null;
            }
        }

        [System.Xml.Serialization.XmlIgnore()]
        public CoverGlassChamberGasket[] CoverGlassChamberGasket
        {
            get { return this.Attachment.CoverGlassChamberGasket; }
        }

        /// <summary>
        /// Gets the name of the holder.
        /// </summary>
        /// <param name="loadedAttachment">The loaded attachment.</param>
        /// <param name="loadedAdditionalAttachment">The loaded additional attachment.</param>
        /// <param name="useSuffix">Use suffix if true.</param>
        /// <returns>Holder name string</returns>
        public static string GetHolderName(Attachment loadedAttachment, AdditionalAttachment loadedAdditionalAttachment, bool useSuffix)
        {
            // Returns an empty string with no base attachment; when an additional attachment
            // exists its name is returned alone and useSuffix is ignored.
            if (loadedAttachment != null)
            {
                if (loadedAdditionalAttachment == null)
                {
                    string suffix = "";
                    if (useSuffix)
                        suffix = (loadedAttachment.AttachmentType == EAttachmentType.DEV_ATTCH_CHAMBERED) ? " Chambered Type" : " All Wells Imaging Type";

                    return loadedAttachment.ToString() + suffix;
                }
                else
                    return loadedAdditionalAttachment.ToString();
            }
            else
                return "";
        }

        /// <summary>
        /// Sets the attachment.
        /// </summary>
        /// <param name="parameterAttachment">The parameterAttachment.</param>
        /// <param name="prameterAdditionalAttachment">The prameterAdditionalAttachment.</param>
        public void SetAttachment(Attachment parameterAttachment, AdditionalAttachment prameterAdditionalAttachment)
        {
            this.attachment = parameterAttachment;
            this.additionalAttachment = prameterAdditionalAttachment;

            // Raised after both fields are assigned so handlers see the new pair; Dispose sets
            // this event to null, so the method must not be called after Dispose.
            this.AttachedAttachmentAndAddtionalAttachment();
        }

        public decimal GetSampleHoldingSurfaceDifferenceFromJig_mm(SampleContainer container)
        {
            // Starts from the holder thickness and replaces it with the gasket's own surface
            // height when the attachment lists gaskets and one matches the gasket type chosen in
            // the measurement context.
            decimal returnHeightDiff_mm = this.SampleHoldingSurfaceFromBottom_mm;
            if (this.CoverGlassChamberGasket != null)
            {
                var gasketType = AppModel.CurrentInstance.MeasurementContextViewModel.CoverGlassChamberGasketType;
                // SingleOrDefault throws if two entries share the gasket type; when none match
                // the holder surface height is kept.
                var gasket = this.CoverGlassChamberGasket.SingleOrDefault(g => g.GasketType == gasketType);
                if (gasket != null)
                    returnHeightDiff_mm = gasket.SampleHoldingSurfaceFromBottom_mm;
            }

            // Example: depth 10 and surface height 1.2 give -10 + GeneralDishesBottomOffset_mm +
            // 1.2.
            var returnValue = this.BottomFromJigObsOrg_mm + Dish.GeneralDishesBottomOffset_mm + returnHeightDiff_mm;
            return returnValue;
        }

        /// <summary>
        /// The holder of the well: for a stack plate, wellNumber counts from 1 and picks that
        /// holder; for any other attachment the first holder is returned.
        /// </summary>
        public HolderInfo GetCurrentSampleHolder(int wellNumber)
        {
            if (this.AttachmentType == EAttachmentType.StackPlate)
            {
                // Well 1 maps to index 0; a number outside 1..Count makes the list indexer throw.
                return this.HolderInfoList[wellNumber - 1];
            }
            // First throws when the holder list is empty.
            return this.HolderInfoList.First();
        }

        /// <summary>
        /// The obstacles of the holder's lens access window, each as the inset [mm] it takes from
        /// the one window edge it is nearest to (the side that loses the least of the window).
        /// </summary>
        public List<RestrictRange> GetObstacleList(HolderInfo holderInfo)
        {
            var width = holderInfo.LensAccessWindowSize.X;
            var height = holderInfo.LensAccessWindowSize.Y;
            var list = new List<RestrictRange>();
            foreach (var obstacle in holderInfo.ObstacleList)
            {
                // Each value is how much of the window is lost if the obstacle is cut off from
                // that side: from the left edge to the obstacle's far side, and so on.
                var left = obstacle.Left + obstacle.Width;
                var right = width - obstacle.Left;
                var top = obstacle.Top + obstacle.Height;
                var bottom = height - obstacle.Top;
                // Example: window 10 x 8, obstacle Left 1, Width 2, Top 3, Height 2 gives left 3,
                // right 9, top 5, bottom 5, so min is 3.
                var min = new[] { left, right, top, bottom }.Min();
                var range = new RestrictRange();
                // Ties go to the first match in the order left, right, top, bottom; only one side
                // of each range is set.
                if (min == left) range.Left = left;
                else if (min == right) range.Right = right;
                else if (min == top) range.Top = top;
                else range.Bottom = bottom;
                list.Add(range);
            }
            return list;
        }

        /// <summary>
        /// The stage centre offset [μm] of the system setting, or zero for a container that does
        /// not ask for stage centre correction.
        /// </summary>
        public static Coord GetStageCenterOffsetFromSystemSetting(bool doStageCenterCorrection, OtherSystemParameters systemParameters)
        {
            // Built from the stage centre X and Y of the system parameters passed in;
            // systemParameters is read only when correction is requested.
            return doStageCenterCorrection ? new Coord { X = systemParameters.StageCenterOffsetX, Y = systemParameters.StageCenterOffsetY } : new Coord();
        }

        /// <summary>細胞採取で、ウェルの縁から離す距離[mm]</summary>
        public decimal GetRestrictionDistanceWell()
        {
            return this.Attachment.RestrictionDistanceWell;
        }

        /// <summary>細胞採取で、採取範囲の判定に使う撮影範囲の倍率</summary>
        public decimal GetRestrictionImageAreaScale()
        {
            return this.Attachment.RestrictionImageAreaScale;
        }

        /// <summary>細胞採取で設定できる Z の下限[μm]</summary>
        public decimal GetRestrictionMinimumZBottom()
        {
            return this.Attachment.RestrictionMinimumZBottom;
        }

        /// <summary>細胞採取で設定できる Z の上限[μm]</summary>
        public decimal GetRestrictionMaximumZTop()
        {
            return this.Attachment.RestrictionMaximumZTop;
        }

        /// <summary>
        /// Gets wells count value.
        /// </summary>
        /// <returns>wells count value.</returns>
        public int GetWellsCount(SampleContainer sampleContainer)
        {
            int count = 1;

            switch (this.WellCountMethod)
            {
                case EWellCountMethod.HolderCount:
                    count = this.HolderInfoList.Count;
                    break;
                case EWellCountMethod.ContainerWellCount:
                    // Example: a container with 4 wells and a first holder with 2 container sites
                    // gives 8; a container without IWellHandling falls back to the holder count.
                    count = sampleContainer is IWellHandling ? (sampleContainer as IWellHandling).WellCount * this.HolderInfoList[0].ContainerSites.Count : this.HolderInfoList.Count;
                    break;
                case EWellCountMethod.Single:
                    count = 1;
                    break;
                default:
                    throw new NotImplementedException("GetWellCount2()関数に、EWellCountMethod. の実装されていない値が渡されました。");
            }

            return count;
        }

        /// <summary>
        /// Gets wells count Col value.
        /// </summary>
        /// <returns>wells count value.</returns>
        public Tuple<int, int> GetColRowCount(SampleContainer sampleContainer)
        {
            int col = 1;
            int row = 1;

            switch (this.WellCountMethod)
            {
                case EWellCountMethod.HolderCount:
                    col = this.HolderInfoList.Count;
                    break;
                case EWellCountMethod.ContainerWellCount:
                    // Columns multiply by the first holder's site count while rows do not: 3
                    // columns, 2 rows and 2 sites give (6, 2). A container without IWellHandling
                    // gives (1, 1), unlike GetWellsCount.
                    col = sampleContainer is IWellHandling ? (sampleContainer as IWellHandling).ColumnCount * this.HolderInfoList[0].ContainerSites.Count : 1;
                    row = sampleContainer is IWellHandling ? (sampleContainer as IWellHandling).RowCount : 1;
                    break;
                case EWellCountMethod.Single:
                    col = 1;
                    break;
                default:
                    throw new NotImplementedException("GetColRowCount()関数に、EWellCountMethod. の実装されていない値が渡されました。");
            }

            return new Tuple<int, int>(col, row);
        }

        /// <summary>
        /// Well移動時にZが下がるか。Zが下がる場合はFalseを返す。暗にZが上がるケースのみTrueを返す。
        /// </summary>
        public bool IsZposDownWhenWellMoving(Coord oldCoord, Coord newCoord)
        {
            if (this.AttachmentType == EAttachmentType.DEV_ATTCH_CHAMBERED || this.AttachmentType == EAttachmentType.DEV_ATTCH_WELLOBS)
            {
                // Chambered and well-observation types without an additional attachment always
                // return false.
                if (this.AdditionalAttachment == null)
                {
                    return false;
                }
                else
                {
                    if (this.AdditionalAttachment.ID == AdditionalAttachment.ID_3Dish)
                        return true;
                    else if (this.AdditionalAttachment.ID == AdditionalAttachment.ID_4Slide)
                    {
                        var holder = this.AdditionalAttachment.HolderInfoList.First();
                        // For each coordinate, keeps the container sites whose origin X lies to
                        // its right.
                        var oldHolderItems = holder.ContainerSites.Where(item => oldCoord.X < item.Origine.X).ToList();
                        var newHolderItems = holder.ContainerSites.Where(item => newCoord.X < item.Origine.X).ToList();

                        // A coordinate past every site returns false.
                        if (oldHolderItems == null || newHolderItems == null || oldHolderItems.Count == 0 || newHolderItems.Count == 0)
                            return false;

                        // Picks the nearest site to the right; Single throws if two sites share
                        // that smallest origin X.
                        var oldMinItem = oldHolderItems.Single(item => item.Origine.X == oldHolderItems.Min(item2 => item2.Origine.X));
                        var newMinItem = newHolderItems.Single(item => item.Origine.X == newHolderItems.Min(item2 => item2.Origine.X));
                        // Example: sites at X 10, 20 and 30, old X 5 and new X 15 select sites 10
                        // and 20, so the result is true; old X 12 and new X 15 both select 20,
                        // giving false.
                        return oldMinItem != newMinItem;
                    }
                    else
                        return false;
                }
            }
            else
            {// default VesselJig
                // Other types return true only for Dish1, Dish3 and blank.
                return this.AttachmentType == EAttachmentType.Dish1
                    || this.AttachmentType == EAttachmentType.Dish3
                    || this.AttachmentType == EAttachmentType.DEV_ATTCHTYPE_BLANK;
            }
        }

        /// <summary>
        /// Return Lens position of Holder mount attachment test
        /// </summary>
        public List<PointInt> GetAFTestPoint()
        {
            var testPointListMicron = new List<PointInt>();
            //文字盤枠で場合は呼ばれてはいけないため
            if (this.Attachment == null)
                return testPointListMicron;

            decimal holderCenterOffsetX_Micron;//mm
            decimal holderCenterOffsetY_Micron;//mm
            // Fills the holder centre offset, which is in millimetres despite the variable names.
            ImagingProtocolProvider.GetAttachmentPoint(this, out holderCenterOffsetX_Micron, out holderCenterOffsetY_Micron);

            var cs = AppModel.CurrentInstance.SettingProvider.System.OtherSystemParameters;

            //Note2 スライドガラスの中心オフセットを加算
            var holderX = cs.StageCenterOffsetX;
            var holderY = cs.StageCenterOffsetY;

            var offset = FieldStageWrap.CurrentLensXYAdjustment_um;
            var ppm = FieldStageWrap.MicronParPulse;

            // One point is produced per test point in the system settings, in the same order.
            foreach (var offset_um in AppModel.CurrentInstance.SettingProvider.System.SampleContainerTestPointList)
            {
                // Holder Offset
                var point_um_X = offset_um.X + (holderCenterOffsetX_Micron * 1000) + offset.X + holderX;
                var point_um_Y = offset_um.Y + (holderCenterOffsetY_Micron * 1000) + offset.Y + holderY;

                var newPoint = new PointInt();
                // 矩形が出力できるように半画素補正
                newPoint.X = (int)((point_um_X / ppm) + 0.5m);
                newPoint.Y = (int)((point_um_Y / ppm) + 0.5m);

                testPointListMicron.Add(newPoint);
            }

            return testPointListMicron;
        }

        public override string ToString()
        {
            // Needs a base attachment; a missing additional attachment leaves the text after
            // "Additional:" empty.
            return "Base:" + this.Attachment.ToString() + " Additional:" + (this.AdditionalAttachment != null ? this.AdditionalAttachment.ToString() : "");
        }

        /// <summary>
        /// メンバ内に存在する EmittableObservableCollection 型オブジェクトのイベントを解除する
        /// </summary>
        /// <remarks>アタッチメント変更時にモデルを再読込すると PropertyChanged のイベントが加算されてしまい、
        /// 不具合が発生するケースが存在するので、クリアするために追加</remarks>
        public void Dispose()
        {
            // Only this event and the two attachments are cleared; AttachedAdditionalAttachment
            // keeps its handlers.
            this.AttachedAttachmentAndAddtionalAttachment = null;
            this.attachment = null;
            this.additionalAttachment = null;
        }
    }
}
