using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Util;

namespace Welbetor.LS.ICM.Model.Models
{
    /// <summary>
    /// Writes the images of a measurement (or of a preview, or the map images) on a thread of its
    /// own, in the order they are delivered, to the paths their descriptions carry, and reports each
    /// written image (AddImageIndexEvent). While DoCancel is set, delivered images are dropped.
    /// </summary>
    public class ImageDelivererForImageWriter
    {
        private const int Default_Max_Queue_Count = 3;

        private BlockingTaskWorker worker;
        private MapDirectoryDataBase mapDirectoryDataBase;
        private bool doCancel;
        private bool doFlash;
        private readonly List<ImageDescription> writtenImages = new List<ImageDescription>();

        public event Action<ImageDescription> AddImageIndexEvent = d => { };

        public event Action RollbackImageIndexEvent = () => { };

        /// <summary>
        /// Starts the writer of a recording (isRec) or of a preview into the image database's folder
        /// (each image carries its full path).
        /// </summary>
        public void StartImageWriterThread(ImageDatabase imageDatabase, bool isRec)
        {
            this.worker = new BlockingTaskWorker(1)
            {
                Name = isRec ? "ImageWriterRec" : "ImageWriterPreview",
                MaxReadyQueueCount = Default_Max_Queue_Count,
            };
        }

        /// <summary>
        /// Starts the writer of a map preview: the map images are also entered in the map database.
        /// </summary>
        public void StartImageWriterThread(ImageDatabase imageDatabase, MapDirectoryDataBase mapDirectoryDataBase)
        {
            StartImageWriterThread(imageDatabase, false);
            this.mapDirectoryDataBase = mapDirectoryDataBase;
        }

        /// <summary>Writes what is still queued, then ends the thread.</summary>
        public void ExitImageWriterThread()
        {
            if (this.worker == null)
            {
                return;
            }
            WaitTaskCompletion(null);
            this.worker.Dispose();
            this.worker = null;
        }

        /// <summary>A recording's image (rotated, corrected and trimmed first if no one has done it).</summary>
        public void DeliverToImageWriterDDP(DelivererDataPackage package, TiffCompressOption compress)
        {
            Deliver(() =>
            {
                package.CompleteForWriter();
                Write(package.Image, compress);
                package.IncrementActionCount();
            });
        }

        public void DeliverToImageWriterYCVImage(YCVImage image, TiffCompressOption compress)
        {
            Deliver(() => Write(image, compress));
        }

        /// <summary>A map image: written uncompressed, then entered in the map database.</summary>
        public void DeliverToImageWriterMapImage(YCVImage image)
        {
            Deliver(() =>
            {
                Write(image, TiffCompressOption.None);
                this.mapDirectoryDataBase?.Add(image);
            });
        }

        public void DeliverToImageWriterRegion(RegionData regionData)
        {
            Deliver(() =>
            {
                Directory.CreateDirectory(Path.GetDirectoryName(regionData.FilePath));
                regionData.Regions.Save(regionData.FilePath);
            });
        }

        public void WaitTaskCompletion(Action<BlockingTaskWorkerCompletionEventArg> postProcess)
        {
            if (this.worker == null)
            {
                return;
            }
            this.worker.WaitTaskCompletion(postProcess);
            this.worker.PopException();
        }

        /// <summary>
        /// Removes the images already written for the cursor's well, field and time point (a field
        /// that is taken again), adding their number to removedCount.
        /// </summary>
        public void DeleteImageIndexElementsOfSpecifiedOneField(FootPrintCursor cursor, ref int removedCount)
        {
            WaitTaskCompletion(null);
            List<ImageDescription> field;
            lock (this.writtenImages)
            {
                field = this.writtenImages.Where(d => d.W == cursor.W && d.F == cursor.F && d.T == cursor.T).ToList();
                this.writtenImages.RemoveAll(field.Contains);
            }
            foreach (var description in field)
            {
                File.Delete(description.FileNameFullPath);
                RollbackImageIndexEvent();
            }
            removedCount += field.Count;
        }

        /// <summary>The number of images that may wait to be written.</summary>
        public void SetImageObjectWriterParam(int maxQueueCount)
        {
            if (this.worker != null)
            {
                this.worker.MaxReadyQueueCount = maxQueueCount;
            }
        }

        /// <summary>With flash set, each delivery waits until its image is written.</summary>
        public void SetImageObjectWriterFlashParam(bool flash)
        {
            this.doFlash = flash;
        }

        public void SetImageObjectWriterDoCancelParam(bool doCancel)
        {
            this.doCancel = doCancel;
        }

        public void ResetImageObjectWriterParam()
        {
            this.doCancel = false;
            this.doFlash = false;
            SetImageObjectWriterParam(Default_Max_Queue_Count);
        }

        private void Deliver(Action write)
        {
            if (this.doCancel || this.worker == null)
            {
                return;
            }
            this.worker.PopException();
            this.worker.EnqueueTask(write);
            if (this.doFlash)
            {
                WaitTaskCompletion(null);
            }
        }

        private void Write(YCVImage image, TiffCompressOption compress)
        {
            ImageDatabase.SaveTiffImage(image, compress);
            lock (this.writtenImages)
            {
                this.writtenImages.Add(image.Description);
            }
            AddImageIndexEvent(image.Description);
        }
    }
}
