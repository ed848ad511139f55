/*
 * Opens a service proxy through Connector<T>, then uses a timer to call KeepAliveAct regularly so
 * the channel does not sit idle past its receive timeout. Connect errors go to ErrorAct and are
 * rethrown; keep-alive errors go only to ErrorAct. Dispose stops the timer, then closes the
 * channel, or aborts it if closing is not possible.
 */
using System;
using System.ServiceModel;
using System.Threading;

namespace Welbetor.LS.ICM.Util.Service
{
    /// <summary>
    /// サービスへの接続(プロキシ)を管理し、受信タイムアウトで切断されないよう定期的に KeepAliveAct を実行する
    /// </summary>
    /// <typeparam name="T">サービスのインターフェース</typeparam>
    public class ServeceProxyManager<T> : IDisposable
        where T : class
    {
        /// <summary>
        /// System.Threading.Timer calls back on thread-pool threads, so KeepAliveAct and ErrorAct
        /// run off the caller's thread.
        /// </summary>
        private Timer keepAliveTimer;

        /// <summary>アドレス</summary>
        public string Address { get; set; }

        /// <summary>バインド方式</summary>
        public BindingCreator.BindingMode BindingMode { get; set; }

        /// <summary>接続・生存確認で起きた例外の処理</summary>
        public Action<Exception> ErrorAct { get; set; }

        /// <summary>生存確認の処理</summary>
        public Action KeepAliveAct { get; set; }

        /// <summary>サービスプロキシ</summary>
        public T ServiceProxy { get; private set; }

        /// <summary>
        /// サービスに接続し、受信タイムアウトの半分の周期で生存確認を始める
        /// </summary>
        public void Connect()
        {
            var connector = new Connector<T>() { Address = this.Address, BindingMode = this.BindingMode };
            T proxy = null;
            TimeSpan receiveTimeout = TimeSpan.Zero;
            try
            {
                // Connector fills in both the proxy and its receive timeout through the ref
                // arguments.
                connector.Connect(ref proxy, ref receiveTimeout);
            }
            catch (Exception ex)
            {
                // After ErrorAct runs, the original exception is rethrown, and ServiceProxy and
                // the timer keep their earlier values.
                this.ErrorAct?.Invoke(ex);
                throw;
            }
            // The proxy is stored only after a successful connect.
            this.ServiceProxy = proxy;

            // For example, a 10-minute receive timeout gives a 5-minute period; a zero or 1-second
            // timeout gives the 1-second minimum.
            var period = TimeSpan.FromTicks(Math.Max(receiveTimeout.Ticks / 2, TimeSpan.FromSeconds(1).Ticks));
            // Reconnecting replaces the earlier timer, but the earlier proxy is not closed here.
            this.keepAliveTimer?.Dispose();
            // The first keep-alive runs one period after connecting, not at once.
            this.keepAliveTimer = new Timer(_ => this.KeepAlive(), null, period, period);
        }

        private void KeepAlive()
        {
            try
            {
                // Exceptions are caught here because an unhandled exception on a thread-pool
                // thread ends the process, and catching keeps later ticks running.
                this.KeepAliveAct?.Invoke();
            }
            catch (Exception ex)
            {
                this.ErrorAct?.Invoke(ex);
            }
        }

        /// <summary>
        /// サービスプロキシを強制切断する
        /// </summary>
        public void AbortServiceProxy()
        {
            (this.ServiceProxy as ICommunicationObject)?.Abort();
        }

        /// <summary>
        /// 生存確認を止め、サービスプロキシを閉じる
        /// </summary>
        public void Dispose()
        {
            // The timer is disposed first so no new keep-alive starts on a closing channel; a tick
            // already running can still finish.
            this.keepAliveTimer?.Dispose();
            this.keepAliveTimer = null;
            var channel = this.ServiceProxy as ICommunicationObject;
            // The property is cleared before closing, so it is null even if closing fails.
            this.ServiceProxy = null;
            if (channel == null)
            {
                return;
            }
            try
            {
                // Close is attempted only in the Opened state; a faulted or half-open channel is
                // aborted instead, since Close on it throws.
                if (channel.State == CommunicationState.Opened)
                {
                    channel.Close();
                }
                else
                {
                    channel.Abort();
                }
            }
            catch (Exception)
            {
                // If Close fails, for example by timing out, Abort still releases the channel, so
                // Dispose does not throw from Close.
                channel.Abort();
            }
        }
    }
}
