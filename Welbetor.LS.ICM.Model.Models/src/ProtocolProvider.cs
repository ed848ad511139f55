/*
 * Keeps the measurement protocol currently being edited and passes that same object to an imaging,
 * an analysis and a post-process provider. Its static helpers load protocols from files, connect
 * channels to the mounted light sources and filters, clamp Z ranges, and pick a Z target and Z
 * series that the saved images can support. SetProtocol first normalizes the analysis part and
 * then hands the protocol to the three providers, so they see the corrected state. The attachment
 * and container setters write relative PathData entries into the protocol's MeasurementTarget, and
 * the view-model event handlers at the end call them.
 */
using System;
using System.IO;
using System.Linq;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.ViewModels;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Analysis.ImageAnalyzing;

namespace Welbetor.LS.ICM.Model.Models {
    public class ProtocolProvider {
        /// <summary>
        /// Current protocol, null until SetProtocol or the property setter assigns it.
        /// SetAttachment, SetAdditionalAttachment and SetSampleContainer dereference it directly,
        /// so one of those must run first.
        /// </summary>
        MeasurementProtocol measurementProtocol;
        ImagingProtocolProvider imaging = new ImagingProtocolProvider();
        AnalysisProtocolProvider analysis = new AnalysisProtocolProvider();
        PostProcessSettingProvider postProcessList = new PostProcessSettingProvider();

        public MeasurementProtocol MeasurementProtocol { get { return measurementProtocol; } set { measurementProtocol = value; } }
        public ImagingProtocolProvider Imaging { get { return imaging; } }
        public AnalysisProtocolProvider Analysis { get { return analysis; } }
        public PostProcessSettingProvider PostProcessList { get { return postProcessList; } }

        /// <summary>
        /// Clamps the protocol-wide ZSetting first, then the areas of Wells.SameSetting, then the
        /// areas of each well. The setting is updated first because the area pass reads
        /// setting.Range, which may just have been lowered to the allowed maximum.
        /// </summary>
        public static void UpdateZRange(ImagingProtocol protocol, decimal maxTop, decimal minBottom, decimal maxRange) {
            if (protocol == null) { return; }
            var setting = protocol.ZSetting;
            UpdateZRange(setting, maxTop, minBottom, maxRange);
            UpdateWellZRange(protocol.Wells.SameSetting, setting, maxTop, minBottom, maxRange);
            foreach (Well well in protocol.Wells) {
                UpdateWellZRange(well, setting, maxTop, minBottom, maxRange);
            }
        }

        /// <summary>
        /// Example: Top 120, Bottom 100, Range 20, maxTop 110, minBottom 0, maxRange 50 gives an
        /// allowed range of 50, so the range fits, and Bottom moves to 100 - 120 + 110 = 90. Range
        /// is written back only when it did not fit, and then it becomes the allowed maximum.
        /// </summary>
        static void UpdateZRange(ZSetting setting, decimal maxTop, decimal minBottom, decimal maxRange) {
            var result = GetBottomAbs_um(setting.TopAbs_um, setting.BottomAbs_um, setting.Range, maxTop, minBottom, maxRange);
            setting.BottomAbs_um = result.Item1;
            if (!result.Item2) {
                setting.Range = result.Item3;
            }
        }

        /// <summary>
        /// An area stores only its bottom, so its top is derived as bottom plus the shared
        /// setting.Range. Areas with a null bottom keep inheriting from the setting and are
        /// skipped. An area whose range does not fit gets a null bottom instead of a clamped one.
        /// </summary>
        static void UpdateWellZRange(Well well, ZSetting setting, decimal maxTop, decimal minBottom, decimal maxRange) {
            if (well == null) { return; }
            foreach (Area area in well.Areas) {
                if (area == null) { continue; }
                if (area.BottomAbs_um == null) { continue; }
                var result = GetBottomAbs_um((decimal)area.BottomAbs_um + setting.Range, (decimal)area.BottomAbs_um, setting.Range, maxTop, minBottom, maxRange);
                area.BottomAbs_um = !result.Item2 ? default(decimal?) : result.Item1;
            }
        }

