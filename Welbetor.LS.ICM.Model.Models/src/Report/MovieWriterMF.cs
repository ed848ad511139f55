/*
 * Turns a sequence of encoded image streams into a WMV or MP4 file through the Media Foundation
 * wrapper MMSinkWriter. CreateMovieWriter picks the encoder, the size limits and the alignment for
 * the chosen format, and for MP4 it also checks the Windows version. AddMovieFrame decodes each
 * image and fits it onto a canvas that meets those limits. It then sets the per-frame size and bit
 * rate and hands the locked pixels to the writer. Close pads short WMV files with generated
 * zero-filled frames, which go through the same AddMovieFrame path, and then closes the writer.
 */
using System;
using System.IO;
using System.Drawing.Drawing2D;
using System.Media;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Welbetor.LS.ICM.ImageLib.ImageProcessingLib.MediaFoundation;
using Welbetor.LS.ICM.ImageLib.ImageProcessingLib.MovieWriter;

namespace Welbetor.LS.ICM.Model.Models.Report
{

    /// <summary>
    /// MMSinkWriter
    /// ビットマップを結合して動画にするクラスMMSinkWriterを応用して
    /// WPFのビットマップ配列から動画を生成するクラスです
    /// </summary>
    public class MovieWriterMF : IMovieWriter
    {
        MMSinkWriter manager;
        /// <summary>
        /// Stays false for formats other than WMV and MP4, in which case frames are written at
        /// their own size.
        /// </summary>
        bool isCalcCamvasEnabled = false;

        /// <summary>
        /// Kept because Close and AddBlankImage read the format, image size and DPI from it.
        /// </summary>
        ImageExportSetting setting;

        const int MEDIA_PLAYER_WMV_MIN_FRAME = 4;
        /// <summary>
        /// Counts every frame written, including repeats and padding frames, and Close uses it to
        /// decide how many padding frames to add.
        /// </summary>
        int totalFrameNum;

        #region 定数

        /// <summary>
        /// ビットレートは6144kbps、下位で5520kbps（5Mbps以上を推奨）のため、これを上限とする
        /// http://technet.microsoft.com/ja-jp/library/cc725716.aspx
        /// </summary>
        const int MAX_BITRATE_BPS = 245760000;

        /// <summary>
        /// These limits and the alignment stay 0 until CreateMovieWriter fills them for WMV or MP4,
        /// and only CalcCanvasSize reads them.
        /// </summary>
        int MaxWidth = 0;
        int MaxHeight = 0;
        int MinWidth = 0;
        int MinHeight = 0;
        uint Alliment = 0;

        #endregion 定数

