/*
 * Writes 16-bit ramp images as TIFF through the image database and reads them back through the
 * loader, checking pixels, size and compression, and the refusal of a file that is not a TIFF. The
 * last test writes recorded and preview files where the file name creator puts them, opens a
 * database on the measurement folder, and checks which files a viewer cursor selects and how a
 * reduced scale bins the pixels. Dispose removes the temporary folder only if a test created it.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using Welbetor.LS.ICM.ImageLib.Images;
using Xunit;

namespace ICM.Tests.ImageLib
{
    /// <summary>
    /// Images written by the image database as 16-bit TIFF and read back by the loader, as the
    /// flat-field correction keeps its reference images.
    /// </summary>
    public class ImageStoreTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "ICMTests_" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(this.folder))
            {
                Directory.Delete(this.folder, true);
            }
        }

        /// <summary>
        /// Pixel i holds i * 1000, so every pixel differs and a 4 by 3 ramp peaks at 11000, well
        /// inside ushort; loaded data can then be compared element by element.
        /// </summary>
        private static YCVImage Ramp(int width, int height)
        {
            var image = new YCVImage(width, height);
            for (int i = 0; i < image.data.Length; i++)
            {
                image.data[i] = (ushort)(i * 1000);
            }
            return image;
        }

        [Fact]
        public void SaveTiffImage_ThenLoad_GivesThePixelsAndTheCompressionBack()
        {
            YCVImage image = Ramp(4, 3);
            // The Sub folder does not exist yet; the load below finds the file only if the save
            // creates it.
            image.Description.FileNameFullPath = Path.Combine(this.folder, "Sub", "a.tif");

            ImageDatabase.SaveTiffImage(image, TiffCompressOption.Lzw);
            // The out parameter reports the compression read from the file, which must match the
            // Lzw used to save it.
            YCVImage loaded = YCVImageLoader.LoadFromStandardTiffFile(new FileInfo(image.Description.FileNameFullPath), out TiffCompressOption compress);

            Assert.Equal(TiffCompressOption.Lzw, compress);
            Assert.Equal(4, loaded.Width);
            Assert.Equal(3, loaded.Height);
            Assert.Equal(image.data, loaded.data);
        }

        [Fact]
        public void LoadFromStandardTiffFile_OfAFileThatIsNoTiff_Throws()
        {
            Directory.CreateDirectory(this.folder);
            string path = Path.Combine(this.folder, "c.tif");
            // Plain text under a .tif name: the loader must throw InvalidDataException rather than
            // return an image.
            File.WriteAllText(path, "not a tiff");
            Assert.Throws<InvalidDataException>(() => YCVImageLoader.LoadFromStandardTiffFile(new FileInfo(path)));
        }

        [Fact]
        public void TheViewersCursor_PicksTheFilesOfAChannelThePreviewFieldAndAReducedScale()
        {
            // Written where the recording and the preview put them (ImageDeliverer's writer paths).
            var creator = new ImageFileNameCreator(EFolderDividingMethod.None);
            // Tuples are (well, field, z, channel): two Z planes of channel 3 and one plane of
            // channel 1 at well 1 field 1, and a channel 3 image at well 2; the field 4 tuple
            // added below is written as a preview.
            var recorded = new[] { (1, 1, 2, 3), (1, 1, 1, 3), (1, 1, 1, 1), (2, 1, 1, 3) };
            foreach (var (well, field, z, channel) in recorded.Concat(new[] { (1, 4, 1, 1) }))
            {
                YCVImage image = Ramp(4, 2);
                image.Description = new ImageDescription { WellNumber = well, F = field, T = 1, Z = z, ChannelNumber = channel };
                string fileName;
                // Field 4 goes through the preview path, every other tuple through the recording
                // path, so the folder holds both kinds of file.
                string path = field == 4 ? creator.CreateFilePathPreview(this.folder, "M1", image.Description, out fileName)
                    : creator.CreateFilePathRec(this.folder, "M1", image.Description, 1, out fileName);
                image.Description.FileNameFullPath = Path.Combine(path, fileName);
                ImageDatabase.SaveTiffImage(image, TiffCompressOption.None);
            }
            var database = new ImageDatabase(Path.Combine(this.folder, "M1"));

            // The second channel of those recorded (numbers 1 and 3) at well 1, field 1, time point 1, in Z order.
            var names = database.ImageIndex.GetImageFileNames(new ImageCursor { WellNumber = 1, FieldIndex = 1, TimePointIndex = 1, ChannelIndex = 2 });
            // Names come back relative to the measurement folder, and the well 2 image is left
            // out.
            Assert.Equal(new[] { Path.Combine("Image", "W0001F0001T0001Z001C3.tif"), Path.Combine("Image", "W0001F0001T0001Z002C3.tif") }, names);

            // A preview cursor reads the preview's own field, and the reduced scale halves the image.
            var preview = database.GetImage(new ImageCursor { IsPreviewMode = true, FieldIndex = 1, PreviewFieldIndex = 4 }, 2, YCVImageLoader.BinningMethod.Average).Single();
            Assert.Equal(4, preview.Description.F);
            // Scale 2 with Average binning turns the 4 by 2 ramp into 2 by 1: (0+1000+4000+5000)/4
            // = 2500 and (2000+3000+6000+7000)/4 = 4500.
            Assert.Equal(new ushort[] { 2500, 4500 }, preview.data);

            // No channel number 2 was ever written, so nothing matches; field 4 exists only as a
            // preview file, so a cursor outside preview mode finds nothing there either.
            Assert.Empty(database.GetImage(new ImageCursor { WellNumber = 1, FieldIndex = 1, ChannelNumber = 2 }));
            Assert.Empty(database.GetImage(new ImageCursor { WellNumber = 1, FieldIndex = 4 }));
        }
    }
}
