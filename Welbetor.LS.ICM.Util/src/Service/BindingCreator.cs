/*
 * Maps a BindingMode value to a new WCF Binding, which Connector<T> uses to build channels. Pipe
 * and Async share a named-pipe binding without transport security, while Http and Https use the
 * basic HTTP bindings. Each call returns a fresh instance.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Welbetor.LS.ICM.Util.Service
{
    /// <summary>
    /// Wcf通信用のBindingの監修を行う
    /// </summary>
    public class BindingCreator
    {
        /// <summary>
        /// Http通信の際の通信形態
        /// </summary>
        public enum BindingMode
        {
            /// <summary>
            /// Pipe通信
            /// </summary>
            Pipe,
            /// <summary>
            /// Http通信
            /// </summary>
            Http,
            /// <summary>
            /// Https通信
            /// </summary>
            Https,
            /// <summary>
            /// 非同期モードのクライアント用の Pipe通信
            /// </summary>
            Async,
        }

        /// <summary>
        /// BindingMode
        /// </summary>
        /// <param name="mode">Bindingモード</param>
        /// <returns>作成されたBindingインスタンス</returns>
        public static Binding CreateBinding(BindingMode mode)
        {
            Binding ret = null;

            // A value outside the four named members matches no case and leaves ret null, so the
            // caller receives null rather than an exception.
            switch (mode)
            {
                case BindingMode.Pipe:
                case BindingMode.Async:
                        // NetNamedPipeSecurityMode.None turns off transport security on the pipe,
                        // so no Windows credentials are checked.
                        ret = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
                    break;
                case BindingMode.Http:
                        ret = new BasicHttpBinding();
                    break;
                case BindingMode.Https:
                        ret = new BasicHttpsBinding();
                    break;
            }

            return ret;
        }
    }
}
