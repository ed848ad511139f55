using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Welbetor.LS.ICM.AdjustmentTool.Model;
using Welbetor.LS.ICM.AdjustmentTool.ViewModel;
using Welbetor.LS.ICM.Devices.DevicesCommunication;
using Welbetor.LS.ICM.ImageLib.Images;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Xunit;

namespace ICM.Tests.Tools
{
    /// <summary>
    /// The adjustment tool's models that compute, and its serial communication tool sending
    /// commands through the emulated controller board.
    /// </summary>
    [Collection("Provider")]
    public class AdjustmentToolTests
    {
        [Fact]
        public void Magnification_IsTheMeasuredTickSpanOverTheKnownOne_AndACutTickIsRejected()
        {
            // Dark ticks every 40 px (a darkest row between two dark ones): 5 ticks span 160 px,
            // 104 um at 6.5 um pixels and 10x; the known span is 4 x 25 um.
            var image = new YCVImage(100, 200);
            for (int y = 0; y < image.Height; y++)
            {
                for (int x = 0; x < image.Width; x++)
                {
                    int row = y % 40;
                    image.data[y * image.Width + x] = (ushort)(row == 20 ? 100 : row == 19 || row == 21 ? 150 : 1000);
                }
            }

            Assert.Equal(1.04, MagnificationCalculator.Calc(10, 25, 6.5, image, new Rect(10, 10, 80, 185)), 6);
            Assert.ThrowsAny<Exception>(() => MagnificationCalculator.Calc(10, 25, 6.5, image, new Rect(10, 21, 80, 160)));
        }

        [Fact]
        public void Magnification_FindsTheTicks_OfAnImageWithTwoGrayLevels()
        {
            // Dark ticks of three rows at one gray level every 40 px on a bright background: the
            // threshold must put the dark level itself among the ticks.
            var image = new YCVImage(100, 200);
            for (int y = 0; y < image.Height; y++)
            {
                for (int x = 0; x < image.Width; x++)
                {
                    int row = y % 40;
                    image.data[y * image.Width + x] = (ushort)(row >= 19 && row <= 21 ? 100 : 1000);
                }
            }

            Assert.Equal(1.04, MagnificationCalculator.Calc(10, 25, 6.5, image, new Rect(10, 10, 80, 185)), 6);
        }

        [Fact]
        public void PseudoColor_RunsFromBlueThroughGreenToRed_OverEveryChunk()
        {
            var source = new ushort[100001];
            source[1] = 100;
            source[2] = 128;
            source[100000] = 255;

            byte[] rgb = new PseudoColorConvertor().Convert(source, 0, 255);

            Assert.Equal(source.Length * 3, rgb.Length);
            Assert.Equal(new byte[] { 0, 0, 255 }, rgb.Take(3));
            Assert.Equal(new byte[] { 0, 255, 106 }, rgb.Skip(3).Take(3));
            Assert.Equal(new byte[] { 6, 255, 0 }, rgb.Skip(6).Take(3));
            Assert.Equal(new byte[] { 255, 0, 0 }, rgb.Skip(300000).Take(3));
        }

        [Fact]
        public void PseudoColor_WithAStepCount_PaintsEachBandInOneColour()
        {
            // 0..100 in 5 steps: bands 25 wide, each painted with the colour of its middle.
            var source = new double[,] { { 1, 20, 24, 30 } };

            byte[] rgb = new PseudoColorConvertor().Convert(source, 0, 100, 5);

            Assert.Equal(new byte[] { 0, 127, 255 }, rgb.Take(3));
            Assert.Equal(new byte[] { 0, 127, 255 }, rgb.Skip(3).Take(3));
            Assert.Equal(new byte[] { 0, 127, 255 }, rgb.Skip(6).Take(3));
            Assert.Equal(new byte[] { 0, 255, 125 }, rgb.Skip(9).Take(3));
        }

        /// <summary>
        /// Each line goes out as the command sender's worker sends it (its Start shows a message box
        /// on an empty text, so it needs WPF at run time).
        /// </summary>
        [Fact]
        public void SerialComTool_SendsALineAndShowsTheReply_AndSnapsThroughTheCameraTool()
        {
            var vm = new SerialComToolViewModel(TestSiteEmulatedSerialPort.ICM_MiscDeviceName, "ICM", GasMixerParameter.BaudRateICM,
                TestSiteEmulatedSerialPort.ICM_MiscDeviceName, GasMixerParameter.BaudRateICM, false, true, false, null, Lang.OFF, false);
            try
            {
                var sent = new List<string>();
                var received = new List<string>();
                var snaps = new List<string>();
                vm.AppendStrToSendTB = text => sent.Add(text.Trim());
                vm.AppendStrToRecvTB = text => received.Add(text.Trim());
                vm.CameraSnapSave = (index, name) => { snaps.Add(name + index); return true; };

                vm.Send("BC_INTENSITY,2,35");
                Assert.Equal("SNAP,OK", vm.Send("SNAP,1,beam"));
                vm.Send("BC_INTENSITY,2,?");

                Assert.Equal(new[] { "BC_INTENSITY,2,35", "SNAP,1,beam", "BC_INTENSITY,2,?" }, sent);
                Assert.Contains("35", received[2]);
                Assert.Equal(new[] { "beam1" }, snaps);
                vm.PortNumber = 2;
                Assert.Equal("Port 2 is not open.", vm.Send("BC_INTENSITY,2,?"));
            }
            finally
            {
                vm.Close();
            }
        }
    }
}
