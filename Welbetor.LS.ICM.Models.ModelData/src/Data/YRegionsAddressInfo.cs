/*
 * Holds the address table for a Z stack of regions: one AddressInfo per region in stack order,
 * plus one for a link tree. It reads and writes the table as a count followed by the entries.
 * CreateInstance reads the current layout by calling CreateInstanceV1 for the older layout and
 * then reading the extra link tree entry. Sizeof and SizeofV1 give the byte sizes of those two
 * layouts.
 */
using System;
using System.Runtime.InteropServices;
using Welbetor.LS.ICM.Models.ModelData.Primitive;

namespace Welbetor.LS.ICM.Models.ModelData.Data
{
    /// <summary>
    /// ZスタックしたRegionを格納するアドレス管理クラス
    /// RegionsAddressは、インデックスの若い順にZスタック順に格納する
    /// </summary>
    internal struct YRegionsAddressInfo
    {
        public AddressInfo[] RegionsAddress;
        public AddressInfo LinkTreeBinaryAddress;

        /// <summary>
        /// Writes the count as a 4-byte int, then each entry, then the link tree entry, and leaves
        /// the stream open. RegionsAddress must not be null.
        /// </summary>
        public void SetStream(System.IO.Stream stream)
        {
            using (System.IO.BinaryWriter writer = new System.IO.BinaryWriter(stream, System.Text.Encoding.UTF8, true))
            {
                writer.Write(BitConverter.GetBytes(RegionsAddress.Length));
                for (int i = 0; i < RegionsAddress.Length; i++)
                {
                    RegionsAddress[i].SetStream(writer);
                }
                LinkTreeBinaryAddress.SetStream(writer);
                writer.Flush();
            }
        }

        /// <summary>
        /// ストリームの先頭位置に、AddressInfo情報が入っている前提で動作する
        /// ストリームデータのバージョン差異吸収あり
        /// </summary>
        public static YRegionsAddressInfo CreateInstance(System.IO.Stream stream)
        {
            YRegionsAddressInfo result = CreateInstanceV1(stream);
            using (System.IO.BinaryReader reader = new System.IO.BinaryReader(stream, System.Text.Encoding.UTF8, true))
            {
                result.LinkTreeBinaryAddress = AddressInfo.GetInstanceFromStream(reader);
            }
            return result;
        }

        /// <summary>
        /// ストリームの先頭位置に、AddressInfo情報が入っていることを前提に動作する
        /// RegionsAddressのみを読み込む
        /// </summary>
        public static YRegionsAddressInfo CreateInstanceV1(System.IO.Stream stream)
        {
            YRegionsAddressInfo result = new YRegionsAddressInfo();
            using (System.IO.BinaryReader reader = new System.IO.BinaryReader(stream, System.Text.Encoding.UTF8, true))
            {
                // The stored count sizes the array; a count of 0 gives an empty array and reads no
                // entries.
                int len = reader.ReadInt32();

                result.RegionsAddress = new AddressInfo[len];
                for (int i = 0; i < result.RegionsAddress.Length; i++)
                {
                    result.RegionsAddress[i] = AddressInfo.GetInstanceFromStream(reader);
                }
            }
            return result;
        }

        /// <summary>
        /// アドレス情報の先頭位置をoffsetだけずらす
        /// </summary>
        public void OffsetStartAddress(int offset)
        {
            // A null or empty RegionsAddress is skipped, but LinkTreeBinaryAddress is always
            // shifted; with an offset of 100, an entry at address 0 moves to 100.
            if (null != RegionsAddress && RegionsAddress.Length > 0)
            {
                for (int i = 0; i < RegionsAddress.Length; i++)
                {
                    RegionsAddress[i].Address += offset;
                }
            }
            LinkTreeBinaryAddress.Address += offset;
        }

        /// <summary>
        /// Matches SetStream's output; with 3 regions it is 4 AddressInfo sizes plus 4 bytes for
        /// the count.
        /// </summary>
        public int Sizeof()
        {
            // AddressInfoのサイズ x (要素数 + 1) + int(4Byte) x 1
            return (Marshal.SizeOf(typeof(AddressInfo)) * (RegionsAddress.Length + 1)) + 4;
        }

        /// <summary>
        /// Size of the layout read by CreateInstanceV1, which has no link tree entry.
        /// </summary>
        public int SizeofV1()
        {
            // AddressInfoのサイズ x 要素数 + int(4Byte) x 1
            return (Marshal.SizeOf(typeof(AddressInfo)) * RegionsAddress.Length) + 4;
        }
    }
}
