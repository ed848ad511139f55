/*
 * Reads and writes single-page grayscale TIFF through LibTiff.NET, copying pixels row by row to
 * and from the YCVImage array. Write always stores 16 bits in one strip. Read also accepts 8 bits
 * and widens the values. The image-description tag carries metadata: Write stores whatever text it
 * is given, and Read passes the tag to ReadDescription. ReadDescription accepts either this
 * program's own ImageDescription element or a one-image OME-XML document whose file name follows
 * ImageUtility's naming. Compression is mapped both ways between the WPF TiffCompressOption and
 * LibTiff's codes.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Windows.Media.Imaging;
using BitMiracle.LibTiff.Classic;

namespace Welbetor.LS.ICM.ImageLib.Images
{
    /// <summary>
    /// 16bit グレーの TIFF ファイルの読み書き(NuGet BitMiracle.LibTiff.NET で行う)
    /// </summary>
    internal static class TiffFile
    {
        /// <summary>
        /// 画像を path に書く(description があれば ImageDescription タグに入れる)
        /// </summary>
        public static void Write(string path, YCVImage image, TiffCompressOption compress, string description)
        {
            // Tiff.Open returns null rather than throwing when the file cannot be created, hence
            // the check. Disposing the Tiff closes the file.
            using (Tiff tiff = Tiff.Open(path, "w"))
            {
                if (tiff == null)
                {
                    throw new IOException("Cannot write TIFF file [" + path + "].");
                }
                tiff.SetField(TiffTag.IMAGEWIDTH, image.Width);
                tiff.SetField(TiffTag.IMAGELENGTH, image.Height);
                tiff.SetField(TiffTag.SAMPLESPERPIXEL, 1);
                tiff.SetField(TiffTag.BITSPERSAMPLE, 16);
                tiff.SetField(TiffTag.ORIENTATION, Orientation.TOPLEFT);
                tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
                tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
                // The whole image goes in one strip, so it is written and read as a single block
                // of rows.
                tiff.SetField(TiffTag.ROWSPERSTRIP, image.Height);
                tiff.SetField(TiffTag.COMPRESSION, ToCompression(compress));
                if (description != null)
                {
                    tiff.SetField(TiffTag.IMAGEDESCRIPTION, description);
                }

                // Each row is width * 2 bytes, copied as raw bytes out of the ushort array.
                var row = new byte[image.Width * sizeof(ushort)];
                for (int y = 0; y < image.Height; y++)
                {
                    // Example: width 512 gives rows of 1024 bytes, so row 3 starts at byte 3072 of
                    // the pixel array.
                    Buffer.BlockCopy(image.data, y * row.Length, row, 0, row.Length);
                    tiff.WriteScanline(row, y);
                }
            }
        }

        /// <summary>
        /// 16bit(または 8bit)グレーの TIFF を読む(ImageDescription タグの説明があれば付帯情報に読む)
        /// </summary>
        public static YCVImage Read(string path, out TiffCompressOption compress)
        {
            // A file that LibTiff cannot open as TIFF gives null, which is reported as
            // InvalidDataException.
            using (Tiff tiff = Tiff.Open(path, "r"))
            {
                if (tiff == null)
                {
                    throw new InvalidDataException("[" + path + "] is not a TIFF file.");
                }
                int width = tiff.GetField(TiffTag.IMAGEWIDTH)[0].ToInt();
                int height = tiff.GetField(TiffTag.IMAGELENGTH)[0].ToInt();
                FieldValue[] bitsField = tiff.GetField(TiffTag.BITSPERSAMPLE);
                // A missing BitsPerSample tag is taken as 1 bit, the TIFF default, which the check
                // below rejects.
                int bits = bitsField == null ? 1 : bitsField[0].ToInt();
                FieldValue[] compressionField = tiff.GetField(TiffTag.COMPRESSION);
                // A missing Compression tag is read as uncompressed.
                compress = ToCompressOption(compressionField == null ? Compression.NONE : (Compression)compressionField[0].ToInt());
                if (bits != 16 && bits != 8)
                {
                    throw new InvalidDataException("[" + path + "] is not a gray image of 8 or 16 bits.");
                }

                var image = new YCVImage(width, height);
                // ScanlineSize comes from the file, so the buffer fits its bit depth: width bytes
                // for 8 bits, width * 2 for 16.
                var row = new byte[tiff.ScanlineSize()];
                for (int y = 0; y < height; y++)
                {
                    tiff.ReadScanline(row, y);
                    if (bits == 16)
                    {
                        Buffer.BlockCopy(row, 0, image.data, y * width * sizeof(ushort), width * sizeof(ushort));
                    }
                    else
                    {
                        for (int x = 0; x < width; x++)
                        {
                            // 8-bit values are widened unchanged, so 255 stays 255 instead of
                            // being stretched to the 16-bit range.
                            image.data[y * width + x] = row[x];
                        }
                    }
                }
                // With no tag, or with text ReadDescription does not accept, the image keeps the
                // empty description from the constructor.
                FieldValue[] descriptionField = tiff.GetField(TiffTag.IMAGEDESCRIPTION);
                if (descriptionField != null)
                {
                    ReadDescription(descriptionField[0].ToString(), image.Description);
                }
                // Set last, so it overrides any FileNameFullPath stored in the description text.
                image.Description.FileNameFullPath = path;
                return image;
            }
        }

        /// <summary>
        /// 画像と一緒に書いた説明を付帯情報に読む: 付帯情報の XML(属性が付帯情報の項目)か、画像 1 枚の OME-XML
        /// (位置はその TiffData のファイル名から、撮影日時、UUID、面の座標と露光時間)。このプログラムが書かない説明
        /// (ImageJ の "ImageJ=..."、付帯情報に無い属性、W..F..T..Z..C の名前でないファイル名の OME-XML)は読まない。
        /// </summary>
        private static void ReadDescription(string text, ImageDescription description)
        {
            XElement root;
            try
            {
                // Text that is not XML, such as an ImageJ header, is ignored without an error.
                root = XElement.Parse(text);
            }
            catch (XmlException)
            {
                return;
            }
            XNamespace ns = root.Name.Namespace;
            // The OME branch rebuilds root as an ImageDescription element, so the one attribute
            // loop below handles both formats.
            if (root.Name.LocalName == "OME")
            {
                XElement uuid = root.Descendants(ns + "UUID").FirstOrDefault();
                // Well, field, time, Z and channel come from the UUID's FileName, not from OME
                // indices. A missing UUID or FileName gives an empty name, which ParseFileName
                // rejects.
                ImageDescription position = ImageUtility.ParseFileName((string)uuid?.Attribute("FileName") ?? "");
                if (position == null)
                {
                    return;
                }
                // First() throws InvalidOperationException when there is no Plane or
                // AcquisitionDate; this method does not catch it.
                XElement plane = root.Descendants(ns + "Plane").First();
                // Invariant culture reads a decimal point whatever the UI language. A missing
                // attribute makes decimal.Parse throw.
                Func<string, decimal> number = name => decimal.Parse((string)plane.Attribute(name), CultureInfo.InvariantCulture);
                // ExposureTime in seconds times 1000 gives milliseconds, so 0.05 becomes 50.
                // "urn:uuid:" is stripped so that Guid.Parse accepts the value.
                root = new XElement(ns + "ImageDescription",
                    new XAttribute(nameof(ImageDescription.TimeStamp), root.Descendants(ns + "AcquisitionDate").First().Value),
                    new XAttribute(nameof(ImageDescription.UUID), uuid.Value.Replace("urn:uuid:", "")),
                    new XAttribute(nameof(ImageDescription.CenterPositionX), number("PositionX")), new XAttribute(nameof(ImageDescription.CenterPositionY), number("PositionY")),
                    new XAttribute(nameof(ImageDescription.PositionZ), number("PositionZ")), new XAttribute(nameof(ImageDescription.ExpotureTime_ms), number("ExposureTime") * 1000));
                foreach (string name in new[] { "WellNumber", "F", "T", "Z", "ChannelNumber", "C", "Mip", "Sum" })
                {
                    // Position values are copied by reflection as runtime objects.
                    // SetAttributeValue formats booleans as "true" or "false", which ChangeType
                    // reads back below.
                    root.SetAttributeValue(name, typeof(ImageDescription).GetProperty(name).GetValue(position, null));
                }
            }
            // Namespace declarations are left out so that xmlns does not count as an unknown
            // property.
            var attributes = root.Attributes().Where(a => !a.IsNamespaceDeclaration).ToList();
            // All or nothing: one attribute that is not an ImageDescription property rejects the
            // whole text before any property is set.
            if (root.Name.LocalName != nameof(ImageDescription) || attributes.Any(a => typeof(ImageDescription).GetProperty(a.Name.LocalName) == null))
            {
                return;
            }
            foreach (XAttribute attribute in attributes)
            {
                var property = typeof(ImageDescription).GetProperty(attribute.Name.LocalName);
                Type type = property.PropertyType;
                // DateTime goes through XmlConvert to keep its Kind. Guid needs its own parse,
                // because ChangeType cannot turn a string into a Guid. Everything else uses
                // invariant ChangeType. A value that fails to convert throws, and properties set
                // earlier in the loop stay set.
                property.SetValue(description, type == typeof(DateTime) ? XmlConvert.ToDateTime(attribute.Value, XmlDateTimeSerializationMode.RoundtripKind)
                    : type == typeof(Guid) ? Guid.Parse(attribute.Value) : Convert.ChangeType(attribute.Value, type, CultureInfo.InvariantCulture), null);
            }
        }

        /// <summary>
        /// None and any option not listed write an uncompressed file.
        /// </summary>
        private static Compression ToCompression(TiffCompressOption compress)
        {
            switch (compress)
            {
                case TiffCompressOption.Lzw:
                    return Compression.LZW;
                case TiffCompressOption.Zip:
                    return Compression.ADOBE_DEFLATE;
                case TiffCompressOption.Rle:
                    return Compression.PACKBITS;
                default:
                    return Compression.NONE;
            }
        }

        private static TiffCompressOption ToCompressOption(Compression compression)
        {
            switch (compression)
            {
                case Compression.LZW:
                    return TiffCompressOption.Lzw;
                case Compression.ADOBE_DEFLATE:
                // Both deflate codes read as Zip, so a DEFLATE file that is read and written again
                // is stored with ADOBE_DEFLATE.
                case Compression.DEFLATE:
                    return TiffCompressOption.Zip;
                case Compression.PACKBITS:
                    return TiffCompressOption.Rle;
                default:
                    return TiffCompressOption.None;
            }
        }
    }
}
