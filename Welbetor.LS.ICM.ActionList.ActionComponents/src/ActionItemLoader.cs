/*
 * Moves the slide loader by passing IsOpen to ISampleLoadable.Exec, where true starts it and false
 * stops it. Device command errors are turned into ExecResult values instead of exceptions. Error
 * code 30108, a stage motor interlock, is logged and reported as ErrRetry, while any other command
 * error is reported as AbortSequence. ErrExec handles the later error step: for 30108 it shows a
 * modal alarm offering Retry and maps the button to a result. Any other code returns
 * ExecResult.OK.
 */
using System;
using Welbetor.LS.ICM.Devices.DeviceInterface;
using Welbetor.LS.ICM.Devices.DeviceManager;
using Welbetor.LS.ICM.Devices.DevicesCommunication;
using Welbetor.LS.ICM.FrameWorkService;

namespace Welbetor.LS.ICM.ActionList.ActionComponents
{
    /// <summary>
    /// スライドローダーアクションアイテム
    /// </summary>
    public class ActionItemLoader : ActionItem
    {
        /// <summary>
        /// スライドローダーの起動(移動ボタンがくぼんだ状態）、停止(移動ボタンが飛び出した状態)を判定するフラグ。
        /// true：起動、false：停止
        /// </summary>
        private bool isOpen;

        /// <summary>
        /// ステージモデルクラス
        /// </summary>
        private StageModel stageModel;

        /// <summary>
        /// ローダー構成器デバイス
        /// </summary>
        ISampleLoadable deviceSampleLoader;

        /// <summary>
        /// スライドローダーの起動(移動ボタンがくぼんだ状態）、停止(移動ボタンが飛び出した状態)を判定するフラグ。
        /// true：起動、false：停止
        /// </summary>
        public bool IsOpen
        {
            get
            {
                return this.isOpen;
            }
            set { this.isOpen = value; }
        }

        /// <summary>
        /// ステージモデルクラス
        /// </summary>
        public StageModel StageModel
        {
            get
            {
                return stageModel;
            }
            set { stageModel = value; }
        }

        /// <summary>
        /// ローダー構成器デバイス
        /// </summary>
        public ISampleLoadable DeviceSampleLoader
        {
            get
            {
                return deviceSampleLoader;
            }
            set { deviceSampleLoader = value; }
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public ActionItemLoader()
        {

        }

        /// <summary>
        /// スライドローダーの起動(移動ボタンがくぼんだ状態） 、停止(移動ボタンが飛び出した状態)するアクション 。
        /// </summary>
        /// <returns></returns>
        public override ExecResult Exec(int index)
        {
            // DeviceSampleLoader must be set, and IsOpen is read at call time.
            try
            {
                //スライドローダーの起動または停止
                DeviceSampleLoader.Exec(this.IsOpen);
            }
            catch (RemoteDeviceBaseCommandException rdcex)
            {
                // 30108 Stage motor interlock error
                if (rdcex.Result.ErrorInfo.Code == 30108)
                {
                    //ログ出力
                    Provider.Current.WriteLog(new HandledException()
                    {
                        Information = "Stage motor interlock error has occurred. Continue.",
                        InnerException = rdcex
                    });
                    // The check uses ErrorInfo.Code, but the result carries Result.ErrorCode, so
                    // the sequence sees that code when it decides to retry.
                    return new ExecResult()
                    {
                        Result = EResult.ErrRetry,
                        ErrCode = rdcex.Result.ErrorCode,
                        OccurredException = rdcex
                    };
                }
                // Any command error other than 30108 stops the sequence, with the exception
                // attached.
                return new ExecResult()
                {
                    Result = EResult.AbortSequence,
                    ErrCode = rdcex.Result.ErrorCode,
                    OccurredException = rdcex
                };
            }
            catch (Exception ex)
            {
                // Exceptions that are not device command errors are rethrown.
                throw ex;
            }
            // The index argument is not used; the result comes from base.Exec() on success.
            return base.Exec();
        } 

        /// <summary>
        /// エラー実行
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        public override ExecResult ErrExec(int code)
        {
            // r starts as OK and is returned unchanged for every code except 30108.
            ExecResult r = ExecResult.OK;
            // 使用目的：スライドローダが上下しないときの設定

            // 30108：Stage motor interlock error
            if (code == 30108)
            {
                // The numeric code is cast straight to AlarmDefines, so 30108 must be a defined
                // alarm value.
                Provider.Current.RaiseAlarm(
                        (AlarmDefines)code,
                        showsOnModalDialog: true,
                        dialogButtons: new[] { EDialogButton.Retry },
                        dialogResultCallback: (btn) =>
                        {
                            // The callback assigns r, which is returned after RaiseAlarm; r
                            // changes only if the callback has run by then.
                            switch (btn)
                            {
                                case EDialogButton.Abort:
                                    r = new ExecResult()
                                    {
                                        Result = EResult.AbortSequence
                                    };
                                    break;

                                // ExecRetry asks the sequence to run this step again.
                                case EDialogButton.Retry:
                                    r = new ExecResult()
                                    {
                                        Result = EResult.ExecRetry
                                    };
                                    break;
                            }
                        });
            }

            return r;
        }
    }
}
