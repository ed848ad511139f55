/*
 * Passes captured images from a producer to a consumer. AddImage enqueues under a lock on the
 * queue and then sets NewImageEvent, and the consumer waits on SyncEvents.AutoEventArray and
 * dequeues with GetImage. The index that WaitHandle.WaitAny returns matches
 * ImageBufferStateNotifaction because the array lists the events in that order.
 */
using System.Collections.Generic;
using System.Threading;
using Welbetor.LS.ICM.ImageLib.Images;

namespace Welbetor.LS.ICM.ImageLib.ICaptureDevice
{
    /// <summary>
    /// SyncEvents.AutoEventArray の並び(WaitHandle.WaitAny の戻り値)
    /// </summary>
    public enum ImageBufferStateNotifaction
    {
        /// <summary>画像が届いた</summary>
        NewImage = 0,
        /// <summary>取り込みが終わった(閉じてよい)</summary>
        CloseEnable = 1,
    }

    /// <summary>
    /// 取り込んだ画像の待ち行列と、その通知
    /// </summary>
    public class ImageBuffer
    {
        private readonly Queue<YCVImage> queue = new Queue<YCVImage>();

        /// <summary>通知</summary>
        public SyncEvents SyncEvents { get; } = new SyncEvents();

        /// <summary>画像を追加して、届いたことを通知する</summary>
        public void AddImage(YCVImage image)
        {
            lock (this.queue)
            {
                this.queue.Enqueue(image);
            }
            // The event is set after the lock is released. As an auto-reset event it keeps one
            // signal for several adds made before a wait, so a woken consumer should call GetImage
            // until it returns null.
            this.SyncEvents.NewImageEvent.Set();
        }

        /// <summary>一番古い画像を取り出す(無ければ null)</summary>
        public YCVImage GetImage()
        {
            lock (this.queue)
            {
                return this.queue.Count > 0 ? this.queue.Dequeue() : null;
            }
        }

        /// <summary>溜まっている画像の数</summary>
        public int GetQueueCount()
        {
            lock (this.queue)
            {
                return this.queue.Count;
            }
        }

        /// <summary>溜まっている画像を捨てる</summary>
        public void Clear()
        {
            lock (this.queue)
            {
                // NewImageEvent is not reset here, so a waiter may still wake once and find the
                // queue empty.
                this.queue.Clear();
            }
        }
    }

    /// <summary>
    /// 画像の到着と取り込み終了のイベント
    /// </summary>
    public class SyncEvents
    {
        /// <summary>画像が届いた</summary>
        public AutoResetEvent NewImageEvent { get; } = new AutoResetEvent(false);

        /// <summary>取り込みが終わった</summary>
        public AutoResetEvent CloseEnableEvent { get; } = new AutoResetEvent(false);

        /// <summary>ImageBufferStateNotifaction の順のイベント</summary>
        public WaitHandle[] AutoEventArray => new WaitHandle[] { this.NewImageEvent, this.CloseEnableEvent };
    }
}
