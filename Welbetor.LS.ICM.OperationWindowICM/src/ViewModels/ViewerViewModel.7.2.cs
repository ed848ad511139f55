/*
 * Loads viewer images from the measurement's image database for whichever viewer tab is active.
 * Each DataBaseAccess method prepares a caller-supplied cursor and hands it to GetImage, which
 * returns a ViewerImageData bundle. The cursor gets its Z index or MIP/SUM flags from
 * viewZImageType, plus a field, well or Z index for its tab. GetImageFromImageDataBase uses the
 * selected tab and tile state to decide whether to load and at which reduced scale. It routes
 * through GetImageWrap, which builds per-channel MIP/SUM projections during analysis instead of
 * reading the database. The methods read shared state such as currentDataBaseJobNumber, the cursor
 * field and viewZImageType, so these must be set before calling.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows;
using GalaSoft.MvvmLight;
using Welbetor.LS.ICM.Analysis.DBManager;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.OperationWindowICM.Controls;
using Welbetor.LS.ICM.Util;
using Welbetor.LS.ICM.OperationWindowICM.Views;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Model.Models.Function;
using System.Runtime.CompilerServices;
using System.Linq;
using Welbetor.LS.ICM.Models.ModelData.Data;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.OperationWindowICM.ViewModels
{	
	public partial class ViewerViewModel : ViewModelBase
	{
		/// <summary>
		/// どのような画像が開かれているのかを指定するための辞書
		/// </summary>
		public static Dictionary<ZImageType, ZTargetType[]> viewZImageConvertZTargetTypeDic =
			new Dictionary<ZImageType, ZTargetType[]>()
			{
								{ZImageType.Z,new ZTargetType[]{  ZTargetType.Channel,ZTargetType.Z,} },
								{ZImageType.MIP ,new ZTargetType[] { ZTargetType.MIP } },
								{ZImageType.SUM ,new ZTargetType[] { ZTargetType.SUM } },
			};

		/// <summary>
		/// Reverse of the map above. Channel and Z both map to ZImageType.Z, so Channel maps to Z
		/// and back to {Channel, Z}, while MIP and SUM map one-to-one.
		/// </summary>
		public static Dictionary<ZTargetType, ZImageType> viewZTargetConvertZImageTypeDic =
			new Dictionary<ZTargetType, ZImageType>()
			{
								{ ZTargetType.Channel,ZImageType.Z},
								{ ZTargetType.Z,ZImageType.Z} ,
								{ ZTargetType.MIP,ZImageType.MIP} ,
								{ ZTargetType.SUM,ZImageType.SUM} ,

			};

		#region Command

		/// <summary>
		/// Holds the result of one database read as returned by GetImage: the images, their
		/// regions, the Z series and the cursor used for the read.
		/// </summary>
		private class ViewerImageData {
			public List<YCVImage> Images;
			public List< YRegions> Regions;

			public int[] ZSeries;

			public ImageCursor Cursor_local;
		}




		#endregion

		/// <summary>
		/// データベースとサムネイルチャートの処理完了を待つ
		/// </summary>
		private void WaitForDataBaseCompleted()
		{
			// The original priority is saved so it can be restored after the wait. Lowering it
			// leaves more CPU time to other threads while this one polls.
			var priority = Thread.CurrentThread.Priority;
			Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
			do
			{
				// Because this is a do-while, the thread always sleeps at least 100 ms, even when
				// everything is already idle. There is no timeout, so it waits for as long as any
				// condition stays true.
				Thread.Sleep(100);
			} while (!IsDataBaseCompleted
				|| MainViewModel.Current.ThumbnailChartViewModel1.IsBusy
				|| MainViewModel.Current.ThumbnailChartViewModel2.IsBusy
				|| MainViewModel.Current.ThumbnailChartViewModel3.IsBusy);
			// Pending UI messages are pumped once, before the original priority is restored.
			UIThreadUtil.DoEvents();
			Thread.CurrentThread.Priority = priority;
		}

		#region DBからイメージをもらう 現在表示しているタイプに応じて読み込み部を変えている。

		private List<YCVImage> GetImageFromImageDataBase(ImageCursor cursor)
		{

			// With no measurement loaded there is nothing to read, so callers must treat null as
			// nothing to draw.
			if(measurement == null) {
				return null;
			}

#region ViewTabNumber

			if (TabSelection == ViewerTabSelection.ZStack)
			{
				return this.GetImageWrap(cursor, this.ZstackViewerViewModel.ReducedScale, method: YCVImageLoader.BinningMethod.NearestNeighbor);

			}
			else if (TabSelection == ViewerTabSelection.Area)
			{

				// If a tile view model has not yet been built for every field, nothing is loaded.
				if (this.AreaViewerViewModel.ImageTileVMs.Count != this.AreaViewerViewModel.DataBaseArea.Fields.Count)
					return null;

				// currentDataBaseJobNumber is 1-based, so job 1 selects ImageTileVMs[0].
				var tileViewModel = this.AreaViewerViewModel.ImageTileVMs[this.currentDataBaseJobNumber - 1];
				// When this flag is set, the image loads at the current viewer scale regardless of
				// the tile's state.
				if (this.AreaViewerViewModel.IsDataBaceAcessFlag == true)
				{
					return this.GetImageWrap(cursor, AreaViewerViewModel.ReducedScale , method: YCVImageLoader.BinningMethod.NearestNeighbor);
				}

				// A visible tile reloads only if its scale differs from the viewer's or it holds
				// no channel images. For example, a viewer at 0.5 with a tile at 0.25 reloads at
				// 0.5.
				if (this.AreaViewerViewModel.ShowIndexes.Contains(this.currentDataBaseJobNumber))
				{
					// 変更されていないか、既にデータが入っている場合は再度描画する必要はない。
					if (tileViewModel.ReducedScale == this.AreaViewerViewModel.ReducedScale && tileViewModel.ImageStackMerge.ChannelImageDic.Count > 0)
					{
						return null;
					}
					else
					{
						return this.GetImageWrap(cursor, this.AreaViewerViewModel.ReducedScale, method: YCVImageLoader.BinningMethod.NearestNeighbor);
					}
				}
				else
				{

					// An off-screen tile that already has images is reloaded at the last key of
					// DecodeLevelDic unless it is already at that scale. An off-screen tile that
					// was never loaded returns null and stays empty.
					if (tileViewModel.ReducedScale == this.AreaViewerViewModel.DecodeLevelDic.Last().Key)
					{
						// 変更されていないか、既にデータが入っている場合は再度描画する必要はない。
						if (tileViewModel.ImageStackMerge.ChannelImageDic.Count > 0)
							return null;
					}
					if (tileViewModel.ImageStackMerge.ChannelImageDic.Count > 0)
						return this.GetImageWrap(cursor, this.AreaViewerViewModel.DecodeLevelDic.Last().Key, method: YCVImageLoader.BinningMethod.NearestNeighbor);	// 表示サイズが1割った時はDBに保持している一番表示サイズが小さい画像を参考
					else
						return null;
				}
			}
			else if (TabSelection == ViewerTabSelection.WellPlate)
			{


				// Single-well access loads directly at the viewer scale and skips every tile check
				// below.
				if (this.WellPlateViewerViewModel.IsOneWellChangeAccess)
				{
					return this.GetImageWrap(cursor, this.WellPlateViewerViewModel.ReducedScale, method: YCVImageLoader.BinningMethod.NearestNeighbor); // 判定用画像で行う為タイルビューでは以下の読み込みを行わない 
				}


				{
					var tileViewModel = this.WellPlateViewerViewModel.ImageTileVMs[this.currentDataBaseJobNumber - 1];
					if (
						this.WellPlateViewerViewModel.ShowIndexes.Contains(tileViewModel.Index))
					{
						if (tileViewModel.ReducedScale == this.WellPlateViewerViewModel.ReducedScale && tileViewModel.ImageStackMerge.ChannelImageDic.Count > 0)
							return null;
						else
							return this.GetImageWrap(cursor, this.WellPlateViewerViewModel.ReducedScale, method: YCVImageLoader.BinningMethod.NearestNeighbor);
					}
					else
					{
						// The off-screen rule matches the area tab: keep images already at the
						// last DecodeLevelDic key, otherwise reload existing images at that key.
						if (tileViewModel.ReducedScale == this.WellPlateViewerViewModel.DecodeLevelDic.Last().Key)
						{
							if (tileViewModel.ImageStackMerge.ChannelImageDic.Count > 0)
								return null;
						}
						if (tileViewModel.ImageStackMerge.ChannelImageDic.Count > 0)
							return this.GetImageWrap(cursor, this.WellPlateViewerViewModel.DecodeLevelDic.Last().Key, method: YCVImageLoader.BinningMethod.NearestNeighbor);
						else
							return null;
					}
				}
			}
			else if (TabSelection == ViewerTabSelection.Thumbnail)
			{
				return this.GetImageWrap(cursor, this.ThumbnailViewerViewModel.ReducedScale, method: YCVImageLoader.BinningMethod.NearestNeighbor);
			}
			else
			{
				// Any other tab loads at the default full scale of 1.0.
				return this.GetImageWrap(cursor);
			}
#endregion
		}

		/// <summary>
		/// 特異的な画像の場合は特殊な読み方をし不遇の場合はそのまま読み込む
		/// </summary>
		/// <param name="cursor"></param>
		/// <param name="reducedScale"></param>
		/// <returns></returns>
		private List<YCVImage> GetImageWrap(ImageCursor cursor, double reducedScale = 1.0, YCVImageLoader.BinningMethod method = YCVImageLoader.BinningMethod.NearestNeighbor)
		{
			// Without an image database on the recording items, no image can be produced.
			if(measurement.RecordingItems.ImageDatabase == null) {
				return null;
			}

			// Projections are built here only when analysis mode is not Off, Z series settings
			// exist and the cursor asks for MIP or SUM. Every other case falls through to the
			// plain database read at the end.
			bool isMeasure = MainViewModel.Current.MeasurementContextViewModel.AnalysisMode.Status != EAnalysisMode.Off;
			// A Mip or Sum flag that is null counts as false.
			bool mip = cursor.Mip.HasValue ? cursor.Mip.Value : false;
			bool sum = cursor.Sum.HasValue ? cursor.Sum.Value : false;
			var zseries = measurement.Protocol.Analysis.AnalysisProtocol.AnalysisSequenceSetting.ZSeries.ItemValues;
			//Zseriesが遅い問題の解決
			//MIP/SUMのセットアップを早める。

			if(isMeasure &&
				zseries != null &&
				(mip || sum)) {
				var imageList = new List<YCVImage>();
				foreach(var channel in measurement.ImagingProtocol.Protocol.EnabledChannels) {

					var converter = SelectedProjectionImageConverterCreator.Create(measurement, cursor, channel, true);
					var zstack = converter.Convert();

					YCVImage processedImage = null;
					// If both flags are set, MIP wins.
					if(mip) {
						processedImage = zstack.MIPImage;
					} else if(sum) {
						processedImage = zstack.SumImage;
					}

					// A channel whose converter yields no projection is skipped. The list can
					// therefore have fewer entries than there are enabled channels, or none at
					// all.
					if(processedImage != null) {
						// 輝度補正用画像のMIP,SUMをそのままマージしているのでReducedScaleを適用してMIP,SUM以外と表示サイズを同じにする

						if(reducedScale != 1.0) {
							// With reducedScale 0.5, the projection is resampled by 0.5 using the
							// given binning method before it is added.
							YCVImage scaledImage = YCVImageLoader.GetScaledYCVImage(ref processedImage.data, processedImage.Width, processedImage.Height, processedImage.Description, method, reducedScale);
							imageList.Add(scaledImage);
						} else {
							imageList.Add(processedImage);
						}
					}
				}

				return imageList;
			}
			return measurement.RecordingItems.ImageDatabase.GetImage(cursor, reducedScale, method);
		}

		/// <summary>
		/// DataBaseを参照しa Imageを読み込み。ViewへDataを返す。
		/// 心臓部
		/// </summary>
		/// <param name="cursor_local"></param>
		private ViewerImageData DataBaseAccessImageView(ImageCursor cursor_local)
		{
			// Outside Z mode, the Z index is cleared and exactly one of Mip and Sum is set. In Z
			// mode, the Z index comes from the shared cursor field and falls back to Z_Current
			// when that is null.
			if (viewZImageType != ZImageType.Z)
			{
				cursor_local.Zindex = null;
				cursor_local.Mip = (viewZImageType == ZImageType.MIP);
				cursor_local.Sum = (viewZImageType == ZImageType.SUM);

			}
			else
			{
				cursor_local.Zindex = cursor.Zindex ?? this.Z_Current;
				cursor_local.Mip = false;
				cursor_local.Sum = false;
			}

			return GetImage(cursor_local, true);
		}

		/// <summary>
		/// DataBaseを参照し、Zのスタックだけ処理
		/// </summary>
		/// <param name="cursor_local"></param>
		/// <param name="index"></param>
		/// <returns></returns>
		private ViewerImageData DataBaseAccessZStack(ImageCursor cursor_local, int index)
		{
			// Only the Z index is forced, and the cursor's Mip and Sum flags are left as they are.
			cursor_local.Zindex = index;

			return GetImage(cursor_local, false);
		}

		private ViewerImageData DataBaseAccessChannel(ImageCursor cursor_local)
		{
			if (viewZImageType != ZImageType.Z)
			{
				cursor_local.Zindex = null;
				cursor_local.Mip = (viewZImageType == ZImageType.MIP);
				cursor_local.Sum = (viewZImageType == ZImageType.SUM);

			}
			else
			{
				cursor_local.Zindex = cursor.Zindex ?? this.Z_Current;
				cursor_local.Mip = false;
				cursor_local.Sum = false;
			}
			return GetImage(cursor_local, false);
		}

		private ViewerImageData DataBaseAccessArea(ImageCursor cursor_local, int i)
		{
			// An empty ShowIndexes list means there is nothing to show, so nothing is read.
			if (this.AreaViewerViewModel.ShowIndexes.Count == 0) return null; //ファイル形式が対応していない場合に表示する項目がない


			var writableBitmaps = new List<YCVImage>();

			if (viewZImageType != ZImageType.Z)
			{
				cursor_local.Zindex = null;
				cursor_local.Mip = (viewZImageType == ZImageType.MIP);
				cursor_local.Sum = (viewZImageType == ZImageType.SUM);

			}
			else
			{
				// Unlike the image view, this has no Z_Current fallback, so the Z index can stay
				// null.
				cursor_local.Zindex = cursor.Zindex;
				cursor_local.Mip = false;
				cursor_local.Sum = false;
			}

				// OW起動時に10Xで計測した画像を24Xで確認できるように表示サイズを1固定にして画像を取得する。といってもめったに起きないケースだと思うので禁則で起動時のみならほぼ影響ないかもしれない。
			switch (measurementContextViewModel.RecordingMode.Status)
			{
				case ERecordingMode.DuringMeasurement:
				case ERecordingMode.AfterMeasurement:
				case ERecordingMode.GotoMeasurement:
					this.AreaViewerViewModel.ReducedScale = 1;
					break;
			}

			// マルチサイトに対応する場合現在のFieldIndexが今のデザイン（コントロールの配置次第）だとFieldIndexがエラーを吐く。 (今のままのデザインのみを考えると）
			int jobIndex = currentDataBaseJobNumber;
			// jobIndex is 1-based into FieldIndexes. Any exception here, such as a job number
			// beyond the list, is logged and turns into a null result.
			try
			{
				cursor_local.FieldIndex = this.AreaViewerViewModel.FieldIndexes[jobIndex - 1];
			}
			catch (Exception ex)
			{
				Provider.Current.WriteLog(new HandledException() { InnerException = ex, Information = "AreaViewer FieldIndexes Error" });
				return null;
			}

			return GetImage(cursor_local, false);
		}


		/// <summary>
		/// DataBaseをから画像を読み込み、Imageへのセットアップとそのデータを返している。
		/// </summary>
		/// <param name="cursor_local"></param>
		/// <param name="i"></param>
		/// <returns></returns>
		private ViewerImageData DataBaseAccessWellPlate(ImageCursor cursor_local, int i)
		{
			var returnParameter = new ViewerImageData();

			// Under single-well access, the Z index keeps whatever value the caller's cursor
			// already has.
			if (viewZImageType != ZImageType.Z)
			{
				cursor_local.Zindex = null;
				cursor_local.Mip = (viewZImageType == ZImageType.MIP);
				cursor_local.Sum = (viewZImageType == ZImageType.SUM);
			}
			else if (this.WellPlateViewerViewModel.IsOneWellChangeAccess) {
				cursor_local.Mip = false;
				cursor_local.Sum = false;
			}
			else
			{
				cursor_local.Zindex = cursor.Zindex;
				cursor_local.Mip = false;
				cursor_local.Sum = false;
			}

			// i is 1-based, so i = 1 picks the first enabled well.
			var well = this.MeasurementSetting.Protocol.EnabledWells[i - 1];

			//#5301対応 シングル時のみプロトコル取得をする
			if (!this.WellPlateViewerViewModel.IsOneWellChangeAccess) {
				// For a locked well, the cursor is replaced by the one MakeCursorAtLock builds,
				// which discards the Z and MIP/SUM settings made above.
				if (this.WellPlateViewerViewModel.GetLockMode(well.Number) == true) { //#9132
					cursor_local = WellPlateViewerViewModel.MakeCursorAtLock(well.Number, viewZImageType);
				} else {
					// 対象Wellの場合、画像を読み込む
					cursor_local.WellIndex =this.MeasurementSetting.Protocol.GetWellIndex(well.Number);

					// A well number that resolves to no well index gives a null result rather than
					// a read.
					if (cursor_local.WellIndex == null)
						return null;
				}
			}

			returnParameter = GetImage(cursor_local, false);

			return returnParameter;
		}


		/// <summary>
		/// 3D用
		/// </summary>
		/// <param name="cursor_local"></param>
		/// <param name="index"></param>
		private ViewerImageData DataBaseAccessThreeD(ImageCursor cursor_local, int index)
		{
			// Only the Z index is set, and the cursor's other fields pass through unchanged.
			cursor_local.Zindex = index;

			return GetImage(cursor_local, false);
		}

		/// <summary>
		/// Thubnail表示用 
		/// </summary>
		/// <param name="cursor_local"></param>
		/// <param name="index"></param>
		/// <returns></returns>
		private ViewerImageData DataBaseAccessThumbnail(ImageCursor cursor_local, int index)
		{
			var returnParameter = new ViewerImageData();

			// Cursor setup follows the well plate tab, except that here the single-well branch
			// also leaves the Z index untouched.
			if (viewZImageType != ZImageType.Z)
			{
				cursor_local.Zindex = null;
				cursor_local.Mip = (viewZImageType == ZImageType.MIP);
				cursor_local.Sum = (viewZImageType == ZImageType.SUM);
			}
			else if (this.ThumbnailViewerViewModel.IsOneWellChangeAccess) {
				cursor_local.Mip = false;
				cursor_local.Sum = false;
			}
			else
			{
				cursor_local.Zindex = cursor.Zindex;
				cursor_local.Mip = false;
				cursor_local.Sum = false;
			}

			//#5301対応 シングル時のみプロトコル取得をする
			if (!this.ThumbnailViewerViewModel.IsOneWellChangeAccess) {
				//#9132
				if (this.ThumbnailViewerViewModel.GetLockMode(index)) { 
					// A locked tile replaces the cursor entirely, just as in the well plate tab.
					cursor_local = ThumbnailViewerViewModel.MakeCursorAtLock(index, viewZImageType);
				} else {
					//Dictを作る際にフィールドワークがかかるため、buildのときに同時に処理することにした。
					var vmWell = this.ThumbnailViewerViewModel.imageTileDic[index];

					// A missing tile, or a tile without EnableWellIndex, yields null before any
					// read.
					if(vmWell?.EnableWellIndex == null) {
						return null;
					}

					// 対象Wellの場合、画像を読み込む
					cursor_local.WellIndex = vmWell.EnableWellIndex;
					// Both the enabled-well index and the tile's well number are copied onto the
					// cursor, so GetImage reads that tile's well.
					cursor_local.WellNumber = vmWell.W;
				}
			}

			returnParameter = GetImage(cursor_local, true);

			return returnParameter;
		}
		#endregion

	}
}
