/*
 * Declares the enumerations used to pick environment-control parameters: the cover or incubator
 * around the sample, the attachment type, the table type, a format type and the PID control device
 * type. The attachment values are copied from Schema.EAttachmentType, so casting between the two
 * enums keeps the meaning of NONE and SPECIALHOLDER.
 */
using System.Diagnostics;
using System.Xml.Serialization;

using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Model.Models.ECParam
{
    /// <summary>
    /// Members take their declaration order as values, so White is 0 and Ss300i is 8; inserting a
    /// member shifts every later value.
    /// </summary>
    public enum ECoverType{
        White,
        BlueWhite,
        CQ1,
        /// <summary>蓋をした状態(調整ツールの環境検査)</summary>
        LidOn,
        /// <summary>グローブボックス(ステージのインキュベータ)</summary>
        GloveBox,
        /// <summary>ハンドリング装置の回収側</summary>
        SC,
        /// <summary>SS2000 のインキュベータ(内側)</summary>
        Ss2000i,
        /// <summary>SS2000 のインキュベータ(外側)</summary>
        Ss2000e,
        /// <summary>SS300 のインキュベータ</summary>
        Ss300i,
    }

    /// <summary>
    /// 環境制御パラメータを選ぶアタッチメントの種類(値は Schema.EAttachmentType と同じ)
    /// </summary>
    public enum EAttachmentType
    {
        /// <summary>アタッチメントなし</summary>
        NONE = Welbetor.LS.ICM.Models.ModelData.Schema.EAttachmentType.UnknownType,
        /// <summary>特殊ホルダ</summary>
        SPECIALHOLDER = Welbetor.LS.ICM.Models.ModelData.Schema.EAttachmentType.SPECIALHOLDER,
    }

    /// <summary>
    /// 環境制御パラメータの表の種類
    /// </summary>
    public enum EEnvironmentControlTableType
    {
        /// <summary>湿度制御盤</summary>
        Humidity,
    }

    public enum EFormatType {
        Release,
        SpecialRelease,
        Debug,
    }

    public enum EPIDControlDeviceType{
        DA,
        SSR,
    }
}
