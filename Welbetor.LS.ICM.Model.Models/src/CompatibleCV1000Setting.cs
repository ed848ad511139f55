/*
 * Holds a fixed group of numeric settings, each with its current value, allowed range, default and
 * display text, plus send-to and CO2 boost parameter objects. The constructor builds every item
 * with its limits, so a new instance is ready to show and edit without further setup. The
 * properties only pass the stored objects in and out.
 */
namespace Welbetor.LS.ICM.Model.Models
{
	using System;
	using System.ComponentModel;
	using System.Windows;
	using Welbetor.LS.ICM.Models.ModelData.Primitive;

	public class CompatibleCV1000Setting
	{
		private NumericSettingItemBase<int> softFocusMethod;
		private NumericSettingItemBase<decimal> lensEscapeWaitingTimeWhenLowTemp_min;
		private NumericSettingItemBase<decimal> lensEscapePositionWhenLowTemp_mm;
		private NumericSettingItemBase<int> imageJWorkingFileSavingCount;
		private NumericSettingItemBase<int> splitAviRowMovieFileSize_MB;
		private NumericSettingItemBase<int> splitMP4RowMovieFileSize_MB;
		private SendToParameter sendToParameter;
		private Co2ConcentrationBoostParameter co2ConcentrationBoostParameter;

		public NumericSettingItemBase<int> SoftFocusMethod
		{
			get { return softFocusMethod; }
			set { softFocusMethod = value; }
		}

		public NumericSettingItemBase<decimal> LensEscapeWaitingTimeWhenLowTemp_min
		{
			get { return lensEscapeWaitingTimeWhenLowTemp_min; }
			set { lensEscapeWaitingTimeWhenLowTemp_min = value; }
		}

		public NumericSettingItemBase<decimal> LensEscapePositionWhenLowTemp_mm
		{
			get { return lensEscapePositionWhenLowTemp_mm; }
			set { lensEscapePositionWhenLowTemp_mm = value; }
		}

		/// <summary>
		/// Gets or sets ImageJWorkingFileSavingCount value.
		/// </summary>
		public NumericSettingItemBase<int> ImageJWorkingFileSavingCount
		{
			get { return imageJWorkingFileSavingCount; }
			set { imageJWorkingFileSavingCount = value; }
		}

		/// <summary>
		/// Gets or sets SplitMovieFileSize_MB value.
		/// </summary>
		public NumericSettingItemBase<int> SplitAviRowMovieFileSize_MB
		{
			get { return splitAviRowMovieFileSize_MB; }
			set { splitAviRowMovieFileSize_MB = value; }
		}

		/// <summary>
		/// Gets or sets SplitMovieFileSize_MB value.
		/// </summary>
		public NumericSettingItemBase<int> SplitMP4RowMovieFileSize_MB
		{
			get { return splitMP4RowMovieFileSize_MB; }
			set { splitMP4RowMovieFileSize_MB = value; }
		}

		/// <summary>
		/// Gets or sets SendToParameter value.
		/// </summary>
		public SendToParameter SendToParameter
		{
			get { return sendToParameter; }
			set { sendToParameter = value; }
		}

		/// <summary>
		/// Gets or sets CO2 concentration boost parameter.
		/// </summary>
		public Co2ConcentrationBoostParameter Co2ConcentrationBoostParameter
		{
			get { return co2ConcentrationBoostParameter; }
			set { co2ConcentrationBoostParameter = value; }
		}

		public CompatibleCV1000Setting()
		{
			// Local limits shared by the lens escape position range below: 23 as its maximum and
			// 17 as the base of its minimum.
			decimal maxLiftedZHeightCV1000 = 23;    // 90mmを超えるホルダは未対応
			decimal minOriginOffsetCV1000 = 17; // 1.5mm以上のカバーグラスを使うならExtraオフセットは17以上にすべきではない

			this.softFocusMethod = new NumericSettingItemBase<int>()
			{
				Value = 1,
				Maximum = 2,
				Minimum = 1,
				Default = 1,
				Attribute = new ItemAttr() { Name = "1: Simple , 2: Fitting " }
			};

			// No Maximum is set here. Value starts at 0, which the description says skips the lens
			// escape, while Default is 5.
			this.lensEscapeWaitingTimeWhenLowTemp_min = new NumericSettingItemBase<decimal>()
			{
				Minimum = 0,
				Default = 5,
				Value = 0,
				Attribute = new ItemAttr()
				{
					Caption = "Lens Escape Waiting Time When Low Temp Attachment",
					Description = "Minimum waiting time (minutes) to execute the lens escape process on the time-lapse waiting when using the low temperature attachment. if value=0, do not process.",
					Unit = "minutes"
				}
			};

			// Allowed range is 18 (17 + 1) to 23, with 20 as both start value and default.
			this.lensEscapePositionWhenLowTemp_mm = new NumericSettingItemBase<decimal>()
			{
				Maximum = maxLiftedZHeightCV1000,   // 90mmを超えるホルダは未対応
				Minimum = minOriginOffsetCV1000 + 1,    // 1.5mm以上のカバーグラスを使うならExtraオフセットは17以上にすべきではない
				Default = 20,
				Value = 20,
				Attribute = new ItemAttr()
				{
					Caption = "Lens Escape Position [mm] When Low Temp Attachment",
					Description = "Lens escape position [mm] on the time-lapse waiting when using the low temperature attachment.",
					Unit = "mm"
				}
			};

			// Counted in days per the caption: files older than the chosen 1 to 30 days are
			// removed, 7 by default.
			this.imageJWorkingFileSavingCount = new NumericSettingItemBase<int>()
			{
				Maximum = 30,
				Minimum = 1,
				Default = 7,
				Value = 7,
				Attribute = new ItemAttr()
				{
					Name = "ImageJWorkFileSavingCount",
					Caption = "ImageJ working file saving days",
					Description = "Removes the file when over the specified days."
				}
			};

			// The AVI split size may go up to 2048 MB, while the MP4 item below allows up to 4096
			// MB; both have a 10 MB floor.
			this.splitAviRowMovieFileSize_MB = new NumericSettingItemBase<int>()
			{
				Maximum = 2048,
				Minimum = 10,
				Default = 2000,
				Value = 2000,
				Attribute = new ItemAttr()
				{
					Name = "SplitMovieFileSize_MB",
					Caption = "AVI movie file saving size",
					Description = "Splits the file when over the specified size."
				}
			};

			this.splitMP4RowMovieFileSize_MB = new NumericSettingItemBase<int>()
			{
				Maximum = 4096,
				Minimum = 10,
				Default = 4000,
				Value = 4000,
				Attribute = new ItemAttr()
				{
					Name = "SplitMovieFileSize_MB",
					Caption = "MP4 movie file saving size",
					Description = "Splits the file when over the specified size."
				}
			};
			// Both parameter objects are created here so the properties are non-null after
			// construction unless a setter replaces them.
			this.sendToParameter = new SendToParameter();
			this.co2ConcentrationBoostParameter = new Co2ConcentrationBoostParameter();
		}
	}
}
