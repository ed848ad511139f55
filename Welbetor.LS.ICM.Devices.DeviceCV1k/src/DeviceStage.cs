/*
 * Drives the XY stage with ST_ commands addressed by axis channel: moves by pulse lists, named
 * positions, speeds and teaching positions. SetSpeed keeps a per-channel record of the last speed
 * sent and, while caching is on, skips writes that would repeat it. Toggling caching clears every
 * record.
 */
using System.Collections.Generic;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DevicesCommunication;

namespace Welbetor.LS.ICM.Devices.DeviceCV1k
{
    /// <summary>
    /// XY ステージ(ST_* コマンド)。ch は 0 が XY 両軸、1 が X、2 が Y。
    /// </summary>
    public class DeviceStage : DeviceXXX, IStage
    {
        /// <summary>
        /// 軸ごとに最後に送った速度(IsCachedStageSpeed の間だけ使う)
        /// </summary>
        private readonly Dictionary<int, int> cachedSpeeds = new Dictionary<int, int>();

        private bool isCachedStageSpeed;

        public DeviceStage(RemoteDeviceSerial remote) : base(remote)
        {
        }

        public List<int> GetMove(int ch)
        {
            return QueryInts("ST_MOVE", ch);
        }

        public void SetMove(int ch, params int[] pulses)
        {
            Write("ST_MOVE", ch, Box(pulses));
        }

        public void SetMovePlus(int ch, params int[] pulses)
        {
            Write("ST_MOVE+", ch, Box(pulses));
        }

        public IStage_Pos GetPos(int ch)
        {
            // The integer reply is cast to IStage_Pos without checking that it names a defined
            // member.
            return (IStage_Pos)QueryInt("ST_POS", ch);
        }

        public void SetPos(int ch, IStage_Pos pos)
        {
            Write("ST_POS", ch, (int)pos);
        }

        public int GetSpeed(int ch)
        {
            return QueryInt("ST_SPEED", ch);
        }

        public void SetSpeed(int ch, int speed)
        {
            int cached;
            // For example, with caching on, SetSpeed(1, 500) writes and a second SetSpeed(1, 500)
            // returns early. SetSpeed(2, 500) still writes, because each channel is tracked
            // separately.
            if (isCachedStageSpeed && cachedSpeeds.TryGetValue(ch, out cached) && cached == speed)
            {
                return;
            }
            Write("ST_SPEED", ch, speed);
            cachedSpeeds[ch] = speed;
        }

        public List<int> GetTeachingPos(int ch, int posNum)
        {
            return QueryInts("ST_TEHCHINGPOS", ch, posNum);
        }

        /// <summary>
        /// 解除すると覚えた速度を忘れ、次の設定は必ず送る。
        /// </summary>
        public bool IsCachedStageSpeed
        {
            get { return isCachedStageSpeed; }
            set
            {
                isCachedStageSpeed = value;
                cachedSpeeds.Clear();
            }
        }

        private static object[] Box(int[] values)
        {
            // An int[] is not an object[], because array covariance does not cover value types, so
            // each pulse is boxed into a new array. An empty input yields an empty array.
            var boxed = new object[values.Length];
            values.CopyTo(boxed, 0);
            return boxed;
        }
    }
}
