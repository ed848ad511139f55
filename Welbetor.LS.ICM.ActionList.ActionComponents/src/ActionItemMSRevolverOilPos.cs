/*
 * Switches the motorized revolver for oil immersion use. Exec(int) derives a revolver motor slot
 * from the current objective's RevolverPosition, sends the Z motor to its oil position and then
 * moves the revolver. If either device call throws, the revolver model's current objective is
 * cleared and the exception is rethrown; only on success does it reach the base Exec.
 */
using System;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.Devices.DeviceInterface;

namespace Welbetor.LS.ICM.ActionList.ActionComponents
{
	/// <summary>
	/// オイル使用レボルバー切り替えアクションセットメンバーのクラスです。
	/// </summary>
	public class ActionItemMSRevolverOilPos : ActionItem
	{
		/// <summary>
		/// 対物レンズプロパティ
		/// </summary>
		/// <value>対物レンズ</value>
		public ObjectiveLens ObjectiveLens
		{
			get
			{
				return this.objectiveLens;
			}
            set
            {
				this.objectiveLens = value;
			}
		}

		/// <summary>
		/// レボルバープロパティ
		/// </summary>
		/// <value>レボルバー</value>
		public MSRevolverModel RevolverModel
		{
			get
			{
				return this.revolverModel;
			}
            set
            {
				this.revolverModel = value;
			}
		}

		/// <summary>
		/// レボルバーデバイスプロパティ
		/// </summary>
		/// <value>レボルバーデバイス</value>
		public IMSRevolver DeviceMSRevolver
		{
			get
			{
				return this.deviceMSRevolver;
			}
            set
            {
				this.deviceMSRevolver = value;
			}
		}

		/// <summary>
		/// Zモーターデバイスプロパティ
		/// </summary>
		/// <value>Zモーターデバイス</value>
		public IZMotor DeviceZMotor
		{
			get
			{
				return this.deviceZMotor;
			}
            set
            {
				this.deviceZMotor = value;
			}
		}

		#region Private Field
		//対物レンズ
		private ObjectiveLens objectiveLens;
		//レボルバー
		private MSRevolverModel revolverModel;
		//レボルバーデバイス
		private IMSRevolver deviceMSRevolver;
		//Zモーターデバイス
		private IZMotor deviceZMotor;
		#endregion

        public ActionItemMSRevolverOilPos() : base()
        {
        }

		/// <summary>
		/// アクションセットメンバー実行メソッドです。
		/// </summary>
		/// <returns><c>ExecResult</c>型の値</returns>
		public override ExecResult Exec(int index)
		{
			// レンズの現在位置プラス3しレボルバーの移動数で割った余りがレンズの動く量となるためその計算を行います
			int motorIndex = ( this.ObjectiveLens.RevolverPosition.Value + 3 ) % 6 ;
			// レボルバーが１つ目の位置へいく場合は０が返ってくるため6に変更しておきます
			if ( motorIndex == 0 )
			{
				// Worked values: position 1 gives 4, 2 gives 5, 3 gives 6 % 6 = 0 and so becomes
				// 6, 4 gives 1, 5 gives 2 and 6 gives 3, so positions 1 to 6 always land on slots
				// 1 to 6.
				motorIndex = 6 ;
			}
			// The Z motor is moved to IZMotor_Pos.Oil before the revolver turns; the index
			// argument plays no part.
			try
			{
				// Zモーター：液浸位置
				this.DeviceZMotor.SetPos( IZMotor_Pos.Oil );
				//レボルバーを変更
				this.DeviceMSRevolver.SetPos( motorIndex );
			}
			catch (Exception e)
			{
				// 対物レンズ情報をNULLにして、再生成させる。
				this.RevolverModel.CurrentObjectiveLens = null;
				throw e ;
			}
			return base.Exec();
		}
	}
}
