using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;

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

        /// <summary> 輪郭の図形(点列を結んだ閉じた多角形、外接矩形の起点からの座標) </summary>
        public System.Windows.Media.Geometry ObjectOutline
        {
            get
            {
                var figure = new System.Windows.Media.PathFigure { IsClosed = true, IsFilled = true };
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
            return (sizeof(int) * 5) + (this.OutlinePoints.Count * sizeof(double) * 2);
        }

        /// <summary>
        /// ストリームに書き込む(ストリームは閉じない)。
        /// </summary>
        public void SetStream(Stream stream)
        {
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
