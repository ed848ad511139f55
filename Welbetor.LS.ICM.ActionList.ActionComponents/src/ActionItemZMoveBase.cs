/*
 * Holds the shared inputs of the Z move actions as plain get/set properties over private fields:
 * the backlash switch and distance, the Z motor model and device, the stage model, the footprint
 * cursor and the Z setting. It adds no Exec logic of its own. Subclasses such as ActionItemZMove
 * and ActionItemZMoveToBottomOnTheCurrentField read these properties when they run, so callers
 * must assign the ones a given subclass uses before executing it.
 */
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Model.Models;

namespace Welbetor.LS.ICM.ActionList.ActionComponents
{
	/// <summary>
	/// Zモーター移動アクションセットメンバーのクラスです。
	/// </summary>
    public class ActionItemZMoveBase : ActionItem, IActionItemZMove
    {
		/// <summary>
		/// Zバックラッシュ処理有無プロパティ
		/// </summary>
		/// <value>Zバックラッシュ処理有無</value>
		public bool DoZBackLashControl
		{
			// ActionItemZMoveToBottomOnTheCurrentField reads this to decide whether to make the
			// extra pre-move; ActionItemZMove does not consult it.
			get
			{
				return this.doZBuckRushControl;
			}
            set
            {
				this.doZBuckRushControl = value;
            }
		}

		/// <summary>
		/// Zバックラッシュ処理用移動量[pulse]プロパティ
		/// </summary>
		/// <value>Zバックラッシュ処理用移動量[pulse]</value>
		public int ZBackDistance_pulse
        {
			// Pulses subtracted from the target for the pre-move; for example, a target of 1000
			// with a distance of 20 gives a first move to 980 and then a move to 1000.
			get
			{
				return this.zBuckDistance_pulse;
			}
            set
            {
				this.zBuckDistance_pulse = value;
			}
		}

        /// <summary>
		/// Zモードラプロパティ
		/// </summary>
		/// <value>Zモードラ</value>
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
		/// ステージプロパティ
		/// </summary>
		/// <value>ステージ</value>
		public StageModel StageModel
		{
			get
			{
				return this.stageModel;
			}
            set
            {
				this.stageModel = value;
			}
		}

		/// <summary>
		/// デバイス：Zモータープロパティ
		/// </summary>
		/// <value>デバイス：Zモーター</value>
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
			get
			{
				return this.footPrintCursor;
			}
            set
            {
				this.footPrintCursor = value;
			}
		}

		/// <summary>
		/// Z設定プロパティ
		/// </summary>
		/// <value>Z設定</value>
		public ZSetting ZSetting
		{
			get
			{
				return this.zSetting;
			}
            set
            {
				this.zSetting = value;
			}
		}

		#region Private Field
		//Zバックラッシュ処理有無
		private bool doZBuckRushControl;
		//Zバックラッシュ処理用移動量[pulse]
		private int zBuckDistance_pulse;
		//Zモードラ
		private ZMotorModel zMotorModel;
		//ステージ
		private StageModel stageModel;
		//デバイス：Zモーター
		private IZMotor deviceZMotor;
		//フットプリントカーソル
		private FootPrintCursor footPrintCursor;
		//Z設定
		private ZSetting zSetting;
		#endregion
	}
}
