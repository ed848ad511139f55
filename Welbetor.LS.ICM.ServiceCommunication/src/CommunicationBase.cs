/*
 * Exposes one shared TestCommunicator and a replaceable auto-focus callback as static members,
 * reached without creating the class. Disposing an instance disposes that shared Test for every
 * user.
 */
using System;

namespace Welbetor.LS.ICM.ServiceCommunication
{
    /// <summary>
    /// インターフェースGUIとサービスコンポーネントの通信を管理するクラスです。<br />
    /// 通信を行うためには <see cref="Test"/> から<see cref="TestCommunicator.GetImage"/> を実行します。
    /// </summary>
    public class CommunicationBase : IDisposable
    {
        #region Constructor Destructor

        private CommunicationBase() { }

        #endregion Constructor Destructor

        /// <summary>
        /// This is a public writable static field, so reassigning it changes the communicator that
        /// all callers see.
        /// </summary>
        public static TestCommunicator Test = new TestCommunicator();

        #region static property

        public static Action<object> AutoFocusExecCommand
        {
            get { return autoFocusExecCommand; }
            set { autoFocusExecCommand = value; }
        }

        #region field

        /// <summary>
        /// Starts as a no-op lambda, so invoking it before anything is assigned does nothing.
        /// </summary>
        private static Action<object> autoFocusExecCommand = (obj) => { };

        #endregion field

        #endregion static property

        /// <summary>
        /// 通信の終了処理を行います。
        /// </summary>
        public void Dispose()
        {
            ((IDisposable)Test).Dispose();
        }
    }
}
