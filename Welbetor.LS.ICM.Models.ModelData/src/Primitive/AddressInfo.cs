using System.IO;
using System.Runtime.InteropServices;

namespace Welbetor.LS.ICM.Models.ModelData.Primitive
{
    /// <summary>
    /// バイナリデータ中の格納位置と長さ。
    /// ストリーム上の大きさは Marshal.SizeOf(typeof(AddressInfo)) (16 バイト) と一致させること。
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct AddressInfo
    {
        /// <summary> 格納位置[byte] </summary>
        public long Address;

        /// <summary> 長さ[byte] </summary>
        public long Size;

        /// <summary>
        /// ストリームに書き込む(Address, Size の順)。
        /// </summary>
        public void SetStream(BinaryWriter writer)
        {
            writer.Write(this.Address);
            writer.Write(this.Size);
        }

        /// <summary>
        /// ストリームの現在位置から読み込む。
        /// </summary>
        public static AddressInfo GetInstanceFromStream(BinaryReader reader)
        {
            AddressInfo info = new AddressInfo();
            info.Address = reader.ReadInt64();
            info.Size = reader.ReadInt64();
            return info;
        }
    }
}
