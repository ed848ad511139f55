/*
 * Hosts a service implementation at an address, with a binding from BindingCreator, behind a small
 * interface. Run closes any earlier host, builds a new one with a single endpoint, routes its
 * Faulted event to ErrorAct, and opens it. Dispose closes the host, falls back to Abort, and can
 * be called repeatedly.
 */
using System;
using System.ServiceModel;

namespace Welbetor.LS.ICM.Util.Service
{
    /// <summary>
    /// サービスのホストを管理する
    /// </summary>
    public interface IServiceHostManager : IDisposable
    {
        /// <summary>アドレス</summary>
        string Address { get; set; }

        /// <summary>バインド方式</summary>
        BindingCreator.BindingMode BindingMode { get; set; }

        /// <summary>ホストが異常になった時の処理</summary>
        Action<Exception> ErrorAct { get; set; }

        /// <summary>ホストを開始する</summary>
        void Run();
    }

    /// <summary>
    /// TService を TContract のサービスとして Address で公開する
    /// </summary>
    /// <typeparam name="TService">サービスの実装</typeparam>
    /// <typeparam name="TContract">サービスのインターフェース</typeparam>
    public class ServiceHostManager<TService, TContract> : IServiceHostManager
        where TService : TContract
    {
        /// <summary>
        /// This is null before a successful Run and after Dispose.
        /// </summary>
        private ServiceHost host;

        /// <summary>アドレス</summary>
        public string Address { get; set; }

        /// <summary>バインド方式</summary>
        public BindingCreator.BindingMode BindingMode { get; set; }

        /// <summary>ホストが異常になった時の処理</summary>
        public Action<Exception> ErrorAct { get; set; }

        /// <summary>
        /// ホストを開始する(開始済みのホストは閉じてから開き直す)
        /// </summary>
        public void Run()
        {
            // Calling Run again restarts the service; a failed close of the old host is reported
            // through ErrorAct.
            this.Dispose();
            var newHost = new ServiceHost(typeof(TService));
            newHost.AddServiceEndpoint(typeof(TContract), BindingCreator.CreateBinding(this.BindingMode), this.Address);
            // The Faulted report carries only the address, not the cause.
            newHost.Faulted += (s, e) => this.ErrorAct?.Invoke(new CommunicationException("ServiceHost faulted: " + this.Address));
            // If Open throws, the new host is not stored and the old one is already closed, so the
            // field stays null.
            newHost.Open();
            this.host = newHost;
        }

        /// <summary>
        /// ホストを閉じる(閉じられなければ強制終了する)
        /// </summary>
        public void Dispose()
        {
            if (this.host == null)
            {
                return;
            }
            try
            {
                this.host.Close();
            }
            catch (Exception ex)
            {
                // ErrorAct sees the close failure before the host is aborted.
                this.ErrorAct?.Invoke(ex);
                this.host.Abort();
            }
            // The field is cleared on both paths, so a second Dispose returns at once.
            this.host = null;
        }
    }
}
