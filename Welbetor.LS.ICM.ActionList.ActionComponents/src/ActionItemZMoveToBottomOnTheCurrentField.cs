/*
 * Moves Z to the start position of the current field's stack and records that position. The target
 * defaults to 0 µm, or to half the Z setting's Range when a single slice is measured without soft
 * focus. With backlash control on, the motor first goes to the target minus ZBackDistance_pulse.
 */
using System;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Model.Models;

namespace Welbetor.LS.ICM.ActionList.ActionComponents
{
	/// <summary>
	/// Zモーター移動（カレント視野底辺へ）アクションセットメンバーのクラスです。
	/// </summary>
	public class ActionItemZMoveToBottomOnTheCurrentField : ActionItemZMoveBase
	{
		/// <summary>
		/// アクションセットメンバー実行メソッドです。
		/// </summary>
		/// <returns><c>ExecResult</c>型の値</returns>
		public override ExecResult Exec( int index )
		{
			ZPosition position = new ZPosition() { Value_um = decimal.Zero };
			try
			{
				// ベースポジションを、MSで使っているものではなく、ZStackパラメータを使用して取得する
				var zSetting = ( this.FootPrintCursor.CurrentMeasurementSettingSubItem == null ? this.ZSetting : this.FootPrintCursor.CurrentMeasurementSettingSubItem.ZSetting );
				// The Z setting of the cursor's current measurement sub-item takes priority over
				// the local ZSetting; for example, Slices 1 with Range 10 gives 5 µm.
				if ( zSetting.Slices == 1 && !this.FootPrintCursor.IsSoftFocus )
				{
					decimal range = ( FootPrintCursor.CurrentMeasurementSettingSubItem == null ? ZSetting : FootPrintCursor.CurrentMeasurementSettingSubItem.ZSetting ).Range / new decimal( 2 ) ;
					position.Value_um = range;
				}

				// 相対指定 / 位置一致視野開始位置座標位置 [pulse] - バックラッシュ [pulse]
				if ( this.DoZBackLashControl )
				{
					this.DeviceZMotor.SetMove( ZPositionMotorWrap.GetValueCurrentField_pulse( position ) - this.ZBackDistance_pulse );
				}
				// 絶対移動 : 位置一致視野開始位置座標位置[pulse]
				this.DeviceZMotor.SetMove( ZPositionMotorWrap.GetValueCurrentField_pulse( position ) );
			}
			catch ( Exception e )
			{
				// Z位置情報をNULLにして、再生成させる。
				this.ZMotorModel.CurrentZPosition = null;
				throw e ;
			}
			// Zの位置情報を更新する。
			this.ZMotorModel.CurrentZPosition = position;
			// フットプリントカーソルに最終位置情報を設定する
			this.FootPrintCursor.CurrentZPosition = position;

			// 親クラスの処理を実行
			return base.Exec();
		}
	}
}
