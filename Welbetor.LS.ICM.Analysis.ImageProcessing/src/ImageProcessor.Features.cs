/*
 * Computes and edits per-object features of labelled 3D stacks, where each Z slice is a 32-bit
 * image whose pixels hold 2D labels and 0 and uint.MaxValue count as background. A LabelInfo pairs
 * a slice index with a 2D label; RepLabel maps each 2D label to the representative of its 3D
 * object, and ZstackLink maps that representative to all of its 2D members. FilterByFeature treats
 * the i-th ZstackLink entry as the i-th 3D object: it drops objects whose value lies outside a
 * range and swaps in new RepLabel, ZstackLink and label-list data together. ExcludeEdge chains
 * four getter and filter pairs on a copy of the input, and the public getters scale stored
 * per-object values by the shared pixelRate field. FillUpInRegion fills blob holes,
 * UpdateImageData relabels one slice into connected parts, and UpdateZStackLinkLabel re-keys
 * ZstackLink after such relabelling.
 */
using OpenCvSharp;
using OpenCvSharp.Blob;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.Linq;
using System.Reflection;
using System.Windows.Media.Media3D;
using Welbetor.LS.ICM.Models.ModelData.Primitive;

namespace Welbetor.LS.ICM.Analysis.ImageProcessing
{
    public partial class ImageProcessor
    {
        #region Methods

