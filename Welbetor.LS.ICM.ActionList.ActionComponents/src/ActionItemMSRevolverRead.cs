/*
 * Reads the revolver's current position number and turns it into the ObjectiveLens now in use.
 * When a temperature control unit is mounted, channel 1's reference is set to that position first.
 * The lens comes from the GetObjectiveLensFromPosNumDelig function, is stored in
 * RevolverModel.CurrentObjectiveLens and is then passed to CurrentObjectiveLensObtained. Any
 * exception in these steps clears the current lens and is replaced by LensNotMountedException.
 */
using System;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.ActionList.ActionComponents
{
    /// <summary>
    /// Carries no message and no inner exception; the revolver read action throws it whenever any
    /// of its steps fails.
    /// </summary>
    public class LensNotMountedException : Exception
    {


        public LensNotMountedException() : base()
        {
        }

    }

    /// <summary>
    /// Ｍｓ回転ナセルの現在位置を取得するアクションアイテム
    /// </summary>
    public class ActionItemMSRevolverRead : ActionItem
    {
        /// <summary>
        /// デジタル番地から対物レンズクラスを取得するストラテジー関数
        /// </summary>
        private Func<int, ObjectiveLens> getObjectiveLensFromPosNumDelig;

        /// <summary>
        /// ＭＳ回転ナセルのモデルクラス
        /// </summary>
        private MSRevolverModel revolverModel;

        /// <summary>
        /// ＭＳ回転ナセルのデバイスクラス
        /// </summary>
        private IMSRevolver deviceMSRevolver;

        /// <summary>
        /// 温度デバイス 
        /// </summary>
        private ITemperature deviceTempetature;

        /// <summary>
        /// ONの時サーモ搭載ユニットと判定する。 
        /// </summary>
        private bool temperatureControlUnitMounted;

        /// <summary>
        /// デジタル番地から対物レンズクラスを取得するストラテジー関数
        /// </summary>
        public Func<int, ObjectiveLens> GetObjectiveLensFromPosNumDelig { get { return this.getObjectiveLensFromPosNumDelig; } set { this.getObjectiveLensFromPosNumDelig = value; } }

        /// <summary>
        /// Called with the lens after RevolverModel is updated; if it is unset, the resulting
        /// NullReferenceException is reported as LensNotMountedException.
        /// </summary>
        public Action<ObjectiveLens> CurrentObjectiveLensObtained { get; set; }

        /// <summary>
        /// ＭＳ回転ナセルのモデルクラス
        /// </summary>
        public MSRevolverModel RevolverModel { get { return this.revolverModel; } set { this.revolverModel = value; } }

        /// <summary>
        /// ＭＳ回転ナセルのデバイスクラス
        /// </summary>
        public IMSRevolver DeviceMSRevolver { get { return this.deviceMSRevolver; } set { this.deviceMSRevolver = value; } }

        /// <summary>
        /// 温度デバイス 
        /// </summary>
        public ITemperature DeviceTempetature { get { return this.deviceTempetature; } set { this.deviceTempetature = value; } }

        /// <summary>
        /// ONの時サーモ搭載ユニットと判定する。 
        /// </summary>
        public bool TemperatureControlUnitMounted { get { return this.temperatureControlUnitMounted; } set { this.temperatureControlUnitMounted = value; } }
    
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public ActionItemMSRevolverRead()
        {
        }

        /// <summary>
        /// アクション
        /// </summary>
        /// <returns></returns>
        public override ExecResult Exec(int index)
        {
            try
            {
                // The raw position number drives both the thermo reference and the lens lookup.
                int posNumDelig = this.DeviceMSRevolver.GetPos();

                // トップ対物レンズのサーモ基準切替
                if (this.temperatureControlUnitMounted)
                {
                    // Reference channel 1 is pointed at the position number read just above.
                    this.deviceTempetature.SetDARefTemperatureChannel(1, posNumDelig);
                } 
            
                // The mapping from position number to lens is left entirely to the injected
                // function.
                ObjectiveLens lens = this.GetObjectiveLensFromPosNumDelig(posNumDelig);

                this.RevolverModel.CurrentObjectiveLens = lens;

                this.CurrentObjectiveLensObtained(lens);
            }
            // レンズ不搭載例外処理
            catch
            {
                // Cleared so the model does not keep the previous lens after a failure.
                this.RevolverModel.CurrentObjectiveLens = null;
                // The original exception is discarded; callers see only this type, whatever
                // actually failed.
                throw new LensNotMountedException();
            }

            // The index argument is not used; the result comes from base.Exec() on success.
            return base.Exec();
        }
    }
}
