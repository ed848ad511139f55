/*
 * Sets up every light source by handing off to a LightSourceInitializer. Exec copies the three
 * devices, LightSourceList and the HasLaserEnhancement and IsStart flags into a new initializer
 * and calls InitializeAllLightSource. The action holds no other state, so those properties must be
 * assigned before Exec, and a fresh initializer is built on each call. Values changed between runs
 * are therefore picked up on the next Exec. Any exception from the initializer is rethrown.
 */
using System;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Model.Models.Function;
using Welbetor.LS.ICM.Models.ModelData.Schema;

namespace Welbetor.LS.ICM.ActionList.ActionComponents
{
    /// <summary>
    /// 光源設定を初期化するアクションアイテム
    /// </summary>
    public class ActionItemLightSourceInitializer : ActionItem
    {
        /// <summary>
        /// 光源初期設定パラメータ
        /// </summary>
        private LightSourceList lightSourceList;

        /// <summary>
        /// レーザーエンファンス搭載機種かどうか
        /// </summary>
        public bool HasLaserEnhancement { get; set; } = false;

        /// <summary>
        /// 光源照射フラグ
        /// </summary>
        public bool IsStart { get; set; } = false;

        /// <summary>
        /// ユーティリティデバイスクラス
        /// </summary>
        public IUtility DeviceUtility { get; set; }

        /// <summary>
        /// ビームデバイスクラス
        /// </summary>
        public IBeam DeviceBeam { get; set; }

        /// <summary>
        /// 透過光源
        /// </summary>
        public IBrightField DeviceBF { set; get; }

        /// <summary>
        /// 光源初期設定パラメータ
        /// </summary>
        public LightSourceList LightSourceList
        {
            get
            {
                return this.lightSourceList;
            }
            set { this.lightSourceList = value; }
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public ActionItemLightSourceInitializer()
        {

        }

        /// <summary>
        /// 光源設定を初期化
        /// </summary>
        /// <returns></returns>
        public override ExecResult Exec(int index)
        {
            // Because the initializer is built here on each call, it always gets the current
            // property values.
            try
            {
                //光源初期設定クラスを呼び出し
                LightSourceInitializer lightSourceInitializer = new LightSourceInitializer()
                {
                    DeviceBeam = this.DeviceBeam,
                    DeviceBF = this.DeviceBF,
                    DeviceUtility = this.DeviceUtility,
                    LightSourceList = this.LightSourceList,
                    HasLaserEnhancement = this.HasLaserEnhancement,
                    IsStart = this.IsStart
                };
                //すべての光源初期設定
                lightSourceInitializer.InitializeAllLightSource();
            }
            catch (Exception ex)
            {
                // Exceptions are rethrown rather than turned into an ExecResult.
                throw ex;
            }
            // The index argument is not used; the result comes from base.Exec() on success.
            return base.Exec();
        }

    }
}
