/*
 * Opens or closes the shutter for one channel's light source. The target channel comes from
 * CurrentChannelAlias when one is set, and otherwise from the value stored through ChangeChannel.
 * Exec(int) sends the open or closed state as 1 or 0 to the beam combiner for a laser source or to
 * the bright field device for a lamp source, and sends nothing for any other type. An interlock
 * fault from the beam combiner is returned as ErrRetry instead of being thrown, and ErrExec turns
 * the interlock code into an alarm dialog whose answer decides between retry and abort.
 */
using System;
using Welbetor.LS.ICM.Models.ModelData.Schema;
using Welbetor.LS.ICM.Model.Primitive;
using Welbetor.LS.ICM.FrameWorkService;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DevicesCommunication;

namespace Welbetor.LS.ICM.ActionList.ActionComponents
{
	/// <summary>
	/// メカニカルシャッター制御アクションセットメンバーのクラスです。
	/// </summary>
	public class ActionItemShutter : ActionItem
	{
		/// <summary>
		/// カレントチャンネルエイリアスプロパティ
		/// </summary>
		/// <value>カレントチャンネルエイリアス</value>
		public AliasObject<Channel> CurrentChannelAlias
		{
			get
			{
				return this.currentChannelAlias;
			}
            set
            {
				this.currentChannelAlias = value;
			}
		}

		/// <summary>
		/// 変更チャンネルプロパティ
		/// </summary>
		/// <value>変更チャンネル</value>
		public Channel ChangeChannel
		{
			get
			{
				// An alias, when present, takes priority over any value set through the setter; if
				// its Target is not a Channel, the getter returns null.
				if ( null != this.CurrentChannelAlias )
				{
					return ( this.CurrentChannelAlias.Target as Channel );
				}
				else
				{
					return this.changeChannel ;
				}
			}
            set
            {
				this.changeChannel = value;
			}
		}

		/// <summary>
		/// ビームプロパティ
		/// </summary>
		/// <value>ビーム</value>
		public BeamModel BeamModel
		{
			get
			{
				return this.beamModel;
			}
            set
            {
				this.beamModel = value;
			}
		}
		/// <summary>
		/// ビームコンバイナプロパティ
		/// </summary>
		/// <value>ビームコンバイナ</value>
		public IBeam DeviceBeamCombiner
		{
			get
			{
				return this.deviceBeamCombiner;
			}
            set
            {
				this.deviceBeamCombiner = value;
			}
		}

		/// <summary>
		/// 明視野プロパティ 
		/// </summary>
		/// <value>明視野</value>
		public IBrightField DeviceBF
		{
			get
			{
				return this.deviceBF;
			}
            set
            {
				this.deviceBF = value;
			}
		}

		/// <summary>
		/// シャッター状態プロパティ
		/// </summary>
		/// <value>シャッター状態</value>
		public bool IsOpen
		{
			get
			{
				return this.isOpen;
			}
            set
            {
				this.isOpen = value;
			}
		}

		/// <summary>
		/// デフォルトコンストラクタ
		/// </summary>
		public ActionItemShutter()
			:this( ShutterStatus.Close )
		{
		}

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="status">シャッター状況</param>
		public ActionItemShutter( ShutterStatus status )
		{
			// Any status other than Close opens the shutter; the default constructor passes Close,
			// so IsOpen stays false.
			if ( ShutterStatus.Close != status )
			{
				this.IsOpen = true ;
			}
		}

		/// <summary>
		/// アクションセットメンバー実行メソッドです。
		/// </summary>
		/// <returns><c>ExecResult</c>型の値</returns>
		public override ExecResult Exec(int index)
		{
			// デバイスの判定
			Channel channel = this.ChangeChannel;
			// Requires a non-null channel with a LightSource; the source type alone chooses
			// between the laser path, the lamp path and no device call.
			if ( LightSourceType.Laser == ( LightSourceType )channel.LightSource.Type )
			{
				Laser laser = ( Laser )channel.LightSource.Target ;
				// 入力値の調整
				int iIsOpen = this.IsOpen ? 1 : 0;
				try
				{
					// The laser's LightSourceIndex selects which beam combiner shutter is driven.
					this.DeviceBeamCombiner.SetSH( laser.LightSourceIndex, iIsOpen );
				}
				catch ( RemoteDeviceBaseCommandException rdce )
				{
					// Only the interlock error code is treated as recoverable: it is logged and
					// returned as ErrRetry, with ErrCode carrying the device error code, while
					// every other device command error ends the sequence with AbortSequence.
					if ( rdce.Result.ErrorInfo.Code == ( int )AlarmDefines.CCVErrorManager_E_Interlocked )	// Interlocked error
					{
						// エラーログを記録
						Provider.Current.WriteLog( new HandledException
						{
							Information = "Shutter interlocked error has occurred. Continue.",
							InnerException = rdce
						} ) ;
						// 処理の結果を返す
						return new ExecResult()
						{
							Result = EResult.ErrRetry,
							ErrCode = rdce.Result.ErrorCode,
							OccurredException = rdce
						} ;
					}
					else
					{
						// 終了
						return new ExecResult()
						{
							Result = EResult.AbortSequence,
							ErrCode = rdce.Result.ErrorCode,
							OccurredException = rdce
						} ;
					}
				}
				catch ( Exception e )
				{
					throw e;
				}
			}
			else if ( LightSourceType.Lamp == ( LightSourceType )channel.LightSource.Type )
			{
				try
				{
					// 入力値の調整
					int iIsOpen = this.IsOpen ? 1 : 0;
					// 透過光シャッター制御
					this.DeviceBF.SetPower( iIsOpen );
				}
				catch ( Exception e )
				{
					throw e;
				}
			}

			return base.Exec();
		}

		/// <summary>
		/// アクションセットメンバーエラー実行メソッドです。
		/// </summary>
		/// <param name="code">エラーコード</param>
		/// <returns><c>ExecResult</c>型の値</returns>
		public override ExecResult ErrExec( int code )
		{
			ExecResult result = ExecResult.OK;	// for closure
			// Only the interlock code raises an alarm; any other code returns ExecResult.OK
			// unchanged.
			if ( ( int )AlarmDefines.CCVErrorManager_E_Interlocked == code )
			{
				// The dialog offers a Retry button; the callback maps Retry to ExecRetry and Abort
				// to AbortSequence, and any other button leaves result as OK.
				Provider.Current.RaiseAlarm( ( AlarmDefines )code, true, new EDialogButton[]
				{
					EDialogButton.Retry
				}, ( btn ) =>
				{
					if ( EDialogButton.Abort == btn )
					{
						result = new ExecResult()
						{
							Result = EResult.AbortSequence
						};
					}
					else if ( EDialogButton.Retry == btn )
					{
						result = new ExecResult()
						{
							Result = EResult.ExecRetry
						};
					}
				}, null, null ) ;
			}
			// Returns whatever the callback has assigned by the time RaiseAlarm returns; this is
			// why the local is captured by the lambda.
			return result ;
		}

		//シャッター状態 [bool値]
		private bool isOpen;
		//シャッター状態
		public enum ShutterStatus
		{
			//シャッタークローズ
			Close,
			//シャッターオープン
			Open
		}
		// CurrentChannelAlias
		private AliasObject<Channel> currentChannelAlias;
		// ChangeChannel
		private Channel changeChannel;
		// BeamModel
		private BeamModel beamModel;
		// DeviceBeamCombiner
		private IBeam deviceBeamCombiner;
		// DeviceBF
		private IBrightField deviceBF;
	}
}