        /// <summary>
        /// Returns (new bottom, whether the range fits, allowed range). The allowed range is the
        /// smaller of maxRangeLimit and maxTop - minBottom. Example: range 200, maxTop 110,
        /// minBottom 0, limit 150 gives min(150, 110) = 110, which is under 200, so the fit flag is
        /// false and the bottom becomes 0.
        /// </summary>
        static Tuple<decimal, bool, decimal> GetBottomAbs_um(decimal topVal, decimal bottomVal, decimal range, decimal maxTop, decimal minBottom, decimal maxRangeLimit) {
            decimal newBottom = bottomVal;
            decimal maxRangeDefault = maxTop - minBottom;
            var maxRange = maxRangeLimit < maxRangeDefault ? maxRangeLimit : maxRangeDefault;
            bool enable = maxRange >= range;
            // Shifting by the overshoot keeps the span intact and puts the top exactly at maxTop.
            if (topVal > maxTop) {
                newBottom = bottomVal - topVal + maxTop;
            }
            // The minBottom clamp runs after the shift, so a span that is too tall for the window
            // ends at the floor rather than below it.
            if (newBottom < minBottom || !enable) {
                newBottom = minBottom;
            }
            return new Tuple<decimal, bool, decimal>(newBottom, enable, maxRange);
        }

        /// <summary>
        /// 測定プロトコルファイルを読み込みます(今の構造に更新)。読めないときはログに残して null を返します。
        /// </summary>
        public static MeasurementProtocol LoadProtocol(string path) {
            try {
                // Any failure in loading or updating is caught below, so callers must handle a
                // null result instead of an exception.
                return MeasurementProtocol.Load(path, ProtocolUpdater.Execution);
            }
            catch (Exception ex) {
                FrameWorkService.Provider.Current.WriteLog(new FrameWorkService.HandledException { Information = "LoadProtocol " + path, InnerException = ex });
                return null;
            }
        }

        /// <summary>
        /// 読み込んだプロトコルのチャンネルを搭載機器につなぎます(光源とエミッションフィルタの Target、フィルタの位置)。
        /// 装置に無い光源・フィルタを使うチャンネルがあれば、その種類を errorType に入れて false を返します。
        /// </summary>
        public static bool CheckAndUpdateChannelAndAcquisitionSetting(ref MeasurementProtocol protocol, EquipmentProvider equipmentProvider, UserSetting userSetting, out string errorType) {
            // Channels are checked in list order and the method stops at the first missing device.
            // Channels before it have already had their Target set, so the protocol can be partly
            // updated when this returns false.
            errorType = null;
            var config = equipmentProvider.Config;
            foreach (Channel ch in protocol.ImagingProtocol.ChannelList) {
                // Light sources are matched by index but emission filters by name. A channel
                // without an Emission skips the filter check.
                var source = config.LightSourceList.GetLightSource(ch.LightSource.LightSourceIndex);
                if (source == null) {
                    errorType = "a light source that is not mounted (" + ch.LightSource.Name + ")";
                    return false;
                }
                ch.LightSource.Target = source;
                if (ch.Emission != null) {
                    var filter = config.EmissionFilters.GetFilter(ch.Emission.Name);
                    if (filter == null) {
                        errorType = "an emission filter that is not mounted (" + ch.Emission.Name + ")";
                        return false;
                    }
                    ch.Emission.Target = filter;
                    ch.Emission.FilterWheelPosition = filter.FilterWheelPosition;
                }
            }
            return true;
        }