        /// <summary>
        /// Fills the holes inside each 2D blob with the blob's own label and adds the filled pixels
        /// to the blob's area and X, Y, Z coordinate sums. It works inside the blob's bounding box,
        /// labels the background there, and takes each hole to be the background component found
        /// just below the first point of one of the blob's internal contours.
        /// </summary>
        private unsafe void FillUpInRegion(ref OcvImageData img)
        {
            var Feature2D = img.Feature2D;
            // Running totals taken once before the loop; each filled pixel increments them, and
            // they are handed back to Feature2D after all blobs are done.
            var blobsArea = Feature2D.BlobsArea;
            var sumX = Feature2D.BlobsSumX;
            var sumY = Feature2D.BlobsSumY;
            var sumZ = Feature2D.BlobsSumZ;
            for (int i = 0; i < Feature2D.LabelInfoList.Count; i++)
            {
                var labelInfo = Feature2D.LabelInfoList[i];
                var BlobsInternalContourPolygon = Feature2D.BlobsInternalContourPolygon[labelInfo];
                // Internal contours mark the blob's holes; a blob with none has nothing to fill.
                if (BlobsInternalContourPolygon.Count == 0)
                {
                    continue;
                }
                int z = labelInfo.Z;
                uint fillupValue = labelInfo.Label2D;
                uint minX = img.Feature2D.BlobsMinX[labelInfo];
                uint maxX = img.Feature2D.BlobsMaxX[labelInfo];
                uint minY = img.Feature2D.BlobsMinY[labelInfo];
                uint maxY = img.Feature2D.BlobsMaxY[labelInfo];

                int srcImageStep = img.OImage[z].WidthStep;
                // Points at pixel (minX, minY) of slice z; pixels are 4 bytes wide, so column
                // indexes used with this pointer are box-relative. Example: minX=10, minY=3,
                // WidthStep=2048 gives a byte offset of 3*2048+40.
                byte* imagePtr = (byte*)img.OImage[z].ImageDataPtr + minY * srcImageStep + minX * 4; // [byte]
                byte* pImagePtr = imagePtr; // [byte]

                // Bounding box size in pixels, inclusive of both ends: minX=10, maxX=19 gives a
                // width of 10.
                var polyMax = new Point3D((maxX - minX) + 1, (maxY - minY) + 1, 1);
                using (var imgPolyBase = Cv.CreateImage(new CvSize((int)polyMax.X, (int)polyMax.Y), BitDepth.U8, 1))
                {
                    int numCols = imgPolyBase.Width;
                    int imgPolyBaseWidthStep = imgPolyBase.WidthStep;
                    int numRows = imgPolyBase.Height;
                    byte* imgPolyBasePtr = imgPolyBase.ImageDataPtr; // [byte]

                    // Builds an 8-bit mask of the box with 255 on background pixels and 0 on any
                    // labelled pixel, including other blobs, so holes show up as background
                    // islands enclosed by the blob.
                    for (int row = 0; row < numRows; row++)
                    {
                        var lineData = (uint*)pImagePtr;
                        for (int col = 0; col < numCols; col++)
                        {
                            uint labelId = lineData[col];
                            imgPolyBasePtr[col] = (labelId == 0 || labelId == uint.MaxValue) ? (byte)255 : (byte)0;
                        }
                        pImagePtr += srcImageStep;
                        imgPolyBasePtr += imgPolyBaseWidthStep;
                    }

                    using (var imgPolyBaseLabel = Cv.CreateImage(new CvSize(numCols, numRows), BitDepth.F32, 1))
                    {
                        int imgPolyBaseLabelWidthStep;
                        byte* imgPolyBaseLabelPtr; // [byte]

                        using (var blobs = new CvBlobs())
                        {
                            // Labels the connected background components of the mask; each pixel
                            // of imgPolyBaseLabel then holds a component label that is read below
                            // as a uint.
                            blobs.Label(imgPolyBase, imgPolyBaseLabel);
                            imgPolyBaseLabelWidthStep = imgPolyBaseLabel.WidthStep;
                            imgPolyBaseLabelPtr = imgPolyBaseLabel.ImageDataPtr; // [byte]

                            for (int k = 0; k < BlobsInternalContourPolygon.Count; k++)
                            {
                                // First point of the k-th internal contour, in image coordinates.
                                var p3 = BlobsInternalContourPolygon[k][0];
                                // Converts to box coordinates; the extra row moves from the
                                // contour point on the blob's edge to the pixel beneath it, which
                                // is read as lying in the hole.
                                uint offsetX = (uint)p3.X - minX;
                                uint offsetY = (uint)p3.Y - minY + 1; // Lines of img must not contain pixcels connected to internal polygons on it.
                                var targetLabelDataPtr = imgPolyBaseLabelPtr + offsetY * imgPolyBaseLabelWidthStep + offsetX * 4; // [byte]
                                // Component label of the hole; its bounds limit the fill loop to
                                // the hole's own bounding box.
                                uint labelId = *(uint*)targetLabelDataPtr;
                                int polyMinX = (int)blobs[labelId].MinX;
                                int polyMaxX = (int)blobs[labelId].MaxX;
                                int polyMinY = (int)blobs[labelId].MinY;
                                int polyMaxY = (int)blobs[labelId].MaxY;
                                // Rewinds both row pointers to the hole's first row; columns in
                                // the loop are box-relative, matching imagePtr, which already
                                // includes minX.
                                pImagePtr = imagePtr + (ulong)polyMinY * (ulong)srcImageStep;
                                targetLabelDataPtr = imgPolyBaseLabelPtr + (ulong)polyMinY * (ulong)imgPolyBaseLabelWidthStep;
                                for (int row = polyMinY; row <= polyMaxY; row++)
                                {
                                    var srcData = (uint*)pImagePtr;
                                    var labelData = (uint*)targetLabelDataPtr;
                                    for (int col = polyMinX; col <= polyMaxX; col++)
                                    {
                                        // Only pixels of this background component are filled, so
                                        // other background in the box keeps label 0. Sums add minX
                                        // and minY back to get image coordinates: a hole pixel at
                                        // box column 2 with minX=10 adds 12 to sumX.
                                        if (labelData[col] == labelId)
                                        {
                                            srcData[col] = fillupValue;
                                            blobsArea[labelInfo]++;
                                            sumX[labelInfo] += col + (int)minX;
                                            sumY[labelInfo] += row + (int)minY;
                                            sumZ[labelInfo] += z;
                                        }
                                    }
                                    pImagePtr += srcImageStep;
                                    targetLabelDataPtr += imgPolyBaseLabelWidthStep;
                                }
                            }
                        }

                        // Rebuilds the mask from the updated slice, now marking only pixels
                        // carrying this blob's label, filled holes included.
                        pImagePtr = imagePtr;
                        imgPolyBasePtr = imgPolyBase.ImageDataPtr; // [byte]
                        for (int row = 0; row < numRows; row++)
                        {
                            var labelData = (uint*)pImagePtr;
                            for (int col = 0; col < numCols; col++)
                            {
                                uint labelId = labelData[col];
                                imgPolyBasePtr[col] = (labelId == fillupValue) ? (byte)255 : (byte)0;
                            }
                            pImagePtr += srcImageStep;
                            imgPolyBasePtr += imgPolyBaseWidthStep;
                        }

                        using (var blobs2 = new CvBlobs())
                        {
                            // Relabels the filled blob and passes component 1 to
                            // UpdateEachInternalContour with the box offset, treating the blob as
                            // that single component.
                            blobs2.Label(imgPolyBase, imgPolyBaseLabel);
                            img.Feature2D.UpdateEachInternalContour(labelInfo, blobs2[1], minX, minY);
                        }

                    }
                }
            }

            // Written back once after all blobs, so every blob's totals include its filled holes.
            img.Feature2D.UpdateArea(blobsArea);
            img.Feature2D.UpdateSumX(sumX);
            img.Feature2D.UpdateSumY(sumY);
            img.Feature2D.UpdateSumZ(sumZ);
        }

        /// <summary>
        /// Allocates an F32 result with the same size and slice count and fills it through the
        /// two-argument overload; on AbortedException the result is released before the exception
        /// is rethrown, so the caller gets no partial image.
        /// </summary>
        public IImageData ExcludeEdge(IImageData src)
        {
            var dst = CreateIImageData(ImageType.F32, src.Width, src.Height, src.NumImages);

            try
            {
                ExcludeEdge(src, dst);
            }
            catch (AbortedException e)
            {
                ReleaseIImageData(dst);
                throw e;
            }

            return dst;
        }

