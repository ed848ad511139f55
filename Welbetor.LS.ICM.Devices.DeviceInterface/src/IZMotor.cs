namespace Welbetor.LS.ICM.Devices.DeviceInterface
{
    /// <summary>
    /// Z(フォーカス)モーターへのインターフェース
    /// </summary>
    public interface IZMotor
    {
        /// <summary>
        /// 位置指定の簡易版(初期位置と最初の測定位置)
        /// </summary>
        enum Z_Pos
        {
            INITIAL = IZMotor_Pos.UP,
            FIRST = IZMotor_Pos.FIRST_POS,
        }

        /// <summary>
        /// 現在位置[pulse]を読む。
        /// </summary>
        int GetMove();

        /// <summary>
        /// 絶対位置[pulse]へ移動する。
        /// </summary>
        void SetMove(int pulse);

        /// <summary>
        /// 相対移動する[pulse]。
        /// </summary>
        void SetMovePlus(int pulse);

        /// <summary>
        /// ティーチング位置へ移動する。
        /// </summary>
        void SetPos(IZMotor_Pos pos);

        /// <summary>
        /// 初期位置または最初の測定位置へ移動する。
        /// </summary>
        void SetPos(Z_Pos pos);

        /// <summary>
        /// 速度段階を設定する。
        /// </summary>
        void SetSpeed(int speed);
    }
}