        /// <summary>protocolFileからプロトコルを読み込みます。</summary>
        public static MeasurementProtocol ReadProtocolFromMeasurementData(string measurementFolderPath, string analysisFolderPath, out string loadProtocolFolder) {
            // A non-null analysis folder takes precedence, and the out parameter reports the
            // folder actually used. Unlike LoadProtocol, load errors propagate to the caller.
            loadProtocolFolder = analysisFolderPath ?? measurementFolderPath;
            var protocol = MeasurementProtocol.Load(Path.Combine(loadProtocolFolder, "MeasurementProtocol.xml"), ProtocolUpdater.Execution);

            // ImageViewSettingの読み込み
            var imageViewSettingFilePath = Path.Combine(measurementFolderPath, "ImageViewSetting.xml");
            if (File.Exists(imageViewSettingFilePath)) {
                var imageViewSetting = ImageViewSetting.Load(imageViewSettingFilePath);
                // Every channel is paired with every view setting and only pairs with equal
                // channel numbers are kept. If two settings share a number, the later one wins in
                // the loop. Channels with no match keep their existing ViewSetting.
                var channelSettings = protocol.ImagingProtocol.ChannelList.SelectMany(ch => imageViewSetting.ChannelViewSettingList, (ch, setting) => new { ch, setting })
                    .Where(a => a.ch.Number == a.setting.Ch)
                    .Select(a => new { a.ch, a.setting });
                foreach (var item in channelSettings) {
                    item.ch.ViewSetting = item.setting;
                }
            }

            // AnalysisViewSettingの読み込み
            if (analysisFolderPath != null) {
                var analysisViewSettingFilePath = Path.Combine(analysisFolderPath, "AnalysisViewSetting.xml");
                if (File.Exists(analysisViewSettingFilePath)) {
                    var analysisViewSetting = AnalysisViewSetting.Load(analysisViewSettingFilePath);
                    protocol.AnalysisProtocol.ViewSetting = analysisViewSetting;
                }
            }
            return protocol;
        }

        /// <summary>
        /// The selected target is kept when the matching images exist. Otherwise the fallback order
        /// is MIP, SUM, then AllData, and the result is MIP if no images exist. Example: SUM
        /// selected with only slices saved gives AllData. CenterOne is never chosen as a fallback.
        /// </summary>
        public static ZTargetType GetAnalysisZTarget(ZTargetType selectedZTarget, SaveImageFileInfo imageInfo) {
            if ((selectedZTarget == ZTargetType.AllData || selectedZTarget == ZTargetType.CenterOne) && imageInfo.ExistsSlice) {
                return selectedZTarget;
            } else if (selectedZTarget == ZTargetType.MIP && imageInfo.ExistsMIP) {
                return selectedZTarget;
            } else if (selectedZTarget == ZTargetType.SUM && imageInfo.ExistsSUM) {
                return selectedZTarget;
            } else {
                var value = ZTargetType.MIP;
                if (!imageInfo.ExistsMIP) {
                    if (imageInfo.ExistsSUM) {
                        value = ZTargetType.SUM;
                    } else if (imageInfo.ExistsSlice) {
                        value = ZTargetType.AllData;
                    }
                }
                return value;
            }
        }

        /// <summary>
        /// True means the selection already matched the saved images. False means the protocol's
        /// ZTarget was rewritten, or that the protocol was null.
        /// </summary>
        public static bool CheckAndChangeAnalysisZTarget(ref MeasurementProtocol protocol, SaveImageFileInfo imageInfo) {
            if (protocol == null) { return false; }
            var selectedZTarget = protocol.AnalysisProtocol.AnalysisSequenceSetting.ZTarget;
            var analysisZTarget = GetAnalysisZTarget(selectedZTarget, imageInfo);
            bool succeeded = selectedZTarget == analysisZTarget;
            if (!succeeded) {
                protocol.AnalysisProtocol.AnalysisSequenceSetting.ZTarget = analysisZTarget;
            }
            return succeeded;
        }

        /// <summary>
        /// A Z series with item values cannot be honored when no slice images were saved.
        /// </summary>
        static bool GetRequiredResetAnalysisZSeries(SeriesSetting zSeries, SaveImageFileInfo imageInfo) {
            return zSeries.ItemValues != null && !imageInfo.ExistsSlice;
        }

        public static string GetAnalysisZSeriesItem(SeriesSetting zSeries, SaveImageFileInfo imageInfo) {
            // In that case the SeriesSetting.Reset_Value marker is returned in place of the stored
            // items.
            return GetRequiredResetAnalysisZSeries(zSeries, imageInfo) ? SeriesSetting.Reset_Value : zSeries.Items;
        }

        /// <summary>
        /// True means the series was left alone. False means its items were reset, or the protocol
        /// was null.
        /// </summary>
        public static bool CheckAndChangeAnalysisZSeries(ref MeasurementProtocol protocol, SaveImageFileInfo imageInfo) {
            if (protocol == null) { return false; }
            var zSeries = protocol.AnalysisProtocol.AnalysisSequenceSetting.ZSeries;
            bool required = GetRequiredResetAnalysisZSeries(zSeries, imageInfo);
            if (required) {
                protocol.AnalysisProtocol.AnalysisSequenceSetting.ZSeries.ResetItems();
                return false;
            }
            return true;
        }