        /// <summary>
        /// Copies the slices and label dictionaries of src into dst, then removes from dst every 3D
        /// object that touches the outer one-pixel border of the image in X or Y. Both images must
        /// be F32.
        /// </summary>
        public void ExcludeEdge(IImageData src, IImageData dst)
        {
            if (src == null || src.Type != ImageType.F32)
            {
                throw new ArgumentException("Invalid Parameter", nameof(src));
            }

            if (dst == null || dst.Type != ImageType.F32)
            {
                throw new ArgumentException("Invalid Parameter", nameof(dst));
            }
            OcvImageData ImgSrc = src as OcvImageData;
            OcvImageData ImgDest = dst as OcvImageData;

            int numZslice = ImgSrc.OImage.Count;

            for (int i = 0; i < numZslice; i++)
            {
                // Slices are copied one at a time; dst needs at least as many slices as src.
                ImgSrc.OImage[i].Copy(ImgDest.OImage[i]);
            }
            // Feature2D is cloned and RepLabel and ZstackLink are copied into new sorted lists, so
            // the filtering below rewrites dst's dictionaries and not the src dictionary objects.
            ImgDest.Feature2D = ImgSrc.Feature2D.Clone();
            ImgDest.RepLabel = new SortedList<LabelInfo, LabelInfo>(ImgSrc.RepLabel);
            ImgDest.ZstackLink = new SortedList<LabelInfo, List<LabelInfo>>(ImgSrc.ZstackLink);

            // Bounds are compared in pixels, so pixelRate is set to 1 on every axis for the
            // getters and restored in the finally block, also when a filter throws
            // AbortedException.
            var srcPixelRate = pixelRate;
            pixelRate.X = 1;
            pixelRate.Y = 1;
            pixelRate.Z = 1;

            try
            {
            // Each feature array is fetched again after the previous filter, because
            // FilterByFeature pairs value[i] with the i-th ZstackLink entry and removes entries.
            // This pass keeps objects whose minimum X is at least 1, so nothing starting in column
            // 0 remains.
            var minX = GetMinX(ImgDest);
            FilterByFeature(ImgDest, minX, 1, Double.MaxValue);

            var maxX = GetMaxX(ImgDest);
            // Upper bound Width-2 drops objects that reach the last column: with Width=512, an
            // object whose maximum X is 511 is removed and one ending at 510 is kept.
            FilterByFeature(ImgDest, maxX, Double.MinValue, ImgDest.Width - 2);

            var minY = GetMinY(ImgDest);
            // The same two tests along Y, against the first row and Height-2.
            FilterByFeature(ImgDest, minY, 1, Double.MaxValue);

            var maxY = GetMaxY(ImgDest);
            FilterByFeature(ImgDest, maxY, Double.MinValue, ImgDest.Height - 2);
            }
            finally
            {
                pixelRate = srcPixelRate;
            }
        }

