/*
 * Writes a movie frame by frame through OpenCvSharp's VideoWriter. The first AddVideoStream opens
 * the file at FilePath with the size, frame rate and format set at that moment. Each call then
 * converts one BGRA frame and writes it, and Close releases the writer. Properties changed after
 * the first frame do not affect the open file, and after Close the next frame opens the file
 * again.
 */
extern alias cv4;
using System;
using Welbetor.LS.ICM.ImageLib.ImageProcessingLib.MediaFoundation;
using Cv = cv4::OpenCvSharp;

namespace Welbetor.LS.ICM.ImageLib.ImageProcessingLib.MovieWriter
{
    /// <summary>
    /// 32bit(BGRA)のフレームを順に書いて動画ファイルを作る。符号化は NuGet OpenCvSharp4 の VideoWriter が行う
    /// (WMV3 は WMV2 符号器、H264 は avc1 で書く)。ファイルは最初のフレームの大きさで開く。
    /// </summary>
    public class MMSinkWriter
    {
        private Cv.VideoWriter writer;

        /// <summary>フレームレート</summary>
        public uint VIDEO_FPS { get; set; } = 30;

        /// <summary>フレームの幅</summary>
        public uint VIDEO_WIDTH { get; set; }

        /// <summary>フレームの高さ</summary>
        public uint VIDEO_HEIGHT { get; set; }

        /// <summary>ビットレート[bps](符号器が決めるので参考値)</summary>
        public uint VIDEO_BIT_RATE { get; set; }

        /// <summary>符号化形式(Definitions の GUID)</summary>
        public Guid VIDEO_ENCODING_FORMAT { get; set; } = Definitions.MFVideoFormat_WMV3;

        /// <summary>出力ファイル</summary>
        public string FilePath { get; set; }

        /// <summary>
        /// VIDEO_WIDTH x VIDEO_HEIGHT の 32bit 画素が行の隙間無く並んだフレームを一枚書く。
        /// H264 の時は呼び出し元が上下を反転して渡すので、元に戻して書く。
        /// </summary>
        public void AddVideoStream(IntPtr frame)
        {
            int width = (int)VIDEO_WIDTH;
            int height = (int)VIDEO_HEIGHT;
            if (writer == null)
            {
                bool isH264 = VIDEO_ENCODING_FORMAT == Definitions.MFVideoFormat_H264;
                writer = new Cv.VideoWriter(FilePath, isH264 ? Cv.FourCC.FromString("avc1") : Cv.FourCC.WMV2, VIDEO_FPS, new Cv.Size(width, height));
                // On failure the writer is disposed and cleared before throwing, so a later call
                // tries to open the file again.
                if (!writer.IsOpened())
                {
                    writer.Dispose();
                    writer = null;
                    throw new InvalidOperationException("Cannot open the movie file [" + FilePath + "] for writing.");
                }
            }

            // Views the caller's buffer as a height by width, 4-channel, 8-bit Mat, so frame must
            // hold width * height * 4 bytes with no row padding.
            using (var bgra = Cv.Mat.FromPixelData(height, width, Cv.MatType.CV_8UC4, frame))
            using (var bgr = new Cv.Mat())
            {
                // Drops the alpha channel, giving the 3-channel BGR frame that the colour writer
                // takes.
                Cv.Cv2.CvtColor(bgra, bgr, Cv.ColorConversionCodes.BGRA2BGR);
                if (VIDEO_ENCODING_FORMAT == Definitions.MFVideoFormat_H264)
                {
                    // FlipMode.X mirrors the frame about the horizontal axis, turning it upside
                    // down again.
                    Cv.Cv2.Flip(bgr, bgr, Cv.FlipMode.X);
                }
                writer.Write(bgr);
            }
        }

        /// <summary>
        /// 動画ファイルを閉じる
        /// </summary>
        public void Close()
        {
            writer?.Release();
            writer?.Dispose();
            writer = null;
        }
    }
}