        /// <summary>測定設定画面に表示するZターゲットのテキストを生成する</summary>
        public static string ToString(ZTargetType val) {
            // AllData and CenterOne both share the "Slice" label. Any other value shows its enum
            // name.
            switch (val) {
                case ZTargetType.AllData:
                case ZTargetType.CenterOne:
                    return "Slice";
                default:
                    return val.ToString();
            }
        }

        /// <summary>装置構成、プロトコル情報をセットする。新規作成or測定条件リストから選択したとき。</summary>
        public void SetProtocol(MeasurementProtocol protocol, EquipmentConfiguration equip) {
            // Normalization happens before the protocol is stored and distributed, so all three
            // providers receive the corrected analysis part. This overload passes true to the
            // post-process provider, and the result-list overload passes false.
            CheckAnalysisProtocol(ref protocol);
            this.MeasurementProtocol = protocol;
            imaging.SetProtocol(protocol, equip);
            analysis.SetProtocol(protocol);
            postProcessList.SetProtocol(protocol, true);
        }

        /// <summary>測定結果一覧、装置構成情報をセットする。測定結果一覧から選択したとき。</summary>
        public void SetProtocol(MeasurementProtocol protocol, EquipmentConfiguration equip, ImagingResult imagingResult) {
            CheckAnalysisProtocol(ref protocol);
            // Only protocols coming from past measurement results have their post-process items
            // converted before the providers see them.
            UpdatePostProcessOfPastData(ref protocol);
            this.MeasurementProtocol = protocol;
            imaging.SetProtocol(protocol, equip, imagingResult);
            analysis.SetProtocol(protocol);
            postProcessList.SetProtocol(protocol, false);
        }

        /// <summary>プロトコル情報を更新する</summary>
        public void UpdateProtocolInformation(FileInformation info) {
            // Calls made before any protocol is set are ignored.
            if (measurementProtocol == null) { return; }
            measurementProtocol.ProtocolInformation = info;
        }

        /// <summary>Analysis情報を更新する</summary>
        public void UpdateAnalysisProtocol(AnalysisProtocol protocol) {
            if (measurementProtocol == null) { return; }
            // Only the checked AnalysisProtocol is copied back from the clone. Other changes the
            // check makes to the clone do not reach the stored protocol, which keeps its own
            // imaging and other members.
            var clone = measurementProtocol.ReferClone() as MeasurementProtocol; // MeasurementProtcolのCloneメソッドは使わない
            clone.AnalysisProtocol = protocol;
            CheckAnalysisProtocol(ref clone);
            measurementProtocol.AnalysisProtocol = clone.AnalysisProtocol;
            // The analysis provider is refreshed so that it reflects the replaced analysis part.
            analysis.SetProtocol(measurementProtocol);
        }

        /// <summary>チャンネル、オブジェクト、リンク、Featureが不正であれば初期化する</summary>
        void CheckAnalysisProtocol(ref MeasurementProtocol protocol) {
            if (protocol == null) { return; }
            // A missing analysis part, or one with no object detection, is replaced by a default
            // built on the first usable channel, or on channel 1 when none is usable. Example:
            // usable channels 2 and 3 give a default for channel 2.
            if (protocol.AnalysisProtocol == null || protocol.AnalysisProtocol.ObjectDetectSettingList.Count == 0) {
                // Imaging情報が変更されている可能性があるので必ず更新するようにする
                var channels = AnalysisProtocolProvider.GetCanUseChannel(protocol.ImagingProtocol);
                var defaultChannelNo = channels.Count > 0 ? channels.First().Number : 1;
                protocol.AnalysisProtocol = AnalysisProtocolProvider.GetDefaultAnalysisProtocol(defaultChannelNo);
                // The generated default is switched off, so it does not run until the user enables
                // analysis.
                protocol.AnalysisProtocol.DoAnalyze = false;
            } else if (protocol.AnalysisProtocol.ObjectLinkSetting == null) {
                // 後方対応。Analysisはリンクの右観察対象のみで作られていた。このクラスには渡ってこないはず。(ProtocolUpdater　で作成しているはず。)
                var firstObjectDetectSetting = protocol.AnalysisProtocol.ObjectDetectSettingList.First();
                string tmpLinkName = AnalysisProtocolNameManager.GetLinkTreeName(protocol.AnalysisProtocol);
                string tmpLinkCaption = AnalysisProtocolNameManager.GetLinkTreeCaption(protocol.AnalysisProtocol);
                var defaultObjectLink = AnalysisProtocolProvider.GetDefaultObjectLinkSetting(tmpLinkName, tmpLinkCaption, firstObjectDetectSetting);
                protocol.AnalysisProtocol.ObjectLinkSetting = defaultObjectLink;
                protocol.AnalysisProtocol.FeatureSetting = AnalysisProtocolProvider.GetDefaultFeatureSetting(tmpLinkName, NodeType.Link);
            }
            // These updates run on every non-null protocol, including ones that were already
            // valid.
            AnalysisProtocolProvider.UpdateRefChannel(ref protocol);
            AnalysisProtocolProvider.UpdateSeriesSetting(ref protocol);
        }

