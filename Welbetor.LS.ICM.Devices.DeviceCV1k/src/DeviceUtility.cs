/*
 * Queries and sets system-wide items of the unit with SYS_ commands. These cover version, serial
 * and product strings, interrupt and interlock state, door lock, laser type and thresholds, motor
 * and objective lens pulse settings, incubator type, and memory load or save. Whole-unit items use
 * the channel Ch, which the public constructor sets to 0, while per-laser, per-motor and per-lens
 * items take the caller's number in its place. The laser type checks compare a type already read
 * with GetLaserType against constants rather than querying again.
 */
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DevicesCommunication;

namespace Welbetor.LS.ICM.Devices.DeviceCV1k
{
    /// <summary>
    /// ユーティリティ(SYS_* コマンド)。装置全体の項目はチャンネル Ch で送る。
    /// </summary>
    public class DeviceUtility : DeviceXXX, IUtility
    {
        /// <summary>レーザー未搭載の種類番号</summary>
        public const int LaserTypeNone = 0;

        /// <summary>電源のオン/オフで出力を切り替える旧型レーザーの種類番号</summary>
        public const int LaserTypeLegacy = 1;

        public DeviceUtility(RemoteDeviceSerial remote) : this(remote, 0)
        {
        }

        protected DeviceUtility(RemoteDeviceSerial remote, int ch) : base(remote)
        {
            Ch = ch;
        }

        /// <summary>
        /// 装置全体の項目のチャンネル
        /// </summary>
        protected int Ch { get; }

        public string GetSystemVersion()
        {
            return QueryString("SYS_VER", Ch);
        }

        public string GetSn()
        {
            return QueryString("SYS_SN", Ch);
        }

        public string GetProductID()
        {
            return QueryString("SYS_PRODUCTID", Ch);
        }

        public string GetDmName(int ch)
        {
            return QueryString("SYS_DMNAME", ch);
        }

        public int GetINT(int timeout_ms)
        {
            // Goes through Remote.SendBaseCommand instead of QueryInt so that the caller's timeout
            // in milliseconds applies to this query. Only the first reply value is parsed.
            RemoteDeviceBaseCommandResult result;
            Remote.SendBaseCommand(out result, "SYS_INT", timeout_ms, Ch, QUERY);
            return ParseInt(result.Value(0));
        }

        public void SetINT(int value)
        {
            Write("SYS_INT", Ch, value);
        }

        public int GetInterlock()
        {
            return QueryInt("SYS_INTERLOCK", Ch);
        }

        public virtual bool GetIsDoorLocked()
        {
            // Only a reply of exactly 1 counts as locked.
            return QueryInt("SYS_DOORLOCK", Ch) == 1;
        }

        public virtual void SetIsDoorLocked(bool isLocked)
        {
            Write("SYS_DOORLOCK", Ch, isLocked ? 1 : 0);
        }

        /// <summary>
        /// Virtual, like the door lock and threshold methods, so a subclass can replace how these
        /// values are reached.
        /// </summary>
        public virtual int GetLaserType(int ch)
        {
            return QueryInt("SYS_LASERTYPE", ch);
        }

        /// <summary>
        /// These are pure comparisons with no device traffic; pass the value from GetLaserType,
        /// where 1 is legacy and 0 is none.
        /// </summary>
        public bool IsLaserNone(int laserType)
        {
            return laserType == LaserTypeNone;
        }

        public bool IsLegacyTypeLaser(int laserType)
        {
            return laserType == LaserTypeLegacy;
        }

        public virtual int GetLaserThreshH(int ch)
        {
            return QueryInt("SYS_LASERTHRESHH", ch);
        }

        public virtual int GetLaserThreshL(int ch)
        {
            return QueryInt("SYS_LASERTHRESHL", ch);
        }

        public virtual void SetLaserThreshH(int ch, int value)
        {
            Write("SYS_LASERTHRESHH", ch, value);
        }

        public virtual void SetLaserThreshL(int ch, int value)
        {
            Write("SYS_LASERTHRESHL", ch, value);
        }

        public int GetMotorExist(int motorNo)
        {
            return QueryInt("SYS_MOTOREXIST", motorNo);
        }

        /// <summary>
        /// Sends the axis and the position number as two parameters, and the setter adds the pulse
        /// count as a third.
        /// </summary>
        public int GetMotorPosPulse(int axis, int posNum)
        {
            return QueryInt("SYS_MOTORPOSPULSE", axis, posNum);
        }

        public void SetMotorPosPulse(int axis, int posNum, int pulse)
        {
            Write("SYS_MOTORPOSPULSE", axis, posNum, pulse);
        }

        /// <summary>
        /// The lens getters and setters pass the lens number as the channel, with the pulse value
        /// after it on writes.
        /// </summary>
        public int GetObjLensObsPlus(int lens)
        {
            return QueryInt("SYS_OBJOBSPULSE", lens);
        }

        public void SetObjLensObsPlus(int lens, int pulse)
        {
            Write("SYS_OBJOBSPULSE", lens, pulse);
        }

        public int GetObjLensOffsetX(int lens)
        {
            return QueryInt("SYS_OBJOFFSETX", lens);
        }

        public int GetObjLensOffsetY(int lens)
        {
            return QueryInt("SYS_OBJOFFSETY", lens);
        }

        public void SetObjLensOffsetX(int lens, int pulse)
        {
            Write("SYS_OBJOFFSETX", lens, pulse);
        }

        public void SetObjLensOffsetY(int lens, int pulse)
        {
            Write("SYS_OBJOFFSETY", lens, pulse);
        }

        public int GetStageIncubatorType()
        {
            return QueryInt("SYS_SITYPE", Ch);
        }

        public int GetStageIncubatorTempTableType()
        {
            return QueryInt("SYS_SITBLTYPE", Ch);
        }

        public void SetTCUnitExist(int exist)
        {
            Write("SYS_TCUNITEXIST", Ch, exist);
        }

        public void LoadMemory()
        {
            // Load and save carry only the channel, with no value after it.
            Write("SYS_LOADMEM", Ch);
        }

        public void SaveMemory()
        {
            Write("SYS_SAVEMEM", Ch);
        }
    }
}
