/*
 * Serializes one labeled 3D region to and from a binary stream and computes its byte size.
 * SetStream first writes an address header built by CreateAddressInfo, then each Z outline in list
 * order, then the six location and extent ints, then the label block. GetInstanceFromBinary reads
 * the same sequence back and uses the header's sizes to decide which outline slots hold data.
 * Sizeof and SetStream both rebuild the header from the current state, so any change to the
 * outlines, ParentLabel or ChannelLink changes both the header and the byte count. The writer and
 * CreateAddressInfo must stay in step.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Welbetor.LS.ICM.Models.ModelData.Primitive;

namespace Welbetor.LS.ICM.Models.ModelData.Data
{
    /// <summary>
    /// ラベリングデータクラス(3次元)
    /// </summary>
    public class YRegion
    {
        /// <summary> X方向の起点座標 </summary>
        private int locationBaseX;

        /// <summary> Y方向の起点座標 </summary>
        private int locationBaseY;

        /// <summary> Z方向の起点座標 </summary>
        private int locationBaseZ;

        /// <summary>
        /// ラベル領域の幅
        /// </summary>
        private int width;

        /// <summary> ラベル領域の高さ </summary>
        private int height;

        /// <summary>
        /// ラベル領域の奥行　Zラベリング後は変動あり
        /// </summary>
        private int depth;

        /// <summary> オブジェクトの輪郭線のリスト </summary>
        private List<Outline> objectOutline = new List<Outline>();

        /// <summary> ラベリング番号 </summary>
        private uint label;

        /// <summary> 親ラベル情報 </summary>
        private LabelInfo? parentLabel;

        /// <summary> 自分とリンクしているラベリング番号的状態を保持する </summary>
        private List<LabelInfo> chLink;

        /// <summary> 他のチャンネルとリンクしている場合にリンク情報を保存する</summary>
        private bool isLinked;

        /// <summary> オブジェクトデータにおいてオブジェクトを取得するためのID</summary>
        private int? objectDataID;

        /// <summary>
        /// Gets or sets the X方向の起点座標.
        /// </summary>
        public int LocationBaseX { get => this.locationBaseX; set => this.locationBaseX = value; }

        /// <summary>
        /// Gets or sets the Y方向の起点座標.
        /// </summary>
        public int LocationBaseY { get => this.locationBaseY; set => this.locationBaseY = value; }

        /// <summary>
        /// Gets or sets the Z方向の起点座標.
        /// </summary>
        public int LocationBaseZ { get => this.locationBaseZ; set => this.locationBaseZ = value; }

        public int Width { get => this.width; set => this.width = value; }

        public int Height { get => this.height; set => this.height = value; }

        public int Depth { get => this.depth; set => this.depth = value; }

        /// <summary>
        /// Gets or sets the オブジェクトの輪郭線のリスト.
        /// </summary>
        public List<Outline> ObjectOutline { get => this.objectOutline; set => this.objectOutline = value; }

        public uint Label { get => this.label; set => this.label = value; }

        /// <summary>
        /// Null is written as a false flag with no LabelInfo bytes after it; a value adds one
        /// LabelInfo to the label block size.
        /// </summary>
        public LabelInfo? ParentLabel { get => this.parentLabel; set => this.parentLabel = value; }

        /// <summary>
        /// Null and an empty list differ on the stream: null writes only a false flag, while an
        /// empty list writes a true flag and a count of 0, which is 4 bytes more in
        /// CreateAddressInfo.
        /// </summary>
        public List<LabelInfo> ChannelLink { get => this.chLink; set => this.chLink = value; }

        public bool IsLinked { get => this.isLinked; set => this.isLinked = value; }

        /// <summary>
        /// Gets or sets the オブジェクトデータにおいて使用するオブジェクトのID
        /// </summary>
        public int? ObjectDataID { get => this.objectDataID; set => this.objectDataID = value; }

        /// <summary>
        /// Reads a region written by SetStream, and version decides the trailing fields. Below 4
        /// neither IsLinked nor ObjectDataID is read, 4 reads IsLinked only, and 5 or more reads
        /// both. SetStream always writes both, so its output needs version 5 or higher to be read
        /// in full.
        /// </summary>
        public static YRegion GetInstanceFromBinary(System.IO.Stream stream, int version)
        {
            YRegion instance = new YRegion();
            YRegionAddressInfo info = YRegionAddressInfo.CreateInstance(stream);

            for (int i = 0; i < info.ZRegionsAddress.Length; i++)
            {
                AddressInfo item = info.ZRegionsAddress[i];
                Outline outline = null;
                // Every address entry adds one slot to ObjectOutline, so list index i keeps
                // matching Z entry i. An entry of size 0 becomes a null slot and no bytes are read
                // for it.
                if (item.Size > 0)
                {
                    outline = Outline.GetInstanceFromBinary(stream);
                }

                instance.ObjectOutline.Add(outline);
            }

            // leaveOpen is true, so disposing the reader at the end leaves the caller's stream
            // open and positioned just after this region.
            System.IO.BinaryReader reader = new System.IO.BinaryReader(stream, System.Text.Encoding.UTF8, true);
            instance.LocationBaseX = reader.ReadInt32();
            instance.LocationBaseY = reader.ReadInt32();
            instance.LocationBaseZ = reader.ReadInt32();
            instance.Width = reader.ReadInt32();
            instance.Height = reader.ReadInt32();
            instance.Depth = reader.ReadInt32();

            instance.Label = reader.ReadUInt32();
            // A true flag means one LabelInfo follows; false means the parent stays null and
            // nothing more is read for it.
            bool buff = reader.ReadBoolean();
            if (buff)
            {
                instance.ParentLabel = LabelInfo.GetInstanceFromStream(reader);
            }

            bool chLink = reader.ReadBoolean();
            if (chLink)
            {
                instance.ChannelLink = new List<LabelInfo>();
                // The count is present only when the link flag was true; a count of 0 yields an
                // empty, non-null list.
                int cnt = reader.ReadInt32();
                for (int j = 0; j < cnt; j++)
                {
                    instance.ChannelLink.Add(LabelInfo.GetInstanceFromStream(reader));
                }
            }

            // V4以降: IsLinked, V5以降: ObjectDataID
            if (version >= 4)
            {
                instance.IsLinked = reader.ReadBoolean();
            }

            if (version >= 5)
            {
                instance.ObjectDataID = reader.ReadInt32();
            }

            reader.Dispose();
            return instance;
        }

        /// <summary>
        /// Writes this region in the layout GetInstanceFromBinary reads for version 5 and above.
        /// ObjectDataID must be set: the Debug.Assert checks only in debug builds, and casting a
        /// null int? to int throws InvalidOperationException.
        /// </summary>
        public void SetStream(System.IO.Stream stream)
        {
            // Regionの詳細情報のためのアドレス情報を先に出力する
            YRegionAddressInfo addressInfo = this.CreateAddressInfo();
            addressInfo.SetStream(stream);

            // Regionの詳細情報としてのZ輪郭線の出力
            foreach (Outline outline in this.ObjectOutline)
            {
                // A null outline has size 0 and writes no bytes, matching GetInstanceFromBinary.
                outline?.SetStream(stream);
            }

            // このRegion情報の出力
            System.IO.BinaryWriter writer = new System.IO.BinaryWriter(stream, System.Text.Encoding.UTF8, true);
            // Six 4-byte ints, matching the 24 bytes CreateAddressInfo reserves for
            // ZLocationAddress.
            writer.Write(BitConverter.GetBytes(this.LocationBaseX));
            writer.Write(BitConverter.GetBytes(this.LocationBaseY));
            writer.Write(BitConverter.GetBytes(this.LocationBaseZ));
            writer.Write(BitConverter.GetBytes(this.Width));
            writer.Write(BitConverter.GetBytes(this.Height));
            writer.Write(BitConverter.GetBytes(this.Depth));
            writer.Flush();

            // ParentLablがnullなら、nullの情報を書き込む
            writer.Write(BitConverter.GetBytes(this.Label));
            // BitConverter.GetBytes of a bool yields one byte, which matches ReadBoolean on the
            // read side and sizeof(bool) in CreateAddressInfo.
            writer.Write(BitConverter.GetBytes(this.parentLabel.HasValue));
            if (this.parentLabel.HasValue)
            {
                LabelInfo parent = (LabelInfo)this.parentLabel;
                parent.SetStream(writer);
            }

            bool chLinkNotnull = this.ChannelLink != null;
            writer.Write(BitConverter.GetBytes(chLinkNotnull));
            if (chLinkNotnull)
            {
                writer.Write(BitConverter.GetBytes(this.ChannelLink.Count));
                foreach (LabelInfo item in this.ChannelLink)
                {
                    item.SetStream(writer);
                }
            }

            // リンク済みフラグ
            writer.Write(BitConverter.GetBytes(this.isLinked));

            Debug.Assert(this.objectDataID != null);
            writer.Write(BitConverter.GetBytes((int)this.objectDataID));
            writer.Flush();
            writer.Dispose();
        }

        /// <summary>
        /// Total bytes SetStream writes: the header size, plus every outline size, plus the 24-byte
        /// location block, plus the label block. For example, outlines of 100 bytes and null, with
        /// no parent and no channel links, give header size + 100 + 0 + 24 + 11.
        /// </summary>
        public int Sizeof()
        {
            YRegionAddressInfo addressInfo = this.CreateAddressInfo();
            int result = addressInfo.Sizeof();
            foreach (AddressInfo item in addressInfo.ZRegionsAddress)
            {
                result += (int)item.Size;
            }

            result += (int)addressInfo.ZLocationAddress.Size;
            result += (int)addressInfo.LabelInfoAddress.Size;
            return result;
        }

        /// <summary>
        /// Lays out the body that follows the header, with offsets counted from 0: outlines back to
        /// back, then the location block, then the label block. For outlines sized 100 and null,
        /// the entries are (0,100) and (100,0), ZLocationAddress is (100,24) and LabelInfoAddress
        /// starts at 124.
        /// </summary>
        private YRegionAddressInfo CreateAddressInfo()
        {
            YRegionAddressInfo addressInfo = new YRegionAddressInfo();
            long offset = 0;

            // ZRegionsAddress(Outlineリストの部分)
            addressInfo.ZRegionsAddress = new AddressInfo[this.ObjectOutline.Count];
            int buf = 0;
            foreach (Outline otl in this.ObjectOutline)
            {
                addressInfo.ZRegionsAddress[buf].Address = offset;
                addressInfo.ZRegionsAddress[buf].Size = otl == null ? 0 : otl.Sizeof();
                offset += addressInfo.ZRegionsAddress[buf].Size;
                buf++;
            }

            // ZLocationAddress
            addressInfo.ZLocationAddress.Address = offset;

            // "X,Y,Z,Width,Height,Depth"の6つ(4Byte x 6)
            addressInfo.ZLocationAddress.Size = 24;
            offset += addressInfo.ZLocationAddress.Size;

            // LabelInfoAddress
            addressInfo.LabelInfoAddress.Address = offset;

            // The label block is the uint label (4), parent flag (1), an optional LabelInfo, link
            // flag (1), an optional count (4) plus one LabelInfo per link, IsLinked (1) and
            // ObjectDataID (4). With no parent and no links that is 11 bytes. Sizes come from
            // Marshal.SizeOf, so they hold only while LabelInfo.SetStream writes exactly that many
            // bytes.
            int labelInfoSize = Marshal.SizeOf(typeof(LabelInfo));
            int sum = sizeof(uint);
            sum += sizeof(bool);
            if (this.parentLabel.HasValue)
            {
                sum += labelInfoSize;
            }

            sum += sizeof(bool);
            if (this.ChannelLink != null)
            {
                sum += (this.ChannelLink.Count * labelInfoSize) + 4;
            }

            // リンク済みフラグ
            sum += sizeof(bool);

            // OBJECTDATAのため
            sum += sizeof(int);

            addressInfo.LabelInfoAddress.Size = sum;

            return addressInfo;
        }
    }
}
