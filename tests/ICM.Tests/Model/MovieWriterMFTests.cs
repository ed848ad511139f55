/*
 * Checks that a movie writer built from an AVI export setting turns each PNG stream it is given
 * into one frame. It writes three solid-colour 64 x 48 images and reads the file back with OpenCV.
 * Each test instance works in its own temporary folder, which the constructor makes and Dispose
 * deletes with its contents, so the written movie is removed once the test ends.
 */
extern alias cv4;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Welbetor.LS.ICM.Model.Models;
using Welbetor.LS.ICM.Model.Models.Report;
using Xunit;
using Cv = cv4::OpenCvSharp;

namespace ICM.Tests.Model
{
    /// <summary>
    /// A movie made frame by frame from encoded images, as the report movie export does.
    /// </summary>
    public class MovieWriterMFTests : IDisposable
    {
        /// <summary>
        /// A new GUID for each instance keeps repeated or parallel runs from sharing a folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "ICMTests_" + Guid.NewGuid().ToString("N"));

        public MovieWriterMFTests()
        {
            Directory.CreateDirectory(this.folder);
        }

        public void Dispose()
        {
            Directory.Delete(this.folder, true);
        }

        private static MemoryStream Png(Color color)
        {
            var stream = new MemoryStream();
            using (var bitmap = new Bitmap(64, 48, PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(bitmap))
                {
                    g.Clear(color);
                }
                bitmap.Save(stream, ImageFormat.Png);
            }
            // Rewinds the stream so the reader starts at the PNG data rather than at its end.
            stream.Position = 0;
            return stream;
        }

        [Fact]
        public void AddMovieFrame_WritesEachImageAsAFrame()
        {
            string path = Path.Combine(this.folder, "movie.avi");
            var setting = new ImageExportSetting { FileFormat = MovieFileFormat.Avi, FileName = path, FrameRate_fps = 2, ImageWidth = 64, ImageHeight = 48 };

            // The using block ends, and the writer is disposed, before the file is opened for
            // reading below.
            using (IMovieWriter writer = MovieWriterMF.CreateMovieWriter(setting))
            {
                writer.AddMovieFrame(Png(Color.Red));
                writer.AddMovieFrame(Png(Color.Green));
                writer.AddMovieFrame(Png(Color.Blue));
            }

            using (var capture = new Cv.VideoCapture(path))
            {
                Assert.True(capture.IsOpened());
                Assert.Equal(64, capture.FrameWidth);
                Assert.Equal(3, capture.FrameCount);
                using (var frame = new Cv.Mat())
                {
                    Assert.True(capture.Read(frame));
                    // At takes (row, column), so (24, 32) is the centre of the 64 x 48 frame.
                    // OpenCV keeps pixels as blue, green, red, so Item2 is red and Item0 is blue.
                    Cv.Vec3b pixel = frame.At<Cv.Vec3b>(24, 32);
                    Assert.True(pixel.Item2 > 200 && pixel.Item0 < 60, "the first frame is red");
                }
            }
        }
    }
}
