/*
 * Decides whether each send-to-ImageJ button may run and, when a mode runs, gathers the viewer's
 * current well, field, time point, Z and channel state into a SendToImageJParameter for the macro
 * builders. CanExecute combines the measurement status, the recording mode, a lazily built static
 * table of allowed modes and predicates per viewer tab, and per-channel checks on recorded image
 * files. Execute records a press of IJToNormal in IsButtonPushed, which switches on the detailed
 * checks in CanExecute; every other mode goes through Execute2. Execute2 checks the measurement
 * logs for a forced pause, creates the output folders, computes pixel size, Z step and frame
 * interval, and builds the parameter object. For modes that produce a macro, the text is assembled
 * from embedded resource files and generated function lines, and ExecApplication writes colour
 * lookup tables and launcher files into the ImageJ installation folder before starting the
 * process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Input;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.OperationWindowICM;
using Welbetor.LS.ICM.OperationWindowICM.ViewModels;
using Welbetor.LS.ICM.OperationWindowICM.Views;

using System.Reflection;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.ImageLib.ImageProcessing;

using System.IO;
using System.Windows.Resources;

namespace Welbetor.LS.ICM.OperationWindowICM.Commands
{
    /// <summary>
    /// Nearly every instance member reads ViewerViewModel, so it must be set before CanExecute,
    /// Execute or the channel helpers are called. The enable table is static and shared by all
    /// instances, while IsButtonPushed is kept per instance.
    /// </summary>
    public class SendToImageJ
    {
        /// <summary>
        /// Used as the name of the folder created under the report folder, which holds the
        /// timestamped output subfolders.
        /// </summary>
        private const string ApplicationName = "ImageJ";
        /// <summary>
        /// Last segment of MacroResourcesPath, so every embedded macro text file is looked up
        /// inside this resource folder.
        /// </summary>
        private const string ResourceFolderName = "SendTo";

        /// <summary>
        /// ビューアのインスタンスプロパティ
        /// </summary>
        public ViewerViewModel ViewerViewModel { get; set; }

        #region ボタンの有効/無効条件

        /// <summary>
        /// Filled once by the SendToIJCanExecutionDic getter and then reused. The stored predicates
        /// capture no viewer; they receive the view model on each call, so one table serves every
        /// viewer instance.
        /// </summary>
        private static Dictionary<ViewerTabSelection, SendToImageJCanExecutor> sendToIJCanExecutionDic;
        /// <summary>
        /// ビューアとボタンの有効条件の辞書
        /// </summary>
        public static Dictionary<ViewerTabSelection, SendToImageJCanExecutor> SendToIJCanExecutionDic
        {
            // The table is built on first access only. Later reads return the same dictionary, so
            // predicates added here are the only ones ever consulted by CanExecute.
            get
            {
                // 初期化
                if (sendToIJCanExecutionDic == null)
                {
                    sendToIJCanExecutionDic = new Dictionary<ViewerTabSelection, SendToImageJCanExecutor>();

                    // Every tab value first gets an entry that allows no modes and whose only
                    // predicate returns false. Tabs not reconfigured below therefore never enable
                    // any button, and the TryGetValue lookups here and in CanExecute always find
                    // an entry.
                    var tabList = new List<ViewerTabSelection>((ViewerTabSelection[])Enum.GetValues(typeof(ViewerTabSelection)));

                    tabList.ForEach(tab =>
                    {
                        var canExecutor = new SendToImageJCanExecutor
                        {
                            AllowingButtonModes = new List<ESendToIJMode>(),
                            CanExecuteList = new List<Func<ViewerViewModel, ESendToIJMode, bool>>
                            {
                                (x,y) =>  { return false; }
                            }
                        };
                        sendToIJCanExecutionDic.Add(tab, canExecutor);
                    });

                    // One delegate instance is created and added to the ImageView, ZStack,
                    // Channel, Area and WellPlate entries, so all five share exactly the same
                    // common rules.
                    var forCommonFunc = GetCanExecuteForCommon();

                    SendToImageJCanExecutor sendToIJCanExecution = null;

                    // The lookup always succeeds because every enum value was added above. The
                    // executor is a reference held by the dictionary, so mutating its lists here
                    // changes the stored entry.
                    var flag = sendToIJCanExecutionDic.TryGetValue(ViewerTabSelection.ImageView, out sendToIJCanExecution);
                    sendToIJCanExecution.AllowingButtonModes.AddRange(new List<ESendToIJMode>()
                    {
                        ESendToIJMode.IJToNormal,
                        ESendToIJMode.IJToWell,
                        ESendToIJMode.IJToArea,
                        ESendToIJMode.IJCellAnalysys,
                        ESendToIJMode.IJToYXArray,
                        ESendToIJMode.IJToChannel,
                        ESendToIJMode.IJTo3DViewer,
                        ESendToIJMode.IJExtension,
                        ESendToIJMode.IJToZStack,
                        ESendToIJMode.RoisToRoiManagerSend
                    });
                    // Clear drops the default always-false predicate so the shared conditions can
                    // take its place. Without it, the tab would stay disabled.
                    sendToIJCanExecution.CanExecuteList.Clear();
                    // The common rules are placed first in the list. CanExecute walks the whole
                    // list and ANDs every result, so list order does not change the outcome.
                    sendToIJCanExecution.CanExecuteList.Add(forCommonFunc);
                    // For the ImageView tab the second predicate always returns true, so only the
                    // allowed-mode list and the common rules decide.
                    sendToIJCanExecution.CanExecuteList.Add((ViewerViewModel viewerViewModel, ESendToIJMode buttonType) =>
                    {
                        return true;
                    });

                    // The ZStack tab differs from ImageView only by also allowing IJToMontage; its
                    // extra predicate likewise always returns true.
                    flag = sendToIJCanExecutionDic.TryGetValue(ViewerTabSelection.ZStack, out sendToIJCanExecution);
                    sendToIJCanExecution.CanExecuteList.Clear();
                    sendToIJCanExecution.CanExecuteList.Add(forCommonFunc);
                    sendToIJCanExecution.AllowingButtonModes.AddRange(new List<ESendToIJMode>()
                    {
                        ESendToIJMode.IJToNormal,
                        ESendToIJMode.IJToWell,
                        ESendToIJMode.IJToArea,
                        ESendToIJMode.IJCellAnalysys,
                        ESendToIJMode.IJToMontage,
                        ESendToIJMode.IJToYXArray,
                        ESendToIJMode.IJToChannel,
                        ESendToIJMode.IJTo3DViewer,
                        ESendToIJMode.IJExtension,
                        ESendToIJMode.IJToZStack,
                        ESendToIJMode.RoisToRoiManagerSend
                    });
                    sendToIJCanExecution.CanExecuteList.Add((ViewerViewModel viewerViewModel, ESendToIJMode buttonType) =>
                    {
                        return true;
                    });

                    // The Channel tab gets the same allowed modes as ImageView, without
                    // IJToMontage, and the same always-true extra predicate.
                    flag = sendToIJCanExecutionDic.TryGetValue(ViewerTabSelection.Channel, out sendToIJCanExecution);
                    sendToIJCanExecution.CanExecuteList.Clear();
                    sendToIJCanExecution.CanExecuteList.Add(forCommonFunc);
                    sendToIJCanExecution.AllowingButtonModes.AddRange(new List<ESendToIJMode>()
                    {
                        ESendToIJMode.IJToNormal,
                        ESendToIJMode.IJToWell,
                        ESendToIJMode.IJToArea,
                        ESendToIJMode.IJCellAnalysys,
                        ESendToIJMode.IJToYXArray,
                        ESendToIJMode.IJToChannel,
                        ESendToIJMode.IJTo3DViewer,
                        ESendToIJMode.IJExtension,
                        ESendToIJMode.IJToZStack,
                        ESendToIJMode.RoisToRoiManagerSend
                    });
                    sendToIJCanExecution.CanExecuteList.Add((ViewerViewModel viewerViewModel, ESendToIJMode buttonType) =>
                    {
                        return true;
                    });

                    // The Area tab allows montage and stitching but not IJToZStack or
                    // RoisToRoiManagerSend. Its extra predicate judges the set of selected fields.
                    flag = sendToIJCanExecutionDic.TryGetValue(ViewerTabSelection.Area, out sendToIJCanExecution);
                    sendToIJCanExecution.CanExecuteList.Clear();
                    sendToIJCanExecution.CanExecuteList.Add(forCommonFunc);
                    sendToIJCanExecution.AllowingButtonModes.AddRange(new List<ESendToIJMode>()
                    {
                        ESendToIJMode.IJToNormal,
                        ESendToIJMode.IJToWell,
                        ESendToIJMode.IJToArea,
                        ESendToIJMode.IJCellAnalysys,
                        ESendToIJMode.IJToMontage,
                        ESendToIJMode.IJToYXArray,
                        ESendToIJMode.IJToChannel,
                        ESendToIJMode.IJTo3DViewer,
                        ESendToIJMode.IJExtension,
                        ESendToIJMode.IJStitiching,
                    });
                    sendToIJCanExecution.CanExecuteList.Add(
                        GetCanExecuteFuncForAreaViewerMode()
                        );

                    // The WellPlate tab allows only IJToNormal and IJToMontage. Its extra
                    // predicate restricts montage by enabled-well count and folder layout.
                    flag = sendToIJCanExecutionDic.TryGetValue(ViewerTabSelection.WellPlate, out sendToIJCanExecution);
                    sendToIJCanExecution.CanExecuteList.Clear();
                    sendToIJCanExecution.CanExecuteList.Add(forCommonFunc);
                    sendToIJCanExecution.AllowingButtonModes.AddRange(new List<ESendToIJMode>()
                    {
                        ESendToIJMode.IJToNormal,
                        ESendToIJMode.IJToMontage,
                    });
                    sendToIJCanExecution.CanExecuteList.Add(
                        GetCanExecuteFuncForMicroPlateView()
                        );
                }
                return sendToIJCanExecutionDic;
            }
        }

        /// <summary>
        /// SendToImageJボタンが有効になるための必要な共通条件を算出する関数を
        /// 取得するメソッド
        /// </summary>
        /// <returns>SendToImageJボタンが有効になるための必要な共通条件を算出する関数。</returns>
        private static Func<ViewerViewModel, ESendToIJMode, bool> GetCanExecuteForCommon()
        {
            // The predicate starts from true and each rule below can only clear it, so the result
            // is true only when no rule objects. For example, with eight visible channels,
            // IJToChannel is refused while IJToWell is not.
            return (ViewerViewModel viewerViewModel, ESendToIJMode buttonType) =>
            {
                bool flg = true;

                // check marks IJToChannel and IJCellAnalysys, the two modes subject to the
                // folder-dividing rule and the time-point-count rule below.
                bool check =
                    buttonType == ESendToIJMode.IJToChannel
                    || buttonType == ESendToIJMode.IJCellAnalysys
                    ;

                // CV1000固有
                if (viewerViewModel.Measurement.ImagingProtocol.FolderDividingMethod == EFolderDividingMethod.Serial
                    && check == true)
                {
                    flg = false;
                }

                // 共通
                if (viewerViewModel.ImageExportSettingViewModel != null)
                {
                    // 4D
                    if (viewerViewModel.ImageExportSettingViewModel.TotalTimePointCount < 2
                        && check == true
                        )
                    {
                        // Fewer than two time points in the export settings refuses the two marked
                        // modes. Both export-setting rules are skipped when no export settings
                        // view model exists.
                        flg = false;
                    }

                    // Time Lapse
                    if (viewerViewModel.ImageExportSettingViewModel.EndTimePoint < viewerViewModel.T_Current)
                    {
                        // This rule applies to every mode: a current time point past the export
                        // end time point, for example T_Current 5 with EndTimePoint 3, refuses the
                        // send.
                        flg = false;
                    }
                }

                // 8 Channels vs. ImageJ
                var x = viewerViewModel.MeasurementSetting.Protocol.ChannelList.Where(ch => { return ch.ViewSetting.IsVisible; }).Count() > 7;
                // x is true when more than seven channels are visible, that is eight or more. In
                // that case only IJToWell and IJToMontage remain allowed by this rule.
                if (x == true
                    && buttonType != ESendToIJMode.IJToWell
                    && buttonType != ESendToIJMode.IJToMontage
                    )
                {
                    flg = false;
                }

                return flg;
            };
        }

        private static Func<ViewerViewModel, ESendToIJMode, bool> GetCanExecuteFuncForAreaViewerMode()
        {
            // Examples: selection {3} with IJToMontage gives false; selection {3, 4} with a
            // Separate folder dividing method gives false for every mode; selection {3, 4}
            // otherwise gives true; an empty selection gives false.
            return (ViewerViewModel viewerViewModel, ESendToIJMode buttonType) =>
            {
                bool flg = true;

                // The null check returns before Count is called, so a missing selection disables
                // every mode instead of throwing.
                if (viewerViewModel.AreaViewerViewModel.FieldIndexes == null)
                {
                    return false;
                }
                // A single selected field cannot be montaged or stitched. Multiple fields are
                // refused when the folder dividing method is Separate. An empty selection or a
                // null one disables every mode.
                if (viewerViewModel.AreaViewerViewModel.FieldIndexes.Count() == 1)
                {
                    if (buttonType == ESendToIJMode.IJToMontage
                        || buttonType == ESendToIJMode.IJStitiching
                        )
                    {
                        flg = false;
                    }
                }
                else if (viewerViewModel.AreaViewerViewModel.FieldIndexes.Count() > 1)
                {
                    if (viewerViewModel.Measurement.ImagingProtocol.FolderDividingMethod == EFolderDividingMethod.Separate)
                    {
                        flg = false;
                    }
                }
                else
                {
                    return false;
                }
                // flg is only reached for a selection of one or more fields; the empty and null
                // cases have already returned false.
                return flg;

            };
        }

        private static Func<ViewerViewModel, ESendToIJMode, bool> GetCanExecuteFuncForMicroPlateView()
        {
            // Modes other than IJToMontage always pass this predicate, so in the WellPlate tab
            // only montage can be refused here. Zero enabled wells does not trigger the
            // single-well rule.
            return (ViewerViewModel viewerViewModel, ESendToIJMode buttonType) =>
            {
                bool flg = true;

                // In the well plate view, a montage needs more than one enabled well and is
                // refused when wells are stored in separate folders.
                if (buttonType == ESendToIJMode.IJToMontage && viewerViewModel.MeasurementSetting.Protocol.EnabledWells.Count() == 1)
                {
                    flg = false;
                }
                if (buttonType == ESendToIJMode.IJToMontage && viewerViewModel.Measurement.ImagingProtocol.FolderDividingMethod == EFolderDividingMethod.WellSeparate)
                {
                    flg = false;
                }

                return flg;

            };
        }

        #endregion ボタンの有効/無効条件

        /// <summary>
        /// SendToImageJ実行可否判断メソッド
        /// </summary>
        /// <param name="objArg">SendToImageJボタンのタイプ</param>
        /// <returns>SendToImageJボタンの実行可否フラグ</returns>
        public bool CanExecute(object objArg)
        {
            // flg is combined with &= throughout, so once any check clears it, no later check can
            // set it back to true.
            bool flg = true;
            {
                // 計測が進行中ではないことをチェック
                EMeasurementStatus status = MainViewModel.Current.MeasurementContextViewModel.MeasurementStatus.Status;
                // Sending is allowed only while the measurement is paused (detected or done) or
                // stopping, never while it is running.
                flg &= (status == EMeasurementStatus.Pausing || status == EMeasurementStatus.Paused || status == EMeasurementStatus.Stoping);

                // 記録形式のチェック
                ERecordingMode recordingMode = MainViewModel.Current.MeasurementContextViewModel.RecordingMode.Status;
                // ViewerMode and recording mode are read together so that live data and stored
                // results get different rules on the next line.
                ViewerMode viewerMode = ViewerViewModel.ViewerMode;
                // Live data is allowed only in Stack recording mode. Measurement-result viewers,
                // whether online or offline, are accepted in any recording mode.
                flg &= (recordingMode == ERecordingMode.Rec || viewerMode == ViewerMode.MeasurementResult || viewerMode == ViewerMode.MeasurementResultOffline);
                var mvm = ViewerViewModel.MeasurementViewModel;

                // Returning early skips the tab lookup and the per-channel image file scans when
                // the status or recording mode already refuses the send.
                if (flg == false)
                {
                    return flg;
                }

                // SendToImageJボタンの実行可否フラグ
                var parameter = (ESendToIJMode)objArg;

                // The unboxing cast above throws if objArg is null or not a boxed ESendToIJMode. A
                // null TabSelection disables every mode.
                if (ViewerViewModel.TabSelection != null)
                {
                    SendToImageJCanExecutor sendToIJCanExecution = null;
                    // The lookup always finds an entry because the table holds every enum value,
                    // so sendToIJCanExecution is not null afterwards.
                    SendToIJCanExecutionDic.TryGetValue((ViewerTabSelection)ViewerViewModel.TabSelection, out sendToIJCanExecution);

                    // Tabs left at their default entry have an empty allowed list, so Exists
                    // returns false and every mode is disabled there, IJToNormal included.
                    flg &= sendToIJCanExecution.AllowingButtonModes.Exists(m => { return m == parameter; });
                    // Mode-specific conditions are checked only while IsButtonPushed is true.
                    // Execute sets it on IJToNormal and clears it on any other mode, so the
                    // detailed checks apply only after the normal button has been pressed.
                    if (flg == true && parameter != ESendToIJMode.IJToNormal && IsButtonPushed == true)
                    {
                        sendToIJCanExecution.CanExecuteList.ForEach(act =>
                        {
                            // All predicates are ANDed, so any single false disables the button.
                            // The list is always walked in full.
                            flg &= act.Invoke(ViewerViewModel, parameter);
                        });
                        // The channel check runs after the tab predicates and reads image file
                        // names once per recorded channel, so it repeats that work on every
                        // CanExecute evaluation.
                        flg &= CanExecuteByChannel(parameter);
                    }
                }
                else
                {
                    flg &= false;
                }
                return flg;
            }
        }

        /// <summary>
        /// 現在のwell/fieldに含まれるチャンネルのうち記録されたチャンネルを取得する
        /// </summary>
        /// <returns></returns>
        public List<Channel> GetCurrentRecChannel()
        {
            // Well and field default to the viewer's current position. The well index is passed to
            // the protocol as it stands, without mapping it to a well number.
            int wellIndex = ViewerViewModel.W_Current;
            int fieldIndex = ViewerViewModel.F_Current;
            List<Channel> recChannels = null;

            if (ViewerViewModel.TabSelection == ViewerTabSelection.Area)
            {
                if (ViewerViewModel.AreaViewerViewModel.FieldIndexes == null)
                {
                    return null;
                }

                // In the Area tab the smallest selected field stands for the whole area, so
                // selection {5, 2, 7} looks up channels for field 2.
                fieldIndex = ViewerViewModel.AreaViewerViewModel.FieldIndexes.Min();
                recChannels = ViewerViewModel.Measurement.ImagingProtocol.GetEnabledChannelFromWellFieldIndex(wellIndex, fieldIndex);
            }
            else
            {
                recChannels = ViewerViewModel.Measurement.ImagingProtocol.GetEnabledChannelFromWellFieldIndex(wellIndex, fieldIndex);
            }

            // The result is null only when the Area tab has no field selection. Callers treat null
            // as "no channel can be sent".
            return recChannels;
        }

        /// <summary>
        /// チャンネルごとのクエリ情報を取得する
        /// </summary>
        /// <param name="recChannels"></param>
        /// <returns></returns>
        public List<ImageExistsQuery> GetImageExistsQuerys(List<Channel> recChannels)
        {
            // One query is produced per recorded channel, in the same order as recChannels, which
            // ViewerRecChannelSet.Create and later index-based code rely on.
            List<ImageExistsQuery> isImageExists = new List<ImageExistsQuery>();

            int chIndex = 1;
            // GetFilePathForImageJZSliceDetection is called again for each channel inside the
            // loop, so its file list is fetched once per channel.
            recChannels.ForEach(ch =>
            {
                // chIndex is the 1-based position within recChannels, not ch.Number, and is
                // matched against "C{n}." in the file names. Reordering or filtering recChannels
                // therefore changes which files are matched to which channel.
                var imageFileNames = ViewerViewModel
                .GetFilePathForImageJZSliceDetection()
                .Where(a => { return a.Contains($"C{chIndex}."); });

                // For the second recorded channel, names containing "C2." are kept; the trailing
                // dot stops "C1." from matching a name containing "C12.". ImageCount and
                // ImageFilePaths come from the same filtered sequence.
                ImageExistsQuery iEQ = new ImageExistsQuery
                {
                    ChannelNumber = ch.Number,
                    ImageCount = imageFileNames.Count(),
                    ImageFilePaths = imageFileNames.Select(name =>
                    {
                        return System.IO.Path.Combine(ViewerViewModel.Measurement.RecordingItemsFolderName, name);  //計測結果フォルダが変更可になっても正しく動作するように。
                    }).ToList(),
                };
                isImageExists.Add(iEQ);
                chIndex++;
            });

            return isImageExists;

        }

        /// <summary>
        /// The ZStack tab is always treated as single-plane, whatever ViewZImageType holds; any
        /// other tab counts as projection when the Z image type is not Slice.
        /// </summary>
        public bool GetIsProjection()
        {
            if (ViewerViewModel.ViewZImageType != ZImageType.Slice
                && ViewerViewModel.TabSelection != ViewerTabSelection.ZStack
                )
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// The result is false when the current position yields no recorded channels, when the
        /// channel sets cannot be built, or when no channel passes GetEnableFlugByChannel.
        /// </summary>
        public bool CanExecuteByChannel(ESendToIJMode mode)
        {
            // 現在のwell/fieldに含まれるチャンネルのうち記録されたチャンネルを取得する
            List<Channel> recChannels = GetCurrentRecChannel();
            if (recChannels == null)
            {
                return false;
            }

            // チャンネルごとのクエリ情報を取得する
            List<ImageExistsQuery> isImageExists = GetImageExistsQuerys(recChannels);

            List<Channel> viewerChannels = ViewerViewModel.MeasurementSetting.Protocol.ChannelList;

            // チャンネルごとのビューワで利用する情報クラスを作成する
            IEnumerable<ViewerRecChannelSet> viewerRecChannelSets = ViewerRecChannelSet.Create(recChannels, viewerChannels, isImageExists);
            // A null result from Create disables the mode instead of letting ToList throw below.
            if (viewerRecChannelSets == null)
            {
                return false;
            }

            //フラグ判定
            bool isChannelEnabled = false;
            var channelSetsList = viewerRecChannelSets.ToList();
            // GetIsProjection and the tab are re-read for each channel; both depend only on the
            // viewer, so every channel is judged with the same projection flag.
            channelSetsList.ForEach(channelSet =>
            {
                // The results are ORed: one eligible channel is enough to enable the mode.
                isChannelEnabled |= GetEnableFlugByChannel(mode, GetIsProjection(), channelSet, (ViewerTabSelection)ViewerViewModel.TabSelection);
            });

            return isChannelEnabled;
        }

        /// <summary>
        /// Static and side-effect free apart from reading a TIFF for stitching, so both
        /// CanExecuteByChannel and AddCommonFuncs call it to compute per-channel flags by the same
        /// rule.
        /// </summary>
        public static bool GetEnableFlugByChannel(ESendToIJMode mode, bool isProjection, ViewerRecChannelSet channelSet, ViewerTabSelection tabSelection)
        {
            // A channel counts only if it is visible in the viewer and has at least one image.
            bool visibility = channelSet.ViewChannel.ViewSetting.IsVisible
                    && channelSet.ImageExistsQuery.Exists;

            // The TIFF check is wrapped in a delegate so the image is loaded only when a stitching
            // branch actually needs it, not for every mode.
            Func<bool> funcForStitiching = () =>
            {
                bool flg = true;
                // An empty path list returns false before First is called, so a channel without
                // images never triggers a file read.
                if (channelSet.ImageExistsQuery.ImageFilePaths.Count() == 0) return false;
                // Stitching further requires that the first image of the channel carries an ROI in
                // its TIFF description, and that file is read from disk on every evaluation.
                if (!YCVImageLoader.LoadFromTiffFileOrg(channelSet.ImageExistsQuery.ImageFilePaths.First()).Description.IsRoiEnabled) flg = false;
                return flg;
            };

            bool enabled = true;
            // Projection views (maximum or sum) and single-plane views use different per-mode
            // rules.
            if (isProjection) // 最大値投影/強度和投影
            {
                // Projection views go to the MIP rules, which allow only well, montage, Z stack
                // and stitching.
                enabled = GetEnableOptionFlugForMip(mode, channelSet, funcForStitiching);
            }
            else // 単面像
            {
                // Single-plane views go to rules that also consider the viewer tab, which matters
                // for Z montages.
                enabled = GetEnabledOptionFligForNoMip(mode, channelSet, tabSelection, funcForStitiching);
            }
            // Both parts must hold: a hidden or image-less channel is refused even when its mode
            // rule passes.
            return visibility && enabled;
        }

        /// <summary>
        /// Examples: IJToWell gives true; IJToMontage outside the ZStack tab gives true;
        /// IJToYXArray with a channel whose Z stack mode is not All gives false; IJToChannel gives
        /// false.
        /// </summary>
        private static bool GetEnabledOptionFligForNoMip(ESendToIJMode mode, ViewerRecChannelSet channelSet, ViewerTabSelection tabSelection, Func<bool> funcForStitiching)
        {
            bool enabled = true;
            #region MyRegion
            // 単面像
            if (mode == ESendToIJMode.IJToMontage)
            {
                // A Z montage from the ZStack tab needs at least two images for the channel.
                if (tabSelection == ViewerTabSelection.ZStack && channelSet.ImageExistsQuery.ImageCount < 2)
                {
                    enabled = false;
                }
            }
            else if (mode == ESendToIJMode.IJToYXArray)
            {
                // YX array and stitching require the channel's Z stack mode to follow the protocol
                // setting.
                if (channelSet.RecChannel.ZParameter.ZStackMode != EChannelZStackMode.All)
                {
                    enabled = false;
                }
            }
            else if (mode == ESendToIJMode.IJStitiching)
            {
                if (channelSet.RecChannel.ZParameter.ZStackMode != EChannelZStackMode.All)
                {
                    enabled = false;
                }
                else
                {
                    enabled = funcForStitiching.Invoke();
                }
            }
            else if (mode != ESendToIJMode.IJToWell &&
                        mode != ESendToIJMode.IJTo3DViewer &&
                        mode != ESendToIJMode.IJToZStack &&
                        mode != ESendToIJMode.RoisToRoiManagerSend
                        )
            {
                // Any mode not named in this method, such as IJToChannel, IJToArea,
                // IJCellAnalysys, IJExtension or IJToNormal, is refused for single-plane views.
                enabled = false;
            }
            #endregion
            return enabled;
        }

        /// <summary>
        /// A channel whose Z stack mode is NSlices cannot take part in any projection send.
        /// Stitching additionally needs the ROI check on the channel's first image.
        /// </summary>
        private static bool GetEnableOptionFlugForMip(ESendToIJMode mode, ViewerRecChannelSet channelSet, Func<bool> funcForStitiching)
        {
            bool enabled = true;
            #region MyRegion
            // 最大値投影/強度和投影
            if (mode == ESendToIJMode.IJToWell ||
                mode == ESendToIJMode.IJToMontage ||
                mode == ESendToIJMode.IJToZStack
                )
            {
                if (channelSet.RecChannel.ZParameter.ZStackMode == EChannelZStackMode.NSlices)
                {
                    enabled = false;
                }
            }
            else if (mode == ESendToIJMode.IJStitiching
                )
            {
                if (channelSet.RecChannel.ZParameter.ZStackMode == EChannelZStackMode.NSlices)
                {
                    enabled = false;
                }
                else
                {
                    enabled = funcForStitiching.Invoke();
                }
            }
            else
            {
                // Every other mode, IJTo3DViewer and RoisToRoiManagerSend included, is refused for
                // projection views.
                enabled = false;
            }
            #endregion
            return enabled;
        }

        /// <summary>
        /// Starts false for each instance, so until IJToNormal has been executed, CanExecute
        /// decides from the allowed-mode lists and status checks alone.
        /// </summary>
        private bool IsButtonPushed { get; set; }

        /// <summary>
        /// Read through MainViewModel on each access, so the dialog helpers always see the current
        /// settings object rather than a cached one.
        /// </summary>
        private SendToParameter sendToParameter => MainViewModel.Current.AppModel.SettingProvider.CompatibleCV1000.SendToParameter;

        /// <summary>
        /// SendToImageJボタン等の実行メソッド
        /// </summary>
        /// <param name="arg">SendToImageJボタンのタイプ</param>
        public void Execute(object arg)
        {
            // The argument is unboxed to a mode before logging, so a wrong argument type throws
            // before anything is written to the log.
            var parameter = (ESendToIJMode)arg;
            // Every press is traced, IJToNormal included, before the branch below decides what to
            // do.
            Provider.Current.WriteLog(new TraceLog
            {
                ClassName = this.GetType().ToString(),
                MethodName = "ExportToImageJCommandExecute()",
                Information = parameter.ToString(),
            });

            // IJToNormal performs no export; it only records the press so that CanExecute starts
            // applying the detailed checks.
            if (parameter == ESendToIJMode.IJToNormal)
            {
                IsButtonPushed = true;
                return;
            }
            // Any other mode clears the flag before running, so a second export needs IJToNormal
            // to be pressed again before the detailed checks apply.
            IsButtonPushed = false;

            Execute2(parameter);
        }

        /// <summary>
        /// Steps run in this order: forced-pause check, output folders, image lookup, channel data,
        /// resolutions, parameter object, projection image, then macro and launch. Any step can
        /// stop the send by returning or throwing.
        /// </summary>
        private void Execute2(ESendToIJMode parameter)
        {
            // 計測結果ビューにおいて生成済みの一時フォルダに一時ファイルを出力する。(ソフトウェアの基本仕様）
            string measurementFolder = ViewerViewModel.Measurement.RecordingItemsFolderName;

            // A forced-pause log entry lets the user cancel here, before any folder is created or
            // file read.
            if (!CheckPauseForced(measurementFolder))
            {
                return;
            }

            // 計測結果ビューのレポートフォルダ (アプリケーション仕様）
            var outputFolder = ViewerViewModel.IsAnalysisEnabled ?
                ViewerViewModel.Measurement.RecordingItems.ReportFolder :
                ViewerViewModel.Measurement.MeasurementReportFolder;

            // 計測結果ビューのレポートフォルダにImageJ情報を出力する。(ImageJのインターフェースのアプリ仕様）
            string outputImageJFolder = System.IO.Path.Combine(outputFolder, ApplicationName);

            // procName is the enum member name, so renaming an ESendToIJMode member changes the
            // subfolder name.
            string procName = parameter.ToString();
            string sep = "_";
            string dtN = DateTime.Now.ToString(CV1000DateFormat.FileNameFormat);
            string fileName = procName + sep + dtN;
            // The subfolder name is the mode name plus a timestamp, for example "IJToMontage_"
            // followed by the formatted time.
            string outputImageJSubFolder = outputImageJFolder + "\\" + fileName;

            // 指定フォルダがない場合は作成する
            CreateOutputDirectory(parameter, outputFolder, outputImageJFolder, outputImageJSubFolder);

            // isCV1000 is stored on the parameter and also decides below how the well index is
            // turned into a well number.
            bool isCV1000 = AppModel.CurrentInstance.EquipmentProvider.MachineType == EMachineType.CV1000;

            int wellIndex = ViewerViewModel.W_Current;

            // MicroPlateIndexを取得する
            int wellNumber = 0;
            // On CV1000 the well index is used as the well number directly. Other machines map it
            // through the imaging protocol.
            if (isCV1000)
            {
                wellNumber = ViewerViewModel.W_Current;
            }
            else
            {
                wellNumber = ViewerViewModel.Measurement.ImagingProtocol.GetWellNumber(ViewerViewModel.W_Current);
            }
            // fieldIndex is used both for the image lookup and as FieldNumber, so in the Area tab
            // both refer to the smallest selected field.
            int fieldIndex = ViewerViewModel.F_Current;
            // In the Area tab, the smallest selected field stands for the whole area.
            if (ViewerViewModel.TabSelection == ViewerTabSelection.Area)
            {
                fieldIndex = ViewerViewModel.AreaViewerViewModel.FieldIndexes.Min();
            }
            // >> DB Access
            ViewerViewModel.DataBaseAccess();
            int Z = ViewerViewModel.Z_Current;
            int channelIndex = ViewerViewModel.A_Current;
            int timeIndex = ViewerViewModel.T_Current;

            // The lookup uses the well index, not wellNumber, together with the field and time
            // point; Z and channel are not part of the cursor, so the list covers all files at
            // that position.
            List<string> targetImageFileNames = ViewerViewModel.Measurement.RecordingItems.ImageDatabase.ImageIndex.
            GetImageFileNames(new ImageCursor
            {
                WellIndex = wellIndex,
                FieldIndex = fieldIndex,
                TimePointIndex = timeIndex,
            });
            // The first image file at the current well, field and time point serves as the
            // representative image. An empty result makes First throw.
            var imageFilePath = System.IO.Path.Combine(measurementFolder, targetImageFileNames.First()); //計測結果フォルダが変更可になっても正しく動作するように。

            // Channel情報を取得する
            var recChannels = GetCurrentRecChannel();

            // ImageJ変換処理用Parameterをセットする
            //-----------------------------------------------
            // チャンネルごとのクエリ情報を取得する
            List<ImageExistsQuery> isImageExists = GetImageExistsQuerys(recChannels);

            // zSlicesPerCH gets one entry per recorded channel: the number of Z indexes for that
            // channel at the current well and field. actZStack later sizes the montage from its
            // maximum.
            List<int> zSlicesPerCH = new List<int>();
            List<string> chTitles = new List<string>();
            int chIndex = 1;
            recChannels.ForEach(ch =>
            {
                // Z slice 
                zSlicesPerCH.Add(ViewerViewModel.Measurement.ImagingProtocol.GetChannelsZIndexes(wellIndex, fieldIndex, ch).Length);
                // Each title reads "Ch", the channel number, then the light source and emission
                // names in parentheses, in recorded-channel order.
                chTitles.Add($"Ch{ch.Number} ({ch.LightSource.Name} {ch.Emission.Name})");
                chIndex++;
            });

            /* パラメータが変わるかもしれない項目
            xyResolution
            zResolution
            TimeInterval
            */
            // Pixel Width
            decimal horizontalCellSize_um = recChannels.First().CameraSetting.Camera.HorizonalCellSize_um; ;
            // Binning is taken from the same first channel as the cell size, so both factors of
            // the pixel size come from one camera setting.
            decimal camera_binning = recChannels.First().CameraSetting.Binning;
            decimal magnification = ViewerViewModel.Measurement.ImagingProtocol.SelectedObjectiveLens.Magnification;
            // Pixel size in the sample is the sensor cell size times binning, divided by
            // magnification. For example, 6.5 µm * 2 / 40 = 0.325 µm. Only the first recorded
            // channel's camera is used, so every channel is assumed to share it.
            decimal _xyResolution = horizontalCellSize_um * camera_binning / magnification;

            decimal ImmersionRefractiveIndex = decimal.One;
            ImmersionRefractiveIndex = GetRefractiveIndex(ImmersionRefractiveIndex);
            // The Z step is scaled by the ratio of the medium's refractive index to the immersion
            // medium's index. For example, a 1.0 µm step in medium 1.33 with an oil lens (1.52)
            // gives 1.0 * 1.33 / 1.52 = 0.875 µm.
            decimal refractiveRatio = ViewerViewModel.MeasurementContextViewModel.SelectedSampleContainer.MediumRefractiveIndex / ImmersionRefractiveIndex;
            // The Z step uses the protocol's StepHeight_um, so every channel gets the same
            // zResolution.
            decimal _zResolution = ViewerViewModel.Measurement.ImagingProtocol.Protocol.ZSetting.StepHeight_um * refractiveRatio;

            // Frame Interval
            int _timeInterval = (int)(ViewerViewModel.Measurement.ImagingProtocol.Protocol.TimelapsSetting.Interval.TotalSeconds + .5);

            // ウェル/フィールドサイズ
            var wellAreaTuple = ViewerViewModel.GetCurrentWellAndArea();

            // The frame interval above is rounded half up to whole seconds, for example 12.5 s
            // gives 13 and 12.4 s gives 12. The tuple from GetCurrentWellAndArea supplies Well and
            // Area for the area arrays in the montage functions.
            SendToImageJParameter sendToIJParameter = new SendToImageJParameter
            {
                IsCV1000 = isCV1000,
                WellNumber = wellNumber,
                FieldNumber = fieldIndex,
                TimePointNumber = timeIndex,
                ZNumber = Z,
                RecChannels = recChannels,
                ViewerChannels = ViewerViewModel.MeasurementSetting.Protocol.ChannelList,
                ViewerRecChannelSet = ViewerRecChannelSet.Create(recChannels, ViewerViewModel.MeasurementSetting.Protocol.ChannelList, isImageExists).ToList(),
                SendToIJMode = parameter,

                TabSelection = (ViewerTabSelection)ViewerViewModel.TabSelection,

                ReportFolderPath = outputFolder,                   // レポートフォルダ
                ReportFolderSubPath = outputImageJSubFolder,       // レポートフォルダ以下のフォルダ
                MeasurementFolderPath = measurementFolder,         // 計測日時フォルダ
                ImageFilePath = imageFilePath,                     // 代表画像１枚の情報

                ZSlicesPerChannel = zSlicesPerCH,

                IsAreaEnabled = ViewerViewModel.TabSelection == ViewerTabSelection.Area ?
                                    ViewerViewModel.AreaViewerViewModel.FieldIndexes.Count() > 1 :
                                    false,

                Is4D = ViewerViewModel.MeasurementContextViewModel.TotalTimePoint > 1 ? true : false,

                IsMergeStack =
                    parameter == ESendToIJMode.IJToArea
                    || parameter == ESendToIJMode.IJTo3DViewer
                    || parameter == ESendToIJMode.IJExtension
                    || parameter == ESendToIJMode.IJToZStack
                    || parameter == ESendToIJMode.RoisToRoiManagerSend
                ,

                IsHyperStack = parameter == ESendToIJMode.IJCellAnalysys,

                zResolution = _zResolution,
                xyResolution = _xyResolution,
                TimeInterval = _timeInterval,
                StackTitles = chTitles,

                MultiSeriesFilePath = Path.Combine(outputImageJSubFolder, "multi_series_file.tif"),

                Well = wellAreaTuple.Item1,
                Area = wellAreaTuple.Item2,
            };

            SendToImageJParameter sendToIJParameter2 = sendToIJParameter;
            // IsProjection is set after construction. For projections, ImageFilePath is replaced
            // by the MIP or SUM file of the same well, field and time point.
            sendToIJParameter2.IsProjection = GetIsProjection();
            if (sendToIJParameter2.IsProjection == true)
            {
                List<string> imageFilePathsProj = ViewerViewModel.Measurement.RecordingItems.ImageDatabase.ImageIndex.GetImageFileNames(new ImageCursor
                {
                    WellIndex = wellIndex,
                    FieldIndex = fieldIndex,
                    TimePointIndex = timeIndex,
                    Mip = ViewerViewModel.ViewZImageType == ZImageType.MIP,
                    Sum = ViewerViewModel.ViewZImageType == ZImageType.SUM
                });
                // Like the representative image, the projection file path is joined with
                // RecordingItemsFolderName; an empty lookup result makes First throw.
                sendToIJParameter2.ImageFilePath = System.IO.Path.Combine(ViewerViewModel.Measurement.RecordingItemsFolderName, imageFilePathsProj.First());  //計測結果フォルダが変更可になっても正しく動作するように。
            }

            //-----------------------------------------------

            string macroFileName = "";
            // Only IJTo3DViewer produces a macro file. For every other mode, macroFileName stays
            // empty and ExecApplication does nothing.
            if (!SwitchByButtonType(parameter, ref macroFileName, sendToIJParameter2))
            {
                return;
            }
            // The parameter object goes with the macro path so ExecApplication can build lookup
            // tables from its channel sets.
            ExecApplication(macroFileName, sendToIJParameter2);
        }

        /// <summary>
        /// Each level is created only when missing. The report folder and the ImageJ folder are
        /// made for every mode, while the timestamped subfolder depends on the mode.
        /// </summary>
        private static void CreateOutputDirectory(ESendToIJMode parameter, string outputFolder, string outputImageJFolder, string outputImageJSubFolder)
        {
            if (!Directory.Exists(outputFolder))
            {
                Directory.CreateDirectory(outputFolder);
            }
            if (!Directory.Exists(outputImageJFolder))
            {
                Directory.CreateDirectory(outputImageJFolder);
            }
            // The timestamped subfolder is created only for these modes. Other modes still receive
            // its path in the parameters.
            if (parameter == ESendToIJMode.IJToMontage
                || parameter == ESendToIJMode.IJToYXArray
                || parameter == ESendToIJMode.IJToChannel
                || parameter == ESendToIJMode.IJStitiching
                || parameter == ESendToIJMode.IJToZStack
                )
            {
                if (!Directory.Exists(outputImageJSubFolder))
                {
                    Directory.CreateDirectory(outputImageJSubFolder);
                }
            }
        }

        /// <summary>
        /// ボタンタイプに応じた処理を実行する。
        /// </summary>
        /// <param name="parameter">ボタンタイプ</param>
        /// <param name="macroFileName">3Dビューワの場合に戻り値を返す</param>
        /// <param name="param">sendToIJのパラメータ</param>
        /// <returns></returns>
        private bool SwitchByButtonType(ESendToIJMode parameter, ref string macroFileName, SendToImageJParameter param)
        {
            // Only IJTo3DViewer assigns macroFileName. The method returns true for every mode, so
            // Execute2 then calls ExecApplication.
            if (parameter == ESendToIJMode.IJTo3DViewer)
            {
                macroFileName = Make3DViewrMacro(param);
            }

            return true;
        }


        /// <summary>
        /// Steps run in order: make sure the ImageJ path is known, write one lookup table per
        /// channel, copy the launcher and macro into the macros folder, then start ImageJ. A
        /// missing luts or macros folder stops with a message box.
        /// </summary>
        private void ExecApplication(string macroFileName, SendToImageJParameter param)
        {
            // An empty macro path means nothing is written and ImageJ is not launched.
            if (macroFileName != string.Empty)
            {
                List<String> macroStr = new List<String>();
                AddEnvironmentDependentFuncs(param, macroStr);
                String allMacroStr = string.Empty;
                foreach (String singleMacroStr in macroStr)
                {
                    allMacroStr += singleMacroStr;
                }

                // ImageJプロセスを起動
                Func<bool> isInstalledFunc = () =>
                {
                    // ImageJ counts as installed when ImageJMacroMaker holds a non-empty install
                    // path; the executable file itself is not checked here.
                    return !String.IsNullOrEmpty(ImageJMacroMaker.ImageJInstalledPath);
                };
                if (!CheckApplicationExeFile(isInstalledFunc))
                {
                    return;
                }
                // The executable's folder is taken as the ImageJ root, under which the luts and
                // macros folders must already exist.
                string exePathName = System.IO.Path.Combine(ImageJMacroMaker.ImageJInstalledPath, ImageJMacroMaker.ImageJExeName);
                FileInfo fileInfo = new FileInfo(exePathName);
                DirectoryInfo dirInfo = fileInfo.Directory;
                DirectoryInfo dirInfo1 = new DirectoryInfo(Path.Combine(dirInfo.FullName, "luts"));
                if (dirInfo1.Exists)
                {
                    // LUTの書き込み
                    for (int ch = 0; ch < param.ViewerRecChannelSet.Count; ch++)
                    {
                        var cv_color = param.ViewerRecChannelSet[ch].ViewChannel.ViewSetting.Color;
                        byte rgbLength = byte.MaxValue;
                        // Each lookup table holds 256 entries per component (768 bytes), laid out
                        // as all red values, then all green, then all blue. Entry b scales the
                        // channel colour linearly from black, so with R = 200, entry 128 gives 128
                        // * 200 / 255 = 100.39, which Convert.ToByte rounds to 100.
                        int cArrayLength = rgbLength + 1;
                        byte[] lutByteArray = new byte[cArrayLength * 3];
                        for (int b = 0; b < cArrayLength; b++)
                        {
                            var r = (double)b * cv_color.R / rgbLength;
                            var g = (double)b * cv_color.G / rgbLength;
                            var bb = (double)b * cv_color.B / rgbLength;
                            lutByteArray[b + (0 * cArrayLength)] = Convert.ToByte(r);
                            lutByteArray[b + (1 * cArrayLength)] = Convert.ToByte(g);
                            lutByteArray[b + (2 * cArrayLength)] = Convert.ToByte(bb);
                        }
                        // Table files are numbered by position in ViewerRecChannelSet starting at
                        // 1, not by channel number. They overwrite any same-named file in the luts
                        // folder on every launch.
                        string chName = (ch + 1).ToString("D1");
                        string lutName = "Welbetor Ch " + chName + ".lut";

                        File.WriteAllBytes(Path.Combine(dirInfo1.FullName, lutName), lutByteArray);
                    }
                }
                else
                {
                    // When the luts folder is missing, no lookup table or macro is written and
                    // ImageJ is not started.
                    MessageBox.Show("Directory Path: [" + dirInfo1.ToString() + "] does not exists.");
                    return;
                }
                DirectoryInfo dirInfo2 = new DirectoryInfo(Path.Combine(dirInfo.FullName, "macros"));
                if (dirInfo2.Exists)
                {
                    string txtFileName = "cvLuncher.txt";
                    // The launcher text comes from the embedded resources, so it is identical on
                    // every launch; only the copied macro changes.
                    Uri uri = new Uri(MacroResourcesPath + txtFileName, UriKind.Relative);
                    var cvLuncher = GetStringFromUri(uri);
                    // The launcher is written in the system default ANSI code page. The generated
                    // macro is rewritten as UTF-8 without a byte order mark.
                    File.WriteAllLines(Path.Combine(dirInfo2.FullName, txtFileName), cvLuncher.ToArray(), Encoding.Default);
                    // The generated macro is read back from the report folder and copied into the
                    // macros folder as cvMacro.txt, replacing the previous copy each time.
                    string macroStr2 = File.ReadAllText(macroFileName, Encoding.UTF8);
                    File.WriteAllText(Path.Combine(dirInfo2.FullName, "cvMacro.txt"), macroStr2, new UTF8Encoding(false));
                    // ImageJ is started with arguments built from the launcher file name, so the
                    // launcher must already be in the macros folder at this point.
                    ImageJMacroMaker.LunchProcess(exePathName, ImageJMacroMaker.GetImageJExecArgments(txtFileName));
                }
                else
                {
                    MessageBox.Show("Directory Path: [" + dirInfo2.ToString() + "] does not exists.");
                    return;
                }

            }
        }

        /// <summary>
        /// Returns false only when the picker is shown and closed without OK. Otherwise the
        /// existing or newly chosen path is used.
        /// </summary>
        private bool CheckApplicationExeFile(Func<bool> isInstalled)
        {
            var forcelyShow = false;
            // Holding Shift forces the executable picker to open even when an ImageJ path is
            // already configured.
            if ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Shift) == System.Windows.Forms.Keys.Shift)
            {
                forcelyShow = true;
            }
            if (!isInstalled() || forcelyShow)
            {
                var PathSetMan = new OpenFileDialogManager
                {
                    Setter = sarg =>
                    {
                        sarg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                        sarg.Title = "Please select a executable file to start ImageJ.";
                        sarg.Filter = "exe files(*.exe)|*.exe";
                        sarg.RestoreDirectory = true;
                        sarg.CheckFileExists = true;
                        sarg.CheckPathExists = true;
                    },
                    Res = (rarg1, rarg) =>
                    {
                        // Only OK stores a new path; cancelling leaves the stored setting
                        // unchanged and makes Show return false.
                        if (rarg == System.Windows.Forms.DialogResult.OK)
                        {
                            // The chosen executable path is stored in the shared settings and used
                            // for later launches.
                            sendToParameter.SetApplicationInstalledPath(rarg1.FileName);
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    },
                };

                if (!PathSetMan.Show())
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Asks for a macro text file and stores it in param.MacroExtensionFilePath, which
        /// GetExtensionMacro reads line by line. Returns false when the dialog is closed without
        /// OK.
        /// </summary>
        private bool CheckMacroExecutionFile(SendToImageJParameter param)
        {
            var PathSetMan = new OpenFileDialogManager
            {
                Setter = sarg =>
                {
                    // If the saved macro folder is gone, the picker falls back to the default
                    // folder.
                    if (System.IO.Directory.Exists(sendToParameter.MacroExecutionFolderPath.Value))
                    {
                        sarg.InitialDirectory = sendToParameter.MacroExecutionFolderPath.Value;
                    }
                    else
                    {
                        sarg.InitialDirectory = SendToParameter.MacroExecutionDefaultFolderPath;
                    }
                    sarg.Title = "Please select a macro file.";
                    sarg.Filter = "txt files(*.txt)|*.txt";
                    sarg.RestoreDirectory = true;
                    sarg.CheckFileExists = true;
                    sarg.CheckPathExists = true;
                },
                Res = (rarg1, rarg) =>
                {
                    if (rarg == System.Windows.Forms.DialogResult.OK)
                    {
                        // The chosen macro path is stored on the parameter object and its folder
                        // is remembered for the next time.
                        param.MacroExtensionFilePath = rarg1.FileName;
                        sendToParameter.SetMacroExecutionPath(System.IO.Path.GetDirectoryName(rarg1.FileName));
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                },
            };

            if (!PathSetMan.Show())
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Scans every measurement log in the measurement folder. It returns true when no log
        /// contains the forced-pause text or when the user does not cancel the alarm.
        /// Directory.EnumerateFiles throws if the folder is missing.
        /// </summary>
        private static bool CheckPauseForced(string measurementFolder)
        {
            // Every measurement log is opened with FileShare.ReadWrite so it can be read while
            // another process still writes it.
            foreach (var eachFile in Directory.EnumerateFiles(measurementFolder, "MeasurementLog*.txt"))//該当する全てのファイルに対して
            {
                using (var fs = new FileStream(eachFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    using (StreamReader sr = new StreamReader(fs, Encoding.UTF8))
                    {
                        // The first log containing the forced-pause text raises the alarm. Cancel
                        // aborts the send, and Yes stops scanning the remaining logs and
                        // continues.
                        if (sr.ReadToEnd().Contains("Pause recording forced."))
                        {
                            // isCancel is read right after RaiseAlarm, so the callback must have
                            // run by the time RaiseAlarm returns; any button other than Cancel
                            // lets the send go on.
                            EDialogButton[] btn = { EDialogButton.OK, EDialogButton.Cancel };
                            var isCancel = false;
                            Action<EDialogButton> act = (btn2) =>
                            {
                                if (btn2 == EDialogButton.Cancel)
                                {
                                    isCancel = true;
                                }
                            };

                            Provider.Current.RaiseAlarm(AlarmDefines.CautionOfSendToFunction, true, btn, act);

                            if (isCancel == true)
                            {
                                return false;
                            }
                            else
                            {
                                break;
                            }
                        }
                    }
                }
            }
            return true;
        }

        private string MacroExtensionFileDirPath { get; set; }

        /// <summary>
        /// An immersion type not listed in the switch leaves the passed-in value unchanged, which
        /// the caller sets to 1 (air).
        /// </summary>
        private decimal GetRefractiveIndex(decimal ImmersionRefractiveIndex)
        {
            // The index belongs to the objective selected in the imaging protocol, so changing the
            // objective changes zResolution for later sends.
            switch (ViewerViewModel.Measurement.ImagingProtocol.SelectedObjectiveLens.Immersion)
            {
                case ImmersionType.Dry:
                    ImmersionRefractiveIndex = decimal.One;
                    break;
                case ImmersionType.Glycerin:
                    ImmersionRefractiveIndex = 1.47m;       // グリセリン（1.4721）
                    break;
                case ImmersionType.Oil:
                    ImmersionRefractiveIndex = 1.52m;
                    break;
                case ImmersionType.Water:
                    ImmersionRefractiveIndex = 1.33m;
                    break;
                case ImmersionType.Silicone:
                    ImmersionRefractiveIndex = 1.40m;
                    break;
            }

            return ImmersionRefractiveIndex;
        }

        /// <summary>
        /// The file is written directly under the report folder, not the timestamped subfolder.
        /// Well 3, field 1 gives Open_StackW3F1.txt, so a later send for the same position replaces
        /// it.
        /// </summary>
        private string MakeStackMacro(SendToImageJParameter param)
        {
            List<string> MacroList = new List<string>();
            string txtFilePath = string.Empty;
            MacroList = GetStackMacro(param);
            txtFilePath = System.IO.Path.Combine(param.ReportFolderPath, $"Open_StackW{param.WellNumber}F{param.FieldNumber}.txt");
            new ImageJMacroWriter().Write(MacroList, param.ReportFolderPath, txtFilePath);
            return txtFilePath;
        }

        /// <summary>
        /// ビューワ用のStackマクロの生成
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        private string MakeProjectionMacro(SendToImageJParameter param)
        {
            List<string> MacroList = new List<string>();
            string txtFilePath = string.Empty;
            MacroList = Get3DProjectionMacro(param);
            txtFilePath = System.IO.Path.Combine(param.ReportFolderPath, $"Open_RotationW{param.WellNumber}F{param.FieldNumber}.txt");
            new ImageJMacroWriter().Write(MacroList, param.ReportFolderPath, txtFilePath);
            return txtFilePath;
        }

        /// <summary>
        /// ビューワ用のStackマクロの生成
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        private string Make3DViewrMacro(SendToImageJParameter param)
        {
            List<string> MacroList = new List<string>();
            string txtFilePath = string.Empty;
            MacroList = Get3DViewerMacro(param);
            txtFilePath = System.IO.Path.Combine(param.ReportFolderPath, $"Open_3DViewerW{param.WellNumber}F{param.FieldNumber}.txt");
            new ImageJMacroWriter().Write(MacroList, param.ReportFolderPath, txtFilePath);
            return txtFilePath;
        }

        /// <summary>
        /// スティッチング情報ファイル作成ソースの書き込み
        /// </summary>
        private string MakeStitichingMacro(SendToImageJParameter param)
        {
            List<string> MacroList = new List<string>();
            string txtFilePath = string.Empty;
            MacroList = GetStitchingMacro(param);
            txtFilePath = System.IO.Path.Combine(param.ReportFolderPath, $"Open_StitchingW{param.WellNumber}F{param.FieldNumber}.txt");
            new ImageJMacroWriter().Write(MacroList, param.ReportFolderPath, txtFilePath);
            return txtFilePath;
        }

        /// <summary>
        /// CellAnalysys情報ファイル作成ソースの書き込み
        /// </summary>
        private string MakeCellAnalysysMacro(SendToImageJParameter param)
        {
            List<string> MacroList = new List<string>();
            string txtFilePath = string.Empty;
            MacroList = GetCellAnalysisMacro(param);
            txtFilePath = System.IO.Path.Combine(param.ReportFolderPath, $"Open_CellAnalysisW{param.WellNumber}F{param.FieldNumber}.txt");
            new ImageJMacroWriter().Write(MacroList, param.ReportFolderPath, txtFilePath);
            return txtFilePath;
        }

        /// <summary>
        /// 拡張情報ファイル作成ソースの書き込み
        /// </summary>
        private string MakeExtensionMacro(SendToImageJParameter param)
        {
            List<string> MacroList = new List<string>();
            string txtFilePath = string.Empty;
            MacroList = GetExtensionMacro(param);
            txtFilePath = System.IO.Path.Combine(param.ReportFolderPath, $"Open_MacroExtensionW{param.WellNumber}F{param.FieldNumber}.txt");
            new ImageJMacroWriter().Write(MacroList, param.ReportFolderPath, txtFilePath);
            return txtFilePath;
        }


        /// <summary>
        /// ImageJで必要なマクロ関連のリソースが存在しているパス
        /// </summary>
        private string MacroResourcesPath
        {
            get
            {
                var SLASH = "/";
                // The assembly's simple name is the text of FullName before its first comma.
                var scompo = System.Reflection.Assembly.GetExecutingAssembly().FullName.Split(',')[0];
                // This builds a WPF pack-style relative path of the form
                // "/AssemblyName;component/Resources/SendTo/".
                return SLASH + scompo + ";component" + SLASH + "Resources" + SLASH + ResourceFolderName + SLASH;
            }
        }




        /// <summary>
        /// Sections are appended in a fixed order: global variables, the mode's main body, the
        /// listed resource functions, then the generated environment, common, stack and 3D viewer
        /// functions. Montage functions are added only when more than one field is selected in the
        /// Area tab.
        /// </summary>
        private List<string> GetStackMacro(SendToImageJParameter param)
        {
            List<string> macro = new List<string>();

            macro.AddRange(GetStringFromUri(new Uri(MacroResourcesPath + "GlobalVariables.txt", UriKind.Relative)));
            macro.AddRange(GetStringFromUri(new Uri(MacroResourcesPath + "StackMacro.txt", UriKind.Relative)));

            AddFunctions(param, macro);
            AddEnvironmentDependentFuncs(param, macro);
            AddCommonFuncs(param, macro);
            AddStackFuncs(param, macro);

            Add3DViewerFuncs(param, macro);
            if (param.IsAreaEnabled == true)
            {
                AddMontageFuncs(param, macro);
            }

            return macro;
        }

        /// <summary>
        /// Each line of ResourceUriList.txt names a resource file in the same folder. The files are
        /// appended in listed order, except the lines dropped by the filter below.
        /// </summary>
        private void AddFunctions(SendToImageJParameter param, List<string> macro)
        {
            Uri uri = new Uri(MacroResourcesPath + "ResourceUriList.txt", UriKind.Relative);
            List<string> Inputfilelist = GetStringFromUri(uri);
            var macroList = Inputfilelist.ToList();
            foreach (var oneline in macroList)
            {
                if (param.IsCV1000 == true)
                {
                    // On CV1000, resource lines containing "Misc2" are skipped unless they contain
                    // "Misc2_CV1000". Otherwise only lines containing "Misc2_CV1000" are skipped.
                    if (oneline.Contains("Misc2") && !oneline.Contains("Misc2_CV1000")) continue;
                }
                else
                {
                    if (oneline.Contains("Misc2_CV1000")) continue;
                }
                var add_macro = GetStringFromUri(new Uri(MacroResourcesPath + oneline, UriKind.Relative));
                macro.AddRange(add_macro);
            }
        }

        /// <summary>
        /// Same section order as the stack macro, with the projection body after the global
        /// variables.
        /// </summary>
        private List<string> Get3DProjectionMacro(SendToImageJParameter param)
        {
            List<string> macro = new List<string>();

            macro.AddRange(GetStringFromUri(new Uri(MacroResourcesPath + "GlobalVariables.txt", UriKind.Relative)));
            macro.AddRange(GetStringFromUri(new Uri(MacroResourcesPath + "ProjectionMacro.txt", UriKind.Relative)));

            AddFunctions(param, macro);
            AddEnvironmentDependentFuncs(param, macro);
            AddCommonFuncs(param, macro);
            AddStackFuncs(param, macro);
            Add3DViewerFuncs(param, macro);
            if (param.IsAreaEnabled == true)
            {
                AddMontageFuncs(param, macro);
            }

            return macro;
        }

        /// <summary>
        /// Same section order as the stack macro, with the 3D viewer body after the global
        /// variables.
        /// </summary>
        private List<string> Get3DViewerMacro(SendToImageJParameter param)
        {
            List<string> macro = new List<string>();

            macro.AddRange(GetStringFromUri(new Uri(MacroResourcesPath + "GlobalVariables.txt", UriKind.Relative)));
            macro.AddRange(GetStringFromUri(new Uri(MacroResourcesPath + "3dViewerMacro.txt", UriKind.Relative)));

            AddFunctions(param, macro);
            AddEnvironmentDependentFuncs(param, macro);
            AddCommonFuncs(param, macro);
            AddStackFuncs(param, macro);
            Add3DViewerFuncs(param, macro);

            if (param.IsAreaEnabled == true)
            {
                AddMontageFuncs(param, macro);
            }
            return macro;
        }

        /// <summary>
        /// Differs from the other builders by adding the multi-series file function after the 3D
        /// viewer functions, before any montage functions.
        /// </summary>
        private List<string> GetStitchingMacro(SendToImageJParameter param)
        {
            List<string> macro = new List<string>();

            macro.AddRange(GetStringFromUri(new Uri(MacroResourcesPath + "GlobalVariables.txt", UriKind.Relative)));
            macro.AddRange(GetStringFromUri(new Uri(MacroResourcesPath + "StitchingMacro.txt", UriKind.Relative)));

            AddFunctions(param, macro);
            AddEnvironmentDependentFuncs(param, macro);
            AddCommonFuncs(param, macro);
            AddStackFuncs(param, macro);
            Add3DViewerFuncs(param, macro);
            AddStitichingFuncs(param, macro);
            if (param.IsAreaEnabled == true)
            {
                AddMontageFuncs(param, macro);
            }

            return macro;
        }

        /// <summary>
        /// Same section order as the stack macro, with the cell analysis body after the global
        /// variables.
        /// </summary>
        private List<string> GetCellAnalysisMacro(SendToImageJParameter param)
        {
            List<string> macro = new List<string>();

            macro.AddRange(GetStringFromUri(new Uri(MacroResourcesPath + "GlobalVariables.txt", UriKind.Relative)));
            macro.AddRange(GetStringFromUri(new Uri(MacroResourcesPath + "CellAnalysisMacro.txt", UriKind.Relative)));


            AddFunctions(param, macro);
            AddEnvironmentDependentFuncs(param, macro);
            AddCommonFuncs(param, macro);
            AddStackFuncs(param, macro);
            Add3DViewerFuncs(param, macro);
            if (param.IsAreaEnabled == true)
            {
                AddMontageFuncs(param, macro);
            }

            return macro;
        }

        /// <summary>
        /// The user's file takes the place of an embedded main body. It also gets the multi-series
        /// file function, as the stitching macro does.
        /// </summary>
        private List<string> GetExtensionMacro(SendToImageJParameter param)
        {
            List<string> macro = new List<string>();

            macro.AddRange(GetStringFromUri(new Uri(MacroResourcesPath + "GlobalVariables.txt", UriKind.Relative)));
            // The user's macro file is read as UTF-8 and placed after the global variables, ahead
            // of the generated functions.
            macro.AddRange(System.IO.File.ReadAllLines(param.MacroExtensionFilePath, Encoding.UTF8).ToList());

            AddFunctions(param, macro);
            AddEnvironmentDependentFuncs(param, macro);
            AddCommonFuncs(param, macro);
            AddStackFuncs(param, macro);
            Add3DViewerFuncs(param, macro);
            AddStitichingFuncs(param, macro);

            if (param.IsAreaEnabled == true)
            {
                AddMontageFuncs(param, macro);
            }

            return macro;
        }


        /// <summary>
        /// Each call opens the resource afresh and returns its lines as loaded by
        /// ImageJMacroLoader.
        /// </summary>
        private static List<string> GetStringFromUri(Uri uri)
        {
            var loader = new ImageJMacroLoader();
            List<string> macro;
            // The resource stream is disposed once the lines have been read. A missing resource
            // fails here.
            using (Stream stream = Application.GetResourceStream(uri).Stream)
            {
                macro = loader.ReadMacroLinesFromStream(stream);
            }
            return macro;
        }

        /// <summary>
        /// Unlike the other builders, this one has no global variables, resource function list or
        /// stack functions; it combines the montage body with environment, common and montage
        /// functions only.
        /// </summary>
        private List<string> GetMontageMacro(SendToImageJParameter param)
        {
            StreamResourceInfo sr = Application.GetResourceStream(new Uri(MacroResourcesPath + "MontageMacro.txt", UriKind.Relative));
            List<string> macro = new ImageJMacroLoader().ReadMacroLinesFromStream(sr.Stream);

            AddEnvironmentDependentFuncs(param, macro);
            AddCommonFuncs(param, macro);
            AddMontageFuncs(param, macro);

            return macro;
        }

        /// <summary>
        /// Besides the 4D and area flags, this adds the working-folder and delete-list functions,
        /// so every macro build also scans the temp working folder.
        /// </summary>
        private void Add3DViewerFuncs(SendToImageJParameter param, List<string> macro)
        {
            macro.Add(Imagej3D4DMacroFunctionLib.GetIs4DFunc(param.Is4D));
            macro.Add(Imagej3D4DMacroFunctionLib.GetIsAreaFunc(param.IsAreaEnabled));
            AddWorkDirFuncs(macro);
        }

        private void AddStitichingFuncs(SendToImageJParameter param, List<string> macro)
        {
            // The multi-series file path lies in the timestamped subfolder, which
            // CreateOutputDirectory creates for stitching.
            macro.Add(FijiStitichingMacroFunctionLib.GetMultiSeriesFileFunc(param.MultiSeriesFilePath));
        }

        private void AddCellAnalysysFuncs(SendToImageJParameter param, List<String> macro)
        {
        }

        private void AddStackFuncs(SendToImageJParameter param, List<string> macro)
        {
            // Field, well, time and Z numbers come from the parameter, so they match the position
            // the representative image was looked up for.
            macro.Add(ImagejMacroFunctionLib.GetFieldNumberFunc(param.FieldNumber));
            macro.Add(ImagejMacroFunctionLib.GetWellNumberFunc(param.WellNumber));
            macro.Add(ImagejMacroFunctionLib.GetTimeNumberFunc(param.TimePointNumber));
            // For projections the Z number sent to the macro is 0 instead of the current slice.
            macro.Add(ImagejMacroFunctionLib.GetZNumberFunc(param.IsProjection ? 0 : param.ZNumber));


            macro.Add(ImagejStackMacroFunctionLib.GetIsMergeFunc(param.IsMergeStack));
            macro.Add(ImagejStackMacroFunctionLib.GetIsHyperStackFunc(param.IsHyperStack));

            // Resolutions and interval are those computed in Execute2, so the same values reach
            // every macro built from this parameter.
            macro.Add(ImagejMacroFunctionLib.GetXYResolutionFunc(param.xyResolution));
            macro.Add(ImagejMacroFunctionLib.GetZResolutionFunc(param.zResolution));
            macro.Add(ImagejMacroFunctionLib.GetTimeIntervalFunc(param.TimeInterval));

            // Min/max and merge colours are emitted from ViewerRecChannelSet, one entry per
            // channel set in its order.
            macro.Add(ImagejMacroFunctionLib.GetMinMaxArrayFunc(param.ViewerRecChannelSet));
            macro.Add(ImagejMacroFunctionLib.GetMergeChannelColorFunc(param.ViewerRecChannelSet));
        }

        /// <summary>
        /// Every run passes the working folder and a list of stale entries to the macro. Entries
        /// count as stale when their last write is more than the configured number of whole days
        /// ago.
        /// </summary>
        private static void AddWorkDirFuncs(List<string> macro)
        {
            DirectoryInfo tempDirInfo = new DirectoryInfo(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "cvijtmp"));

            // The working folder lies under the user's temp path and is passed to the macro even
            // if it does not exist yet. Deletion itself is left to the macro.
            macro.Add(Imagej3D4DMacroFunctionLib.GetWorkingDirFunc(tempDirInfo.FullName));
            List<string> deleteFileList = new List<string>();
            if (tempDirInfo.Exists)
            {
                // The retention setting is read only when the working folder exists; otherwise the
                // delete list stays empty.
                int count = MainViewModel.Current.AppModel.SettingProvider.CompatibleCV1000.ImageJWorkingFileSavingCount.Value;
                foreach (DirectoryInfo nextDi in tempDirInfo.GetDirectories())
                {
                    // Folder age is measured from its own last write time, which need not change
                    // when files deeper inside change.
                    TimeSpan ts = DateTime.Now - nextDi.LastWriteTime;
                    // Only whole elapsed days count. With a setting of 7, an entry 7 days and 23
                    // hours old is kept.
                    if (ts.Days > count)
                    {
                        string deldir = nextDi.Name;
                        // Directory names get a trailing separator so the macro can tell them
                        // apart from file names in the same delete list.
                        if (!deldir.EndsWith("" + Path.DirectorySeparatorChar)) deldir += Path.DirectorySeparatorChar;
                        deleteFileList.Add(deldir);
                    }
                }
                // Only files directly in the working folder are listed here; files inside
                // subfolders are not added to the list separately.
                var list = tempDirInfo.EnumerateFiles().AsParallel().ToList();
                foreach (FileInfo nextFile in list)
                {
                    if ((DateTime.Now - nextFile.LastWriteTime).Days > count)
                    {
                        deleteFileList.Add(nextFile.Name);
                    }
                }
            }
            // The delete list is emitted even when empty, so the macro always receives the
            // function.
            macro.Add(Imagej3D4DMacroFunctionLib.GetDeleteFileListFunc(deleteFileList));
        }

        /// <summary>
        /// Emits per-channel enable flags, the stitch flag, the ROI rectangle from the
        /// representative image and the channel titles, in that order.
        /// </summary>
        private static void AddCommonFuncs(SendToImageJParameter param, List<string> macro)
        {
            List<bool> flugs = new List<bool>();
            param.ViewerRecChannelSet.ForEach(set =>
            {
                // Per-channel enable flags are recomputed with the same rule CanExecute uses, in
                // ViewerRecChannelSet order.
                flugs.Add(GetEnableFlugByChannel(param.SendToIJMode, param.IsProjection, set, param.TabSelection));
            });
            // The flag list lines up with ViewerRecChannelSet, so entry n tells the macro whether
            // channel set n may be used.
            macro.Add(ImagejMacroFunctionLib.GetGetViewerEnabledChannelFlugFunc(flugs));

            // The ROI rectangle and stitch flag come from the TIFF description of the
            // representative image, so that file must exist when the macro is built.
            var description = YCVImageLoader.LoadFromTiffFileOrg(param.ImageFilePath).Description;
            macro.Add(ImagejMontageMacroLib.GetStitchEnabledFlugFunc(Stitcher.IsStitchEnabledImage(description)));
            macro.Add(ImagejMontageMacroLib.GetRectTopLeftXFunc(description.RoiRectX));
            macro.Add(ImagejMontageMacroLib.GetRectTopLeftYFunc(description.RoiRectY));
            macro.Add(ImagejMontageMacroLib.GetRectWidthFunc(description.RoiRectWidth));
            macro.Add(ImagejMontageMacroLib.GetRectHeightFunc(description.RoiRectHeight));
            macro.Add(ImagejStackMacroFunctionLib.GetStackTitleFunc(param.StackTitles));
        }

        /// <summary>
        /// The image folder function comes from the representative image path, which for
        /// projections points to the MIP or SUM file.
        /// </summary>
        private static void AddEnvironmentDependentFuncs(SendToImageJParameter param, List<string> macro)
        {
            macro.Add(ImagejMacroFunctionLib.GetDirFunc(param.ImageFilePath));
            // The save-folder function is emitted only when a subfolder path is set.
            if (param.ReportFolderSubPath != String.Empty)
            {
                // Execute2 always builds a subfolder path, so for sends from Execute2 this
                // function is emitted even when the subfolder was not created.
                macro.Add(ImagejMacroFunctionLib.GetSaveFolderUnderReportFunc(param.ReportFolderSubPath));
            }
        }

        /// <summary>
        /// Writes Open_MontageW{well}F{field}.txt under the report folder from GetMontageMacro.
        /// </summary>
        private string MakeMontageMacro(SendToImageJParameter param)
        {
            List<string> MacroList = GetMontageMacro(param);
            string txtFilePath = System.IO.Path.Combine(param.ReportFolderPath, $"Open_MontageW{param.WellNumber}F{param.FieldNumber}.txt");

            new ImageJMacroWriter().Write(MacroList, param.ReportFolderPath, txtFilePath);
            return txtFilePath;
        }

        /// <summary>
        /// Each tab maps to one montage mode name and one action that emits rows, columns, Z stack
        /// mode and the well and field ranges. The mode name and current Z are emitted first and
        /// last around that action, then the area arrays and time point.
        /// </summary>
        private void AddMontageFuncs(SendToImageJParameter param, List<string> macro)
        {
            Action actDefault = () =>
            {
                // The default is a one-by-one montage of the current well and field.
                int row = 1, col = 1;
                macro.Add(ImagejMontageMacroLib.GetMontageRowFunc(row));
                macro.Add(ImagejMontageMacroLib.GetMontageColumnFunc(col));
                macro.Add(ImagejMontageMacroLib.GetZStackModeFunc(param.RecChannels, false, false));
                macro.Add(ImagejMontageMacroLib.GetWellNumberFirstFunc(param.WellNumber));
                macro.Add(ImagejMontageMacroLib.GetWellNumberLastFunc(param.WellNumber));
                macro.Add(ImagejMontageMacroLib.GetFieldNumberFirstFunc(param.FieldNumber));
                macro.Add(ImagejMontageMacroLib.GetFieldNumberLastFunc(param.FieldNumber));
            };
            Action actArea = () =>
            {
                int row = 1, col = 1;
                // Row and column counts come from the Area view's database area; the starting
                // values of 1 are passed in by reference.
                ViewerViewModel.AreaViewerViewModel.GetAreaRowColIndex(ref row, ref col, ViewerViewModel.AreaViewerViewModel.DataBaseArea);
                macro.Add(ImagejMontageMacroLib.GetMontageRowFunc(row));
                macro.Add(ImagejMontageMacroLib.GetMontageColumnFunc(col));
                // For modes other than IJToMontage the third Z stack flag is set to true; montage
                // itself sends both flags as false.
                if (param.SendToIJMode != ESendToIJMode.IJToMontage) macro.Add(ImagejMontageMacroLib.GetZStackModeFunc(param.RecChannels, false, true));
                else macro.Add(ImagejMontageMacroLib.GetZStackModeFunc(param.RecChannels, false, false));
                macro.Add(ImagejMontageMacroLib.GetWellNumberFirstFunc(param.WellNumber));
                macro.Add(ImagejMontageMacroLib.GetWellNumberLastFunc(param.WellNumber));
                // The field range spans the selection's minimum and maximum, so selection {4, 5,
                // 8, 9} gives first field 4 and last field 9.
                macro.Add(ImagejMontageMacroLib.GetFieldNumberFirstFunc(ViewerViewModel.AreaViewerViewModel.FieldIndexes.Min()));
                macro.Add(ImagejMontageMacroLib.GetFieldNumberLastFunc(ViewerViewModel.AreaViewerViewModel.FieldIndexes.Max()));
            };
            Action actZStack = () =>
            {
                int row, col;
                // The grid is sized from the largest Z slice count among the recorded channels,
                // since channels can differ in slice count.
                ImagejMacroFunctionLib.GetRowCol(param.ZSlicesPerChannel.Max(), out row, out col);
                // GetRowCol's first output is passed as the montage column count and its second as
                // the row count. actWell below makes the same crossing through its out argument
                // order.
                macro.Add(ImagejMontageMacroLib.GetMontageRowFunc(col));
                macro.Add(ImagejMontageMacroLib.GetMontageColumnFunc(row));
                macro.Add(ImagejMontageMacroLib.GetZStackModeFunc(param.RecChannels, true, false));
                macro.Add(ImagejMontageMacroLib.GetWellNumberFirstFunc(param.WellNumber));
                macro.Add(ImagejMontageMacroLib.GetWellNumberLastFunc(param.WellNumber));
                macro.Add(ImagejMontageMacroLib.GetFieldNumberFirstFunc(param.FieldNumber));
                macro.Add(ImagejMontageMacroLib.GetFieldNumberLastFunc(param.FieldNumber));
            };
            Action actWell = () =>
            {
                int row = 1, col = 1;
                // The well count is taken from the protocol's enabled wells, not from any
                // selection in the WellPlate view.
                var count = ViewerViewModel.MeasurementSetting.Protocol.EnabledWells.Count();
                // A well montage always spans wells 1 to the enabled well count at the current
                // field.
                ImagejMacroFunctionLib.GetRowCol(count, out col, out row);
                macro.Add(ImagejMontageMacroLib.GetMontageRowFunc(row));
                macro.Add(ImagejMontageMacroLib.GetMontageColumnFunc(col));
                macro.Add(ImagejMontageMacroLib.GetZStackModeFunc(param.RecChannels, false, false));
                macro.Add(ImagejMontageMacroLib.GetWellNumberFirstFunc(1));
                macro.Add(ImagejMontageMacroLib.GetWellNumberLastFunc(count));
                macro.Add(ImagejMontageMacroLib.GetFieldNumberFirstFunc(param.FieldNumber));
                macro.Add(ImagejMontageMacroLib.GetFieldNumberLastFunc(param.FieldNumber));
            };

            // The tab map is rebuilt on every call; tabs other than ZStack, WellPlate and Area
            // keep the "Field" mode with the default action.
            var dic = new Dictionary<ViewerTabSelection, List<Tuple<string, Action>>>();
            var tabList = new List<ViewerTabSelection>((ViewerTabSelection[])Enum.GetValues(typeof(ViewerTabSelection)));
            tabList.ForEach(tab =>
            {
                dic.Add(tab, new List<Tuple<string, Action>>
                {
                    Tuple.Create("Field", actDefault)
                });
            });

            List<Tuple<string, Action>> tupleList = null;

            dic.TryGetValue(ViewerTabSelection.ZStack, out tupleList);
            tupleList.Clear();
            tupleList.AddRange(new List<Tuple<string, Action>>
            {
                Tuple.Create("Z", actZStack)
            });

            dic.TryGetValue(ViewerTabSelection.WellPlate, out tupleList);
            tupleList.Clear();
            tupleList.AddRange(new List<Tuple<string, Action>>
            {
                Tuple.Create("Well", actWell)
            });

            dic.TryGetValue(ViewerTabSelection.Area, out tupleList);
            tupleList.Clear();
            tupleList.AddRange(new List<Tuple<string, Action>>
            {
                Tuple.Create("Field", actArea)
            });


            // With no selected tab nothing montage-related is emitted, not even the mode name.
            if (ViewerViewModel.TabSelection != null)
            {
                dic.TryGetValue((ViewerTabSelection)ViewerViewModel.TabSelection, out tupleList);

                // Single requires each tab's list to hold exactly one entry, and it throws
                // otherwise. Each list is built with one entry above.
                macro.Add(ImagejMontageMacroLib.GetMontageModeFunc(tupleList.Single().Item1));
                tupleList.Single().Item2();

                // The raw current Z index is sent here, whereas AddStackFuncs sends 0 for
                // projections.
                macro.Add(ImagejMontageMacroLib.GetCurrentZSliceNumFunc(param.ZNumber));

                // The area arrays come from the Well in the parameter, so they describe all areas
                // of the current well rather than just the selection.
                macro.Add(ImagejMontageMacroLib.GetAreaArrayFunc(param.Well.Areas));
                List<int> areaFirstIndex = new List<int>();
                List<int> areaLastIndex = new List<int>();
                param.Well.Areas.ForEach(area =>
                {
                    // Per area, the smallest and largest serial field index are sent as parallel
                    // arrays in the same order as the areas array.
                    areaFirstIndex.Add(param.Well.GetSerialFieldIndexesOnArea(area).Min());
                    areaLastIndex.Add(param.Well.GetSerialFieldIndexesOnArea(area).Max());
                });
                macro.Add(ImagejMontageMacroLib.GetAreaFirstFieldArrayFunc(areaFirstIndex));
                macro.Add(ImagejMontageMacroLib.GetAreaLastFieldArrayFunc(areaLastIndex));
                macro.Add(ImagejMacroFunctionLib.GetTimeNumberFunc(param.TimePointNumber));
            }

        }


        #region Open DialogManager
        /// <summary>
        /// Wraps a Windows Forms open-file dialog so that callers supply two callbacks: one to
        /// configure it and one to read the result.
        /// </summary>
        private class OpenFileDialogManager
        {
            public Action<System.Windows.Forms.OpenFileDialog> Setter { get; set; }
            public Func<System.Windows.Forms.OpenFileDialog, System.Windows.Forms.DialogResult, bool> Res { get; set; }

            public bool Show()
            {
                // The dialog is disposed after Res runs, so Res must read FileName inside the
                // callback.
                using (var openFileDialog = new System.Windows.Forms.OpenFileDialog())
                {
                    // Setter runs before the dialog is shown, so the initial folder, title and
                    // filter are in place when it opens. Res receives the dialog together with its
                    // result.
                    Setter(openFileDialog);
                    return Res(openFileDialog, openFileDialog.ShowDialog());
                }
            }

        }
        #endregion
    }
}