        /// <summary>
        /// Relabels slice z of updateImage so each connected part of each 3D object gets its own 2D
        /// label. It registers every new label in updateImage's RepLabel, ZstackLink and Feature2D.
        /// source supplies the old label-to-representative map. Area and coordinate sums of the
        /// slice are recomputed at the end even when source has no labels.
        /// </summary>
        private unsafe void UpdateImageData(IImageData source, ref IImageData updateImage, int z)
        {
            OcvImageData ImgSrc = source as OcvImageData;
            OcvImageData ImgDest = updateImage as OcvImageData;

            int width = ImgSrc.Width;
            int height = ImgSrc.Height;
            byte* imagePtr = ImgDest.OImage[z].ImageDataPtr; // [byte]
            // Each pixel is a 4-byte label, so a row of width pixels must fit in WidthStep.
            Debug.Assert(width * 4 <= ImgDest.OImage[z].WidthStep);
            int imageStep = ImgDest.OImage[z].WidthStep;
            if (0 < ImgSrc.Feature2D.LabelInfoList.Count)
            {

                // Per representative with labels on slice z: a bounding box {minX, maxX, minY,
                // maxY} starting as an empty box, a pixel count, and the 2D labels that belong to
                // it.
                var repLabelInfo = new Dictionary<LabelInfo, uint[]>();
                var repLabelInfoVol = new Dictionary<LabelInfo, uint>();
                var repLabelInfoList = new Dictionary<LabelInfo, List<uint>>();

                // Add representative label info
                foreach (var labelInfo in ImgSrc.Feature2D.LabelInfoList)
                {
                    if (labelInfo.Z == z)
                    {
                        var repLabel = ImgSrc.RepLabel[labelInfo];
                        if (!repLabelInfo.ContainsKey(repLabel))
                        {
                            repLabelInfo.Add(repLabel, new uint[4] { uint.MaxValue, 0, uint.MaxValue, 0 });
                            repLabelInfoVol.Add(repLabel, 0);
                            repLabelInfoList.Add(repLabel, new List<uint>() { labelInfo.Label2D });
                        }
                        else
                        {
                            repLabelInfoList[repLabel].Add(labelInfo.Label2D);
                        }
                    }
                }

                // Check edge of objects
                for (uint j = 0; j < height; j++)
                {
                    // Grows each representative's box over its pixels. Every non-background value
                    // in the slice needs a RepLabel entry in source for slice z whose
                    // representative was collected above, or the dictionary lookups throw
                    // KeyNotFoundException.
                    long indexPtr = imageStep * j;
                    for (uint i = 0; i < width; i++)
                    {
                        uint target = *(uint*)(imagePtr + indexPtr + i * 4);
                        if (target == 0 || target == uint.MaxValue)
                        {
                            // Background
                        }
                        else
                        {
                            // Detected
                            var repLabel = ImgSrc.RepLabel[new LabelInfo(z, target)];
                            if (repLabelInfo[repLabel][0] > i) repLabelInfo[repLabel][0] = i;
                            if (repLabelInfo[repLabel][1] < i) repLabelInfo[repLabel][1] = i;
                            if (repLabelInfo[repLabel][2] > j) repLabelInfo[repLabel][2] = j;
                            if (repLabelInfo[repLabel][3] < j) repLabelInfo[repLabel][3] = j;
                            repLabelInfoVol[repLabel]++;
                        }
                    }
                }

                // New 2D labels on this slice count up from 1 across all representatives, so they
                // stay unique within the slice.
                uint addition = 1;

                // Old labels are read from the clone while the slice itself is cleared and then
                // rewritten with the new labels.
                var imgTmp = ImgDest.OImage[z].Clone(); // Clone
                ImgDest.OImage[z].SetZero(); // Clear
                byte* imageTmpPtr = imgTmp.ImageDataPtr; // [byte]

                foreach (var item in repLabelInfo)
                {
                    var repLabel = item.Key;
                    // A representative whose box was never set has no pixels here and is skipped.
                    if (repLabelInfoVol[repLabel] != 0)
                    {
                        uint minX = item.Value[0];
                        uint maxX = item.Value[1];
                        uint minY = item.Value[2];
                        uint maxY = item.Value[3];
                        // Inclusive box size, e.g. minX=4, maxX=9 gives 6.
                        uint boundWidth = maxX - minX + 1;
                        uint boundHeight = maxY - minY + 1;

                        var imgLabelTmp = Cv.CreateImage(Cv.Size((int)boundWidth, (int)boundHeight), BitDepth.F32, 1);
                        imgLabelTmp.SetZero();
                        byte* imgLabelTmpPtr = imgLabelTmp.ImageDataPtr; // [byte]
                        int imgLabelTmpStep = imgLabelTmp.WidthStep;

                        // Merges all member labels of the representative into one float mask of
                        // 255 over the box; subtracting minX*4 turns image columns into box
                        // columns.
                        foreach (var target in repLabelInfoList[repLabel])
                        {
                            for (uint row = minY; row <= maxY; row++)
                            {
                                long index0 = imageStep * row;
                                long index1 = imgLabelTmpStep * (row - minY);
                                for (uint i = minX; i <= maxX; i++)
                                {
                                    if (*(uint*)(imageTmpPtr + index0 + i * 4) == target)
                                    {
                                        *(float*)(imgLabelTmpPtr + index1 + i * 4 - (minX * 4)) = 255;
                                    }
                                }
                            }
                        }

                        var imgLabelTmp2 = Cv.CreateImage(Cv.Size((int)boundWidth, (int)boundHeight), BitDepth.U8, 1);
                        // Converts the 0/255 float mask into the 8-bit binary image passed to
                        // CvBlobs.Label; any value above 10 becomes 255.
                        Cv.Threshold(imgLabelTmp, imgLabelTmp2, 10, 255, ThresholdType.Binary);
                        imgLabelTmp.Dispose();

                        using (var blobs = new CvBlobs())
                        {
                            var imgLabel = Cv.CreateImage(Cv.Size((int)boundWidth, (int)boundHeight), BitDepth.F32, 1);
                            // Each connected component of the merged mask becomes a blob: two old
                            // labels whose pixels touch give one blob, and one label whose pixels
                            // fall apart gives two.
                            blobs.Label(imgLabelTmp2, imgLabel);
                            imgLabelTmp2.Dispose();

                            if (0 < blobs.Count)
                            {
                                byte* imageTmp2Ptr = imgLabel.ImageDataPtr; // [byte]
                                int imageTmp2Step = imgLabel.WidthStep;

                                // Assign representative label3D
                                foreach (var blObj in blobs)
                                {
                                    // Registers the blob as a new 2D label linked to the same
                                    // representative; updateImage's ZstackLink must already hold a
                                    // list for repLabel.
                                    LabelInfo labelInfo = new LabelInfo(z, addition);
                                    addition++;
                                    ImgDest.RepLabel.Add(labelInfo, repLabel);
                                    ImgDest.ZstackLink[repLabel].Add(labelInfo);
                                    // SetBlobFeature receives the box offset. The bounds read back
                                    // below are used as image coordinates: the loop indexes
                                    // imagePtr with them directly and subtracts minX and minY for
                                    // the blob image.
                                    ImgDest.Feature2D.SetBlobFeature(labelInfo, blObj.Value, minX, minY);

                                    uint polyMinX = ImgDest.Feature2D.BlobsMinX[labelInfo];
                                    uint polyMinY = ImgDest.Feature2D.BlobsMinY[labelInfo];
                                    uint polyMaxX = ImgDest.Feature2D.BlobsMaxX[labelInfo];
                                    uint polyMaxY = ImgDest.Feature2D.BlobsMaxY[labelInfo];
                                    uint labelValue = blObj.Value.Label;
                                    for (uint row = polyMinY; row <= polyMaxY; row++)
                                    {
                                        long index0 = imageStep * row;
                                        long index1 = imageTmp2Step * (row - minY);
                                        for (uint i = polyMinX; i <= polyMaxX; i++)
                                        {
                                            // Writes the new label only on pixels of this blob
                                            // within its bounds, so neighbouring blobs in the same
                                            // box keep their own labels.
                                            if (*(uint*)(imageTmp2Ptr + index1 + i * 4 - (minX * 4)) == labelValue)
                                            {
                                                *(int*)(imagePtr + index0 + i * 4) = (int)labelInfo.Label2D;
                                            }
                                        }
                                    }
                                }
                            }
                            imgLabel.Dispose();
                        }

                    }
                }
                imgTmp.Dispose();
            }

            // Recomputes area and coordinate sums of slice z from the rewritten pixels.
            ImgDest.Feature2D.SetAreaSumXYZ(ImgDest.OImage[z], z);
        }

