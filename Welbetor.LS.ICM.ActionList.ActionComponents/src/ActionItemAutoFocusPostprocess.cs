/*
 * Ends an autofocus step inside an action sequence. When IsAFExecEnabled is true, Exec either
 * closes the autofocus shutter or, on hardware without shutter close control, switches the
 * autofocus laser off, and then hands over to the base ActionItem.Exec. The caller sets both
 * device properties before Exec runs, and DeviceZMotor is only stored here.
 */
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.Devices.DeviceInterface;

namespace Welbetor.LS.ICM.ActionList.ActionComponents
{
	/// <summary>
	/// オートフォーカス事後処理アクションセットメンバーのクラスです。
	/// </summary>
	public class ActionItemAutoFocusPostprocess : ActionItem
	{
		/// <summary>
		/// Zモータープロパティ
		/// </summary>
		/// <value>Zモーター</value>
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

		/// <summary>
		/// オートフォーカスプロパティ
		/// </summary>
		/// <value>オートフォーカス</value>
		public IAF DeviceAF
		{
			get
			{
				return this.deviceAF;
			}
      set
      {
				this.deviceAF = value;
			}
		}

		/// <summary>
		/// Plain flag read once per Exec; when it is false, Exec touches no device at all.
		/// </summary>
		public bool IsAFExecEnabled
		{
			get;
      set;
		}

		/// <summary>
		/// アクションセットメンバー実行メソッドです。
		/// </summary>
		/// <returns><c>ExecResult</c>型の値</returns>
		public override ExecResult Exec(int index)
		{
			return this.Exec();
		}

		/// <summary>
		/// アクションセットメンバー実行メソッドです。
		/// </summary>
		/// <returns><c>ExecResult</c>型の値</returns>
		public override ExecResult Exec()
		{
      if ( this.IsAFExecEnabled )
      {
        IAF AF = DeviceAF;
        if ( AF.CanShutterCloseControl )
        {
          AF.SHUTTER = 0 ;
        }
        else
        {
          AF.IsAFLDLaserPowerON = false ;
        }
      }

			return base.Exec();
		}

		#region Private Field
		//Zモーター
		private IZMotor deviceZMotor;
		//オートフォーカス
		private IAF deviceAF;
		#endregion
	}
}