        /// <summary>
        /// ライターを取得します。
        /// WPFフレームと形式、出力ファイルパスを指定することにより動画エクスポート処理が行えます。
        /// サポートされている形式は、Wmv、Mp4です。
        /// 次の動画フォーマットは未サポートです。
        /// H264 codec using Windows (before Win7)
        /// 対応は次の動画フォーマットが対象です。
        /// Windiows Media Video (WMV)
        /// Windiows Media Video 2 (WMV2)
        /// WMV3 codec using Windows (Win7 and later)
        /// H264 codec using Windows (Win7 and later)
        /// http://msdn.microsoft.com/ja-jp/library/windows/desktop/ee663596.aspx
        /// </summary>
        /// <param name="setting">動画エクスポートを行うための設定</param>
        /// <returns>ライター</returns>
        /// <remarks>
        /// 次の動画フォーマットは未サポートです。
        /// H264 codec using Windows (before Win7)
        /// 対応は次の動画フォーマットが対象です。
        /// Windiows Media Video (WMV)
        /// Windiows Media Video 2 (WMV2)
        /// WMV3 codec using Windows (Win7 and later)
        /// H264 codec using Windows (Win7 and later)
        /// http://msdn.microsoft.com/ja-jp/library/windows/desktop/ee663596.aspx
        /// </remarks>
        public static IMovieWriter CreateMovieWriter(ImageExportSetting setting)
        {
            // The initial width and height come from the settings, but AddMovieFrame overwrites
            // them with each frame's canvas size before writing.
            MovieWriterMF ret = new MovieWriterMF()
            {
                manager = new MMSinkWriter()
                {
                    VIDEO_FPS = (uint)setting.FrameRate_fps,
                    VIDEO_HEIGHT = (uint)setting.ImageHeight,
                    VIDEO_WIDTH = (uint)setting.ImageWidth,
                    FilePath = setting.FileName,
                },
                setting = setting,
            };

            // Any other format has no case, so the encoder is left as the MMSinkWriter was built
            // and frames are not fitted to a canvas.
            switch (setting.FileFormat)
            {
                case MovieFileFormat.Wmv:
                    {
                        ret.isCalcCamvasEnabled = true;
                        ret.manager.VIDEO_ENCODING_FORMAT = Definitions.MFVideoFormat_WMV3;

                        // WMV limits: 64 to 4008 wide and 64 to 3648 high, in steps of 16.
                        ret.MaxWidth = 4008;
                        ret.MinWidth = 64;
                        ret.MaxHeight = 3648;
                        ret.MinHeight = 64;
                        ret.Alliment = 16;
                    }
                    break;
                case MovieFileFormat.Mp4:
                    {
                        ret.isCalcCamvasEnabled = true;
                        ret.manager.VIDEO_ENCODING_FORMAT = Definitions.MFVideoFormat_H264;

                        bool isSupported = false;
                        // At 1 fps each frame is written twice at 2 fps, so every source image
                        // still lasts one second.
                        if (ret.manager.VIDEO_FPS == 1)
                        {
                            ret.iteration = 2;
                            ret.manager.VIDEO_FPS = 2;
                        }
                                                
                        OperatingSystem os = Environment.OSVersion;
                        // Major version 6 with minor 1 means Windows 7; a higher version gets the
                        // larger limits, anything older throws.
                        if (os.Platform == PlatformID.Win32NT && os.Version.Major >= 6)
                        {
                            if (os.Version.Major > 6 || os.Version.Minor > 1)
                            {
                                //Windows8/8.1
                                ret.MaxWidth = 4096;
                                ret.MinWidth = 64;
                                ret.MaxHeight = 2304;
                                ret.MinHeight = 64;
                                ret.Alliment = 16;
                                isSupported = true;
                            }
                            else if(os.Version.Minor == 1)
                            { 
                                //Win7
                                ret.MaxWidth = 1920;
                                ret.MinWidth = 64;
                                ret.MaxHeight = 1088;
                                ret.MinHeight = 64;
                                ret.Alliment = 16;
                                isSupported = true;
                            }
                        }
                        // Non-NT platforms and Windows versions below 6.1 end up here, so MP4
                        // export fails at creation, before any frame is written.
                        if (!isSupported)
                        {
                            throw new NotImplementedException("not suported.");
                        }
                    }
                    break;
            }

            return ret;
        }