        void UpdatePostProcessOfPastData(ref MeasurementProtocol protocol) {
            // A protocol without a post-process list is left unchanged.
            if (protocol == null || protocol.PostProcessList == null) { return; }
            foreach (var item in protocol.PostProcessList) {
                item.UpdateOfPastMode();
            }
        }

        /// <summary>Analysisプロトコルが整合性が取れているかを判定する</summary>
        public bool ValidationOfAnalysis(out Exception exception) {
            // The validation result comes from AnalysisProtocolValidator, and the out exception
            // carries the reason when validation fails.
            return AnalysisProtocolValidator.ValidationOfProtocol(this.MeasurementProtocol, out exception);
        }

        /// <summary>
        /// Returns true when the current and the candidate imaging protocols serialize to the same
        /// text once fields expected to differ are blanked. Both are cloned first so that neither
        /// the stored nor the passed protocol is altered.
        /// </summary>
        public bool ValidationImagingProtocol(ImagingProtocol imagingProtocol) {
            var nowImaging = this.Imaging.Protocol.Clone() as ImagingProtocol;
            var newImaging = imagingProtocol.Clone() as ImagingProtocol;
            ResetImagingProtocolFromValidation(nowImaging);
            ResetImagingProtocolFromValidation(newImaging);
            // The comparison is on serialized element text, so any difference in values or element
            // order counts as a change.
            return nowImaging.GetElement().ToString() == newImaging.GetElement().ToString();
        }

        void ResetImagingProtocolFromValidation(ImagingProtocol imagingProtocol) {
            // The SameSetting identity and position are set to fixed values so that they never
            // cause a mismatch.
            imagingProtocol.Wells.SameSetting.IsAnalysis = false;
            imagingProtocol.Wells.SameSetting.UniqueID = 1;
            imagingProtocol.Wells.SameSetting.Number = 1;
            imagingProtocol.Wells.SameSetting.Column = 1;
            imagingProtocol.Wells.SameSetting.Row = 1;
            imagingProtocol.Wells.SameSetting.CenterCoord = Coord.Zero;

            // MIXによるプロトコル変更では、ImagingProtocol->Wells->SameSetting以外には影響を与えないため@Same以外は比べない
            foreach (Well well in imagingProtocol.Wells) {
                well.IsAnalysis = false;
            }
            foreach (Channel ch in imagingProtocol.ChannelList) {
                ch.ViewSetting = new ViewSetting();
            }
        }

        /// <summary>プロトコル情報に装置情報を付加する</summary>
        public void SetAttachment(Attachment attachment) {
            // A MeasurementTarget is created on demand. A null attachment also clears the
            // additional attachment path, because that path depends on an attachment.
            if (this.measurementProtocol.MeasurementTarget == null) {
                this.measurementProtocol.MeasurementTarget = new MeasurementTarget();
            }
            if (attachment != null) {
                this.measurementProtocol.MeasurementTarget.AttachmentPath = new PathData {
                    Name = attachment.ProductInformation.Name,
                    Target = ETargetFolder.System,
                    Value = "SystemConfiguration" + Path.DirectorySeparatorChar + "Attachment" + Path.DirectorySeparatorChar + Path.GetFileName(attachment.ReadPath),
                    DataVersion = attachment.StructVersion,
                    DataHash = attachment.XMLDataHash.ToString()
                };
            } else {
                this.measurementProtocol.MeasurementTarget.AttachmentPath = null;
                this.measurementProtocol.MeasurementTarget.AdditionalAttachmentPath = null;
            }
            // The container path is cleared in both branches, so a container must be chosen again
            // after any attachment change.
            this.measurementProtocol.MeasurementTarget.ContainerPath = null;
        }

