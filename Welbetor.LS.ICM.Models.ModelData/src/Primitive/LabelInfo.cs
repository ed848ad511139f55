using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Welbetor.LS.ICM.Models.ModelData.Primitive
{
    /// <summary>
    /// Z 面ごとのラベル番号。
    /// ストリーム上の大きさは Marshal.SizeOf(typeof(LabelInfo)) (8 バイト) と一致させること。
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct LabelInfo : IEquatable<LabelInfo>, IComparable<LabelInfo>
    {
        /// <summary> Z 位置(インデックス) </summary>
        private int z;

        /// <summary> Z 面内のラベル番号 </summary>
        private uint label2D;

        /// <summary>
        /// インスタンスを初期化する。
        /// </summary>
        /// <param name="z">Z 位置(インデックス)</param>
        /// <param name="label2D">Z 面内のラベル番号</param>
        public LabelInfo(int z, uint label2D)
        {
            this.z = z;
            this.label2D = label2D;
        }

        /// <summary> Z 位置(インデックス) </summary>
        public int Z
        {
            get { return this.z; }
        }

        /// <summary> Z 面内のラベル番号 </summary>
        public uint Label2D
        {
            get { return this.label2D; }
        }

        /// <summary>
        /// ストリームに書き込む(Z, Label2D の順)。
        /// </summary>
        public void SetStream(BinaryWriter writer)
        {
            writer.Write(this.z);
            writer.Write(this.label2D);
        }

        /// <summary>
        /// ストリームの現在位置から読み込む。
        /// </summary>
        public static LabelInfo GetInstanceFromStream(BinaryReader reader)
        {
            int z = reader.ReadInt32();
            uint label = reader.ReadUInt32();
            return new LabelInfo(z, label);
        }

        public bool Equals(LabelInfo other)
        {
            return this.z == other.z && this.label2D == other.label2D;
        }

        public override bool Equals(object obj)
        {
            return obj is LabelInfo && this.Equals((LabelInfo)obj);
        }

        /// <summary>
        /// Z 位置、次にラベル番号の順に並べる(ラベルをキーにする SortedList の並び順)。
        /// </summary>
        public int CompareTo(LabelInfo other)
        {
            int result = this.z.CompareTo(other.z);
            return result != 0 ? result : this.label2D.CompareTo(other.label2D);
        }

        public override int GetHashCode()
        {
            return (this.z * 397) ^ (int)this.label2D;
        }
    }
}
