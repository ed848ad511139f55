using System.Collections.Generic;
using System.IO;
using System.Linq;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Model.Models.Function
{
    /// <summary>
    /// A recorded image file as the viewers and exports show it: a projection (MIP or sum) is made
    /// again over the Z slices the analysis protocol selects (its Z series) while an analysis mode is
    /// on; any other file is read as it is.
    /// </summary>
    public static class SelectedProjectionImageConverter
    {
        /// <summary>
        /// The cursor of an image file, read from its name (well number, field, time point, channel
        /// number, and Z or the kind of projection); an empty cursor when the name is not an image's.
        /// </summary>
        public static ImageCursor GetCursor(string path)
        {
            ImageDescription d = ImageUtility.ParseFileName(path);
            if (d == null)
            {
                return new ImageCursor();
            }
            bool isProjection = d.Mip || d.Sum;
            return new ImageCursor
            {
                WellNumber = d.WellNumber,
                FieldIndex = d.F,
                TimePointIndex = d.T,
                Zindex = isProjection ? (int?)null : d.Z,
                ChannelNumber = d.ChannelNumber,
                Mip = d.Mip,
                Sum = d.Sum,
            };
        }

        /// <summary>
        /// The image of filePathCursor (file path and its cursor). With isAnalysisMode, a Z series in the
        /// analysis protocol and a projection cursor, the projection is made over the series' slices of
        /// the file's channel (one of channels); otherwise the file is read, its description taken from
        /// its name. doCrop cuts the image to its region of interest when its description has one.
        /// </summary>
        public static YCVImage Convert(Measurement measurement, KeyValuePair<string, ImageCursor> filePathCursor, List<Channel> channels, bool isAnalysisMode, bool doCrop)
        {
            ImageCursor cursor = filePathCursor.Value;
            bool mip = cursor.Mip ?? false;
            bool sum = cursor.Sum ?? false;
            int[] zSeries = measurement.Protocol.Analysis.AnalysisProtocol.AnalysisSequenceSetting.ZSeries.ItemValues;
            Channel channel = channels.FirstOrDefault(ch => ch.Number == cursor.ChannelNumber);
            if (isAnalysisMode && zSeries != null && (mip || sum) && channel != null)
            {
                ImageStack<YCVImage> stack = SelectedProjectionImageConverterCreator.Create(measurement, cursor, channel, doCrop).Convert();
                YCVImage projection = mip ? stack.MIPImage : stack.SumImage;
                if (projection != null)
                {
                    return projection;
                }
            }

            YCVImage image = YCVImageLoader.LoadFromStandardTiffFile(new FileInfo(filePathCursor.Key));
            image.Description = ImageUtility.ParseFileName(filePathCursor.Key) ?? image.Description;
            return doCrop ? YCVImageLoader.CropToRoi(image) : image;
        }
    }

    /// <summary>
    /// Makes the converter that projects one channel's Z slices at a cursor's well, field and time point.
    /// </summary>
    public static class SelectedProjectionImageConverterCreator
    {
        public static ImageProjectionConverter Create(Measurement measurement, ImageCursor cursor, Channel channel, bool doCrop)
        {
            return new ImageProjectionConverter(measurement, cursor, channel, doCrop);
        }
    }

    /// <summary>
    /// The Z stack of one channel at a cursor's well, field and time point, limited to the slices of
    /// the analysis protocol's Z series (all slices when it has none), with its maximum (MIP) and sum
    /// projections over those slices.
    /// </summary>
    public class ImageProjectionConverter
    {
        private readonly Measurement measurement;
        private readonly ImageCursor cursor;
        private readonly Channel channel;
        private readonly bool doCrop;

        public ImageProjectionConverter(Measurement measurement, ImageCursor cursor, Channel channel, bool doCrop)
        {
            this.measurement = measurement;
            this.cursor = cursor;
            this.channel = channel;
            this.doCrop = doCrop;
        }

        /// <summary>
        /// The selected slices (key: Z) and their projections; both projections are null when no slice
        /// is recorded.
        /// </summary>
        public ImageStack<YCVImage> Convert()
        {
            var sliceCursor = (ImageCursor)this.cursor.Clone();
            sliceCursor.Zindex = null;
            sliceCursor.Mip = null;
            sliceCursor.Sum = null;
            sliceCursor.ChannelIndex = null;
            sliceCursor.ChannelNumber = this.channel.Number;
            int[] zSeries = this.measurement.Protocol.Analysis.AnalysisProtocol.AnalysisSequenceSetting.ZSeries.ItemValues;

            var result = new ImageStack<YCVImage>();
            var projection = new ImageStackProjection();
            foreach (YCVImage slice in this.measurement.RecordingItems.ImageDatabase.GetDyanmicImage(sliceCursor, this.doCrop))
            {
                if (zSeries != null && !zSeries.Contains(slice.Description.Z))
                {
                    continue;
                }
                result[slice.Description.Z] = slice;
                projection.Add(slice);
            }
            result.MIPImage = AsProjection(projection.MipImage, true);
            result.SumImage = AsProjection(projection.SumImage, false);
            return result;
        }

        private static YCVImage AsProjection(YCVImage image, bool isMip)
        {
            if (image == null)
            {
                return null;
            }
            image.Description = (ImageDescription)image.Description.Clone();
            image.Description.Mip = isMip;
            image.Description.Sum = !isMip;
            image.Description.Z = 0;
            return image;
        }
    }
}
