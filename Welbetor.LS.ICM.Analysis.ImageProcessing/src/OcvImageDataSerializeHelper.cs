/*
 * Writes and reads the sections of a binary record: a table of eleven AddressInfo entries, and
 * sections that hold lists or dictionaries keyed by LabelInfo. A writer puts the elements one
 * after another, with no count or end marker for the section as a whole. A reader keeps reading
 * whole elements until the stream has moved forward by the section length, so the caller must seek
 * to the start of the section and pass its length, for example from the address table. Every
 * reader and writer leaves the stream open, so the caller still owns it.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Media.Media3D;
using Welbetor.LS.ICM.Models.ModelData.Primitive;

namespace Welbetor.LS.ICM.Analysis.ImageProcessing
{
    /// <summary>
    /// OcvImageDataFeature2Dの各区画の格納位置(区画の先頭からの位置と長さ)
    /// </summary>
    internal struct OcvImageDataFeature2DAddressInfo
    {
        /// <summary>
        /// The field order is the order of the entries in the stream. CreateInstance and SetStream
        /// must both keep this sequence, or every later address lands in the wrong field.
        /// </summary>
        public AddressInfo LabelInfoListAddress;
        public AddressInfo BlobsMinXAddress;
        public AddressInfo BlobsMaxXAddress;
        public AddressInfo BlobsMinYAddress;
        public AddressInfo BlobsMaxYAddress;
        public AddressInfo BlobsContourPolygonAddress;
        public AddressInfo BlobsInternalContourPolygonAddress;
        public AddressInfo BlobsAreaAddress;
        public AddressInfo BlobsSumXAddress;
        public AddressInfo BlobsSumYAddress;
        public AddressInfo BlobsSumZAddress;

        /// <summary>
        /// ストリームの現在位置から読み込む
        /// </summary>
        public static OcvImageDataFeature2DAddressInfo CreateInstance(Stream stream)
        {
            // leaveOpen is true so that disposing the reader does not close the caller's stream.
            // The stream is left just past the last entry.
            using (var reader = new BinaryReader(stream, Encoding.UTF8, true))
            {
                // Object initializer assignments run in the order they are written, so the entries
                // are read in the listed sequence.
                return new OcvImageDataFeature2DAddressInfo()
                {
                    LabelInfoListAddress = AddressInfo.GetInstanceFromStream(reader),
                    BlobsMinXAddress = AddressInfo.GetInstanceFromStream(reader),
                    BlobsMaxXAddress = AddressInfo.GetInstanceFromStream(reader),
                    BlobsMinYAddress = AddressInfo.GetInstanceFromStream(reader),
                    BlobsMaxYAddress = AddressInfo.GetInstanceFromStream(reader),
                    BlobsContourPolygonAddress = AddressInfo.GetInstanceFromStream(reader),
                    BlobsInternalContourPolygonAddress = AddressInfo.GetInstanceFromStream(reader),
                    BlobsAreaAddress = AddressInfo.GetInstanceFromStream(reader),
                    BlobsSumXAddress = AddressInfo.GetInstanceFromStream(reader),
                    BlobsSumYAddress = AddressInfo.GetInstanceFromStream(reader),
                    BlobsSumZAddress = AddressInfo.GetInstanceFromStream(reader),
                };
            }
        }

        /// <summary>
        /// ストリームの現在位置に書き込む(読み込みと同じ順)
        /// </summary>
        public void SetStream(Stream stream)
        {
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                // This array must list the fields in the same order as CreateInstance reads them.
                foreach (var address in new[] { LabelInfoListAddress, BlobsMinXAddress, BlobsMaxXAddress, BlobsMinYAddress, BlobsMaxYAddress,
                    BlobsContourPolygonAddress, BlobsInternalContourPolygonAddress, BlobsAreaAddress, BlobsSumXAddress, BlobsSumYAddress, BlobsSumZAddress })
                {
                    address.SetStream(writer);
                }
            }
        }
    }

    /// <summary>
    /// OcvImageDataFeature2Dの区画の書き込みと読み込み。各区画は要素を続けて並べたもので、
    /// 読み込みは区画の長さ分を読む。
    /// </summary>
    internal static class OcvImageDataSerializeHelper
    {
        public static void SetStream(List<LabelInfo> list, Stream stream)
        {
            // Only the labels are written, with no count; reading the list back depends on knowing
            // the section length.
            Write(stream, writer => list.ForEach(label => label.SetStream(writer)));
        }

        /// <summary>
        /// Each entry is the label followed by a 4-byte uint, in the dictionary's enumeration
        /// order.
        /// </summary>
        public static void SetStream(Dictionary<LabelInfo, uint> dic, Stream stream)
        {
            Write(stream, writer =>
            {
                foreach (var item in dic)
                {
                    item.Key.SetStream(writer);
                    writer.Write(item.Value);
                }
            });
        }

        /// <summary>
        /// Each entry is the label followed by an 8-byte double.
        /// </summary>
        public static void SetStream(Dictionary<LabelInfo, double> dic, Stream stream)
        {
            Write(stream, writer =>
            {
                foreach (var item in dic)
                {
                    item.Key.SetStream(writer);
                    writer.Write(item.Value);
                }
            });
        }

        /// <summary>
        /// Each entry is the label followed by one point list, written as a count and its points by
        /// WritePoints.
        /// </summary>
        public static void SetStream(Dictionary<LabelInfo, List<Point3D>> dic, Stream stream)
        {
            Write(stream, writer =>
            {
                foreach (var item in dic)
                {
                    item.Key.SetStream(writer);
                    WritePoints(writer, item.Value);
                }
            });
        }

        /// <summary>
        /// Each entry is the label, an Int32 polygon count, and then each polygon as a point list.
        /// For example, two polygons of 3 and 4 points follow the label with 4 + (4 + 72) + (4 +
        /// 96) = 180 bytes.
        /// </summary>
        public static void SetStream(Dictionary<LabelInfo, List<List<Point3D>>> dic, Stream stream)
        {
            Write(stream, writer =>
            {
                foreach (var item in dic)
                {
                    item.Key.SetStream(writer);
                    writer.Write(item.Value.Count);
                    item.Value.ForEach(points => WritePoints(writer, points));
                }
            });
        }

        /// <summary>
        /// size is the section length in bytes. A size of 0 returns an empty list.
        /// </summary>
        public static List<LabelInfo> GetLabelListFromBinary(Stream stream, long size)
        {
            var list = new List<LabelInfo>();
            Read(stream, size, reader => list.Add(LabelInfo.GetInstanceFromStream(reader)));
            return list;
        }

        public static Dictionary<LabelInfo, uint> GetLabelAndUIntFromBinary(Stream stream, long size)
        {
            var dic = new Dictionary<LabelInfo, uint>();
            // Arguments are evaluated left to right, so the label bytes are read before the uint,
            // matching the write order. Dictionary.Add throws if a label equal to one already read
            // appears again.
            Read(stream, size, reader => dic.Add(LabelInfo.GetInstanceFromStream(reader), reader.ReadUInt32()));
            return dic;
        }

        public static Dictionary<LabelInfo, double> GetLabelAndDoubleFromBinary(Stream stream, long size)
        {
            var dic = new Dictionary<LabelInfo, double>();
            Read(stream, size, reader => dic.Add(LabelInfo.GetInstanceFromStream(reader), reader.ReadDouble()));
            return dic;
        }

        public static Dictionary<LabelInfo, List<Point3D>> GetLabelAndPoint3DListFromBinary(Stream stream, long size)
        {
            var dic = new Dictionary<LabelInfo, List<Point3D>>();
            Read(stream, size, reader => dic.Add(LabelInfo.GetInstanceFromStream(reader), ReadPoints(reader)));
            return dic;
        }

        public static Dictionary<LabelInfo, List<List<Point3D>>> GetLabelAndPoint3DListInListFromBinary(Stream stream, long size)
        {
            var dic = new Dictionary<LabelInfo, List<List<Point3D>>>();
            Read(stream, size, reader =>
            {
                var label = LabelInfo.GetInstanceFromStream(reader);
                // The polygon count comes right after the label, as SetStream wrote it.
                int count = reader.ReadInt32();
                var lists = new List<List<Point3D>>(count);
                for (int i = 0; i < count; i++)
                {
                    lists.Add(ReadPoints(reader));
                }
                dic.Add(label, lists);
            });
            return dic;
        }

        /// <summary>
        /// Disposing the writer flushes it into the stream, while leaveOpen keeps the stream itself
        /// open.
        /// </summary>
        private static void Write(Stream stream, System.Action<BinaryWriter> write)
        {
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                write(writer);
            }
        }

        private static void Read(Stream stream, long size, System.Action<BinaryReader> readOne)
        {
            // The end is fixed from the position before any read, so the stream must support
            // Position. If the stream ends before this point, the BinaryReader read throws
            // EndOfStreamException.
            long end = stream.Position + size;
            using (var reader = new BinaryReader(stream, Encoding.UTF8, true))
            {
                while (stream.Position < end)
                {
                    readOne(reader);
                }
            }
        }

        private static void WritePoints(BinaryWriter writer, List<Point3D> points)
        {
            // The Int32 count comes first, then 24 bytes for each point: a list of 2 points takes
            // 4 + 48 = 52 bytes.
            writer.Write(points.Count);
            foreach (var point in points)
            {
                writer.Write(point.X);
                writer.Write(point.Y);
                writer.Write(point.Z);
            }
        }

        private static List<Point3D> ReadPoints(BinaryReader reader)
        {
            int count = reader.ReadInt32();
            var points = new List<Point3D>(count);
            for (int i = 0; i < count; i++)
            {
                // Arguments are evaluated left to right, so X, Y and Z are read in the order
                // WritePoints wrote them.
                points.Add(new Point3D(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble()));
            }
            return points;
        }
    }
}
