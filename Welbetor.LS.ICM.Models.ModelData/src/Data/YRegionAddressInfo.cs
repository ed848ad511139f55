/*
 * Serializes a block of AddressInfo entries to and from a stream and computes its byte size. The
 * layout is a 32-bit count, that many entries, then ZLocationAddress and LabelInfoAddress.
 * CreateInstance must read in the same order that SetStream writes. Both use leaveOpen, so the
 * caller's stream stays open and positioned just past the block.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Welbetor.LS.ICM.Models.ModelData.Primitive;

namespace Welbetor.LS.ICM.Models.ModelData.Data
{
    struct YRegionAddressInfo
    {
        public AddressInfo[] ZRegionsAddress;
        public AddressInfo ZLocationAddress;
        public AddressInfo LabelInfoAddress;

        public void SetStream(Stream stream)
        {
            using (var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, true))
            {
                // The count goes first as four bytes so that CreateInstance can size the array
                // before it reads the entries.
                writer.Write(BitConverter.GetBytes(ZRegionsAddress.Length));
                for (int i = 0; i < ZRegionsAddress.Length; i++)
                {
                    ZRegionsAddress[i].SetStream(writer);
                }

                ZLocationAddress.SetStream(writer);
                LabelInfoAddress.SetStream(writer);

                writer.Flush();
            }
        }

        public static YRegionAddressInfo CreateInstance(Stream stream)
        {

            YRegionAddressInfo instance = new YRegionAddressInfo();

            using (var reader = new BinaryReader(stream, System.Text.Encoding.UTF8, true))
            {
                // A count of 0 yields an empty array, followed directly by the two single entries.
                int zCount = reader.ReadInt32();

                instance.ZRegionsAddress = new AddressInfo[zCount];
                for (int i = 0; i < instance.ZRegionsAddress.Length; i++)
                {
                    instance.ZRegionsAddress[i] = AddressInfo.GetInstanceFromStream(reader);
                }

                instance.ZLocationAddress = AddressInfo.GetInstanceFromStream(reader);
                instance.LabelInfoAddress = AddressInfo.GetInstanceFromStream(reader);

            }
            return instance;
        }

        public int Sizeof()
        {
            return Sizeof(ZRegionsAddress.Length);
        }

        /// <summary>
        /// With zCount 3 this is five AddressInfo sizes plus the 4-byte count.
        /// </summary>
        public static int Sizeof(int zCount)
        {
            return Marshal.SizeOf(typeof(AddressInfo)) * (2 + zCount) + sizeof(int);
        }

    }
}
