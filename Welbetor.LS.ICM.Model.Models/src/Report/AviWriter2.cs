/*
 * Writes bitmap frames into an AVI file through the AviFile library's AviManager.
 * CreateMovieWriter opens the manager on the target file name and copies the frame rate and size
 * from the export settings. The video stream is created lazily from the first frame's bitmap, and
 * every later frame is appended to that stream. Close shuts the manager and drops both references,
 * after which IsAviStreamOpened reports false and further Close calls do nothing.
 */
using System.Windows.Media.Animation;

namespace Welbetor.LS.ICM.Model.Models.Report
{
    /// <summary>
    /// AviFile(https://avifile.codeplex.com/)により、動画作成を行うライタークラス。
    /// DLL名をAviFile以外に変更した際に、WPF・XAMLによる表示が異なる状態になり
    /// 回復できないため、AviFile以外では不使用。
    /// </summary>
    public class AviWriter2 : IMovieWriter
    {
        int imageWidth;
        int imageHeight;
        uint frameRate_fps;
        bool compress = false;
        
        AviFile.AviManager aviManager;
        AviFile.VideoStream aviStream;

        /// <summary>
        /// AVI動画ファイルが既に開かれているかどうかを取得します。
        /// true:既に開かれている、false:開かれていない
        /// </summary>
        public bool IsAviStreamOpened
        {
            // True only once the manager exists and a first frame has created the stream, so it is
            // false between CreateMovieWriter and the first AddMovieFrame, and again after Close.
            get { if (aviManager == null) return false;
                  if (aviStream == null) return false;
                  return true; }
        }

        /// <summary>
        /// AVI形式の動画エクスポート処理が行えるライタークラスを取得します。
        /// </summary>
        /// <param name="setting">動画出力の設定</param>
        /// <returns>IMovieWriterインターフェース</returns>
        public static IMovieWriter CreateMovieWriter(ImageExportSetting setting)
        {
            AviWriter2 nwriter = new AviWriter2()
            {
                frameRate_fps = (uint)setting.FrameRate_fps,
                imageWidth = setting.ImageWidth,
                imageHeight = setting.ImageHeight,
                compress = false,
                aviManager = new AviFile.AviManager(setting.FileName, false),
                aviStream = null
            };

            return nwriter;
        }

        /// <summary>
        /// AVIフォーマットの動画にフレームを追加します。
        /// </summary>
        /// <param name="stream">ストリームイメージフレーム</param>
        public void AddMovieFrame(System.IO.Stream stream)
        {
            // Each incoming stream is decoded into a Bitmap that is disposed once it has been
            // written.
            using (System.Drawing.Bitmap ss = new System.Drawing.Bitmap(stream))
            {
                if (aviStream == null)
                {
                    // compress is false on every path shown, so the stream is always added with
                    // that flag.
                    aviStream = aviManager.AddVideoStream(compress, frameRate_fps, ss);
                }
                else
                {
                    aviStream.AddFrame(ss);
                }
            }
        }
        
        /// <summary>
        /// AVIフォーマットの動画エクスポートを完了させます。これ以降はこの動画エクスポートライタークラスを使用できません。
        /// </summary>
        public void Close()
        {
            // The null check lets Close run again, as Dispose does, without touching a manager
            // that has already been closed.
            if (this.aviManager != null)
            {
                aviManager.Close();
                aviManager = null;
                aviStream = null;
            }
        }

        public void Dispose()
        {
            this.Close();
        }
    }
}
