using System;
using System.IO;
using System.Xml.Serialization;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Models.ModelData.Schema
{
    /// <summary>
    /// ハンドリング装置(SS2000)の装置情報: ガスミキサー、廃棄容器、給水、ペルチェ制御、温度制御の
    /// 監視の設定と、廃棄容器に捨てた数。SCDeviceInfo.xml に保存する(無い項目は既定値)。
    /// 各ブロックの WarningDisplay は実行中の警告表示で、保存しない。
    /// </summary>
    [Serializable]
    public class SCDeviceInfo
    {
        /// <summary> XML要素名 </summary>
        public const string Element_Name = "SCDeviceInfo";

        /// <summary> ファイル名 </summary>
        public const string File_Name = "SCDeviceInfo.xml";

        /// <summary> ガスミキサーの監視 </summary>
        public GasMixerInfo GasMixerInfo { get; set; } = new GasMixerInfo();

        /// <summary> 廃棄容器(使ったチップを捨てる容器) </summary>
        public WasteDisposalContainerInfo WasteDisposalContainerInfo { get; set; } = new WasteDisposalContainerInfo();

        /// <summary> 加湿器への給水 </summary>
        public WaterSupplierInfo WaterSupplierInfo { get; set; } = new WaterSupplierInfo();

        /// <summary> ペルチェ制御(回収側の温度制御) </summary>
        public PeltierControlSystemInfo PeltierControlSystemInfo { get; set; } = new PeltierControlSystemInfo();

        /// <summary> 温度制御の安定の判定 </summary>
        public TemperatureInfo TemperatureInfo { get; set; } = new TemperatureInfo();

        /// <summary> 既定値(漏水の警報を出すかを指定する) </summary>
        public static SCDeviceInfo GenDefault(bool showLiquidLeakageAlarm)
        {
            var info = new SCDeviceInfo();
            info.WaterSupplierInfo.ShowLiquidLeakageAlarm = showLiquidLeakageAlarm;
            return info;
        }

        /// <summary> 保存先(システム設定フォルダーの SCDeviceInfo.xml) </summary>
        public string GetFilePath()
        {
            return Path.Combine(FolderUtil.GetSystemSettingFolder(), File_Name);
        }

        /// <summary> ファイルの値を読み込む(ファイルに無いブロックと項目は既定値になる) </summary>
        public void Load(string path)
        {
            var loaded = (SCDeviceInfo)SchemaObjectIO.FromElement(ICMSchemaUtil.Load(path), typeof(SCDeviceInfo));
            this.GasMixerInfo = loaded.GasMixerInfo;
            this.WasteDisposalContainerInfo = loaded.WasteDisposalContainerInfo;
            this.WaterSupplierInfo = loaded.WaterSupplierInfo;
            this.PeltierControlSystemInfo = loaded.PeltierControlSystemInfo;
            this.TemperatureInfo = loaded.TemperatureInfo;
        }

        /// <summary> ファイルに保存する </summary>
        public void Save(string path)
        {
            ICMSchemaUtil.Save(path, SchemaObjectIO.ToElement(this, Element_Name, typeof(SCDeviceInfo)));
        }
    }

    /// <summary>
    /// 廃棄容器
    /// </summary>
    [Serializable]
    public class WasteDisposalContainerInfo
    {
        /// <summary> 捨てた数 </summary>
        public int WasteCount { get; set; }

        /// <summary> 警告にする捨てた数の上限 </summary>
        public int MaxWasteCount { get; set; } = 96;

        /// <summary> 廃棄容器の警告を出している </summary>
        public bool Warning { get; set; }

        /// <summary> 廃棄容器の異常を出している </summary>
        public bool Error { get; set; }

        /// <summary> 廃棄容器の状態を表示するか </summary>
        public BoolSettingItemBase Display { get; set; } = new BoolSettingItemBase
        {
            Value = true,
            Default = true,
            Attribute = new ItemAttr { Caption = "Waste Container", Description = "Show the waste container's state." },
        };

        /// <summary> 警告のバー表示 </summary>
        [XmlIgnore]
        public BoolSettingItemBase WarningDisplay { get; set; } = new BoolSettingItemBase
        {
            Attribute = new ItemAttr { Caption = "WASTE WARNING", Description = "The waste container is missing or full." },
        };
    }

    /// <summary>
    /// 加湿器への給水
    /// </summary>
    [Serializable]
    public class WaterSupplierInfo
    {
        /// <summary> 漏水センサーが水を検出したら警報を出すか </summary>
        public bool ShowLiquidLeakageAlarm { get; set; }

        /// <summary> 給水、排水の進み具合を読む間隔[ミリ秒] </summary>
        public int PumpPollingMilliseconds { get; set; } = 500;

        /// <summary> 警告のバー表示 </summary>
        [XmlIgnore]
        public BoolSettingItemBase WarningDisplay { get; set; } = new BoolSettingItemBase
        {
            Attribute = new ItemAttr { Caption = "WATER WARNING", Description = "Air bubbles or a leak in the water supply." },
        };
    }

    /// <summary>
    /// ペルチェ制御
    /// </summary>
    [Serializable]
    public class PeltierControlSystemInfo
    {
        /// <summary> ペルチェの温度から試料の温度を推定するときの時間幅[秒] </summary>
        public int TemperatureEstimateTimeRange { get; set; } = 60;

        /// <summary> 風速の平均をとる回数(0: 風速を見ない) </summary>
        public int FanHistoricalAverageCount { get; set; } = 5;

        /// <summary> 風速の下限(平均がこれより小さければ警告) </summary>
        public decimal FanLowerWindSpeedLimits { get; set; } = 3;

        /// <summary> 警告のバー表示 </summary>
        [XmlIgnore]
        public BoolSettingItemBase WarningDisplay { get; set; } = new BoolSettingItemBase
        {
            Attribute = new ItemAttr { Caption = "PELTIER WARNING", Description = "The Peltier control or its cooling fans are abnormal." },
        };
    }

    /// <summary>
    /// 温度制御の安定の判定
    /// </summary>
    [Serializable]
    public class TemperatureInfo
    {
        /// <summary> 設定を変えてから安定とみなすまでの時間[分] </summary>
        public int StatusStableTimerMinutes { get; set; } = 30;

        /// <summary> 設定を変えてから安定とみなすまでの時間(分に足す)[秒] </summary>
        public int StatusStableTimerSeconds { get; set; }
    }
}
