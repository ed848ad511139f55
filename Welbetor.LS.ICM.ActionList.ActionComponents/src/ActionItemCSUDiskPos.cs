using System;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.Devices.DeviceInterface;

namespace Welbetor.LS.ICM.ActionList.ActionComponents
{
	/// <summary>
	/// CSUディスクポジション変更アクションセットメンバーのクラスです。
	/// </summary>
	public class ActionItemCSUDiskPos : ActionItem
	{
		/// <summary>
		/// ピンハイディスクプロパティ
		/// </summary>
		/// <value>ピンハイディスク</value>
		public PinholeDiskModel PinholeDiskModel
		{
			get;
      set;
		}

		/// <summary>
		/// CSUデバイスプロパティ
		/// </summary>
		/// <value>CSUデバイス</value>
		public ICSU DeviceCSU
		{
			get;
			set;
		}

		/// <summary>
		/// ピンホールディスクプロパティ
		/// </summary>
		/// <value>ピンホールディスク</value>
		public PinholeDisk NewPinholeDisk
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
			// The index is ignored.
			return Exec();
		}

		/// <summary>
		/// アクションセットメンバー実行メソッドです。
		/// </summary>
		/// <returns><c>ExecResult</c>型の値</returns>
		public override ExecResult Exec()
		{
			try
			{
				//CSUディスクのポジションを変更
				DeviceCSU.SetDiskPos( NewPinholeDisk.PositionNumber ) ;
				//CSUディスクモデルに変更されたピンホールディスクを設定
				PinholeDiskModel.CurrentPinholeDiskPosition = NewPinholeDisk ;
			}
			catch (Exception ex)
			{
				// ピンホール情報をNULLにして、再生成させる。
				this.PinholeDiskModel.CurrentPinholeDiskPosition = null ;
				// An inner exception, when present, is rethrown in place of the wrapper.
				throw ex.InnerException ?? ex ;
			}
			//親クラスの処理を実行
			return base.Exec();
		}
	}
}