        /// <summary>
        /// Rebuilds ZstackLink after relabelling. Entries with empty lists are dropped. Where a key
        /// is not one of its own members, the first member becomes the key and every member's
        /// RepLabel points to it. Example: key (0,5) with members [(0,1),(1,2)] becomes key (0,1),
        /// and both members map to (0,1).
        /// </summary>
        private void UpdateZStackLinkLabel(ref IImageData updateImage)
        {
            OcvImageData ImgDest = updateImage as OcvImageData;

            var zstackLink = new SortedList<LabelInfo, List<LabelInfo>>();

            foreach (var item in ImgDest.ZstackLink)
            {
                if (0 < item.Value.Count)
                {
                    var topLabelInfo = item.Key;
                    if (!item.Value.Contains(topLabelInfo))
                    {
                        topLabelInfo = item.Value.First();
                        foreach (var label in item.Value)
                        {
                            ImgDest.RepLabel[label] = topLabelInfo;
                        }
                    }
                    // SortedList.Add throws ArgumentException if two entries end up with the same
                    // key.
                    zstackLink.Add(topLabelInfo, item.Value);
                }
            }

            ImgDest.ZstackLink = zstackLink;
        }

        /// <summary>
        /// Keeps the 3D objects whose value lies in the inclusive range [lower, upper] and removes
        /// the rest from the pixels and the label bookkeeping. value[i] belongs to the i-th
        /// ZstackLink entry, so the array must follow ZstackLink's order. A NaN value fails both
        /// comparisons, so its object is removed.
        /// </summary>
        public void FilterByFeature(IImageData imgLabel, double[] value, double lower, double upper)
        {
            if (imgLabel == null || imgLabel.Type != ImageType.F32)
            {
                throw new ArgumentException("Invalid Parameter", nameof(imgLabel));
            }

            OcvImageData img01 = imgLabel as OcvImageData;
            var repLabelInfo_Label2D = img01.RepLabel;
            var zstackLink = img01.ZstackLink;
            var img02Feature2D = img01.Feature2D;
            // New collections are filled alongside and swapped in only after the loop, so
            // ZstackLink.Values[i] still refers to the old entries when RemoveLabelImage reads
            // them by index.
            var temp = new Dictionary<LabelInfo, LabelInfo>(repLabelInfo_Label2D.Count);
            var zstackLink_New = new SortedList<LabelInfo, List<LabelInfo>>(zstackLink.Count);
            var label_New = new List<LabelInfo>(img02Feature2D.LabelInfoList.Count);

            bool[] b = new bool[value.Length];
            for (int i = 0; i < value.Length; i++)
            {
                // The stop flag is checked once per object; the AbortedException carries this
                // method's name.
                if (isStoping)
                {
                    throw new AbortedException(MethodBase.GetCurrentMethod().Name);
                }

                if (lower <= value[i] && value[i] <= upper)
                {
                    zstackLink_New.Add(zstackLink.Keys[i], zstackLink.Values[i]);
                    foreach (LabelInfo labelInfo in zstackLink.Values[i])
                    {
                        // Each kept 2D member maps to its entry's key, which becomes its
                        // representative in the rebuilt RepLabel.
                        temp.Add(labelInfo, zstackLink.Keys[i]);
                        label_New.Add(labelInfo);
                    }
                    b[i] = true;
                }
                else
                {
                    // Pixels are cleared before RemoveFeature2D because RemoveLabelImage reads the
                    // members' bounding boxes from Feature2D.
                    RemoveLabelImage(ref img01, i);
                    img02Feature2D.RemoveFeature2D(zstackLink.Values[i]);
                    b[i] = false;
                }
            }

            // b holds one flag per original object, true where kept, for UpdateFeature3D.
            img01.UpdateFeature3D(b);

            // Update dictionary with new dictionary
            img01.RepLabel = new SortedList<LabelInfo, LabelInfo>(temp);
            img01.ZstackLink = zstackLink_New;
            img01.Feature2D.UpdateLabelInfoList(label_New);
        }

