/*
 * Wraps a MeasurementProtocol so the rest of the program can read and prepare its ImagingProtocol.
 * SetProtocol stores the source, binds each channel to the equipment's light sources, emission
 * filters and cameras, and picks the environment control info for the machine type.
 * InitializeWells rebuilds the protocol's well list and computes each well's stage center from the
 * attachment's holder geometry, with separate paths for CV1000 and other machines and for plates,
 * chambers, dishes and slides. The channel and Z-index lookups resolve a well and field to a
 * measurement sub item, fall back to protocol-wide channels and Z settings, and map each channel's
 * Z stack mode to 1-based slice numbers through a shared table. Temperature, CO2, flow and
 * water-alarm items live on the provider and are also exposed as an EnvironmentProtocol view that
 * writes back to them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Welbetor.LS.ICM.ImageLib.ICaptureDevice;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Model.Models.ECParam;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Models.ModelData.Schema.R104;
using EAttachmentType = Welbetor.LS.ICM.Models.ModelData.Schema.EAttachmentType;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// ImagingProtocolクラスを取り扱うためのクラスです。
    /// </summary>
    public class ImagingProtocolProvider
    {
        /// <summary>
        /// Index情報を持つクラス
        /// </summary>
        [Serializable]
        public class WellIdxSubItemIx
        {
            /// <summary>
            /// WellのIndex(現在はWellの番号)
            /// </summary>
            public int WellIndex { get; set; }
            /// <summary>
            /// SubItemのUID
            /// </summary>
            public int SubItemUID { get; set; }
            /// <summary>
            /// このクラスのリスト内での位置
            /// </summary>
            public int ListID { get; set; }
        }

        /// <summary>
        /// Index情報を持つクラス
        /// </summary>
        [Serializable]
        public class AreaIDSubItemIx
        {
            /// <summary>
            /// AreaのUID
            /// </summary>
            public int AreaUID { get; set; }
            /// <summary>
            /// SubItemのUID
            /// </summary>
            public int SubItemUID { get; set; }
            /// <summary>
            /// このクラスのリスト内での位置
            /// </summary>
            public int ListID { get; set; }
        }
        /// <summary>
        /// Maps each Z stack mode to a function that returns the 1-based slice numbers to image,
        /// given the channel and the Z setting in effect. For example, All with Slices = 4 yields
        /// [1, 2, 3, 4], and OneImageAtBottom yields [1] whatever the slice count. The lookups
        /// below check ContainsKey first and throw NotSupportedException for a mode missing here,
        /// so a new mode needs an entry in this table. The table is static, so every provider
        /// shares it.
        /// </summary>
        public static Dictionary<EChannelZStackMode, Func<Channel, ZSetting, int[]>> GetChannelZIndexesDic
            = new Dictionary<EChannelZStackMode, Func<Channel, ZSetting, int[]>>
            {
                [EChannelZStackMode.All] = (c, zr) => Enumerable.Range(1, zr.Slices).ToArray(),
                [EChannelZStackMode.Center1] = (c, zr) => NumericSequence.GetCenter1(zr.Slices),
                [EChannelZStackMode.NSlices] = (c, zr) => NumericSequence.GetExpressedSequence(zr.Slices, c.ZParameter.ZSliceNumber),
                [EChannelZStackMode.CenterNSlices] = (c, zr) => NumericSequence.GetCenterNSequence(zr.Slices, c.ZParameter.ZSliceNumber),
                [EChannelZStackMode.OneImageAtBottom] = (c, zr) => new[] { 1 },

            };

        /// <summary>
        /// Protocolを取得または設定します。
        /// </summary>
        public MeasurementProtocol Source { get; set; }

        /// <summary>
        /// Protocolを取得します。
        /// </summary>
        public ImagingProtocol Protocol { get { return Source == null ? null : Source.ImagingProtocol; } }

        /// <summary>
        /// 対物レンズを取得します。
        /// </summary>
        public ObjectiveLens SelectedObjectiveLens
        {
            // Reads the first objective. An empty ObjectiveList makes First throw
            // InvalidOperationException, and Protocol must be non-null.
            get { return Protocol.ObjectiveList.First(); }
            // The setter overwrites slot 0 rather than adding, so the list must already hold at
            // least one lens.
            set { Protocol.ObjectiveList[0] = value; }
        }

        /// <summary>
        /// 変更されているチャネルを取得または設定します。
        /// </summary>
        public Channel SelectedChannel { get; set; }

        /// <summary>
        /// Fastタイムラプスかどうかを取得します。
        /// </summary>
        public bool IsFastTimelapse { get { return Protocol.TimelapsSetting.TimelapseSelectType == ETimelapseSelectType.Fast; } }

        /// <summary>
        /// 環境制御情報
        /// </summary>
        private EnvironmentControlInfo environmentControlInfo = new EnvironmentControlInfo()
        {
            CoverType = ECoverType.BlueWhite
            , AttachmentType = (int)EAttachmentType.GHS96
            , EnvironmentControlTableType = 1
        };

        /// <summary>
        /// GuideWallの左端、下端の位置座標を取得する
        /// </summary>
        /// <param name="attachmentProvider">アタッチメント</param>
        /// <param name="wellPlate">ウェルプレート</param>
        /// <param name="plateLeft">左端の位置座標</param>
        /// <param name="plateBottom">下端の位置座標</param>
        private static void GetPlateLeftTopPoint(AttachmentProvider attachmentProvider, Microplate wellPlate, out decimal plateLeft, out decimal plateBottom)
        {
            // The X reference from GetAttachmentPoint minus the plate width becomes the plate's
            // left edge, for example 130 - 127.76 = 2.24. plateBottom passes through unchanged.
            GetAttachmentPoint(attachmentProvider, out plateLeft, out plateBottom);

            // プレートの左端を求める
            plateLeft -= wellPlate.Width_mm;
        }
        /// <summary>
        /// Holderの中心位置（X座標）と下端（Y座標）の位置座標を取得する
        /// タイムラプス機能の場合もまったく同じ
        /// </summary>
        /// <param name="attachmentProvider">アタッチメント</param>
        /// <param name="centerX">Holderの中心位置（X座標）</param>
        /// <param name="bottomY">Holderの下端（Y座標）の位置座標</param>
        public static void GetAttachmentPoint(AttachmentProvider attachmentProvider, out decimal centerX, out decimal bottomY)
        {
            // Attachment内部固定
            // ガイドウォールの位置は、検査結果（最後に実行したときの位置）も含め、
            // HolderInfo[0].GuideWallに格納されている
            HolderInfo holder = attachmentProvider.HolderInfoList.First();
            // Only the first HolderInfo is consulted. For a cover glass chamber, Y is half the
            // window height minus the first obstacle's Top. Other attachments add the guide wall's
            // Top to half the window height.
            if (attachmentProvider.Attachment.AttachmentType == EAttachmentType.CoverGlassChamber)
            {
                // The cast requires GuideWall to hold a GuideWallAll for this attachment type,
                // otherwise it throws InvalidCastException. An empty ObstacleList makes First
                // throw.
                GuideWallAll g = (GuideWallAll)holder.GuideWall;
                Obstacle c = holder.ObstacleList.First();
                // Example: a window of 20 x 10 with guide wall Right = 5 gives centerX = 10 + 5 =
                // 15, and an obstacle Top of 2 gives bottomY = 5 - 2 = 3.
                centerX = holder.LensAccessWindowSize.X / 2m + g.Right;
                bottomY = holder.LensAccessWindowSize.Y / 2m - c.Top;
            }
            else
            {
                // Same X rule as the chamber branch, but it reads GuideWallAll directly. For
                // example, window 20 x 10, Right 5 and Top 4 give centerX 15 and bottomY 4 + 5 =
                // 9.
                centerX = holder.LensAccessWindowSize.X / 2m + holder.GuideWallAll.Right;
                bottomY = holder.GuideWallAll.Top + holder.LensAccessWindowSize.Y / 2m;
            }
        }

        /// <summary>
        /// タイムラプス設定をHardWare特性に合う用に修正する
        /// </summary>
        public static void UpdateTimelapseSeting(ImagingProtocol protocol)
        {
            // A null protocol is ignored, so callers can pass a provider's Protocol before any
            // source is set.
            if (protocol == null)
                return;

            TimelapsSetting tSetting = protocol.TimelapsSetting;

            // Channels are checked in list order and the method stops at the first whose camera
            // reports FPS setting disabled. A channel with no camera counts as FPS-capable through
            // the ?? false. UseFPS is only ever turned off here, never back on.
            foreach (var ch in protocol.ChannelList)
            {
                // FPS対象外の機器がある場合は、FPS設定を無効にする。
                if (ch.CameraSetting.Camera?.IsFPSSettingDisabled ?? false)
                {
                    tSetting.UseFPS = false;
                    return;
                }
            }
        }

        /// <summary>
        /// 撮像面積を求める為の予圧計算
        /// Cameraオプション撮像アスペクト比
        /// </summary>
        /// <returns></returns>
        public static double GetCameraSizeRatio(ICameraAccessor camera)
        {
            // The divisor is a 2560 x 2160 reference area. A camera with exactly that effective
            // size returns 1.0, and a 2048 x 2048 one returns 4194304 / 5529600 ≈ 0.7585.
            const int MAX_PIXEL_H = 2560;
            const int MAX_PIXEL_V = 2160;

            int h = camera.DeviceEffectiveHorizontalPixels_pixel;
            int v = camera.DeviceEffectiveVerticalPixels_pixel;

            return (double)(h * v) / (MAX_PIXEL_H * MAX_PIXEL_V);
        }

        #region 環境制御情報

        /// <summary> 環境制御情報を取得または設定します。</summary>
        public EnvironmentControlInfo EnvironmentControlInfo
        {
            // The provider starts with BlueWhite cover, GHS96 attachment and table type 1 until
            // InitializeImagingProtocol replaces the info by machine type. A value assigned here
            // is also seen through EnvironmentProtocol, because that view reads this property on
            // every access.
            get { return environmentControlInfo; }
            set { environmentControlInfo = value; }
        }
        #endregion

        /// <summary>
        /// Both fields start null and are filled on first access to their properties below. After
        /// that, each property keeps returning the same instance.
        /// </summary>
        private EnvironmentProtocol environmentProtocol;
        private EnvironmentProtocol handlingEnvironmentProtocol;

        /// <summary>
        /// ステージのインキュベータの環境制御(このプロバイダーの環境制御情報と設定項目そのもの)
        /// </summary>
        public EnvironmentProtocol EnvironmentProtocol => this.environmentProtocol ?? (this.environmentProtocol = new ProviderEnvironmentProtocol(this));

        /// <summary>
        /// ハンドリング装置のインキュベータの環境制御(ステージの設定項目の複製から始める)
        /// </summary>
        public EnvironmentProtocol HandlingEnvironmentProtocol => this.handlingEnvironmentProtocol ?? (this.handlingEnvironmentProtocol = this.EnvironmentProtocol.Copy());

        /// <summary>
        /// The provider's own environment items seen as an EnvironmentProtocol.
        /// </summary>
        private class ProviderEnvironmentProtocol : EnvironmentProtocol
        {
            /// <summary>
            /// The provider whose items this view forwards to. Each override below reads and writes
            /// the provider's property directly, so assigning an item through the view replaces it
            /// on the provider and the reverse; this class stores no item of its own.
            /// </summary>
            private readonly ImagingProtocolProvider provider;

            public ProviderEnvironmentProtocol(ImagingProtocolProvider provider)
            {
                this.provider = provider;
            }

            /// <summary>
            /// Because the getter goes to the provider each time, the replacement
            /// InitializeImagingProtocol makes for a machine type also shows here.
            /// </summary>
            public override EnvironmentControlInfo EnvironmentControlInfo { get => provider.EnvironmentControlInfo; set => provider.EnvironmentControlInfo = value; }
            public override BoolSettingItemBase IsTemperatureControlEnabled { get => provider.IsTemperatureControlEnabled; set => provider.IsTemperatureControlEnabled = value; }
            public override NumericSettingItemBase<decimal> ChamberTemperature_degree { get => provider.ChamberTemperature_degree; set => provider.ChamberTemperature_degree = value; }
            public override BoolSettingItemBase IsCO2ControlEnabled { get => provider.IsCO2ControlEnabled; set => provider.IsCO2ControlEnabled = value; }
            public override BoolSettingItemBase IsFlowControlEnabled { get => provider.IsFlowControlEnabled; set => provider.IsFlowControlEnabled = value; }
            public override NumericSettingItemBase<decimal> CO2Concentration_percent { get => provider.CO2Concentration_percent; set => provider.CO2Concentration_percent = value; }
            public override NumericSettingItemBase<decimal> CO2Gasflow_mlPerMin { get => provider.CO2Gasflow_mlPerMin; set => provider.CO2Gasflow_mlPerMin = value; }
            public override BoolSettingItemBase IsWaterSupplyEnabled { get => provider.IsWaterSupplyEnabled; set => provider.IsWaterSupplyEnabled = value; }
        }
        #region 環境制御生データから変換したデータ

        /// <summary>
        /// 温度制御機能
        /// </summary>
        private BoolSettingItemBase isTemperatureControlEnabled = new BoolSettingItemBase()
        {
            Value = true,
            Default = true,
            Attribute = new ItemAttr() { Caption = "Temperature Control" },
        };

        /// <summary>
        /// T°
        /// </summary>
        private NumericSettingItemBase<decimal> chamberTemperature_degree = new NumericSettingItemBase<decimal>()
        {
            Value = 37.0m,
            Minimum = 20,
            Maximum = 40,
            Default = 37.0m,
            Attribute = new ItemAttr()
            {
                Name = "Temperature",
                Caption = "Temperature",
                Unit = "℃"
            }
        };

        /// <summary>
        /// 給水機能
        /// </summary>
        private BoolSettingItemBase isWaterSupplyEnabled = new BoolSettingItemBase()
        {
            Value = true,
            Default = true,
            Attribute = new ItemAttr() { Caption = "Water Supply" },
        };

        /// <summary>
        /// CO2機能
        /// </summary>
        private BoolSettingItemBase isCO2ControlEnabled = new BoolSettingItemBase()
        {
            Value = true,
            Default = true,
            Attribute = new ItemAttr() { Caption = "CO2 Control" },
        };

        /// <summary>
        /// Flow機能
        /// </summary>
        private BoolSettingItemBase isFlowControlEnabled = new BoolSettingItemBase()
        {
            Value = true,
            Default = true,
            Attribute = new ItemAttr() { Caption = "Flow Control" },
        };

        /// <summary>
        /// CO2% CO2設定
        /// </summary>
        private NumericSettingItemBase<decimal> cO2Concentration_percent = new NumericSettingItemBase<decimal>()
        {
            Value = 5,
            Default = 5,
            Maximum = 9,
            Minimum = 1,
            Attribute = new ItemAttr()
            {
                Name = nameof(CO2Concentration_percent),
                Caption = "CO2 Concentration",
                Unit = "%"
            }
        };

        /// <summary>
        /// Flow `CO2 flow
        /// </summary>
        private NumericSettingItemBase<decimal> cO2Gasflow_mlPerMin = new NumericSettingItemBase<decimal>()
        {
            Value = 180,
            Default = 180,
            Maximum = 250,
            Minimum = 30,
            Attribute = new ItemAttr()
            {
                Name = "CO2GasFlow_mlmin_setting",
                Caption = "CO2 Gasflow",
                Unit = "ml/min"
            }
        };

        /// <summary> 温度制御機能を取得または設定します。</summary>
        public BoolSettingItemBase IsTemperatureControlEnabled
        {
            // Temperature control defaults to on. Assigning a new item replaces the whole object,
            // and the EnvironmentProtocol view sees the new one.
            get { return isTemperatureControlEnabled; }
            set { isTemperatureControlEnabled = value; }
        }

        /// <summary> 温度設定を取得または設定します。</summary>
        public NumericSettingItemBase<decimal> ChamberTemperature_degree
        {
            // Chamber temperature defaults to 37.0 ℃ with bounds 20 to 40. Whether the bounds are
            // enforced depends on NumericSettingItemBase.
            get { return chamberTemperature_degree; }
            set { chamberTemperature_degree = value; }
        }

        /// <summary> 給水機能を取得または設定します。</summary>
        public BoolSettingItemBase IsWaterSupplyEnabled
        {
            // Water supply defaults to on and is forwarded by the EnvironmentProtocol view like
            // the other items.
            get { return isWaterSupplyEnabled; }
            set { isWaterSupplyEnabled = value; }
        }

        /// <summary> CO2機能を取得または設定します。</summary>
        public BoolSettingItemBase IsCO2ControlEnabled
        {
            // CO2 control defaults to on.
            get { return isCO2ControlEnabled; }
            set { isCO2ControlEnabled = value; }
        }

        /// <summary> Flow機能を取得または設定します。</summary>
        public BoolSettingItemBase IsFlowControlEnabled
        {
            // Flow control defaults to on.
            get { return isFlowControlEnabled; }
            set { isFlowControlEnabled = value; }
        }

        /// <summary> CO2濃度設定を取得または設定します。</summary>
        public NumericSettingItemBase<decimal> CO2Concentration_percent
        {
            // CO2 concentration defaults to 5 % with bounds 1 to 9. Its Attribute.Name comes from
            // nameof on this property, so renaming the property changes that name.
            get { return cO2Concentration_percent; }
            set { cO2Concentration_percent = value; }
        }

        /// <summary> CO2流量設定を取得または設定します。</summary>
        public NumericSettingItemBase<decimal> CO2Gasflow_mlPerMin
        {
            // Gas flow defaults to 180 ml/min with bounds 30 to 250. Its Attribute.Name is a fixed
            // string, so unlike the concentration item it does not follow a rename of this
            // property.
            get { return cO2Gasflow_mlPerMin; }
            set { cO2Gasflow_mlPerMin = value; }
        }

        /// <summary> フォルダ分割方法を取得または設定します。</summary>
        public EFolderDividingMethod FolderDividingMethod
        {
            // The backing enum field has no initializer, so this reads as the enum's zero value
            // until it is set.
            get { return folderDividingMethod; }
            set { folderDividingMethod = value; }
        }
        /// <summary>
        /// The water alarm switch defaults to on. Nothing in this class changes it after
        /// construction, even though its field comment ties it to having an automatic siphon water
        /// supply.
        /// </summary>
        public BoolSettingItemBase WaterShortageAlarmEnabled
        {
            get
            {
                return this.waterShortageAlarmEnabled;
            }
            set { this.waterShortageAlarmEnabled = value; }
        }
        /// <summary>
        /// 注水アラーム条件、加水量閾値
        /// 加水レベルがこれ以下の場合に、アラームを発出する予め設定された閾値。
        /// JIRA #6932
        /// </summary>
        public NumericSettingItemBase<decimal> WaterShortageAlarmThreshold
        {
            // The shortage threshold defaults to 20 % with bounds 0 to 80.
            get { return waterShortageAlarmThreshold; }
            set { waterShortageAlarmThreshold = value; }
        }

        /// <summary>
        /// 満水アラーム条件、加水量閾値
        /// 加水レベルがこれ以上の場合に、アラームを発出する予め設定された閾値。
        /// </summary>
        public NumericSettingItemBase<decimal> WaterFullAlarmThreshold
        {
            // The full threshold defaults to 80 % with bounds 20 to 100. It is a separate item
            // from the shortage threshold, with its own bounds.
            get { return waterFullAlarmThreshold; }
            set { waterFullAlarmThreshold = value; }
        }

        /// <summary>
        /// Holds the enum default until FolderDividingMethod is assigned.
        /// </summary>
        EFolderDividingMethod folderDividingMethod;

        #endregion


        /// <summary>
        /// 加水アラーム機能有効無効、自動サイフォン注水装置が存在しない場合はFalseを指定する。
        /// JIRA FLOW-208
        /// </summary>
        private BoolSettingItemBase waterShortageAlarmEnabled = new BoolSettingItemBase()
        {
            Value = true,
            Default = true,
            Attribute = new ItemAttr()
            {
                Caption = "Water Alarm Enabled",
                Description = "Water Full / Shortage alarm watch"
            }
        };

        /// <summary>
        /// 注水アラーム条件、加水量閾値
        /// 加水レベルがこれ以下の場合に、アラームを発出する予め設定された閾値。
        /// JIRA #6932
        /// </summary>
        private NumericSettingItemBase<decimal> waterShortageAlarmThreshold = new NumericSettingItemBase<decimal>()
        {
            Value = 20m,
            Default = 20m,
            Maximum = 80m,
            Minimum = 0m,
            Attribute = new ItemAttr()
            {
                Caption = "Water Shortage Alarm Threshold",
                Description = "",
                Unit = "%"
            }
        };
        /// <summary>
        /// 満水アラーム条件、加水量閾値
        /// 加水レベルがこれ以上の場合に、アラームを発出する予め設定された閾値。
        /// </summary>
        private NumericSettingItemBase<decimal> waterFullAlarmThreshold = new NumericSettingItemBase<decimal>()
        {
            Value = 80m,
            Default = 80m,
            Maximum = 100m,
            Minimum = 20m,
            Attribute = new ItemAttr()
            {
                Caption = "Water Full Alarm Threshold",
                Description = "",
                Unit = "%"
            }
        };


        /// <summary>
        /// Protocolを設定します。
        /// </summary>
        public void SetProtocol(MeasurementProtocol protocol, EquipmentConfiguration equip)
        {
            // Camera assignment runs only after the source is stored and the channels are bound to
            // the equipment.
            InitializeImagingProtocol(protocol, equip);

            // This overload hands camera choice to the shared CameraAssignManager instance instead
            // of building CameraAccessor objects from a result, as the other overload does.
            CameraAssignManager.Current.SetNotAssignedCameraToEachChannel();
        }

        /// <summary>
        /// Protocolを設定します。
        /// </summary>
        public void SetProtocol(MeasurementProtocol source, EquipmentConfiguration equip, ImagingResult result)
        {
            // Protocol is read right after initialization, so the source must carry an
            // ImagingProtocol for the loop below.
            InitializeImagingProtocol(source, equip);
            // Caches CameraBaseParameter by ini path, so channels sharing one camera ini file load
            // it once per call.
            var dic = new Dictionary<string, CameraBaseParameter>();
            foreach (Channel ch in Protocol.ChannelList)
            {
                // Single throws when no aperture result matches the channel's camera number, or
                // when more than one does. The port lookup by SimpleCameraParameterKey behaves the
                // same way.
                CameraApertureResult cp =
                    result.CameraApertureResults.Single(_ => _.CameraNumber == ch.CameraSetting.Number);
                CameraPortInformation camInfo =
                    equip.CameraPortInfos.Single(_ => _.SimpleCameraParameterKey == ch.CameraSetting.SimpleCameraParameterKey);

                CameraBaseParameter param = null;

                // A cache hit reuses the parameter. On a miss the file is loaded only if it
                // exists, so a missing ini file leaves param null and selects the branch without
                // camera parameters.
                if (dic.ContainsKey(camInfo.CameraParameter.Camera.CamIniFile))
                {
                    param = dic[camInfo.CameraParameter.Camera.CamIniFile];
                }
                else if (File.Exists(camInfo.CameraParameter.Camera.CamIniFile))
                {
                    param = CameraBaseParameter.Load(camInfo.CameraParameter.Camera.CamIniFile);
                    dic.Add(camInfo.CameraParameter.Camera.CamIniFile, param);
                }

                if (param != null)
                {
                    // With a loaded ini file, the accessor combines the file's specification and
                    // properties with the result's aperture size in pixels.
                    ch.CameraSetting.Camera = new CameraAccessor(param.CameraBaseSpecification, param.CameraBaseProperty,
                        cp.ApertureHorizontalPixels, cp.ApertureVerticalPixels);
                }
                else
                {
                    // Uses the channel info whose Ch equals the channel number, or the first entry
                    // when none matches. SingleOrDefault throws if several entries match, and
                    // First throws on an empty list.
                    var chInfo = result.ChannelInfoList.SingleOrDefault(_ => _.Ch == ch.Number);
                    if (chInfo == null)
                        chInfo = result.ChannelInfoList.First();

                    // The magnification comes from the objective the channel points to by
                    // ObjectiveIndex.
                    decimal mag = Protocol.ObjectiveList[ch.ObjectiveIndex].Magnification;

                    // Cell size is pixel size divided by binning, times magnification. For
                    // example, pixel size 0.65, binning 2 and magnification 10 give 0.65 / 2 * 10
                    // = 3.25.
                    ch.CameraSetting.Camera = new CameraAccessor
                    {
                        EffectiveHorizontalPixels_pixel = cp.ApertureHorizontalPixels,
                        EffectiveVerticalPixels_pixel = cp.ApertureVerticalPixels,
                        HorizonalCellSize_um = chInfo.HorizontalPixelSize / ch.CameraSetting.Binning * mag,
                        VerticalCellSize_um = chInfo.VerticalPixelSize / ch.CameraSetting.Binning * mag
                    };
                }
            }

            dic.Clear();

            // When wells do not share one setting, the first enabled well becomes SelectedWell.
            // First throws if no well is enabled.
            if (!Protocol.Wells.UsesSameSettingParWell)
            {
                Protocol.SelectedWell = Protocol.EnabledWells.First();
            }
        }

        /// <summary>
        /// ImagingProtocolProviderの初期化を行います。
        /// </summary>
        void InitializeImagingProtocol(MeasurementProtocol source, EquipmentConfiguration equip)
        {
            // Source is assigned before the null check. A null source, a missing ImagingProtocol
            // or missing equipment still replaces the previous source, then returns with channels
            // unbound and environment info unchanged.
            Source = source;

            if (equip == null || source == null || Protocol == null)
                return;

            // Each channel's light source is resolved from the equipment by index and its emission
            // filter by name.
            foreach (Channel ch in Protocol.ChannelList)
            {
                ch.LightSource.Target = equip.LightSourceList.GetLightSource(ch.LightSource.LightSourceIndex);
                ch.Emission.Target = equip.EmissionFilters.GetFilter(ch.Emission.Name);

                // A slice number above the protocol's slice count is reset to the count, but never
                // below 3. Slices = 7 with ZSliceNumber 9 gives 7, and Slices = 2 with
                // ZSliceNumber 4 gives 3.
                if (ch.ZParameter.ZSliceNumber > this.Protocol.ZSetting.Slices)
                {
                    ch.ZParameter.ZSliceNumber = this.Protocol.ZSetting.Slices > 3 ? this.Protocol.ZSetting.Slices : 3;
                }
            }

            // The first channel becomes the selected one, or null when the channel list is empty.
            SelectedChannel = Protocol.ChannelList.Count > 0 ? Protocol.ChannelList.First() : null;

            #region R2
            // Only CV1000 and ICM replace environmentControlInfo; any other machine type keeps the
            // info the provider already holds. The new object is visible through
            // EnvironmentProtocol, which reads through the property.
            switch (equip.MachineType)
            {
                case EMachineType.CV1000:
                    environmentControlInfo = new EnvironmentControlInfo()
                    {
                        CoverType = ECoverType.BlueWhite
                        , AttachmentType = (int)EAttachmentType.GHS96
                        , EnvironmentControlTableType = 1
                    };
                    break;
                case EMachineType.ICM:
                    environmentControlInfo = new EnvironmentControlInfo()
                    {
                        CoverType = ECoverType.CQ1
                        , AttachmentType = (int)EAttachmentType.ICMAttachment
                        , EnvironmentControlTableType = 1
                    };
                    break;
            }
            #endregion
        }

        /// <summary>
        /// ウェルを初期化します。
        /// </summary>
        public void InitializeWells(SampleContainer sampleContainer, AttachmentProvider attachment, EMachineType machineType)
        {
            // The well count is used only by the one-well-per-holder branches. The grid branches
            // take their size from the container's rows and columns.
            var wellCount = attachment.GetWellsCount(sampleContainer);
            // Existing wells are cleared first, so calling this again rebuilds the list from
            // scratch.
            Protocol.Wells.Clear();
            // CV1000 takes its own layout rules; every other machine type goes through the ICM
            // layout.
            if (machineType == EMachineType.CV1000)
            {
                this.InitilaizeWellsCV1000(sampleContainer, attachment, wellCount);
            }
            else
            {
                this.InitilaizeWellsICM(sampleContainer, attachment, wellCount);
            }
        }

        /// <summary>
        /// ウェルを初期化します
        /// </summary>
        /// <param name="sampleContainer">ウェルプレート</param>
        private void InitilaizeWellsICM(SampleContainer sampleContainer, AttachmentProvider attachmentProvider, int wellCount)
        {
            // Branches are tried in this order: no additional attachment gives a microplate grid;
            // then a cover glass chamber grid; then one well per holder for plate adapters,
            // nonstandard chambers and dishes; then slide grids over container sites; then one
            // well per slide holder. The later branches read UsableContainerTypeList[0], so that
            // list must not be empty.
            if (attachmentProvider.AdditionalAttachment == null)
            {
                // 追加Attachmentがなければマイクロプレート
                var plate = sampleContainer as Microplate;
                // The container is cast with as, so sampleContainer must be a Microplate here, or
                // the null fails at its first member access.
                int n = 1;
                // HolderInfoリストの先頭アイテムに格納されている値を取得
                GetPlateLeftTopPoint(attachmentProvider, plate, out var plateLeft, out var plateBottom);

                // Wells are numbered row by row from 1. In a 12-column plate, row 2 column 3 is
                // number 15.
                for (int i = 1; i <= plate.RowCount; ++i)
                {
                    for (int j = 1; j <= plate.ColumnCount; ++j)
                    {
                        var w = new Well
                        {
                            Number = n,
                            Column = j,
                            Row = i,
                            Areas = new List<Area>(),
                        };
                        // X grows with the column and Y falls with the row from the plate's
                        // reference corner. For example, plateLeft 2, left margin 14.38, offset 0
                        // and pitch 9 put column 3 at 2 + 14.38 + 18 = 34.38.
                        var centerX = plateLeft + plate.LeftMargin_mm + plate.LeftMarginOffset_mm + (j - 1) * plate.ColumnPitch_mm;
                        var centerY = plateBottom - (plate.TopMargin_mm + plate.TopMarginOffset_mm) - (i - 1) * plate.RowPitch_mm;
                        w.CenterCoord = new Coord { X = centerX, Y = centerY };
                        Protocol.Wells.Add(w);
                        ++n;
                    }
                }
            }
            else if (attachmentProvider.AdditionalAttachment != null &&
                attachmentProvider.AdditionalAttachment.UsableContainerTypeList[0] == HolderItemType.CoverGlassChamber)
            {
                // The reference comes from the first holder's first container site instead of
                // GetAttachmentPoint. Its X minus the chamber width is the left edge, and margins
                // and row pitch are subtracted from its Y.
                var chamber = sampleContainer as CoverGlassChamber;
                var firstHolder = attachmentProvider.HolderInfoList.First();
                int n = 1;
                // HolderInfoリストの先頭アイテムに格納されている値を取得
                decimal plateLeft = default;
                decimal plateBottom = default;
                plateLeft = firstHolder.ContainerSites[0].Origine.X - chamber.Width_mm;
                plateBottom = firstHolder.ContainerSites[0].Origine.Y;

                for (int i = 1; i <= chamber.RowCount; ++i)
                {
                    for (int j = 1; j <= chamber.ColumnCount; ++j)
                    {
                        var w = new Well
                        {
                            Number = n,
                            Column = j,
                            Row = i,
                            Areas = new List<Area>(),
                        };
                        // Same placement formula as the microplate grid, using the chamber's
                        // margins and pitches.
                        var centerX = plateLeft + chamber.LeftMargin_mm + chamber.LeftMarginOffset_mm + (j - 1) * chamber.ColumnPitch_mm;
                        var centerY = plateBottom - (chamber.TopMargin_mm + chamber.TopMarginOffset_mm) - (i - 1) * chamber.RowPitch_mm;
                        w.CenterCoord = new Coord { X = centerX, Y = centerY };
                        Protocol.Wells.Add(w);
                        ++n;
                    }
                }
            }
            else if (attachmentProvider.AdditionalAttachment.UsableContainerTypeList[0] == HolderItemType.PlateAdapter ||
                attachmentProvider.AdditionalAttachment.UsableContainerTypeList[0] == HolderItemType.NonStandardCoverGlassChamber ||
                attachmentProvider.AdditionalAttachment.UsableContainerTypeList[0] == HolderItemType.Dish ||
                attachmentProvider.AdditionalAttachment.UsableContainerTypeList[0] == HolderItemType.Dish60mm)
            {

                // One well per holder in a single row, each centered on its holder's Center.
                // HolderInfoList must hold at least wellCount entries.
                for (int i = 0; i < wellCount; ++i)
                {
                    var w = new Well
                    {
                        Number = i + 1,
                        Column = i + 1,
                        Row = 1,
                        Areas = new List<Area>(),
                    };
                    w.CenterCoord = attachmentProvider.HolderInfoList[i].Center;
                    Protocol.Wells.Add(w);

                }
            }
            else if (attachmentProvider.AdditionalAttachment.UsableContainerTypeList.Contains(HolderItemType.PreparedSlide) &&
                attachmentProvider.AdditionalAttachment.HolderInfoList[0].ContainerSites.Count != 0)
            {
                // Each slide row spans four container sites, so the grid has ColumnCount * 4
                // columns while numbering still runs row by row.
                var n = 1;
                var handling = sampleContainer as IWellHandling;
                var w = (sampleContainer as PreparedSlide).Width_mm;
                for (int i = 1; i <= handling.RowCount; ++i)
                {
                    for (int j = 1; j <= handling.ColumnCount * 4; ++j)
                    {
                        var well = new Well
                        {
                            Number = n,
                            Column = j,
                            Row = i,
                            Areas = new List<Area>(),
                        };

                        // colIndex picks the site and numColIndex the column within it. With
                        // ColumnCount = 2, j = 5 gives site index 2 and column 1. colIndex reaches
                        // 3, so at least four sites must exist.
                        var colIndex = (j - 1) / handling.ColumnCount;
                        var numColIndex = (j - 1) % handling.ColumnCount + 1;
                        var containerSite = attachmentProvider.AdditionalAttachment.HolderInfoList[0].ContainerSites[colIndex];

                        // Each site supplies its own origin. Wells on different sites share
                        // margins and pitches but are offset by their site's position.
                        var plateLeft = containerSite.Origine.X - w;
                        var plateBottom = containerSite.Origine.Y;

                        var centerX = plateLeft + handling.LeftMargin_mm + handling.LeftMarginOffset_mm + (numColIndex - 1) * handling.ColumnPitch_mm;
                        var centerY = plateBottom - (handling.TopMargin_mm + handling.TopMarginOffset_mm) - (i - 1) * handling.RowPitch_mm;
                        well.CenterCoord = new Coord { X = centerX, Y = centerY };
                        Protocol.Wells.Add(well);
                        ++n;
                    }
                }
            }
            else if (attachmentProvider.AdditionalAttachment.UsableContainerTypeList.Contains(HolderItemType.PreparedSlide))
            {
                // Slides without container sites get the same one-well-per-holder layout as
                // dishes.
                for (int i = 0; i < wellCount; ++i)
                {
                    var w = new Well
                    {
                        Number = i + 1,
                        Column = i + 1,
                        Row = 1,
                        Areas = new List<Area>(),
                    };
                    w.CenterCoord = attachmentProvider.HolderInfoList[i].Center;
                    Protocol.Wells.Add(w);

                }
            }
            // The SameSetting template is rebuilt only when missing or lacking a CenterCoord.
            // CopyCommonItem is then called on the first well not marked IsIgnore, with the new
            // template as its argument. If no branch added a well, First throws
            // InvalidOperationException.
            if (Protocol.Wells.SameSetting == null || Protocol.Wells.SameSetting.CenterCoord == null)
            {
                var well = new Well
                {
                    Areas = new List<Area>(),
                };
                Protocol.Wells.SameSetting = well;
                Protocol.Wells.Where(w => !w.IsIgnore).First().CopyCommonItem(Protocol.Wells.SameSetting);
            }
        }

        /// <summary>
        /// ウェルを初期化します
        /// </summary>
        /// <param name="sampleContainer">ウェルプレート</param>
        void InitilaizeWellsCV1000(SampleContainer sampleContainer, AttachmentProvider attachment, int wellCount)
        {
            // Containers implementing IWellHandling get a computed grid; any other container gets
            // one well per holder.
            if (sampleContainer is IWellHandling)
            {
                IWellHandling handling = sampleContainer as IWellHandling;
                // Only the first holder's guide wall and lens access window define the reference
                // position.
                HolderInfo holder = attachment.HolderInfoList.First();
                // Window中央位置(ガイドウォール右端からの距離)
                int n = 1;
                for (int i = 1; i <= handling.RowCount; ++i)
                {
                    for (int j = 1; j <= handling.ColumnCount; ++j)
                    {
                        var w = new Well
                        {
                            Number = n,
                            Column = j,
                            Row = i,
                            Areas = new List<Area>(),
                        };
                        // Attachment types other than the slide and chamber types leave both
                        // references at 0 and both flags false. Their wells are then placed by
                        // offsets and pitches alone.
                        decimal centerX = default;
                        decimal centerY = default;
                        bool cond1 = false, cond2 = false;

                        // For slides, X is minus (guide wall Left + half window width) and Y is
                        // guide wall Top + half window height, and both margins apply. For
                        // example, Left 5, a 20 x 10 window and Top 4 give X = -15 and Y = 9.
                        if (attachment.AttachmentType == EAttachmentType.PreparedSlide1 ||
                            attachment.AttachmentType == EAttachmentType.ChamberedSlide)
                        {
                            // 中央+プレート左端
                            centerX = -(holder.GuideWallAll.Left
                                + holder.LensAccessWindowSize.X / 2m);
                            centerY = holder.GuideWallAll.Top
                                + holder.LensAccessWindowSize.Y / 2m;

                            cond1 = cond2 = true;
                        }
                        else if (attachment.AttachmentType == EAttachmentType.Chamber)
                        {
                            // The chamber uses the same X reference. Y starts at the center-row
                            // distance from GetCenterLineWellCoord, and only the top margin offset
                            // is subtracted. The as cast requires a CoverGlassChamber.
                            var chamber = sampleContainer as CoverGlassChamber;
                            // 中央＋チェンバー左端 
                            centerX = -(holder.GuideWallAll.Left
                                  + holder.LensAccessWindowSize.X / 2m);
                            centerY = GetCenterLineWellCoord(chamber.RowPitch_mm, chamber.RowCount);
                            cond1 = true;
                            cond2 = false;
                        }

                        // cond1 adds LeftMargin_mm to X and cond2 adds TopMargin_mm to Y. Offsets
                        // and pitches apply in every case.
                        decimal centerXAfterpadded, centerYAfterPadded;
                        if (cond1)
                        {
                            centerXAfterpadded = centerX + (handling.LeftMargin_mm + handling.LeftMarginOffset_mm) + (j - 1) * handling.ColumnPitch_mm;
                        }
                        else
                        {
                            centerXAfterpadded = centerX + (handling.LeftMarginOffset_mm) + (j - 1) * handling.ColumnPitch_mm;
                        }
                        if (cond2)
                        {
                            centerYAfterPadded = centerY - (handling.TopMargin_mm + handling.TopMarginOffset_mm) - (i - 1) * handling.RowPitch_mm;

                        }
                        else
                        {
                            // Example: a chamber with 4 rows, pitch 9 and offset 0 starts at Y =
                            // 13.5, and row 3 sits at 13.5 - 18 = -4.5.
                            centerYAfterPadded = centerY - (handling.TopMarginOffset_mm) - (i - 1) * handling.RowPitch_mm;
                        }

                        w.CenterCoord = new Coord { X = centerXAfterpadded, Y = centerYAfterPadded };
                        Protocol.Wells.Add(w);
                        ++n;
                    }
                }

                // The loop stops at the first well not marked IsIgnore. If every well is ignored,
                // nothing is copied and the template keeps only its empty Areas.
                if (Protocol.Wells.SameSetting == null || Protocol.Wells.SameSetting.CenterCoord == null)
                {
                    var well = new Well
                    {
                        Areas = new List<Area>(),
                    };
                    Protocol.Wells.SameSetting = well;
                    foreach (var w in Protocol.Wells)
                    {
                        if (!w.IsIgnore)
                        {
                            w.CopyCommonItem(Protocol.Wells.SameSetting);
                            break;
                        }
                    }
                }
            }
            else
            {
                // SingleMapではない場合
                for (int i = 0; i < wellCount; ++i)
                {
                    // Non-grid containers get one well per holder in a single row. HolderInfoList
                    // must hold at least wellCount entries.
                    var w = new Well
                    {
                        Number = i + 1,
                        Column = i + 1,
                        Row = 1,
                        Areas = new List<Area>(),
                    };
                    w.CenterCoord = attachment.HolderInfoList[i].Center;
                    Protocol.Wells.Add(w);

                }

                if (Protocol.Wells.SameSetting == null || Protocol.Wells.SameSetting.CenterCoord == null)
                {
                    var well = new Well
                    {
                        Areas = new List<Area>(),
                    };
                    Protocol.Wells.SameSetting = well;
                    // This branch takes the first well whatever its IsIgnore flag. An empty list
                    // makes First throw.
                    Protocol.Wells.First().CopyCommonItem(Protocol.Wells.SameSetting);
                }
            }
        }

        /// <summary>
        /// wellPitchのぴったりな位置からrowOrColWellCount行目までの距離を求める（チェンバースライドの上からX行目が中心かを求めるために使用）
        /// </summary>
        /// <returns>wellPitchのぴったりな位置からrowOrColWellCount行目までの距離</returns>
        private decimal GetCenterLineWellCoord(decimal wellPitch, int rowOrColWellCount)
        {
            // Returns the distance from the first row to the center line. Even counts land between
            // the two middle rows: 4 rows at pitch 9 give 9 * 1.5 = 13.5. Odd counts land on the
            // middle row: 5 rows give 9 * (int)2.5 = 18, and 1 row gives 0.
            var centerLine_mm = 0.0m;
            if (rowOrColWellCount % 2 == 0) // 偶数の場合
                centerLine_mm = wellPitch * ((decimal)rowOrColWellCount / 2.0m - 0.5m);
            else                            // 奇数の場合
                centerLine_mm = wellPitch * (int)((decimal)rowOrColWellCount / 2.0m);

            return centerLine_mm;
        }

        /// <summary>
        /// チャネルの撮像Zインデックス情報を取得します。
        /// </summary>
        public ImageLib.Images.ChannelInfo GetChannelsZIndexes(int wellIx, int fieldIx, int chIdx)
        {
            // chIdx is 1-based into the enabled channels for this well and field, so chIdx 1 picks
            // element 0. An out-of-range value fails in the list indexer.
            var overlapenchs = GetEnabledChannelFromWellFieldIndex(wellIx, fieldIx);
            var c = overlapenchs[chIdx - 1];
            // IsAll marks the full-stack mode. The slice numbers come from the overload taking the
            // channel, which resolves the sub item again for its Z setting.
            return new ImageLib.Images.ChannelInfo
            {
                IsAll = c.ZParameter.ZStackMode == EChannelZStackMode.All,
                ZPosNoCollection = GetChannelsZIndexes(wellIx, fieldIx, c),
            };
        }

        /// <summary>
        /// チャネルの最大数を取得
        /// ソフトウェアのチャネルの総数ではない
        /// </summary>
        public int? GetChannelIndexMaxFromSubItem(int wellIx, int fieldIx)
        {
            // Count keeps only enabled channels, and the nullable return always carries a value
            // here.
            return GetEnabledChannelFromWellFieldIndex(wellIx, fieldIx).Count(si => si.IsEnabled);
        }
        /// <summary>
        /// 現在のwellIx/fieldIxで使われるメジャメントプロトコルに設定されているチャンネルのリストを返す。
        /// </summary>
        /// <param name="wellIx">ウェル番号</param>
        /// <param name="fieldIx">フィールド番号</param>
        /// <returns></returns>
        public List<Channel> GetEnabledChannelFromWellFieldIndex(int wellIx, int fieldIx)
        {
            // Resolves the well, then the field's area on it, then the sub item keyed by area or
            // by well as SubItemKeyMode says. Any other mode, or a null sub item, falls back to
            // the protocol's enabled channels.
            Well well = Protocol.GetWellFromWellIndex(wellIx);

            Area area = well.GetAreaFromFieldIndexOnWell(fieldIx);
            MeasurementSettingSubItem MstSubItem = null;

            if (Protocol.SubItemKeyMode == ESubItemKeyMode.Area)
            {
                MstSubItem = Protocol.GetSubItemByArea(area);
            }
            else if (Protocol.SubItemKeyMode == ESubItemKeyMode.Well)
            {
                MstSubItem = Protocol.GetSubItemByWell(well);
            }

            if (MstSubItem != null)
            {
                // The sub-item path builds a new filtered list on each call.
                return MstSubItem.Channels.Where(ch => ch.IsEnabled).ToList();
            }
            return Protocol.EnabledChannels;
        }

        /// <summary>
        /// Channelの撮像Zインデックスの配列を取得します。
        /// </summary>
        public int[] GetChannelsZIndexes(int wellIx, int fieldIx, Channel ch)
        {

            // The sub item's Z setting is used when present, otherwise the protocol-wide one. For
            // example, All with 3 slices gives [1, 2, 3].
            if (GetChannelZIndexesDic.ContainsKey(ch.ZParameter.ZStackMode))
            {
                MeasurementSettingSubItem msubItem = Protocol.GetSubItemWellFieldIndex(wellIx, fieldIx);
                return GetChannelZIndexesDic[ch.ZParameter.ZStackMode](ch, msubItem?.ZSetting ?? Protocol.ZSetting);
            }
            throw new NotSupportedException("未知のChannel.ZStackModeの値が渡された。");
        }
        /// <summary>
        /// プレビューで表示されているSubItemのZ設定を使う
        /// </summary>
        /// <param name="ch"></param>
        /// <returns></returns>
        public int[] GetChannelsZIndexesByPreview(Channel ch, StackMode stackMode)
        {
            // The channel's own mode only gates the call and does not shape the result. A ZStack
            // preview asks for Center1 and any other StackMode for all slices, using the current
            // sub item's Z setting or the protocol's.
            if (GetChannelZIndexesDic.ContainsKey(ch.ZParameter.ZStackMode))
            {
                var subitem = Protocol.GetCurrentSubItem();
                return stackMode == StackMode.ZStack
                    ? GetChannelZIndexesDic[EChannelZStackMode.Center1](ch, subitem?.ZSetting ?? Protocol.ZSetting)
                    : GetChannelZIndexesDic[EChannelZStackMode.All](ch, subitem?.ZSetting ?? Protocol.ZSetting);
            }
            throw new NotSupportedException("未知のChannel.ZStackModeの値が渡された。");
        }

        /// <summary>
        /// カラー取得プレビューで表示されているSubItemのZ設定を使う
        /// </summary>
        /// <param name="ch"></param>
        /// <returns></returns>
        public int[] GetChannelsZIndexesByColorPreview(Channel ch)
        {
            // Unlike the preview method, this one applies the channel's own mode, with the current
            // sub item's Z setting or the protocol's.
            if (GetChannelZIndexesDic.ContainsKey(ch.ZParameter.ZStackMode))
            {
                var subitem = Protocol.GetCurrentSubItem();
                return GetChannelZIndexesDic[ch.ZParameter.ZStackMode](ch, subitem?.ZSetting ?? Protocol.ZSetting);
            }
            throw new NotSupportedException("未知のChannel.ZStackModeの値が渡された。");
        }
        /// <summary>
        /// 新しいチャンネルの設定を、装置が記憶している設定に再登録する。
        /// </summary>
        /// <param name="newChannelList"></param>
        public void SetNewChannels(List<Channel> newChannelList)
        {
            // The protocol's list is cleared and refilled in the given order with the same Channel
            // objects. Passing Protocol.ChannelList itself would leave it empty, because Clear
            // runs before the loop reads it.
            Protocol.ChannelList.Clear();

            foreach (var ch in newChannelList)
            {
                Protocol.ChannelList.Add(ch);
            }
        }
        /// <summary>
        /// ウェルの番号を取得する。
        /// ICM:Assayシートのウェル番号
        /// </summary>
        public int GetWellNumber(int wellIx)
        {
            // wellIx is 1-based over enabled wells only. wellIx 1 returns the Number of the first
            // enabled well, which is not 1 when earlier wells are disabled.
            return Protocol.EnabledWells[wellIx - 1].Number;
        }
        /// <summary>
        /// SingleMap用にウェルの番号を取得する。
        /// 現在のウェルの番号を返す。
        /// </summary>
        public int GetWellNumberSingleMap(int wellIx)
        {
            // wellIx is not used; the number always comes from CurrentWell.
            return Protocol.CurrentWell.Number;
        }
    }
}
