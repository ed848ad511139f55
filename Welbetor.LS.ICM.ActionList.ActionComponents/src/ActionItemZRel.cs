/*
 * Steps the Z motor one slice at a time through a stack, with the slice index passed to Exec(int).
 * Index 0 leaves the motor where it is and only labels the current position as slice 1. Each later
 * index moves by a step height in pulses, updates the model's position by the matching micrometres
 * and labels it index + 1. The position objects are shared between ZMotorModel and
 * FootPrintCursor.
 */
using System;
using Welbetor.LS.ICM.Models.ModelData.Primitive;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Model.Models;

namespace Welbetor.LS.ICM.ActionList.ActionComponents
{
	/// <summary>
	/// Zモーター移動（相対）アクションセットメンバーのクラスです。
	/// </summary>
	public class ActionItemZRel : ActionItem
	{
		/// <summary>
		/// スライスの数（LensWizard）
		/// </summary>
		/// <value>スライスの数（LensWizard）</value>
		public int NumberOfSlices
		{
			get
			{
				return this.numberOfSlices;
			}
            set
            {
				this.numberOfSlices = value;
			}
		}

		/// <summary>
		/// ステップ高さ（LensWizard）
		/// </summary>
		/// <value>ステップ高さ（LensWizard）</value>
		public int Stepheight
		{
			get
			{
				return this.stepheight;
			}
            set
            {
				this.stepheight = value;
			}
		}

		/// <summary>
		/// Zモータープロパティ
		/// </summary>
		/// <value>Zモーター</value>
		public ZMotorModel ZMotorModel
		{
			get
			{
				return this.zMotorModel;
			}
            set
            {
				this.zMotorModel = value;
			}
		}

		/// <summary>
		/// デバイスのZモーター
		/// </summary>
		/// <value>デバイスのZモーター</value>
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
		/// フットプリントカーソルプロパティ
		/// </summary>
		/// <value>フットプリントカーソル</value>
		public FootPrintCursor FootPrintCursor
		{
			get;
			set;
		}
		#region Private Field
		//スライスの数（LensWizard）
		private int numberOfSlices;
		//ステップ高さ（LensWizard）
		private int stepheight;
		//Zモータープロパティ
		private ZMotorModel zMotorModel;
		//デバイスのZモーター
		private IZMotor deviceZMotor;
		#endregion

        public ActionItemZRel() : base()
        {
        }

		/// <summary>
		/// アクションセットメンバー実行メソッドです。
		/// </summary>
		/// <returns><c>ExecResult</c>型の値</returns>
		public override ExecResult Exec(int index)
		{
			// The slice limit is the sub-item's Slices when a sub-item exists and soft focus is
			// off, and NumberOfSlices otherwise; the index may equal the limit, so with 5 slices
			// indexes 0 to 5 pass and 6 throws.
			if ( ( this.FootPrintCursor.CurrentMeasurementSettingSubItem != null && !this.FootPrintCursor.IsSoftFocus ? this.FootPrintCursor.CurrentMeasurementSettingSubItem.ZSetting.Slices : this.NumberOfSlices ) < index )
			{
				throw new ArgumentOutOfRangeException( "ActionItemZRel in Exec-> " );
			}
			else if ( index == 0 )
			{
				this.FootPrintCursor.Z = index + 1;
				// The existing position object is renamed in place, so anything already holding it
				// also sees the new name.
				ZPosition position = ( ZPosition )this.ZMotorModel.CurrentZPosition;
				position.Name = this.FootPrintCursor.Z.ToString();
				this.FootPrintCursor.CurrentZPosition = position;
        this.ZMotorModel.CurrentZPosition = position;
			}
			else
			{
				int zsteps ;
				// Unlike the limit check, the choice of step source depends only on whether a
				// sub-item exists, not on soft focus.
				if ( this.FootPrintCursor.CurrentMeasurementSettingSubItem != null )
				{
					// 全周測定はCurrentMeasurementSettingSubItemで行うので、ここでLensWizard適用版のStepHeightを取得してくる必要がある。
					zsteps = ZPositionMotorWrap.GetStepHeight_pulse( FootPrintCursor.CurrentMeasurementSettingSubItem.ZSetting );
				}
				else
				{
					// 非全周
					zsteps = this.Stepheight ;
				}
				// 相対移動
				try
				{
					this.DeviceZMotor.SetMovePlus( zsteps );
				}
				catch ( Exception e )
				{
					// Z位置情報をNULLにして、再生成させる。
					this.ZMotorModel.CurrentZPosition = null ;
					throw e ;
				}

				// x[μm/pls] * zsteps[pls]
				ZPosition newPosition = ( ZPosition )( ( ZPosition )this.zMotorModel.CurrentZPosition ).Clone();
				// Cloning leaves the previous object unchanged; for example, if MicronParPulse is
				// 0.1, 50 pulses raise 12 µm to 17 µm.
				newPosition.Value_um = newPosition.Value_um + ZPositionMotorWrap.MicronParPulse * zsteps;
				this.ZMotorModel.CurrentZPosition = newPosition;
				// Index 2 labels the new position "3"; the name is set after the object is stored,
				// on the same instance the model now holds.
				this.FootPrintCursor.Z = index + 1;
				newPosition.Name = this.FootPrintCursor.Z.ToString();
				// フットプリントカーソルに最終位置情報を設定する
				this.FootPrintCursor.CurrentZPosition = newPosition;
			}
			
			return base.Exec();
		}
	}
}