        /// <summary>
        /// Sets to 0 every pixel of each 2D label listed in the index-th ZstackLink entry, scanning
        /// only that label's bounding box on its own slice; pixels with other labels inside the box
        /// are left as they are.
        /// </summary>
        private unsafe void RemoveLabelImage(ref OcvImageData img, int index)
        {
            // Update label image. Set pixels of the labels linked at the given index to 0.
            var repLabel = img.ZstackLink.Values[index];
            for (int i = 0; i < repLabel.Count; i++)
            {
                var labelInfo = repLabel[i];
                int z = labelInfo.Z;
                uint label2D = labelInfo.Label2D;
                uint minX = img.Feature2D.BlobsMinX[labelInfo];
                uint maxX = img.Feature2D.BlobsMaxX[labelInfo];
                uint minY = img.Feature2D.BlobsMinY[labelInfo];
                uint maxY = img.Feature2D.BlobsMaxY[labelInfo];
                int stride = (int)img.OImage[z].WidthStep;
                // The row pointer starts at the first box row and columns index from the row
                // start, so minX..maxX are image columns.
                byte* imagePtr = (byte*)img.OImage[z].ImageDataPtr + (uint)minY * stride; // [byte]

                for (uint row = minY; row <= maxY; row++)
                {
                    var sImageRow = (uint*)imagePtr;
                    for (uint col = minX; col <= maxX; col++)
                    {
                        if (sImageRow[col] == label2D)
                        {
                            sImageRow[col] = 0;
                        }
                    }
                    imagePtr += stride;
                }
            }
        }

        /// <summary>
        /// Each single-argument getter returns the array filled by its out overload and throws the
        /// same exceptions.
        /// </summary>
        public double[] GetArea(IImageData imgLabel)
        {
            GetArea(imgLabel, out var area);
            return area;
        }

        /// <summary>
        /// Area of each object is computed as its volume with pixelRate.Z set to 1, so only X and Y
        /// scale: X and Y rates of 0.5 with 100 counted pixels give 25. Only single-slice images
        /// are accepted, and pixelRate.Z is put back after GetVolume returns.
        /// </summary>
        public void GetArea(IImageData imgLabel, out double[] area)
        {
            if (imgLabel == null || imgLabel.Type != ImageType.F32)
            {
                throw new ArgumentException("Invalid Parameter", nameof(imgLabel));
            }

            if (imgLabel.NumImages != 1)
            {
                throw new ArgumentException("Invalid Parameter (NumImages != 1)", nameof(imgLabel));
            }

            var rateZ = pixelRate.Z;
            pixelRate.Z = 1;

            GetVolume(imgLabel, out area);

            pixelRate.Z = rateZ;
        }

        public double[] GetVolume(IImageData imgLabel)
        {
            GetVolume(imgLabel, out var volume);
            return volume;
        }

        /// <summary>
        /// Multiplies each stored voxel count in ZVolume by the product of the three pixel rates:
        /// rates 0.2, 0.2 and 1.0 with 500 voxels give 20. The result follows the order of ZVolume,
        /// and a null ZstackLink is rejected.
        /// </summary>
        public void GetVolume(IImageData imgLabel, out double[] volume)
        {
            if (imgLabel == null || imgLabel.Type != ImageType.F32)
            {
                throw new ArgumentException("Invalid Parameter", nameof(imgLabel));
            }

            OcvImageData img = imgLabel as OcvImageData;
            volume = new double[img.ZVolume.Count];
            double rateVol = pixelRate.X * pixelRate.Y * pixelRate.Z;
            if (img.ZstackLink != null)
            {
                for (int i = 0; i < img.ZVolume.Count; i++)
                {
                    volume[i] = rateVol * img.ZVolume.Values[i];
                }
            }
            else
            {
                throw new ArgumentException("Invalid Parameter (ZstackLink == null)", nameof(imgLabel));
            }
        }

        public double[] GetCentroidX(IImageData imgLabel)
        {
            GetCentroidX(imgLabel, out var centroidX);
            return centroidX;
        }

        /// <summary>
        /// Scales the X part of each stored centroid in ZCentroid by pixelRate.X, in ZCentroid's
        /// order.
        /// </summary>
        public void GetCentroidX(IImageData imgLabel, out double[] centroidX)
        {
            if (imgLabel == null || imgLabel.Type != ImageType.F32)
            {
                throw new ArgumentException("Invalid Parameter", nameof(imgLabel));
            }

            OcvImageData img = imgLabel as OcvImageData;
            centroidX = new double[img.ZCentroid.Count];
            if (img.ZstackLink != null)
            {
                for (int i = 0; i < img.ZCentroid.Count; i++)
                {
                    centroidX[i] = pixelRate.X * img.ZCentroid.Values[i].X;
                }
            }
            else
            {
                throw new ArgumentException("Invalid Parameter (ZstackLink == null)", nameof(imgLabel));
            }
        }