        /// <summary>
        /// 動画へ一枚のフレームを追加します。
        /// </summary>
        /// <param name="data"></param>
        public void AddMovieFrame(System.IO.Stream data)
        {
            // The bitmap is decoded from the stream once and written for every repeat.
            using (System.Drawing.Bitmap orgSrc = new System.Drawing.Bitmap(data))
            {
                // H.264 frames are flipped top to bottom, since a 180° turn plus a horizontal flip
                // is a vertical flip; WMV frames are written as decoded.
                if (manager.VIDEO_ENCODING_FORMAT == Definitions.MFVideoFormat_H264) 
                {
                    orgSrc.RotateFlip(System.Drawing.RotateFlipType.Rotate180FlipX);
                }

                // Runs iteration times, which is 2 only for MP4 at 1 fps, and counts each pass in
                // totalFrameNum.
                for (int i = 1; i <= iteration;
                    i++, totalFrameNum++)
                {
                    
                    int canvasWidth = orgSrc.Width;
                    int canvasHeight = orgSrc.Height;

                    if (isCalcCamvasEnabled == true)
                    {
                        // Example: on WMV, a 1000×500 image gives a 1008×512 canvas, so the image
                        // is stretched onto a new bitmap below.
                        CalcCanvasSize(ref canvasWidth, ref canvasHeight);
                    }

                    Action<int, int, System.Drawing.Bitmap> doPxWrite = (int width, int height, System.Drawing.Bitmap src) =>
                    {
                        // The pixels stay locked only while the writer copies them from Scan0, and
                        // are unlocked right after.
                        var bitmapData = src.LockBits(
                                                    new System.Drawing.Rectangle(0, 0, src.Width, src.Height), 
                                                    System.Drawing.Imaging.ImageLockMode.ReadWrite, 
                                                    orgSrc.PixelFormat);

                        // The writer's size is set for every frame from the bitmap actually
                        // written, so it matches the locked buffer.
                        manager.VIDEO_WIDTH = (uint)width;
                        manager.VIDEO_HEIGHT = (uint)height;
                        // Example: 10 fps at 640×480 gives 32×10×640×480 = 98,304,000, which is
                        // used as is, while 30 fps gives 294,912,000 and is capped below.
                        ulong bitRate = 32UL * manager.VIDEO_FPS * manager.VIDEO_WIDTH * manager.VIDEO_HEIGHT; // すごく重いので、指定で変化する部分変更
                        manager.VIDEO_BIT_RATE = (bitRate > MAX_BITRATE_BPS) ? MAX_BITRATE_BPS : (uint)bitRate;

                        manager.AddVideoStream(bitmapData.Scan0);
                        
                        src.UnlockBits(bitmapData);

                    };

                    // A stretched copy is made only when alignment or the limits changed the size,
                    // and that copy is disposed once written.
                    if (canvasWidth != orgSrc.Width || canvasHeight != orgSrc.Height)
                    {
                        using (System.Drawing.Bitmap bitmap = StretchImageToUniform(orgSrc, canvasWidth, canvasHeight))
                        {
                            doPxWrite(bitmap.Width, bitmap.Height, bitmap);
                        }
                    }
                    else
                    {
                        doPxWrite(orgSrc.Width, orgSrc.Height, orgSrc);
                    }
                }
            }
        }

        /// <summary>
        /// 動画ファイル書き込みストリームを閉じます。
        /// </summary>
        public void Close()
        {
            // WMV only, and only if any frame was written. One padding frame is always appended,
            // then enough to reach the minimum. Example: 1 frame, +1 makes 2, then 4−2 = 2 more
            // gives 4; with 5 frames, +1 makes 6 and 4−6 is negative, so the loop adds none.
            if (setting.FileFormat == MovieFileFormat.Wmv && totalFrameNum > 0)
            {
                AddBlankImage(1);
                AddBlankImage(MEDIA_PLAYER_WMV_MIN_FRAME - totalFrameNum);
            }

            // The writer is closed after the padding, because the padding frames are written
            // through it.
            manager.Close();
            IsOpened = false;
        }

        #region IDisposable メンバ

        public void Dispose()
        {
            Close();
        }
        #endregion

        #region プロパティ

        /// <summary>
        /// Aviファイルの再生状態を示します。
        /// </summary>
        public bool IsOpened { get; private set; }
        #endregion

        #region メソッド

