/*
 * Counts frames one call at a time and reports an average rate about once a second, using a single
 * stopwatch as the measuring window.
 */
using System.Diagnostics;

namespace Welbetor.LS.ICM.ImageLib
{
    /// <summary>
    /// 取得したフレーム数を数え、1 秒ごとにフレームレートを求める.
    /// </summary>
    public class FrameRateCounter
    {
        private readonly Stopwatch window = new Stopwatch();
        private int frames;

        /// <summary>
        /// フレームを 1 枚数える. 前回求めてから 1 秒以上経っていれば、その間のフレームレートを返して true.
        /// </summary>
        public bool CalcFrameRate(out float fps)
        {
            fps = 0f;
            // The first call only starts the window and is not counted.
            if (!this.window.IsRunning)
            {
                this.window.Start();
                return false;
            }
            this.frames++;
            double seconds = this.window.Elapsed.TotalSeconds;
            if (seconds < 1.0)
            {
                return false;
            }
            // 30 frames over 1.02 s gives about 29.4 fps, and the window then restarts from this
            // call.
            fps = (float)(this.frames / seconds);
            this.frames = 0;
            this.window.Restart();
            return true;
        }
    }
}
