/*
 * Prepares the autofocus device before a measurement step. Exec first asks the HasAFParamInvalid
 * delegate and, if it reports a problem, runs a newly built ActionItemSendAutoFocusParams to send
 * the parameters again. Then, if the IsAFExecEnabled delegate returns true, it turns the autofocus
 * laser on and opens the shutter where the hardware allows it, and finally returns the base
 * result. The caller must assign both delegates and the device and model properties beforehand,
 * because Exec invokes them without null checks.
 */
using System;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Model.Models;

namespace Welbetor.LS.ICM.ActionList.ActionComponents
{
	/// <summary>
	/// オートフォーカス事前処理アクションセットメンバーのクラスです。
	/// </summary>
	public class ActionItemAutoFocusPrepare : ActionItem
	{
        public ActionItemAutoFocusPrepare() : base()
		{
		}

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
		/// オートフォーカスのパラメータに不正が含まれるかを判定する処理。
		/// </summary>
		public Func<bool> HasAFParamInvalid
		{
			get;
      set;
		}

		/// <summary>
		/// Unlike the bool flag on the postprocess action, this is a delegate evaluated when Exec
		/// runs, so the decision reflects state at that moment; an unassigned delegate makes Exec
		/// throw NullReferenceException.
		/// </summary>
		public Func<bool> IsAFExecEnabled
		{
			get;
      set;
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
    /// 対物プロパティ
    /// </summary>
    /// <value>対物</value>
		public MSRevolverModel MSRevolverModel
		{
			get
			{
				return this.msRevolverModel;
			}
            set
            {
				this.msRevolverModel = value;
			}
		}

    /// <summary>
    /// SettingsProvider プロパティ
    /// </summary>
    /// <value>SettingsProvider</value>
		public SettingProvider SettingProvider
		{
			get
			{
				return this.settingProvider;
			}
            set
            {
				this.settingProvider = value;
			}
		}

    /// <summary>
    /// MeasurementContext プロパティ
    /// </summary>
    /// <value>MeasurementContext</value>
		public MeasurementContext MeasurementContext
		{
			get
			{
				return this.measurementContext;
			}
            set
            {
				this.measurementContext = value;
			}
		}

    /// <summary>
    /// EquipmentProvider プロパティ
    /// </summary>
    /// <value>EquipmentProvider</value>
		public EquipmentProvider EquipmentProvider
		{
			get
			{
				return this.equipmentProvider;
			}
      set
      {
				this.equipmentProvider = value;
			}
		}

    #region Private Field
    //Zモーター
    private IZMotor deviceZMotor;
    //オートフォーカス
    private IAF deviceAF;
    //ステージ
    private StageModel stageModel;
    //対物
    private MSRevolverModel msRevolverModel;
    private SettingProvider settingProvider;
    private MeasurementContext measurementContext;
    private EquipmentProvider equipmentProvider;
    #endregion

    private ActionItemSendAutoFocusParams actSendAFParams;

    /// <summary>
    /// Each read builds a new ActionItemSendAutoFocusParams from the current property values, so
    /// changes made to DeviceAF or the models after construction are picked up; the field only
    /// keeps the most recent instance.
    /// </summary>
    private ActionItemSendAutoFocusParams ActSendAFParams
    {
      get
      {
        this.actSendAFParams = new ActionItemSendAutoFocusParams()
        {
          DeviceAF = this.DeviceAF,
          MSRevolverModel = this.MSRevolverModel,
          StageModel = this.StageModel,
          MeasurementContext = this.MeasurementContext,
          EquipmentProvider = this.EquipmentProvider

        };
        return this.actSendAFParams;
      }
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
      //AFパラメーターに不正が含まれる時
			if ( HasAFParamInvalid() )
			{
				//オートフォーカスパラメーター送信コマンド
				this.ActSendAFParams.Exec();
			}

      // Runs after any parameter resend, so the laser comes on only once the parameter step has
      // finished.
      if ( this.IsAFExecEnabled() )
      {
        //AFデバイス
        IAF AF = DeviceAF ;
        //AF LD レーザー発光指令 ( ON )
        AF.IsAFLDLaserPowerON = true ;
        // AF シャッター機能　有り？
        if ( AF.CanShutterOpenControl )
        {
          // The laser is switched on whether or not the shutter can be controlled; the shutter is
          // opened only when CanShutterOpenControl is true.
          AF.SHUTTER = 1 ;
        }
      }

			return base.Exec();
		}
	}
}
