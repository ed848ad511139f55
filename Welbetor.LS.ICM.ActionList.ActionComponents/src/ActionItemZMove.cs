/*
 * Moves the Z motor to the fixed ZPos. Exec converts ZPos to pulses for the current field and
 * sends it with SetMove, and Exec(int) ignores its index.
 */
using System;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Model.Models;

namespace Welbetor.LS.ICM.ActionList.ActionComponents
{
	/// <summary>
	/// Zモーター移動アクションセットメンバーのクラスです。
	/// </summary>
	public class ActionItemZMove : ActionItemZMoveBase
	{
		/// <summary>
		/// Zポジションのプロパティ
		/// </summary>
		/// <returns>Zポジション</returns>
		public ZPosition ZPos 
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
			return Exec();
		}

		/// <summary>
		/// アクションセットメンバー実行メソッドです。
		/// </summary>
		/// <returns><c>ExecResult</c>型の値</returns>
		public override ExecResult Exec()
		{
			// On failure the model's Z position is cleared and the exception is rethrown; on
			// success the same ZPos object is stored in both ZMotorModel and FootPrintCursor.
			try
			{
				// Zモーターに値を設定
				int value = ZPositionMotorWrap.GetValueCurrentField_pulse(ZPos);
				this.DeviceZMotor.SetMove(value);
			}
			catch (Exception e)
			{
				// Z位置情報をNULLにして、再生成させる。
				this.ZMotorModel.CurrentZPosition = null;
				throw e ;
			}
			// Zの位置情報を更新する。
			this.ZMotorModel.CurrentZPosition = ZPos;
			// フットプリントカーソルに最終位置情報を設定する
			this.FootPrintCursor.CurrentZPosition = ZPos;

			// 親クラスの処理を実行
			return base.Exec();
		}
	}
}
