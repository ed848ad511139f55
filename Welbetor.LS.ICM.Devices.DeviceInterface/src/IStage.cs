using System.Collections.Generic;

namespace Welbetor.LS.ICM.Devices.DeviceInterface
{
    /// <summary>
    /// XY ステージへのインターフェース。ch は 0 が XY 両軸、1 が X、2 が Y。
    /// </summary>
    public interface IStage
    {
        /// <summary>
        /// 現在位置[pulse]を読む(ch 0 なら X, Y の順)。
        /// </summary>
        List<int> GetMove(int ch);

        /// <summary>
        /// 絶対位置[pulse]へ移動する(ch 0 なら X, Y の順)。
        /// </summary>
        void SetMove(int ch, params int[] pulses);

        /// <summary>
        /// 相対移動する[pulse]。
        /// </summary>
        void SetMovePlus(int ch, params int[] pulses);

        /// <summary>
        /// 現在のティーチング位置を読む。
        /// </summary>
        IStage_Pos GetPos(int ch);

        /// <summary>
        /// ティーチング位置へ移動する。
        /// </summary>
        void SetPos(int ch, IStage_Pos pos);

        /// <summary>
        /// 速度段階を読む。
        /// </summary>
        int GetSpeed(int ch);

        /// <summary>
        /// 速度段階を設定する。
        /// </summary>
        void SetSpeed(int ch, int speed);

        /// <summary>
        /// ティーチング位置 posNum の座標[pulse]を読む。
        /// </summary>
        List<int> GetTeachingPos(int ch, int posNum);

        /// <summary>
        /// true の間、速度の設定値を覚えて、同じ値なら送らない。
        /// </summary>
        bool IsCachedStageSpeed { get; set; }
    }
}