        public double[] GetCentroidY(IImageData imgLabel)
        {
            GetCentroidY(imgLabel, out var centroidY);
            return centroidY;
        }

        /// <summary>
        /// Same as the X form, for the Y part and pixelRate.Y.
        /// </summary>
        public void GetCentroidY(IImageData imgLabel, out double[] centroidY)
        {
            if (imgLabel == null || imgLabel.Type != ImageType.F32)
            {
                throw new ArgumentException("Invalid Parameter", nameof(imgLabel));
            }

            OcvImageData img = imgLabel as OcvImageData;
            centroidY = new double[img.ZCentroid.Count];
            if (img.ZstackLink != null)
            {
                for (int i = 0; i < img.ZCentroid.Count; i++)
                {
                    centroidY[i] = pixelRate.Y * img.ZCentroid.Values[i].Y;
                }
            }
            else
            {
                throw new ArgumentException("Invalid Parameter (ZstackLink == null)", nameof(imgLabel));
            }
        }

        public double[] GetCentroidZ(IImageData imgLabel)
        {
            GetCentroidZ(imgLabel, out var centroidZ);
            return centroidZ;
        }

        /// <summary>
        /// Z part times pixelRate.Z turns a slice position into a depth, e.g. 3.5 with a rate of 2
        /// gives 7.
        /// </summary>
        public void GetCentroidZ(IImageData imgLabel, out double[] centroidZ)
        {
            if (imgLabel == null || imgLabel.Type != ImageType.F32)
            {
                throw new ArgumentException("Invalid Parameter", nameof(imgLabel));
            }

            OcvImageData img = imgLabel as OcvImageData;
            centroidZ = new double[img.ZCentroid.Count];
            if (img.ZstackLink != null)
            {
                for (int i = 0; i < img.ZCentroid.Count; i++)
                {
                    centroidZ[i] = pixelRate.Z * img.ZCentroid.Values[i].Z;
                }
            }
            else
            {
                throw new ArgumentException("Invalid Parameter (ZstackLink == null)", nameof(imgLabel));
            }
        }

        public Point3D[] GetCentroidXYZ(IImageData imgLabel)
        {
            GetCentroidXYZ(imgLabel, out var centroid);
            return centroid;
        }

        /// <summary>
        /// Applies all three axis rates to each centroid at once.
        /// </summary>
        public void GetCentroidXYZ(IImageData imgLabel, out Point3D[] centroid)
        {
            if (imgLabel == null || imgLabel.Type != ImageType.F32)
            {
                throw new ArgumentException("Invalid Parameter", nameof(imgLabel));
            }

            OcvImageData img = imgLabel as OcvImageData;
            centroid = new Point3D[img.ZCentroid.Count];
            if (img.ZstackLink != null)
            {
                for (int i = 0; i < img.ZCentroid.Count; i++)
                {
                    double px = pixelRate.X * img.ZCentroid.Values[i].X;
                    double py = pixelRate.Y * img.ZCentroid.Values[i].Y;
                    double pz = pixelRate.Z * img.ZCentroid.Values[i].Z;
                    centroid[i] = new Point3D(px, py, pz);
                }
            }
            else
            {
                throw new ArgumentException("Invalid Parameter (ZstackLink == null)", nameof(imgLabel));
            }
        }

        public double[] GetMinX(IImageData imgLabel)
        {
            GetMinX(imgLabel, out var minX);
            return minX;
        }

        /// <summary>
        /// Per-object minimum X from ZMinXYZ times pixelRate.X; with the rate at 1, ExcludeEdge
        /// compares it in pixels.
        /// </summary>
        public void GetMinX(IImageData imgLabel, out double[] minX)
        {
            if (imgLabel == null || imgLabel.Type != ImageType.F32)
            {
                throw new ArgumentException("Invalid Parameter", nameof(imgLabel));
            }

            OcvImageData img = imgLabel as OcvImageData;
            minX = new double[img.ZMinXYZ.Count];
            if (img.ZstackLink != null)
            {
                for (int i = 0; i < img.ZMinXYZ.Count; i++)
                {
                    minX[i] = pixelRate.X * img.ZMinXYZ.Values[i].X;
                }
            }
            else
            {
                throw new ArgumentException("Invalid Parameter (ZstackLink == null)", nameof(imgLabel));
            }
        }

        public double[] GetMinY(IImageData imgLabel)
        {
            GetMinY(imgLabel, out var minY);
            return minY;
        }

        /// <summary>
        /// Per-object minimum Y from ZMinXYZ times pixelRate.Y.
        /// </summary>
        public void GetMinY(IImageData imgLabel, out double[] minY)
        {
            if (imgLabel == null || imgLabel.Type != ImageType.F32)
            {
                throw new ArgumentException("Invalid Parameter", nameof(imgLabel));
            }

            OcvImageData img = imgLabel as OcvImageData;
            minY = new double[img.ZMinXYZ.Count];
            if (img.ZstackLink != null)
            {
                for (int i = 0; i < img.ZMinXYZ.Count; i++)
                {
                    minY[i] = pixelRate.Y * img.ZMinXYZ.Values[i].Y;
                }
            }
            else
            {
                throw new ArgumentException("Invalid Parameter (ZstackLink == null)", nameof(imgLabel));
            }
        }