        /// <summary>プロトコル情報に装置情報を付加する</summary>
        public void SetAdditionalAttachment(AdditionalAttachment additionalAttachment) {
            if (this.measurementProtocol.MeasurementTarget == null) {
                this.measurementProtocol.MeasurementTarget = new MeasurementTarget();
            }
            if (additionalAttachment != null) {

                // Here the hash is refreshed before it is copied. SetAttachment reads XMLDataHash
                // without refreshing it.
                additionalAttachment.UpdateDataHash();

                this.measurementProtocol.MeasurementTarget.AdditionalAttachmentPath = new PathData {
                    Name = additionalAttachment.ProductInformation.Name,
                    Target = ETargetFolder.System,
                    Value = "SystemConfiguration" + Path.DirectorySeparatorChar + "Attachment" + Path.DirectorySeparatorChar + Path.GetFileName(additionalAttachment.ReadPath),
                    DataVersion = additionalAttachment.StructVersion,
                    DataHash = additionalAttachment.XMLDataHash.ToString()
                };
            } else {
                // Clearing the additional attachment leaves the main attachment path in place.
                this.measurementProtocol.MeasurementTarget.AdditionalAttachmentPath = null;
            }
            // As with the main attachment, any change to the additional attachment clears the
            // selected container.
            this.measurementProtocol.MeasurementTarget.ContainerPath = null;
        }




        /// <summary>プロトコル情報にサンプルコンテナ情報を付加する</summary>
        public void SetSampleContainer(SampleContainer sampleContainer) {

            // Unlike the attachment setters, this one does not touch the attachment paths.
            if (this.measurementProtocol.MeasurementTarget == null) {
                this.measurementProtocol.MeasurementTarget = new MeasurementTarget();
            }

            if (sampleContainer != null) {

                sampleContainer.UpdateDataHash();

                this.measurementProtocol.MeasurementTarget.ContainerPath = new PathData {
                    Name = sampleContainer.FileInformation.Name,
                    Target = sampleContainer.TargetFolder,
                    Value = (sampleContainer.TargetFolder == ETargetFolder.System ? "SystemConfiguration" : "UserConfiguration")
                            + Path.DirectorySeparatorChar + "Container" + Path.DirectorySeparatorChar + Path.GetFileName(sampleContainer.ReadPath),
                    DataVersion = sampleContainer.StructVersion,
                    DataHash = sampleContainer.XMLDataHash.ToString()
                };

            } else {
                this.measurementProtocol.MeasurementTarget.ContainerPath = null;
            }
        }

        public void MeasurementContextViewModel_AttachmentAttached(object sender, EventArgs e) {
            // The sender is expected to be a MeasurementContextViewModel, and its provider's
            // current attachment is applied.
            SetAttachment((sender as MeasurementContextViewModel).AttachmentProvider.Attachment);
        }
        public void MeasurementContextViewModel_AdditionalAttachmentAttached(object sender, EventArgs e) {
            // Same pattern as the attachment handler, applied to the additional attachment.
            SetAdditionalAttachment((sender as MeasurementContextViewModel).AttachmentProvider.AdditionalAttachment);
        }

        public void MeasurementContextViewModel_SampleContainerSelected(object sender, SampleContainer sampleContainer) {
            // A null selection is ignored here, although SetSampleContainer itself would clear the
            // container path.
            if (sampleContainer == null) { return; }
            string oldProtocolPath = MeasurementProtocol?.MeasurementTarget?.ContainerPath?.Value;
            SetSampleContainer(sampleContainer);
            // The protocol name is reset only when the stored container path actually changed.
            // Reselecting the same container file keeps the name.
            if (oldProtocolPath != MeasurementProtocol?.MeasurementTarget?.ContainerPath?.Value) {
                MeasurementProtocol.ResetProtocolName();
            }
        }

    }
}