        /// <summary>
        /// 黒い画像を動画に追加します。
        /// wmvの場合動画ファイル作成開始時のフレーム確保のみ黒画像で作成されます
        /// en.pngファイルなどから作成された動画ファイルをmediaplayerで再生すると通常、最初のフレーム表示で止まってしまいますが
        /// 黒画像を多めに動画に追加しておくとこの問題を回避できます
        /// </summary>
        /// <param name="num"></param>
        private void AddBlankImage(int num)
        {
            // Each padding frame is a zero-filled buffer of the export size and pixel format,
            // encoded as PNG so that AddMovieFrame can decode it like any other frame.
            for (int i = 0; i < num; i++)
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    // Bytes per row with no extra rounding; for example, 1000 pixels at 24 bits
                    // give 3000.
                    int stride = setting.ImageWidth * setting.Format.BitsPerPixel / 8;
                    byte[] pixels = new byte[setting.ImageWidth * setting.ImageHeight * setting.Format.BitsPerPixel / 8];
                    BitmapFrame frame = BitmapFrame.Create(
                        BitmapSource.Create(
                        setting.ImageWidth,
                        setting.ImageHeight,
                        setting.DpiX,
                        setting.DpiY,
                        setting.Format,
                        null,
                        pixels,
                        stride));

                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(frame);
                    encoder.Save(ms);
                    // The encoder leaves the stream at its end, so it is rewound before Bitmap
                    // reads it.
                    ms.Position = 0;

                    this.AddMovieFrame(ms);
                }
            }
        }

        #region 画像伸縮

        /// <summary>
        /// 画像の左右か上下に空き（余白）が出来るように
        /// 画像を縮小してBitmapを新規に作成する
        /// 画像のアスペクト比を維持する
        /// </summary>
        /// <param name="image">System.Drawing.Imageオブジェクト</param>
        /// <param name="maxWidth">伸縮後の最大幅</param>
        /// <param name="maxHeight">伸縮後の最大高さ</param>
        /// <returns>余白を含んだ伸縮画像のBitmap</returns>
        private static System.Drawing.Bitmap StretchImageToUniform(
            System.Drawing.Image image, int maxWidth, int maxHeight)
        {
            //新しくBitmapを作成する
            System.Drawing.Bitmap canvas =
                new System.Drawing.Bitmap(maxWidth, maxHeight);
            //解像度が変化しないようにDpiXとDpiYを同じにする
            canvas.SetResolution(
                image.HorizontalResolution, image.VerticalResolution);

            using (System.Drawing.Graphics g =
                        System.Drawing.Graphics.FromImage(canvas))
            {
                //画像の補間方法を最高にする
                g.CompositingQuality = CompositingQuality.HighQuality;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.SmoothingMode = SmoothingMode.HighQuality;
                g.PixelOffsetMode = PixelOffsetMode.Half;

                //画像のアスペクト比を取得する
                float ip = 0;
                float width = image.Width;
                float height = image.Height;
                
                // 常に拡縮させる
                ip = Math.Min(maxWidth / width, maxHeight / height);
                width *= ip;
                height *= ip;
                
                //画像を拡大・縮小して、Graphicsの中央に描画する
                float x = (maxWidth - width) / 2;
                float y = (maxHeight - height) / 2;
                g.DrawImage(image, x, y, width, height);
            }
            return canvas;
        }
        #endregion
        #endregion

        /// <summary>
        /// How many times AddMovieFrame writes each image; it is 1 except for MP4 at 1 fps.
        /// </summary>
        private int iteration = 1;

        /// <summary>
        /// Rounds the size up to the alignment, shrinks it by a single ratio if either side exceeds
        /// the maximum, raises it to the minimum, then aligns and clamps again. Example for MP4 on
        /// Windows 7 at 2560×1440: the aligned size is unchanged, the ratio min(0.75, 0.7556) =
        /// 0.75 gives 1920×1080, and rounding up gives 1920×1088. The result depends on the limits
        /// set in CreateMovieWriter, which is why it is called only when canvas fitting is enabled.
        /// </summary>
        public void CalcCanvasSize(ref int width, ref int height)
        {
            //Allimentの倍数に切り上げる
            width = alliment((int)width, Alliment);
            height = alliment((int)height, Alliment);
            
            // 最大値を超える場合は縮小させる
            float ip = 0;
            float fWidth = width;
            float fHeight = height;
            ip = Math.Min(MaxWidth / fWidth, MaxHeight / fHeight);
            if (ip < 1)
            {
                fWidth *= ip;
                fHeight *= ip;
            }
            
            fWidth= Math.Max(fWidth, MinWidth);
            fHeight = Math.Max(fHeight, MinHeight);
            
            // The final clamp is needed because rounding up after shrinking can push a side past
            // its maximum.
            width = fit(alliment((int)fWidth, Alliment), MaxWidth, MinWidth);
            height = fit(alliment((int)fHeight, Alliment), MaxHeight, MinHeight);       
        }

        /// <summary>
        /// 値を最小値から最大値の範囲に収めます。
        /// </summary>
        /// <param name="src">元の値</param>
        /// <param name="max">最大値</param>
        /// <param name="min">最小値</param>
        /// <returns>最適な値</returns>
        private int fit(int src, int max, int min)
        {
            // The minimum is applied last, so it wins if it is larger than the maximum.
            src = Math.Min(src, max);
            src = Math.Max(src, min);
            return src;
        }

        private int alliment(int src, uint alline)
        {
            // Rounds up to a multiple of alline, which holds only when alline is a power of two,
            // as 16 is. Example: (1000 + 15) & ~15 = 1008.
            uint mask = alline - 1;
            return (int)((uint)(src + mask) & ~mask);
        }
    }
}
