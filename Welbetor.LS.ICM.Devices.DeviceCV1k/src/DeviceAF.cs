/*
 * Drives the autofocus unit over the serial link. Every property and method becomes one AF_
 * command that carries the channel Ch, read through the inherited QueryInt and written through
 * Write. Integer settings go through the private Get and Set pair, while buffer and result reads
 * add an index or peak number after the channel. Only the LD laser power setter keeps state: it
 * skips a write when caching is on and the same value was last sent.
 */
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DevicesCommunication;

namespace Welbetor.LS.ICM.Devices.DeviceCV1k
{
    /// <summary>
    /// オートフォーカスユニット(AF_* コマンド)。パラメータはチャンネル Ch で送る。
    /// </summary>
    public class DeviceAF : DeviceXXX, IAF
    {
        /// <summary>
        /// 最後に送った LD レーザーの電源(IsCachedAFLDLaserPowerON の間だけ使う)
        /// </summary>
        private bool? cachedLDLaserPower;

        private bool isCachedAFLDLaserPowerON;

        /// <summary>
        /// The public constructor fixes the channel at 0, and only subclasses can choose another.
        /// </summary>
        public DeviceAF(RemoteDeviceSerial remote) : this(remote, 0)
        {
        }

        protected DeviceAF(RemoteDeviceSerial remote, int ch) : base(remote)
        {
            Ch = ch;
        }

        /// <summary>
        /// AF ボードのチャンネル
        /// </summary>
        protected int Ch { get; }

        public int AFGain { get => Get("AF_GAIN"); set => Set("AF_GAIN", value); }

        public int RECLEN { get => Get("AF_RECLEN"); set => Set("AF_RECLEN", value); }

        public int RECTHRESH { get => Get("AF_RECTHRESH"); set => Set("AF_RECTHRESH", value); }

        public int AVRGNUM1 { get => Get("AF_AVRGNUM1"); set => Set("AF_AVRGNUM1", value); }

        public int AVRGNUM2 { get => Get("AF_AVRGNUM2"); set => Set("AF_AVRGNUM2", value); }

        public int CGRANGE { get => Get("AF_CGRANGE"); set => Set("AF_CGRANGE", value); }

        public int CGTHICK { get => Get("AF_CGTHICK"); set => Set("AF_CGTHICK", value); }

        public int OBSOFFSET { get => Get("AF_OBSOFFSET"); set => Set("AF_OBSOFFSET", value); }

        public int PEAKNUM { get => Get("AF_PEAKNUM"); set => Set("AF_PEAKNUM", value); }

        public int RECINTERVAL { get => Get("AF_RECINTERVAL"); set => Set("AF_RECINTERVAL", value); }

        public int SHUTTER { get => Get("AF_SH"); set => Set("AF_SH", value); }

        public int REVISION => Get("AF_REV");

        public int GETBUFLEN => Get("AF_GETBUFLEN");

        public int GETBUFSTART => Get("AF_GETBUFSTART");

        public int GETBUF(int index)
        {
            return QueryInt("AF_GETBUF", Ch, index);
        }

        public int GetAFResult_pulse(int peakNum)
        {
            return QueryInt("AF_GETRESULT", Ch, peakNum);
        }

        public int GetAFResultI(int peakNum)
        {
            return QueryInt("AF_GETRESULTI", Ch, peakNum);
        }

        /// <summary>
        /// Sends mode 2 and then the search upper limit in pulses, after the channel.
        /// </summary>
        public void AF_ExecMode2(int searchTopLimit_pulse)
        {
            Write("AF_EXEC", Ch, 2, searchTopLimit_pulse);
        }

        public bool IsAFLDLaserPowerON
        {
            // Reads the device every time rather than the cache, and any reply other than 1 counts
            // as off.
            get { return Get("AF_LDPOWER") == 1; }
            set
            {
                // The write is skipped only when caching is on and the last sent value matches. A
                // null cache, as after caching is toggled, never matches, so the write goes out.
                // For example, with caching on and true already sent, setting true again sends
                // nothing, while setting false sends.
                if (isCachedAFLDLaserPowerON && cachedLDLaserPower == value)
                {
                    return;
                }
                Set("AF_LDPOWER", value ? 1 : 0);
                // This is recorded even with caching off, but turning caching on clears it first,
                // so a value from before caching was enabled is never compared.
                cachedLDLaserPower = value;
            }
        }

        /// <summary>
        /// 解除すると覚えた電源状態を忘れ、次の設定は必ず送る。
        /// </summary>
        public bool IsCachedAFLDLaserPowerON
        {
            get { return isCachedAFLDLaserPowerON; }
            set
            {
                isCachedAFLDLaserPowerON = value;
                cachedLDLaserPower = null;
            }
        }

        public bool CanShutterOpenControl => true;

        public bool CanShutterCloseControl => true;

        private int Get(string command)
        {
            return QueryInt(command, Ch);
        }

        private void Set(string command, int value)
        {
            Write(command, Ch, value);
        }
    }
}
