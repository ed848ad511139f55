using System;
using System.Runtime.InteropServices;
using Welbetor.LS.ICM.ImageLib.ImageProcessingLib.DPCCreatorLoader;
using Xunit;

namespace ICM.Tests.ImageLib
{
    /// <summary>
    /// The DPC image made from a bright-field image above and one below focus, and its 16-bit form
    /// for display (the DPC channel's images).
    /// </summary>
    public class DPCCreatorWrapperTests
    {
        [Fact]
        public void TopBrighterThanBottom_GivesPositivePhaseShownAboveMidGray()
        {
            ushort[] top = { 300, 100, 200, 200 };
            ushort[] bottom = { 100, 300, 200, 200 };
            IntPtr t = Alloc(top), b = Alloc(bottom), f = Marshal.AllocHGlobal(16), u = Marshal.AllocHGlobal(8);
            try
            {
                DPCCreatorWrapper.CreateDPCImage(t, b, f, 2, 2, 4, 8, 0, 1, 0);
                var dpc = new float[4];
                Marshal.Copy(f, dpc, 0, 4);
                Assert.Equal(new[] { 0.5f, -0.5f, 0f, 0f }, dpc);

                DPCCreatorWrapper.ConvertImageFolatToUshort(f, u, 2, 2, 8, 4, 0.5f, 1);
                var shown = new short[4];
                Marshal.Copy(u, shown, 0, 4);
                Assert.Equal(new ushort[] { 65535, 1, 32768, 32768 }, Array.ConvertAll(shown, v => (ushort)v));
            }
            finally
            {
                foreach (var p in new[] { t, b, f, u })
                {
                    Marshal.FreeHGlobal(p);
                }
            }
        }

        private static IntPtr Alloc(ushort[] pixels)
        {
            IntPtr p = Marshal.AllocHGlobal(pixels.Length * 2);
            Marshal.Copy(Array.ConvertAll(pixels, v => (short)v), 0, p, pixels.Length);
            return p;
        }
    }
}
