using System;
using System.IO;
using System.Threading;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Models.ModelData.Data;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// One image (and its dark image) on its way to the viewer or the writer. A live image is
    /// rotated, corrected and trimmed by the first of them that needs it (DoRotateAndCorrection,
    /// DoTrimming, under the package's semaphore); the flags say whether that is still to do (null:
    /// nothing to do). Each receiver that has handled the package counts itself (ActionCount) up to
    /// the number of receivers it was made for.
    /// </summary>
    public class DelivererDataPackage
    {
        private readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);
        private int actionCount;

        public DelivererDataPackage(int receiverCount)
        {
            this.ReceiverCount = receiverCount;
        }

        /// <summary>The number of receivers the package was made for.</summary>
        public int ReceiverCount { get; private set; }

        /// <summary>The number of receivers that have handled the package.</summary>
        public int ActionCount
        {
            get { return this.actionCount; }
        }

        public YCVImage Image { get; set; }

        public YCVImage DarkImage { get; set; }

        public Action<DelivererDataPackage> DoRotateAndCorrection { get; set; }

        public bool? IsRotateAndCorrectionCompleted { get; set; }

        /// <summary>(viewer package or null, writer package, image, dark image)</summary>
        public Action<DelivererDataPackage, DelivererDataPackage, YCVImage, YCVImage> DoTrimming { get; set; }

        public bool? IsTrimmingCompleted { get; set; }

        public void IncrementActionCount()
        {
            Interlocked.Increment(ref this.actionCount);
        }

        public void WaitWithSemaphore()
        {
            this.semaphore.Wait();
        }

        public void ReleaseWithSemaphore()
        {
            this.semaphore.Release();
        }

        /// <summary>
        /// Rotates, corrects and trims the image if no receiver has done it yet (the writer's part
        /// when the viewer skipped the image).
        /// </summary>
        public void CompleteForWriter()
        {
            WaitWithSemaphore();
            try
            {
                if (this.IsRotateAndCorrectionCompleted == false)
                {
                    this.DoRotateAndCorrection(this);
                }
                if (this.IsTrimmingCompleted == false)
                {
                    this.DoTrimming(null, this, this.Image, this.DarkImage);
                }
            }
            finally
            {
                ReleaseWithSemaphore();
            }
        }
    }

    /// <summary>
    /// An image delivered to the viewer and to the writer, at the cursor it was taken at.
    /// </summary>
    public class ImageDelivererEventArgs : EventArgs
    {
        public DelivererDataPackage ImageForViewer { get; set; }

        public DelivererDataPackage ImageForWriter { get; set; }

        public FootPrintCursor FootPrintCursor { get; set; }

        /// <summary>The number of images the viewer skipped before this one.</summary>
        public int SkipCount { get; set; }

        /// <summary>
        /// Sets where the writer's image is saved: the full path and, for a recording, the path from the
        /// measurement folder (fileName, as the recording's ImageFileNameCreator gives it).
        /// </summary>
        public void SetImagePath(string fileName, string folderPath)
        {
            var description = this.ImageForWriter.Image.Description;
            description.FileNameFullPath = Path.Combine(folderPath, fileName);
            description.FileNameRelativePath = fileName;
        }
    }

    /// <summary>
    /// A field's channel stacks handed to the analysis.
    /// </summary>
    public class ImageDeliverForAnalysisEventArgs : EventArgs
    {
        public ChannelImageStack<YCVImage> ChannelImageStack { get; set; }
    }

    /// <summary>
    /// Regions found by the analysis, to be written to their region file.
    /// </summary>
    public class RegionData
    {
        public string FilePath { get; set; }

        public YRegions Regions { get; set; }
    }
}
