/*
 * Keeps one opened DCAM handle together with its channels, each built from that same handle and
 * buffer count. Grab-thread, start/stop and latest-frame calls go to the channel picked by index.
 * Overloads without an index act on channel 0, which is the only channel when the two-argument
 * constructor is used.
 */
namespace Welbetor.LS.ICM.ImageLib.CaptureDevice.FrameGrabber.Dcam
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// オープンしたDCAMデバイスとそのチャンネルを保持する
    /// </summary>
    internal class DcamDevice
    {
        public string boardName;
        public int nBoardID;
        public IntPtr pHandle;
        /// <summary>
        /// The list position equals the channel index given to DcamChannel, so an nChannelID
        /// outside 0 to count-1 throws ArgumentOutOfRangeException from the list indexer.
        /// </summary>
        public List<DcamChannel> channel;

        public DcamDevice(IntPtr hDevice, int bufcount)
        {
            InitInstance(hDevice, 1, bufcount);
        }

        public DcamDevice(IntPtr hDevice, int nChannel, int bufcount)
        {
            InitInstance(hDevice, nChannel, bufcount);
        }

        private void InitInstance(IntPtr hDevice, int nChannel, int bufcount)
        {
            pHandle = hDevice;
            // The capacity is preset to nChannel; with nChannel 0 no channel is created and every
            // channel-indexed call throws.
            channel = new List<DcamChannel>(nChannel);
            for (int iChannel = 0; iChannel < nChannel; iChannel++)
            {
                channel.Add(new DcamChannel(hDevice, iChannel, bufcount));
            }
        }

        public void CreateGrabberThread()
        {
            CreateGrabberThread(0);
        }

        public void CreateGrabberThread(int nChannelID)
        {
            channel[nChannelID].CreateGrabberThread(true);
        }

        public void ExitGrabberThread()
        {
            ExitGrabberThread(0);
        }

        public void ExitGrabberThread(int nChannelID)
        {
            channel[nChannelID].ExitGrabberThread();
        }

        public int GrabStart(int nChannelID, int nInputNum)
        {
            return channel[nChannelID].GrabStart(nInputNum);
        }

        public int GrabStart(int nChannelID)
        {
            return channel[nChannelID].GrabStart();
        }

        public int GrabStop(int nChannelID)
        {
            return channel[nChannelID].GrabStop();
        }

        public DCAMBUF_FRAME GetLatestFrame(int nChannelID)
        {
            return channel[nChannelID].GetLatestFrame();
        }
    }
}
