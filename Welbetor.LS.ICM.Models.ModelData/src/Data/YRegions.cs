/*
 * Loads and saves a list of YRegion items as a single-entry ZIP archive holding one binary blob,
 * along with header metadata and an optional link tree. The blob holds a header (size, version,
 * date, names, dimensions and version-gated fields), then a YRegionsAddressInfo table, then each
 * region's bytes in order, then UTF-8 link tree XML located through that table. Load reads the
 * link tree bytes first and parses them on a thread-pool thread while the calling thread reads the
 * regions. It waits for both before returning. Save always writes the Current_Version layout, and
 * Load branches on the stored version to read earlier files.
 */
using Ionic.Zip;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.Models.ModelData.Data
{
    public class YRegions :List<YRegion>
    {
        /// <summary>
        /// Load reads channel from version 3 on, object data name from 5 on and z target from 6 on.
        /// </summary>
        internal const int Current_Version = 7;
        internal const int Version7 = 7;
        internal const int Version6 = 6;
        internal const int Version5 = 5;
        internal const int Version4 = 4;
        internal const int Version3 = 3;
        internal const int Version2 = 2;
        internal const int Version1 = 1;
        // ObjectName : 
        // TableName : 
        // width : X,Y 
        // height : Z
        // numImages : 
        // type : 
        // channel : 

        private String objectName;
        public String ObjectName { get => objectName; set => objectName = value; }

        private String objectDataName;
        /// <summary>
        /// <para>Revision 5 から追加</para>
        /// </summary>
        public String ObjectDataName { get => objectDataName; set => objectDataName = value; }

        private String tableName;
        public String TableName { get => tableName; set => tableName = value; }

        private int width;
        public int Width { get => width; set => width = value; }

        private int height;
        public int Height { get => height; set => height = value; }

        private int numImages;
        public int NumImages { get => numImages; set => numImages = value; }

        private RegionType type;
        public RegionType Type { get => type; set => type = value; }
        /// <summary>
        /// Stays -1 when a file older than version 3 is loaded, because those files carry no
        /// channel.
        /// </summary>
        private int ch = -1;

        public int Ch { get => ch; set => ch = value; }

        private ZTargetType zTarget;
        /// <summary>
        /// <para>Revision 6 から追加</para>
        /// </summary>
        public ZTargetType ZTarget { get => zTarget; set => zTarget = value; }

        private LinkTrees linkTrees;

        public LinkTrees LinkTrees { get => linkTrees; set => linkTrees = value; }
        

        public static YRegions Load(string path)
        {
            return Load(path, true);
        }

        /// <summary>
        /// Passing null for removeNoLinkData lets Load choose the default from the file version.
        /// </summary>
        public static YRegions Load(string path, bool loadLinkTree)
        {
            return Load(path, loadLinkTree, null);
        }

        /// <summary>
        /// Throws FileNotFoundException when the path does not exist, and reads only the archive's
        /// first entry, whatever its name. A null removeNoLinkData drops unlinked regions for
        /// version 4 and later files and keeps them for earlier ones; an explicit value overrides
        /// that.
        /// </summary>
        public static YRegions Load(string path, bool loadLinkTree, bool? removeNoLinkData)
        {
            YRegionsAddressInfo addressInfo;
            if (!File.Exists(path))
            {
                throw new FileNotFoundException();
            }

            var dataStream = new MemoryStream();
            using (var zip = new ZipFile(path))
            {
                using (var reader = zip.Entries.FirstOrDefault().OpenReader())
                {
                    reader.CopyTo(dataStream);
                }
            }
            // CopyTo leaves the position at the end of the copied data, so without rewinding,
            // every read below would hit end of stream.
            dataStream.Seek(0, SeekOrigin.Begin);//important!

            var brStream = new BinaryReader(dataStream, encording, true);
            // The stored size covers only the header, as computed in Save.
            int size = brStream.ReadInt32();
            int version = brStream.ReadInt32();
            var utfDateLen = brStream.ReadInt32();
            var date = brStream.ReadBytes(utfDateLen);
            // The date is a length-prefixed UTF-8 string, and Parse throws if it is not a valid
            // date-time offset.
            var d = DateTimeOffset.Parse(encording.GetString(date));
            

            YRegions regions = new YRegions();
            // ObjectName
            var objNameLen = brStream.ReadInt32();
            // A zero length stands for null, matching Save, which writes length 0 for a null name,
            // so an empty string also reads back as null.
            regions.ObjectName = objNameLen == 0 ? null : encording.GetString(brStream.ReadBytes(objNameLen));
            // TableName
            var tableNameLen = brStream.ReadInt32();
            regions.TableName = tableNameLen == 0 ? null : encording.GetString(brStream.ReadBytes(tableNameLen));

            // width : X,Y 
            regions.Width = brStream.ReadInt32();
            // height : Z
            regions.Height = brStream.ReadInt32();
            // numImages : 
            regions.NumImages = brStream.ReadInt32();
            // type : 
            regions.Type = (RegionType)brStream.ReadInt32();
            if (version >= Version3)
            {
                // channel : 
                regions.ch = brStream.ReadInt32();
            }
            if (version >= Version5)
            {
                // object data name : 
                var objectDataNameLen = brStream.ReadInt32();
                regions.ObjectDataName = objectDataNameLen == 0 ? null : encording.GetString(brStream.ReadBytes(objectDataNameLen));
            }
            if (version >= Version6)
            {
                // z target type
                regions.ZTarget = (ZTargetType)brStream.ReadInt32();
            }

            // Version 1 tables use their own layout and size. For versions 2 to 6,
            // OffsetStartAddress is applied with the table's size after reading. Version 7 files
            // were written after Save had already made that call, so it is not repeated here.
            if (version == Version1)
            {
                addressInfo = YRegionsAddressInfo.CreateInstanceV1(dataStream);
                addressInfo.OffsetStartAddress(addressInfo.SizeofV1());
            }
            else if (version < Version7)
            {
                addressInfo = YRegionsAddressInfo.CreateInstance(dataStream);
                addressInfo.OffsetStartAddress(addressInfo.Sizeof());
            }
            else
            {
                addressInfo = YRegionsAddressInfo.CreateInstance(dataStream);
            }

            ManualResetEvent doneTreeLoadEvents = null;
            ExceptionDispatchInfo treeLoadError = null;
            // The link tree bytes are read here on the calling thread. Only the UTF-8 decoding and
            // XML parsing run on the thread pool, concurrently with LoadRegions, so the worker
            // never touches dataStream.
            if (version >= Version2 && loadLinkTree)
            {
                // This is the position right after the address table, where region data starts; it
                // is restored after the link tree read moves the stream.
                var position = dataStream.Position;
                var linkDataBinary = LoadLinkTreeXMLBinary(dataStream, regions, addressInfo);
                doneTreeLoadEvents = new ManualResetEvent(false);
                ThreadPool.QueueUserWorkItem((threadContext) =>
                {
                    try
                    {
                        if (linkDataBinary != null)
                        {
                            LoadLinkTreeBinary(linkDataBinary, ref regions, addressInfo);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Capturing keeps the worker's exception and stack trace so it can be
                        // rethrown on the calling thread after the wait, instead of being lost on
                        // the pool thread.
                        treeLoadError = ExceptionDispatchInfo.Capture(ex);
                    }
                    finally
                    {
                        doneTreeLoadEvents.Set();
                    }
                });
                // LoadRegions reads sequentially from the current position, so it has to start
                // immediately after the address table.
                if (dataStream.Position != position)
                {
                    dataStream.Seek(position, SeekOrigin.Begin);
                }
            }

            if (removeNoLinkData == null)
            {
                removeNoLinkData = version >= Version4;
            }
            LoadRegions(dataStream, ref regions, addressInfo, version, removeNoLinkData.Value);


            if (doneTreeLoadEvents != null)
            {
                // Blocks until the worker has set LinkTrees or captured an error, so regions is
                // not returned while the tree is still being parsed.
                doneTreeLoadEvents.WaitOne();
            }

            brStream.Close();
            brStream.Dispose();
            dataStream.Close();
            dataStream.Dispose();

            // The error is rethrown only after the streams are closed, so a link tree failure
            // still releases them.
            treeLoadError?.Throw();

            return regions;
        }

        /// <summary>
        /// UTF-8 is used for every length-prefixed string and for the link tree XML, in both Load
        /// and Save.
        /// </summary>
        static Encoding encording = Encoding.UTF8;

        /// <summary>
        /// Walks the address entries in order but does not seek to each entry's Address. Regions
        /// are read back to back from the current position, so their byte order must match the
        /// table. Entries with Size 0 are not read. When removeNoLinkData is set, only regions
        /// whose IsLinked is true are added.
        /// </summary>
        private static void LoadRegions(Stream stream, ref YRegions regions, YRegionsAddressInfo addressInfo, int version, bool removeNoLinkData)
        {
            for (int i = 0; i < addressInfo.RegionsAddress.Length; i++)
            {
                AddressInfo region = addressInfo.RegionsAddress[i];
                YRegion instance = null;
                if (region.Size > 0)
                {
                    instance = YRegion.GetInstanceFromBinary(stream, version);
                }
                if ((removeNoLinkData == false || instance.IsLinked))
                {
                    regions.Add(instance);
                }
            }
        }

        /// <summary>
        /// Runs on the worker thread with bytes that were already read. A LinkTreeBinaryAddress
        /// size of 0 sets LinkTrees to null; otherwise the bytes are decoded as UTF-8 and parsed by
        /// LinkTrees.FromXML.
        /// </summary>
        private static void LoadLinkTreeBinary(byte[] binary, ref YRegions regions, YRegionsAddressInfo addressInfo)
        {
            if (addressInfo.LinkTreeBinaryAddress.Size > 0)
            {
                var json = encording.GetString(binary);
                regions.LinkTrees = LinkTrees.FromXML(json);
            }
            else
            {
                regions.LinkTrees = null;
            }
        }
        /// <summary>
        /// This stream variant reads Size bytes from the current position without seeking, so the
        /// caller must first position the stream at LinkTreeBinaryAddress.Address.
        /// </summary>
        private static void LoadLinkTreeBinary(Stream stream, ref YRegions regions, YRegionsAddressInfo addressInfo)
        {
            if (addressInfo.LinkTreeBinaryAddress.Size > 0)
            {
                using (var reader = new BinaryReader(stream, Encoding.UTF8, true))
                {
                    var json = encording.GetString(reader.ReadBytes((int)addressInfo.LinkTreeBinaryAddress.Size));
                    regions.LinkTrees = LinkTrees.FromXML(json);
                }
            }
            else
            {
                regions.LinkTrees = null;
            }
        }

        /// <summary>
        /// Seeks to the stored link tree address, reads exactly Size bytes and leaves the stream
        /// past them. Returns null when Size is 0, and the worker then skips parsing.
        /// </summary>
        private static byte[] LoadLinkTreeXMLBinary(Stream stream, YRegions regions, YRegionsAddressInfo addressInfo)
        {
            byte[] retVal = null;
            if (addressInfo.LinkTreeBinaryAddress.Size > 0)
            {
                stream.Seek(addressInfo.LinkTreeBinaryAddress.Address, SeekOrigin.Begin);
                using (var reader = new BinaryReader(stream, Encoding.UTF8, true))
                {
                    retVal = reader.ReadBytes((int)addressInfo.LinkTreeBinaryAddress.Size);
                }
            }
            return retVal;
        }

        public void Save(string path)
        {
            var dirPath = System.IO.Path.GetDirectoryName(path);
            if (!Directory.Exists(dirPath))
            {
                Directory.CreateDirectory(dirPath);
            }

            // データを一時的にメモリに保存, ZIPに圧縮して保存
            var dataStream = new System.IO.MemoryStream();
            var binaryWriter = new System.IO.BinaryWriter(dataStream, encording, true);
            // 前半部分
            var date = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fffffffzzz");
            var utfDate = encording.GetBytes(date);
            var utfObjName = objectName == null ? new byte[0] : encording.GetBytes(objectName);
            var utfTableName = tableName == null ? new byte[0] : encording.GetBytes(tableName);
            var utfObjDataName = objectDataName == null ? new byte[0] : encording.GetBytes(objectDataName);
            // total size
            var size = (int)(4 + 4 + (4 + utfDate.Length) + (4 + utfObjName.Length) + (4 + utfTableName.Length) + (4 + 4 + 4 + 4) + 4 + (4 + utfObjDataName.Length) + 4);
            binaryWriter.Write(BitConverter.GetBytes(size));
            // version
            binaryWriter.Write(BitConverter.GetBytes(Current_Version));
            // date
            binaryWriter.Write(utfDate.Length);
            binaryWriter.Write(utfDate);
            // object name
            binaryWriter.Write(utfObjName.Length);
            if (utfObjName.Length != 0)
            {
                binaryWriter.Write(utfObjName);
            }
            // tabele name
            binaryWriter.Write(utfTableName.Length);
            if (utfTableName.Length != 0)
            {
                binaryWriter.Write(utfTableName);
            }
            // width
            binaryWriter.Write(BitConverter.GetBytes(Width));
            // height
            binaryWriter.Write(BitConverter.GetBytes(Height));
            // numImages
            binaryWriter.Write(BitConverter.GetBytes(NumImages));
            // type
            binaryWriter.Write(BitConverter.GetBytes((int)Type));
            // channel
            binaryWriter.Write(BitConverter.GetBytes(ch));

            // object data name
            binaryWriter.Write(utfObjDataName.Length);
            if (utfObjDataName.Length != 0)
            {
                binaryWriter.Write(utfObjDataName);
            }
            // z target type
            binaryWriter.Write(BitConverter.GetBytes((int)ZTarget));

            // LinkDataをXMLに
            string linkDataJson = null;
            byte[] linkDataBinary = null;
            if (linkTrees != null)
            {
                linkDataJson = linkTrees.ToXML();
                linkDataBinary = encording.GetBytes(linkDataJson);
            }
            // 領域アドレス格納部分
            var addressInfo = new YRegionsAddressInfo()
            {
                RegionsAddress = new AddressInfo[Count],
                LinkTreeBinaryAddress = new AddressInfo()
            };
            // Addresses are laid out from the end of the header. Each region follows the previous
            // one by its Sizeof(), and the link tree XML follows the last region.
            long recentAddress = (int)size;
            // RegionsAddress
            var i = 0;
            foreach(YRegion region in this)
            {
                addressInfo.RegionsAddress[i].Address = recentAddress;
                addressInfo.RegionsAddress[i].Size = region.Sizeof();
                recentAddress += addressInfo.RegionsAddress[i].Size;
                i++;
            }
            // LinkDataAddress
            addressInfo.LinkTreeBinaryAddress.Address = recentAddress;
            addressInfo.LinkTreeBinaryAddress.Size = (linkDataBinary != null) ? linkDataBinary.Length : 0;
            recentAddress += addressInfo.LinkTreeBinaryAddress.Size;

            // The address table sits between the header and the regions, so every address is
            // shifted past the table's own size before the table is written.
            addressInfo.OffsetStartAddress(addressInfo.Sizeof());
            addressInfo.SetStream(dataStream);

            // regions
            foreach (YRegion reg in this)
            {
                // Regions must be written in the order their addresses were assigned, and each
                // must write exactly its Sizeof() bytes, or later addresses, including the link
                // tree's, point at the wrong data.
                reg.SetStream(dataStream);
            }

            // LinkData
            if (linkDataBinary != null)
            {
                // binaryWriter and the SetStream calls all write into the same MemoryStream, so
                // the XML lands directly after the last region.
                binaryWriter.Write(linkDataBinary);
            }

            // Rewinding lets the ZIP entry take the whole blob from its start. dataStream is
            // disposed only after zip.Save, which is where the entry data is read.
            dataStream.Seek(0, SeekOrigin.Begin);
            using (ZipFile zip = new ZipFile(encording))
            {
                // Load ignores this entry name and takes the archive's first entry.
                zip.AddEntry("Regions", dataStream);
                zip.Save(path);
            }

            binaryWriter.Close();
            binaryWriter.Dispose();
            dataStream.Close();
            dataStream.Dispose();
        }
    }
}
