/*
 * Holds one object's outline on a Z plane as points relative to its bounding rectangle. It turns
 * the outline into a filled pixel mask, a thick contour pixel set or WPF geometry, and reads and
 * writes a fixed binary layout. RegionImage builds the mask once and caches it, and Area and
 * GetContourPoints read that cache. Changes to the points or size after the first read therefore
 * do not reach them. SetStream and GetInstanceFromBinary use the same field order and leave the
 * stream open.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Welbetor.LS.ICM.Models.ModelData.Primitive;

namespace Welbetor.LS.ICM.Models.ModelData.Data
{
    /// <summary>
    /// 1 つの Z 面上のオブジェクトの輪郭線。
    /// バイナリ形式: LocationBaseX, LocationBaseY, Width, Height (int x4)、点数 (int)、各点の X, Y (double x2)。
    /// </summary>
    public class Outline
    {
        /// <summary> 外接矩形の X 方向の起点座標 </summary>
        public int LocationBaseX { get; set; }

        /// <summary> 外接矩形の Y 方向の起点座標 </summary>
        public int LocationBaseY { get; set; }

        /// <summary> 外接矩形の幅 </summary>
        public int Width { get; set; }

        /// <summary> 外接矩形の高さ </summary>
        public int Height { get; set; }

        /// <summary> 輪郭の点列(外接矩形の起点からの座標) </summary>
        public List<Point> OutlinePoints { get; set; } = new List<Point>();

        private BitArray regionImage;

        /// <summary>
        /// 輪郭の内側(<see cref="GetOutlineImage"/>)。点列から一度だけ作る。
        /// </summary>
        public BitArray RegionImage => this.regionImage ?? (this.regionImage = this.GetOutlineImage());

        /// <summary> 輪郭の内側の画素数 </summary>
        public int Area => this.RegionImage.Cast<bool>().Count(inside => inside);

        /// <summary> 外接矩形の面積[pixel] </summary>
        public double MinRectangleArea => (double)this.Width * this.Height;

        /// <summary> 画像上の外接矩形 </summary>
        public Geometry MinRect
        {
            get
            {
                var geometry = new RectangleGeometry(new Rect(this.LocationBaseX, this.LocationBaseY, this.Width, this.Height));
                // Frozen so the geometry cannot change and can be used from other threads; each
                // read builds a new one.
                geometry.Freeze();
                return geometry;
            }
        }

        /// <summary>
        /// 輪郭の内側を true にした Width x Height の画像(行ごと、外接矩形の起点からの座標)。
        /// 画素の中心が輪郭の多角形の内側(偶奇規則)にあるか、輪郭の点そのものなら内側。
        /// </summary>
        public BitArray GetOutlineImage()
        {
            // A negative product gives an empty mask instead of throwing.
            var image = new BitArray(Math.Max(0, this.Width * this.Height));
            int count = this.OutlinePoints.Count;
            var crossings = new List<double>();
            // With fewer than three points there is no polygon, so only the point-marking pass
            // below sets pixels.
            for (int y = 0; y < this.Height && count >= 3; y++)
            {
                double centerY = y + 0.5;
                crossings.Clear();
                for (int i = 0, j = count - 1; i < count; j = i++)
                {
                    Point a = this.OutlinePoints[i];
                    Point b = this.OutlinePoints[j];
                    // An edge counts only when exactly one end lies above the row centre. This
                    // skips horizontal edges and counts a shared vertex once.
                    if ((a.Y > centerY) != (b.Y > centerY))
                    {
                        crossings.Add(a.X + ((centerY - a.Y) * (b.X - a.X) / (b.Y - a.Y)));
                    }
                }
                crossings.Sort();
                // Sorted crossings pair up as enter and leave (even-odd rule). For example, the
                // square (0,0),(4,0),(4,4),(0,4) with Width 4 gives crossings 0 and 4 on row 0.
                // Then from = ceil(-0.5) = 0 and to = min(3, floor(3.5)) = 3, so pixels 0 to 3 are
                // filled.
                for (int k = 0; k + 1 < crossings.Count; k += 2)
                {
                    // Pixel x is inside when its centre x + 0.5 lies between the two crossings;
                    // both ends are clamped to the rectangle.
                    int from = Math.Max(0, (int)Math.Ceiling(crossings[k] - 0.5));
                    int to = Math.Min(this.Width - 1, (int)Math.Floor(crossings[k + 1] - 0.5));
                    for (int x = from; x <= to; x++)
                    {
                        image[(y * this.Width) + x] = true;
                    }
                }
            }
            // Marks each point's own pixel, with coordinates truncated, so the points themselves
            // are always set even on a thin outline; points outside the rectangle are skipped.
            foreach (Point point in this.OutlinePoints)
            {
                int x = (int)point.X;
                int y = (int)point.Y;
                if (x >= 0 && x < this.Width && y >= 0 && y < this.Height)
                {
                    image[(y * this.Width) + x] = true;
                }
            }
            return image;
        }

        /// <summary>
        /// 太さ thickness の輪郭線の画素(外接矩形の起点からの座標)。内側の画素のうち外側と接するものを、
        /// thickness - 1 画素ずつ四方に広げる(外接矩形の外に出ることがある)。
        /// </summary>
        public HashSet<PointInt> GetContourPoints(int thickness)
        {
            BitArray image = this.RegionImage;
            // Pixels off the rectangle count as outside, so inside pixels on the rectangle's
            // border are always contour pixels.
            Func<int, int, bool> inside = (x, y) => x >= 0 && y >= 0 && x < this.Width && y < this.Height && image[(y * this.Width) + x];
            // For example, thickness 1 adds only the pixel itself, and thickness 3 adds a 5 by 5
            // block around it; zero or less behaves as 1.
            int spread = Math.Max(0, thickness - 1);
            var result = new HashSet<PointInt>();
            for (int y = 0; y < this.Height; y++)
            {
                for (int x = 0; x < this.Width; x++)
                {
                    if (!inside(x, y) || (inside(x - 1, y) && inside(x + 1, y) && inside(x, y - 1) && inside(x, y + 1)))
                    {
                        continue;
                    }
                    for (int dy = -spread; dy <= spread; dy++)
                    {
                        for (int dx = -spread; dx <= spread; dx++)
                        {
                            result.Add(new PointInt { X = x + dx, Y = y + dy });
                        }
                    }
                }
            }
            return result;
        }

        /// <summary> 輪郭の図形(点列を結んだ閉じた多角形、外接矩形の起点からの座標) </summary>
        public System.Windows.Media.Geometry ObjectOutline
        {
            get
            {
                var figure = new System.Windows.Media.PathFigure { IsClosed = true, IsFilled = true };
                // With no points the figure is empty; a single point gives a start point and an
                // empty segment.
                if (this.OutlinePoints.Count > 0)
                {
                    figure.StartPoint = this.OutlinePoints[0];
                    figure.Segments.Add(new System.Windows.Media.PolyLineSegment(this.OutlinePoints.GetRange(1, this.OutlinePoints.Count - 1), true));
                }
                return new System.Windows.Media.PathGeometry(new[] { figure });
            }
        }

        /// <summary>
        /// バイナリで書いたときの大きさ[byte]
        /// </summary>
        public int Sizeof()
        {
            // Four rectangle ints and the point count take 5 x 4 bytes, plus 16 bytes per point.
            // For example, 10 points take 20 + 160 = 180 bytes.
            return (sizeof(int) * 5) + (this.OutlinePoints.Count * sizeof(double) * 2);
        }

        /// <summary>
        /// ストリームに書き込む(ストリームは閉じない)。
        /// </summary>
        public void SetStream(Stream stream)
        {
            // leaveOpen is true, so disposing the writer does not close the caller's stream.
            using (var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, true))
            {
                writer.Write(this.LocationBaseX);
                writer.Write(this.LocationBaseY);
                writer.Write(this.Width);
                writer.Write(this.Height);
                writer.Write(this.OutlinePoints.Count);
                foreach (Point point in this.OutlinePoints)
                {
                    writer.Write(point.X);
                    writer.Write(point.Y);
                }

                writer.Flush();
            }
        }

        /// <summary>
        /// ストリームの現在位置から読み込む(ストリームは閉じない)。
        /// </summary>
        public static Outline GetInstanceFromBinary(Stream stream)
        {
            using (var reader = new BinaryReader(stream, System.Text.Encoding.UTF8, true))
            {
                var outline = new Outline
                {
                    LocationBaseX = reader.ReadInt32(),
                    LocationBaseY = reader.ReadInt32(),
                    Width = reader.ReadInt32(),
                    Height = reader.ReadInt32(),
                };
                // The mask is not stored in the stream; RegionImage rebuilds it from these points
                // when first read.
                int count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    double x = reader.ReadDouble();
                    double y = reader.ReadDouble();
                    outline.OutlinePoints.Add(new Point(x, y));
                }

                return outline;
            }
        }
    }
}