        public double[] GetMinZ(IImageData imgLabel)
        {
            GetMinZ(imgLabel, out var minZ);
            return minZ;
        }

        /// <summary>
        /// Per-object minimum Z from ZMinXYZ times pixelRate.Z.
        /// </summary>
        public void GetMinZ(IImageData imgLabel, out double[] minZ)
        {
            if (imgLabel == null || imgLabel.Type != ImageType.F32)
            {
                throw new ArgumentException("Invalid Parameter", nameof(imgLabel));
            }

            OcvImageData img = imgLabel as OcvImageData;
            minZ = new double[img.ZMinXYZ.Count];
            if (img.ZstackLink != null)
            {
                for (int i = 0; i < img.ZMinXYZ.Count; i++)
                {
                    minZ[i] = pixelRate.Z * img.ZMinXYZ.Values[i].Z;
                }
            }
            else
            {
                throw new ArgumentException("Invalid Parameter (ZstackLink == null)", nameof(imgLabel));
            }
        }

        public double[] GetMaxX(IImageData imgLabel)
        {
            GetMaxX(imgLabel, out var maxX);
            return maxX;
        }

        /// <summary>
        /// Per-object maximum X from ZMaxXYZ times pixelRate.X, compared against Width-2 by
        /// ExcludeEdge.
        /// </summary>
        public void GetMaxX(IImageData imgLabel, out double[] maxX)
        {
            if (imgLabel == null || imgLabel.Type != ImageType.F32)
            {
                throw new ArgumentException("Invalid Parameter", nameof(imgLabel));
            }

            OcvImageData img = imgLabel as OcvImageData;
            maxX = new double[img.ZMaxXYZ.Count];
            if (img.ZstackLink != null)
            {
                for (int i = 0; i < img.ZMaxXYZ.Count; i++)
                {
                    maxX[i] = pixelRate.X * img.ZMaxXYZ.Values[i].X;
                }
            }
            else
            {
                throw new ArgumentException("Invalid Parameter (ZstackLink == null)", nameof(imgLabel));
            }
        }

        public double[] GetMaxY(IImageData imgLabel)
        {
            GetMaxY(imgLabel, out var maxY);
            return maxY;
        }

        /// <summary>
        /// Per-object maximum Y from ZMaxXYZ times pixelRate.Y.
        /// </summary>
        public void GetMaxY(IImageData imgLabel, out double[] maxY)
        {
            if (imgLabel == null || imgLabel.Type != ImageType.F32)
            {
                throw new ArgumentException("Invalid Parameter", nameof(imgLabel));
            }

            OcvImageData img = imgLabel as OcvImageData;
            maxY = new double[img.ZMaxXYZ.Count];
            if (img.ZstackLink != null)
            {
                for (int i = 0; i < img.ZMaxXYZ.Count; i++)
                {
                    maxY[i] = pixelRate.Y * img.ZMaxXYZ.Values[i].Y;
                }
            }
            else
            {
                throw new ArgumentException("Invalid Parameter (ZstackLink == null)", nameof(imgLabel));
            }
        }

        public double[] GetMaxZ(IImageData imgLabel)
        {
            GetMaxZ(imgLabel, out var maxZ);
            return maxZ;
        }

        /// <summary>
        /// Per-object maximum Z from ZMaxXYZ times pixelRate.Z.
        /// </summary>
        public void GetMaxZ(IImageData imgLabel, out double[] maxZ)
        {
            if (imgLabel == null || imgLabel.Type != ImageType.F32)
            {
                throw new ArgumentException("Invalid Parameter", nameof(imgLabel));
            }

            OcvImageData img = imgLabel as OcvImageData;
            maxZ = new double[img.ZMaxXYZ.Count];
            if (img.ZstackLink != null)
            {
                for (int i = 0; i < img.ZMaxXYZ.Count; i++)
                {
                    maxZ[i] = pixelRate.Z * img.ZMaxXYZ.Values[i].Z;
                }
            }
            else
            {
                throw new ArgumentException("Invalid Parameter (ZstackLink == null)", nameof(imgLabel));
            }
        }

        public Point3D[] GetMinXYZ(IImageData imgLabel)
        {
            GetMinXYZ(imgLabel, out var min);
            return min;
        }

        /// <summary>
        /// Takes the minimum corners from GetMinMaxXYZ and discards the maximum corners.
        /// </summary>
        public void GetMinXYZ(IImageData imgLabel, out Point3D[] min)
        {
            GetMinMaxXYZ(imgLabel, out min, out _);
        }

        public Point3D[] GetMaxXYZ(IImageData imgLabel)
        {
            GetMaxXYZ(imgLabel, out var max);
            return max;
        }

        #endregion
    }
}
