using System;

namespace Welbetor.LS.ICM.ImageLib.ImageProcessingLib.MediaFoundation
{
    /// <summary>
    /// 動画の符号化形式(Media Foundation の映像サブタイプ、FOURCC から成る GUID)
    /// </summary>
    public static class Definitions
    {
        /// <summary>Windows Media Video 9 (WMV3)</summary>
        public static readonly Guid MFVideoFormat_WMV3 = new Guid("33564D57-0000-0010-8000-00AA00389B71");

        /// <summary>H.264</summary>
        public static readonly Guid MFVideoFormat_H264 = new Guid("34363248-0000-0010-8000-00AA00389B71");
    }
}
